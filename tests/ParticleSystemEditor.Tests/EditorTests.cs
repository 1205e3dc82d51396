/*
 * Checks the particle editor's life in the IDE through a TestHost, a test host driven by command
 * strings. The tests cover presets loaded at startup, a missing presets project, opening a system
 * as a tab, refocusing an open tab, ignoring other resource types, closing, deleting a system and
 * closing the project. Each test builds its own host in a using block, so it is disposed even when
 * an assertion fails. The tests read shared static managers to see the results: WindowManager,
 * KeyboardShortcutManager, InspectorManager and the editor manager's active modules.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.Inspector;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins;
using SolbeTec.Plugins.ParticleSystemEditor;
using SolbeTec.Resources;
using Xunit;

namespace ParticleSystemEditor.Tests
{
	public class EditorTests
	{
		/// <summary>
		/// Read anew on each access, so after a close it shows the manager's list at that moment,
		/// not an earlier copy.
		/// </summary>
		private static List<object> Modules => PluginManager.ResourceEditorManager.ActiveModules;

		[Fact]
		public void PresetsLoadAtIdeLoadedAndTurnReadOnly()
		{
			using (var host = new TestHost())
			{
				// Sorted before comparing, so the order in which presets load does not matter.
				Assert.Equal(new[] { "Explosion", "Snow", "Stars" }, ParticleEditorModule.GMPresetParticles.Select(_e => _e.name).OrderBy(_n => _n));
				Assert.All(ParticleEditorModule.GMPresetParticles, _e => Assert.True(_e.IsGMPreset));
			}
		}

		[Fact]
		public void NoPresetProjectWarnsAndGivesNoPresets()
		{
			// An empty temporary folder is given as the runtime location, so no presets project
			// can be found under it.
			string empty = Directory.CreateTempSubdirectory().FullName;
			using (var host = new TestHost(_runtime: empty))
			{
				Assert.Empty(ParticleEditorModule.GMPresetParticles);
				Assert.Contains(Log.Lines, _l => _l.StartsWith("WARNING: Failed to find particle presets project"));
			}
		}

		[Fact]
		public void OpenShowsTabWithPanelAndCanvasAndFocusesCanvas()
		{
			using (var host = new TestHost())
			{
				host.Run("open ps_fire");
				var tab = WindowManager.Desktop.ActiveTab;
				Assert.Equal("ps_fire", tab.Title);
				Assert.Equal(new[] { "Fire", "Sparks", "Smoke" }, TestHost.List.Items.Select(_g => ((GMPSEmitter)_g.Tag).name));
				Assert.IsType<ParticleCanvas>(WindowManager.Focused);
				// The focused canvas must sit two parents below the new tab.
				Assert.Same(tab, WindowManager.Focused.parent.parent);
				Assert.NotNull(InspectorManager.Current);
			}
		}

		[Fact]
		public void OpenOfAnOpenSystemFocusesItsTabAndAListOpensOneTabEach()
		{
			using (var host = new TestHost())
			{
				// A list of two systems opens one tab each; opening ps_fire again then adds no tab
				// and only makes it active.
				Command.execute("open_particle_editor", new List<ResourceBase> { host.System("ps_fire"), host.System("ps_rain") });
				Assert.Equal(2, WindowManager.Desktop.Tabs.Count);
				host.Run("open ps_fire");
				Assert.Equal(2, WindowManager.Desktop.Tabs.Count);
				Assert.Equal("ps_fire", WindowManager.Desktop.ActiveTab.Title);
			}
		}

		[Fact]
		public void ResourceOfAnotherTypeOpensNothing()
		{
			using (var host = new TestHost())
			{
				host.Run("open spr_spark");
				Assert.Empty(WindowManager.Desktop.Tabs);
				Assert.Empty(Modules);
			}
		}

		[Fact]
		public void CloseRemovesShortcutsAndDisposesAndReopenMakesNewEditor()
		{
			using (var host = new TestHost())
			{
				host.Run("open ps_fire");
				object first = Modules.Single();
				// One open editor registers eight shortcuts, and closing it must take away all of
				// them along with its module.
				Assert.Equal(8, KeyboardShortcutManager.Shortcuts.Count);
				host.Run("close");
				Assert.Empty(KeyboardShortcutManager.Shortcuts);
				Assert.Empty(Modules);
				host.Run("open ps_fire");
				// Reopening builds a new module instead of reusing the closed one.
				Assert.NotSame(first, Modules.Single());
				Assert.Single(WindowManager.Desktop.Tabs);
			}
		}

		[Fact]
		public void DeletingTheSystemClosesItsTab()
		{
			using (var host = new TestHost())
			{
				host.Run("open ps_fire", "open ps_rain", "delete ps_fire");
				Assert.Equal(new[] { "ps_rain" }, WindowManager.Desktop.Tabs.Select(_t => _t.Title));
			}
		}

		[Fact]
		public void ClosingTheProjectReleasesCachedTextures()
		{
			using (var host = new TestHost())
			{
				// Frames are run first so the renderer holds a cached texture whose disposal can
				// be checked.
				host.Run("open ps_rain", "frames 3");
				TextureRef texture = Renderer.Textures.First();
				ProjectManager.CloseProject();
				Assert.True(texture.Disposed);
			}
		}
	}
}
