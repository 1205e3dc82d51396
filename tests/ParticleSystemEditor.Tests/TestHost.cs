/*
 * Gives each test its own copy of the sample project, its own HOME folder and a Host, then removes
 * windows, clears logs and deletes the folder on Dispose. Windows, the console, the clipboard and
 * the current culture are process-wide, so test parallelization is turned off for the assembly.
 */
using System;
using System.IO;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ParticleSystemEditor.Tests
{
	/// <summary>The example host on a fresh copy of the sample project, with its own user folders.</summary>
	public sealed class TestHost : IDisposable
	{
		/// <summary>
		/// A GUID in "N" format gives each instance its own temp folder.
		/// </summary>
		public readonly string Dir = Path.Combine(Path.GetTempPath(), "pse_" + Guid.NewGuid().ToString("N"));
		public Host Host;

		public TestHost(bool _developer = false, string _runtime = null)
		{
			CopyFolder(Path.Combine(AppContext.BaseDirectory, "Sample"), Path.Combine(Dir, "Sample"));
			// Set before the Host is built, so the host uses user folders inside the temp folder.
			Environment.SetEnvironmentVariable("HOME", Path.Combine(Dir, "home"));
			Host = new Host(Path.Combine(Dir, "Sample", "Sample.yyp"), _runtime ?? Path.Combine(AppContext.BaseDirectory, "runtime"), _developer);
		}

		public static void CopyFolder(string _src, string _dst) { FileIO.CopyFolder(_src, _dst, null); }

		/// <summary>Runs host commands, one a line; returns what they print.</summary>
		public string Run(params string[] _lines) { return string.Concat(_lines.Select(Host.Execute)); }

		public GMProject Project => ProjectManager.Current;
		/// <summary>
		/// First throws if no resource of that type has that name.
		/// </summary>
		public T Res<T>(string _name) where T : ResourceBase { return Project.AllResources.OfType<T>().First(_r => _r.name == _name); }
		public GMParticleSystem System(string _name) { return Res<GMParticleSystem>(_name); }
		public GMPSEmitter Emitter(string _system, string _name) { return System(_system).emitters.First(_e => _e.name == _name); }
		public static string Names(GMParticleSystem _ps) { return string.Join(",", _ps.emitters.Select(_e => _e.name)); }
		public static ListBox List => WindowManager.Desktop.ActiveTab.Descendants().OfType<ListBox>().First();
		/// <summary>
		/// Each selected gadget's Tag is cast to GMPSEmitter, so any other Tag throws.
		/// </summary>
		public static string Selected => string.Join(",", List.GadgetSelections.Select(_g => ((GMPSEmitter)_g.Tag).name));

		public void Dispose()
		{
			// Works on a copy of the window list, so destroying windows does not change the
			// sequence being walked.
			WindowManager.Windows.ToList().ForEach(_w => _w.Destroy());
			Label.InPlaceEdit?.EndEdit(null);
			Host.Close();
			// The logs are static, so they are cleared to keep one test's lines out of the next
			// test's checks.
			Log.Lines.Clear();
			StudioConsole.Lines.Clear();
			// An IOException from files still in use is ignored so cleanup cannot fail the test.
			try { Directory.Delete(Dir, true); } catch (IOException) { }
		}
	}
}
