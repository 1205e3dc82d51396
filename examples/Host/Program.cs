// Example host: plays the SolbeTec IDE's part for the particle system editor plug-in. It loads the
// plug-in through its EntryPoint, loads a project, then reads the user's commands from standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using CorePlugins.Attributes;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Resources;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.Inspector;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins;
using SolbeTec.Plugins.ParticleSystemEditor;
using SolbeTec.Resources;
using SolbeTec.Utils;

/// <summary>
/// Drives the plug-in from text commands. The constructor sets up macros, the user flag, the
/// plug-in's commands and the project. Execute then handles one line at a time against whichever
/// dialog, tab, list, canvas or inspector is current. Close tears everything down.
/// </summary>
public class Host
{
	/// <summary>
	/// Created with the host and initialised in the constructor. Close unloads this same instance.
	/// </summary>
	private readonly EntryPoint m_plugin = new EntryPoint();
	/// <summary>
	/// Set by the bookmark command and read by gotobookmark; it stays null until a bookmark command
	/// has run, and each bookmark command replaces the previous one.
	/// </summary>
	private ResourceBookmark m_bookmark;

	public Host(string _project, string _runtime, bool _developer)
	{
		// Both macros are set before Initialise and LoadProject, so any expansion during those
		// calls already finds them. For example, a project at /work/Sample/Sample.yyp gives
		// user_directory /work/Sample/.user.
		MacroExpansion.Set("runtimeLocation", _runtime);
		MacroExpansion.Set("user_directory", Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_project)), ".user"));
		IDE.CurrentUser.InternalDeveloper = _developer;
		// The commands the plug-in hands back are registered before ide_loaded is executed through
		// Command, so the plug-in can respond to it.
		m_plugin.Initialise(out List<PluginFunction> commands);
		Command.Register(commands);
		Command.execute("ide_loaded");
		// The callback ignores its result, so a project that fails to load is not reported by the
		// host.
		ProjectManager.LoadProject(_project, (_p, _ok) => { }, true);
	}

	public static void Main(string[] _args)
	{
		// Arguments starting with -- are options; the first other argument is the project and the
		// second the runtime folder, each falling back to the sample path. For example, My.yyp
		// --developer rt gives project My.yyp, runtime rt and developer mode on.
		string project = _args.FirstOrDefault(_a => !_a.StartsWith("--")) ?? "examples/Host/Sample/Sample.yyp";
		string runtime = _args.Where(_a => !_a.StartsWith("--")).Skip(1).FirstOrDefault() ?? "stubs/runtime";
		var host = new Host(project, runtime, _args.Contains("--developer"));
		// Reads until end of input, where ReadLine returns null. Nothing is added after each
		// output because Execute ends its own lines.
		for (string line = Console.ReadLine(); line != null; line = Console.ReadLine())
			Console.Write(host.Execute(line));
		host.Close();
	}

	public void Close()
	{
		// The tabs are copied with ToList before closing, so closing them does not alter the
		// sequence being walked. Tabs, project and plug-in go in the reverse order of setup.
		WindowManager.Desktop.Tabs.ToList().ForEach(WindowManager.Desktop.CloseTab);
		ProjectManager.CloseProject();
		m_plugin.Unload();
	}

	/// <summary>
	/// These lookups are re-evaluated on every use, so after open or close they follow the new
	/// active tab. With no active tab, List and Canvas are null.
	/// </summary>
	private static TabItem Tab => WindowManager.Desktop.ActiveTab;
	private static ListBox List => Tab?.Descendants().OfType<ListBox>().FirstOrDefault();
	private static SequenceCanvas Canvas => Tab?.Descendants().OfType<SequenceCanvas>().FirstOrDefault();
	private static ResourceBase Resource(string _name) => ProjectManager.Current.AllResources.FirstOrDefault(_r => _r.name == _name);
	/// <summary>
	/// A row matches only through a Tag holding a resource of that name; Resource likewise gives
	/// null when no name matches.
	/// </summary>
	private static GUIBase Item(string _name) => List?.Items.FirstOrDefault(_g => (_g.Tag as ResourceBase)?.name == _name);

	/// <summary>A gadget in the top dialog, the focused tab or the inspector, by name, style name or tag.</summary>
	private static GUIBase Gadget(string _name)
	{
		// Roots are searched in this order, each root before its descendants, so a match in the
		// top dialog wins over one in the tab or inspector.
		var roots = new GUIBase[] { WindowManager.Windows.LastOrDefault(), Tab, InspectorManager.Current };
		return roots.Where(_r => _r != null).SelectMany(_r => new[] { _r }.Concat(_r.Descendants()))
			.FirstOrDefault(_g => _g.Name == _name || _g.StyleName == _name || _g.Tag?.ToString() == _name);
	}

	/// <summary>Runs one command line and returns what it prints.</summary>
	public string Execute(string _line)
	{
		// Empty entries are dropped, and rest is the trimmed text after the first word with inner
		// spacing kept. For example, "  open  My Emitter " gives words[0] open and rest "My
		// Emitter".
		string[] words = _line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		string rest = words.Length > 1 ? _line.Trim().Substring(words[0].Length).Trim() : "";
		// A blank line has no words, so FirstOrDefault gives null and the null case prints
		// nothing.
		switch (words.FirstOrDefault())
		{
			case "open": Command.execute("open_particle_editor", Resource(rest)); break;
			case "inspect": (InspectorManager.Current ?? InspectorManager.Open()).Inspect(new object[] { Resource(rest) }); break;
			case "select": List.ClickItems(words.Skip(1).Select(Item)); break;
			// Only key, menu, pick, drag, print and unknown commands can print; a Press result of
			// zero means no shortcut ran.
			case "key": return KeyboardShortcutManager.Press(rest) == 0 ? "no shortcut ran\n" : "";
			case "click": Gadget(rest)?.Click(); break;
			case "type":
				// An open in-place label edit takes the text first; otherwise the text goes to the
				// focused gadget only when it is a TextBox.
				if (Label.InPlaceEdit != null)
					Label.InPlaceEdit.EndEdit(rest);
				else
					(WindowManager.Focused as TextBox)?.Enter(rest);
				break;
			case "menu":
				(words[1] == "list" ? List : words[1] == "canvas" ? Canvas : Item(words[1])).RightClick();
				return ContextMenu.Open?.Pick(string.Join(' ', words.Skip(2))) == true ? "" : "menu entry not run\n";
			case "pick":
				// Uses the named inspector gadget if it is a ResourceButton, else its first
				// ResourceButton descendant; the remaining words name the choice.
				GUIBase owner = InspectorManager.Current?.Descendants().FirstOrDefault(_g => _g.Name == words[1]);
				var button = owner as ResourceButton ?? owner?.Descendants().OfType<ResourceButton>().FirstOrDefault();
				return button?.Pick(string.Join(' ', words.Skip(2))) == true ? "" : "nothing picked\n";
			case "drag":
				// The item is found by its resource name, and the next four numbers are passed as
				// dx, dy, dw and dh. A false result from DragItem prints locked.
				CanvasItem item = Canvas.Items.First(_i => _i.GetResourceId()?.name == words[1]);
				float[] d = words.Skip(2).Select(float.Parse).ToArray();
				return Canvas.DragItem(item, d[0], d[1], d[2], d[3]) ? "" : "locked\n";
			case "frames":
				// Each frame advances a fixed 1/60 second, so frames 30 runs half a second; zero
				// or a negative count runs none.
				for (int i = int.Parse(rest); i > 0; i--)
					WindowManager.RunFrame(TimeSpan.FromSeconds(1.0 / 60));
				break;
			case "close": WindowManager.Desktop.CloseTab(Tab); break;
			case "reorder": List.MoveItem(Item(words[1]), int.Parse(words[2])); break;
			case "delete": ProjectManager.DeleteResource(Resource(rest)); break;
			case "bookmark": m_bookmark = Command.SetBookmark(); break;
			case "gotobookmark": Command.OpenBookmark(m_bookmark); break;
			case "savelayout": ProjectLayout.Save().Save(rest); break;
			case "restorelayout":
				var doc = new XmlDocument();
				doc.Load(rest);
				ProjectLayout.Restore(doc);
				break;
			case "print": return Print();
			case null: break;
			default: return "unknown command: " + words[0] + "\n";
		}
		return "";
	}

	public static string Print()
	{
		var sb = new StringBuilder();
		// The active tab is marked with * after its title.
		sb.AppendLine("tabs: " + string.Join(" ", WindowManager.Desktop.Tabs.Select(_t => _t.Title + (_t.IsActive ? "*" : ""))));
		// With no list in the active tab, no rows print. Each row's Tag is read as an emitter, and
		// selected rows are marked with >.
		foreach (GUIBase item in List?.Items ?? new List<GUIBase>())
		{
			var e = (GMPSEmitter)item.Tag;
			sb.AppendLine($" {(List.GadgetSelections.Contains(item) ? ">" : " ")} {e.name} region=({e.regionX},{e.regionY},{e.regionW},{e.regionH}) shape={e.shape} mode={e.mode}"
				+ $" enabled={e.enabled} locked={e.locked} link={e.linkedEmitter?.name ?? "-"} preset={e.GMPresetName ?? "-"} texture={e.texture} sprite={e.spriteId?.name ?? "-"}");
		}
		// With no project open, the library line is left empty.
		sb.AppendLine("library: " + string.Join(" ", ProjectManager.Current?.LibraryEmitters.Select(_e => _e.name) ?? new string[0]));
		foreach (Window w in WindowManager.Windows)
			sb.AppendLine($"dialog: {w.Name} \"{w.Message}\" [{string.Join(" ", w.Descendants().Select(_g => _g.Name))}]");
		InspectorWindow inspector = InspectorManager.Current;
		if (inspector != null)
		{
			sb.AppendLine($"inspector: {string.Join(",", inspector.Targets.Select(_t => (_t as ResourceBase)?.name))} deactivated={inspector.IsDeactivated} disabled={string.Join(",", inspector.DisabledProperties)}");
			foreach (ResourceButton button in inspector.Descendants().OfType<ResourceButton>())
				sb.AppendLine($"  {button.parent.Name}: {button.Caption}");
		}
		// The counts are whatever the renderer holds after the frames run so far.
		sb.AppendLine($"drawn: {Renderer.Vertices} vertices, {Renderer.Shapes} shapes");
		sb.AppendLine("clipboard: " + SystemClipboard.Text);
		return sb.ToString();
	}
}
