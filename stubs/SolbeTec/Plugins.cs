// Stand-in for the SolbeTec IDE: plug-ins, commands, modules, bookmarks, layouts and keyboard
// shortcuts. Plain working replacements, not the IDE's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using CorePlugins.Attributes;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Windows;
using SolbeTec.Plugins;
using SolbeTec.Graphics;
using SolbeTec.Inspector;
using SolbeTec.Resources;

namespace CorePlugins
{
	public interface IPlugin
	{
		string Name { get; }
		void Initialise(out List<PluginFunction> pluginCommands);
		string FeatureFlag { get; }
		void Unload();
	}
}

namespace CorePlugins.Attributes
{
	/// <summary>A command: its name (the second argument, or the first when that is empty), its kind,
	/// and for a "create" command the module type it makes.</summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public class PluginFunction : Attribute
	{
		public string Name { get; }
		public string Kind { get; }
		public Type ModuleType { get; }

		public PluginFunction(string _id, string _command, string _description, string _kind, Type _moduleType = null)
		{
			Name = string.IsNullOrEmpty(_command) ? _id : _command;
			Kind = _kind;
			ModuleType = _moduleType;
		}
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class Module : Attribute
	{
		public string Name { get; }
		public Module(string _name, string _icon) { Name = _name; }
	}
}

namespace SolbeTec.GUI.Windows
{
	public class ModulePackage
	{
		public object[] Params { get; }
		public IWindowInterface WindowManager { get; }

		public ModulePackage(object[] _params, IWindowInterface _windowManager)
		{
			Params = _params;
			WindowManager = _windowManager;
		}
	}
}

namespace SolbeTec.Plugins
{
	public interface IProvideIDE
	{
		ModulePackage Package { get; }
	}

	public interface IResourceEditor
	{
		IReadOnlyList<ResourceBase> GetResourceIds();
		string OpenCommand { get; }
	}

	public interface IParticleSystemInstance
	{
		GMParticleSystem ParticleSystem { get; }
		void ResetParticles(bool _burstTypeOnly = false);
		bool UpdateParticles(bool _loopBurst = false);
		void DrawParticles(float _x, float _y, Colour _color = null);
	}

	public interface IParticleRender
	{
		IParticleSystemInstance CreatePSInstance(GMParticleSystem _psys);
		GMPSEmitter GetGMPreset(string _name);
	}

	public static class ParticleManager
	{
		public static IParticleRender ParticleRender { get; private set; }
		public static void RegisterParticleRenderer(IParticleRender _render) { ParticleRender = _render; }
	}

	public class ResourceEditorManager
	{
		public List<object> ActiveModules { get; } = new List<object>();

		public object CreateModule(Type _type, object[] _args)
		{
			object module = Activator.CreateInstance(_type, true);
			ActiveModules.Add(module);
			_type.GetMethod("Initialise").Invoke(module, new object[] { new ModulePackage(_args, new WindowManager(module)) });
			return module;
		}

		public void DeactivateModule(Type _type, object _module)
		{
			if (ActiveModules.Remove(_module))
			{
				Command.BookmarkProviders.Remove(_module);
				(_module as IDisposable)?.Dispose();
			}
		}
	}

	public static class PluginManager
	{
		public static ResourceEditorManager ResourceEditorManager { get; } = new ResourceEditorManager();
	}

	/// <summary>Commands by name, handlers by name or event, and the plug-ins' registered functions.</summary>
	public static class Command
	{
		private class Handler
		{
			public long Id;
			public Action Action;
			public string Name;
			public string Event;
		}

		private static readonly List<Handler> s_handlers = new List<Handler>();
		private static readonly Dictionary<string, PluginFunction> s_functions = new Dictionary<string, PluginFunction>();
		private static long s_nextId;

		/// <summary>Bookmark providers and the open command that each serves.</summary>
		public static Dictionary<object, string> BookmarkProviders { get; } = new Dictionary<object, string>();

		public static long add(Action _action, string _name, string _event)
		{
			s_handlers.Add(new Handler { Id = ++s_nextId, Action = _action, Name = _name, Event = _event });
			return s_nextId;
		}

		public static long add(Action _action, string _event) { return add(_action, null, _event); }

		public static void remove(long _id) { s_handlers.RemoveAll(_h => _h.Id == _id); }

		public static void Register(IEnumerable<PluginFunction> _functions)
		{
			foreach (PluginFunction function in _functions)
				s_functions[function.Name] = function;
		}

