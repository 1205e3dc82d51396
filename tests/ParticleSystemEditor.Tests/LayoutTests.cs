/*
 * Checks that open particle editors survive a saved project layout and bookmarks, and that the
 * developer-only export writes a presets project that a fresh host loads back as presets. The
 * restore test saves a layout, closes both tabs and restores them; it then renames ps_rain so that
 * the second restore finds only one system. The export test uses two hosts in a row: the first
 * exports into a Documents folder under its own directory and copies the result into a temporary
 * runtime folder, and the second starts with that folder as its runtime. The temporary folder is
 * deleted at the end.
 */
using System.IO;
using System.Linq;
using System.Xml;
using SolbeTec.GUI;
using SolbeTec.Plugins;
using SolbeTec.Plugins.ParticleSystemEditor;
using SolbeTec.Resources;
using SolbeTec.Utils;
using Xunit;

namespace ParticleSystemEditor.Tests
{
	public class LayoutTests
	{
		private static string Tabs => string.Join(",", WindowManager.Desktop.Tabs.Select(_t => _t.Title));

		[Fact]
		public void SavedLayoutReopensEachEditorAndSkipsMissingSystems()
		{
			using (var host = new TestHost())
			{
				host.Run("open ps_fire", "open ps_rain");
				XmlDocument layout = ProjectLayout.Save();
				// The layout is an XmlDocument held in memory, so the tabs can be closed and
				// restored from it.
				host.Run("close", "close");
				ProjectLayout.Restore(layout);
				Assert.Equal("ps_fire,ps_rain", Tabs);
				host.Run("close", "close");
				host.System("ps_rain").name = "ps_storm";
				ProjectLayout.Restore(layout);
				// After the rename no system matches the saved ps_rain entry, so that editor is
				// skipped and only one module is created.
				Assert.Equal("ps_fire", Tabs);
				Assert.Single(PluginManager.ResourceEditorManager.ActiveModules);
			}
		}

		[Fact]
		public void BookmarkHoldsItsSystemAndReopensIt()
		{
			using (var host = new TestHost())
			{
				// The bookmark jumps back to ps_fire without opening another tab.
				host.Run("open ps_fire", "bookmark", "open ps_rain", "gotobookmark");
				Assert.Equal("ps_fire,ps_rain", Tabs);
				Assert.Equal("ps_fire", WindowManager.Desktop.ActiveTab.Title);
				host.Run("close", "gotobookmark");
				// Once ps_fire is closed, the bookmark opens it again as a new tab after ps_rain.
				Assert.Equal("ps_rain,ps_fire", Tabs);
			}
		}

		[Fact]
		public void ExportIsForDevelopersOnly()
		{
			using (var host = new TestHost())
				Assert.Equal("menu entry not run\n", host.Run("open ps_fire", "menu canvas [Developer] Export to GMPresets project"));
		}

		[Fact]
		public void ExportWritesEnabledEmittersAndSpritesThatLoadBackAsPresets()
		{
			string exported;
			using (var host = new TestHost(_developer: true))
			{
				string docs = Path.Combine(host.Dir, "home", "Documents");
				Directory.CreateDirectory(docs);
				// Splash is disabled before export, so it must not come back among the loaded
				// presets.
				host.Emitter("ps_rain", "Splash").enabled = false;
				host.Run("open ps_fire", "menu canvas [Developer] Export to GMPresets project");
				exported = Path.Combine(Path.GetTempPath(), "pse_runtime_" + Path.GetFileName(host.Dir));
				Assert.True(File.Exists(Path.Combine(docs, "ParticlePresets", "GMPresetParticles", "sprites", "spr_spark", "0.png")));
				TestHost.CopyFolder(Path.Combine(docs, "ParticlePresets"), Path.Combine(exported, "bin", "ParticlePresets"));
			}
			using (var host = new TestHost(_runtime: exported))
			{
				// Sorting is ordinal, so the capitalised names come before ps_rain.
				Assert.Equal(new[] { "Fire", "Smoke", "Sparks", "ps_rain" }, ParticleEditorModule.GMPresetParticles.Select(_e => _e.name).OrderBy(_n => _n, System.StringComparer.Ordinal));
				GMPSEmitter sparks = ParticleEditorModule.GMPresetParticles.First(_e => _e.name == "Sparks");
				// The exported Sparks sprite keeps both of its frames.
				Assert.Equal(2, sparks.spriteId.Frames.Count);
				Assert.True(sparks.IsGMPreset);
			}
			Directory.Delete(exported, true);
		}
	}
}