		public static object execute(string _name, params object[] _args)
		{
			if (s_functions.TryGetValue(_name, out PluginFunction function) && function.Kind == "create")
				return PluginManager.ResourceEditorManager.CreateModule(function.ModuleType, _args);
			if (_name == "register_bookmark_type")
				BookmarkProviders[_args[0]] = (string)_args[1];
			else if (_name == "open_inspector")
				return InspectorManager.Open();
			foreach (Handler handler in s_handlers.Where(_h => _h.Name == _name || _h.Event == _name).ToList())
				handler.Action();
			return null;
		}

		/// <summary>Sets a bookmark in the focused editor through its "set_bookmark" function.</summary>
		public static ResourceBookmark SetBookmark()
		{
			object module = WindowManager.Focused?.Owner;
			if (module == null || !BookmarkProviders.ContainsKey(module))
				return null;
			MethodInfo method = module.GetType().GetMethods().FirstOrDefault(_m => _m.GetCustomAttributes<PluginFunction>().Any(_a => _a.Name == "set_bookmark"));
			var bookmark = method?.Invoke(module, null) as ResourceBookmark;
			if (bookmark != null)
				s_bookmarkCommands[bookmark] = BookmarkProviders[module];
			return bookmark;
		}

		private static readonly Dictionary<ResourceBookmark, string> s_bookmarkCommands = new Dictionary<ResourceBookmark, string>();

		public static void OpenBookmark(ResourceBookmark _bookmark)
		{
			execute(s_bookmarkCommands[_bookmark], _bookmark);
		}
	}

}

namespace SolbeTec.Utils
{
	/// <summary>Saves each registered editor into an XML layout and restores it through its open command.</summary>
	public static class ProjectLayout
	{
		private class Entry
		{
			public Action<XmlDocument, XmlElement> Save;
			public string Command;
		}

		private static readonly List<Entry> s_entries = new List<Entry>();

		public static void RegisterForSave(GUIBase _root, object _module, Action<XmlDocument, XmlElement> _save, string _openCommand)
		{
			var entry = new Entry { Save = _save, Command = _openCommand };
			s_entries.Add(entry);
			_root.OnDestroyed.DoOnce(_g => s_entries.Remove(entry));
		}

		public static XmlDocument Save()
		{
			var doc = new XmlDocument();
			doc.AppendChild(doc.CreateElement("Layout"));
			foreach (Entry entry in s_entries)
			{
				XmlElement node = doc.CreateElement("Editor");
				node.SetAttribute("command", entry.Command);
				doc.DocumentElement.AppendChild(node);
				entry.Save(doc, node);
			}
			return doc;
		}

		public static void Restore(XmlDocument _doc)
		{
			foreach (XmlElement editor in _doc.DocumentElement.ChildNodes.OfType<XmlElement>())
				foreach (XmlNode node in editor.ChildNodes.OfType<XmlElement>())
					Command.execute(editor.GetAttribute("command"), node);
			IDE.OnCompleteLayoutRestore.Throw();
		}
	}
}

namespace SolbeTec.KeyboardShortcuts
{
	public interface IShortcutContext
	{
	}

	public class Hotkey
	{
		public string Name { get; }
		public Hotkey(string _name) { Name = _name; }
	}

	public class Shortcut
	{
		public Hotkey Hotkey { get; protected set; }
		public Action Action { get; protected set; }
	}

	public class ModuleShortcut : Shortcut
	{
		public IShortcutContext Context { get; }

		public ModuleShortcut(Hotkey _hotkey, Action _action, IShortcutContext _context)
		{
			Hotkey = _hotkey;
			Action = _action;
			Context = _context;
		}
	}

	public static class KeyboardShortcutManager
	{
		private static readonly Dictionary<string, Hotkey> s_hotkeys = new[] { "Delete", "Backspace", "Copy", "Cut", "Paste", "Duplicate", "Rename", "Insert" }
			.ToDictionary(_n => _n, _n => new Hotkey(_n));
		private static readonly List<Shortcut> s_shortcuts = new List<Shortcut>();

		public static IReadOnlyList<Shortcut> Shortcuts => s_shortcuts;
		public static Hotkey GetHotkeyByName(string _name) { return s_hotkeys.GetValueOrDefault(_name); }
		public static void RegisterShortcut(Shortcut _shortcut) { s_shortcuts.Add(_shortcut); }
		public static bool UnregisterShortcut(Shortcut _shortcut) { return s_shortcuts.Remove(_shortcut); }

		/// <summary>Runs the hotkey's shortcuts whose context owns the focused gadget; returns how many ran.</summary>
		public static int Press(string _hotkey)
		{
			object owner = WindowManager.Focused?.Owner;
			var run = s_shortcuts.Where(_s => _s.Hotkey.Name == _hotkey && Equals((_s as ModuleShortcut)?.Context, owner)).ToList();
			run.ForEach(_s => _s.Action());
			return run.Count;
		}
	}
}
