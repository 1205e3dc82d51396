// Stand-in for the SolbeTec IDE: its core services (events, log, macros, files, language, clipboard,
// preferences, undo, validation, runtime). Plain working replacements, not the IDE's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using SolbeTec.Resources;

namespace SolbeTec
{
	public class IdeUser
	{
		public bool InternalDeveloper { get; set; }
	}

	public static class IDE
	{
		public static TimeSpan DeltaTime { get; set; }
		public static IdeUser CurrentUser { get; } = new IdeUser();
		public static SolbeTec.Core.Utils.WeakEvent<Action> OnProjectClosed { get; } = new SolbeTec.Core.Utils.WeakEvent<Action>();
		public static SolbeTec.Core.Utils.WeakEvent<Action> OnCompleteLayoutRestore { get; } = new SolbeTec.Core.Utils.WeakEvent<Action>();

		public static void SaveProjectIncremental(Action<bool> _done)
		{
			ProjectManager.SaveProject(ProjectManager.Current, (_p, _ok) => _done(_ok), true);
		}
	}
}

namespace SolbeTec.Core
{
	public static class CoreValidation
	{
		public static bool IsValidFilename(string _name)
		{
			return !string.IsNullOrWhiteSpace(_name) && _name.IndexOfAny("\\/:*?\"<>|".ToCharArray()) < 0 && !_name.Any(char.IsControl);
		}
	}
}

namespace SolbeTec.Runtime
{
	public class RuntimeEntry
	{
		public Version Version { get; private set; }

		/// <summary>The runtime that ${runtimeLocation} names; its version.txt gives the version.</summary>
		public static RuntimeEntry Active
		{
			get
			{
				string file = Path.Combine(SolbeTec.Core.Utils.MacroExpansion.Expand("${runtimeLocation}"), "version.txt");
				return new RuntimeEntry { Version = File.Exists(file) ? Version.Parse(File.ReadAllText(file).Trim()) : new Version(0, 0, 0, 0) };
			}
		}
	}
}

namespace SolbeTec.FileAPI
{
	public static class FileSystem
	{
		public static void GetFiles(string _path, SearchOption _option, Action<object, object> _done, Action<object, string, object> _failed)
		{
			if (Directory.Exists(_path))
				_done(Directory.GetFiles(_path, "*", _option), null);
			else
				_failed(null, "no such folder: " + _path, null);
		}

		public static void OpenLocation(string _path)
		{
			Console.WriteLine("Open location: " + _path);
		}
	}
}

namespace SolbeTec.Core.Utils
{
	public class WeakEvent<T> where T : Delegate
	{
		private readonly List<(T handler, bool once)> m_listeners = new List<(T, bool)>();

		public void DoEveryTime(T _handler) { m_listeners.Add((_handler, false)); }
		public void DoOnce(T _handler) { m_listeners.Add((_handler, true)); }
		public void Remove(T _handler) { m_listeners.RemoveAll(_l => _l.handler.Equals(_handler)); }
		public bool HasListeners => m_listeners.Count > 0;
		public void ClearListeners() { m_listeners.Clear(); }

		public void Throw(params object[] _args)
		{
			foreach (var listener in m_listeners.ToList())
			{
				if (listener.once)
					m_listeners.Remove(listener);
				try
				{
					listener.handler.DynamicInvoke(_args);
				}
				catch (TargetInvocationException e)
				{
					System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
				}
			}
		}
	}

	public enum eLog { INFO, WARNING, error }

	public static class Log
	{
		public static readonly List<string> Lines = new List<string>();

		public static void WriteLine(eLog _level, string _format, params object[] _args)
		{
			string line = _level + ": " + (_args.Length == 0 ? _format : string.Format(_format, _args));
			Lines.Add(line);
			Console.WriteLine(line);
		}
	}

	public static class StudioConsole
	{
		public static readonly List<string> Lines = new List<string>();

		public static void WriteLine(string _line)
		{
			Lines.Add(_line);
			Console.WriteLine(_line);
		}
	}

	public static class YYDebug
	{
		public static void MissingLayout(string _class, string _method)
		{
			Log.WriteLine(eLog.error, "Missing layout in {0}.{1}", _class, _method);
		}
	}

	public static class MacroExpansion
	{
		private static readonly Dictionary<string, string> s_macros = new Dictionary<string, string>();

		public static void Set(string _name, string _value) { s_macros[_name] = _value; }

		public static string Expand(string _text)
		{
			foreach (var macro in s_macros)
				_text = _text.Replace("${" + macro.Key + "}", macro.Value);
			return _text;
		}
	}

	public static class YoYoPath
	{
		public static string Combine(params string[] _parts)
		{
			return Path.Combine(_parts.Select(_p => _p.Replace('\\', '/')).ToArray());
		}

		public static string GetDirectoryName(string _path)
		{
			return Path.GetDirectoryName(_path);
		}
	}

	public static class FileIO
	{
		public static bool CheckFileExists(string _path) { return File.Exists(_path); }
		public static string PathCombine(string _a, string _b) { return YoYoPath.Combine(_a, _b); }

		public static void DeleteFolder(string _path)
		{
			if (Directory.Exists(_path))
				Directory.Delete(_path, true);
		}

		public static void DeleteFile(string _path)
		{
			if (File.Exists(_path))
				File.Delete(_path);
		}

		/// <summary>Copies a folder tree, leaving out files with the given extension.</summary>
		public static void CopyFolder(string _src, string _dst, string _skipExtension)
		{
			if (!Directory.Exists(_src))
				return;
			Directory.CreateDirectory(_dst);
			foreach (string file in Directory.GetFiles(_src).Where(_f => Path.GetExtension(_f) != _skipExtension))
				File.Copy(file, Path.Combine(_dst, Path.GetFileName(file)), true);
			foreach (string dir in Directory.GetDirectories(_src))
				CopyFolder(dir, Path.Combine(_dst, Path.GetFileName(dir)), _skipExtension);
		}
	}

	public static class SystemClipboard
	{
		public static string Text { get; private set; }
		public static void SetText(string _text) { Text = _text; }
	}

	public static class UndoManager
	{
		/// <summary>Runs the action; the stand-in keeps no undo history.</summary>
		public static void DoUndoableAction(string _name, object _resources, Action _action) { _action(); }
	}

	/// <summary>Strings from the Language/*.txt files (key=value lines) beside the program.</summary>
	public static class Language
	{
		private static Dictionary<string, string> s_strings;

		public static string GetString(string _key, params object[] _args)
		{
			if (s_strings == null)
			{
				s_strings = new Dictionary<string, string>();
				string dir = Path.Combine(AppContext.BaseDirectory, "Language");
				foreach (string line in Directory.Exists(dir) ? Directory.GetFiles(dir, "*.txt").SelectMany(File.ReadAllLines) : new string[0])
				{
					string[] pair = line.Split('=', 2);
					if (pair.Length == 2 && !line.StartsWith("#"))
						s_strings[pair[0].Trim()] = pair[1].Trim();
				}
			}
			if (_key == null || !s_strings.TryGetValue(_key, out string text))
				return _key;
			return _args == null || _args.Length == 0 ? text : string.Format(text, _args);
		}
	}

	/// <summary>Converts the text form of a setting to its type (enums by name, numbers invariant).</summary>
	public static class ValueText
	{
		public static object FromString(string _text, Type _type)
		{
			if (_type.IsEnum)
				return Enum.Parse(_type, _text, true);
			return _type == typeof(string) ? _text : Convert.ChangeType(_text, _type, CultureInfo.InvariantCulture);
		}

		public static string ToText(object _value)
		{
			return Convert.ToString(_value, CultureInfo.InvariantCulture);
		}
	}

	public static class MathHelper
	{
		public static double DegreesToRadians(float _degrees) { return _degrees * Math.PI / 180.0; }
	}

	public class point
	{
		public float x;
		public float y;
	}

	public class polygon
	{
		public List<point> Points { get; } = new List<point>();
	}

	public struct rect
	{
		public float x, y, w, h;

		public rect(float _x, float _y, float _w, float _h) { x = _x; y = _y; w = _w; h = _h; }

		public float left => x;
		public float top => y;
		public float right => x + w;
		public float bottom => y + h;
		public point Centre() { return new point { x = x + w * 0.5f, y = y + h * 0.5f }; }
	}
}

namespace SolbeTec.Core.Utils.Preferences
{
	public enum ePrefType { BOOL, INT, STRING, CHOICE }

	[AttributeUsage(AttributeTargets.Property)]
	public class PrefsAttribute : Attribute
	{
		public string Key { get; }
		public PrefsAttribute(string _key, int _order, string _description, string _localisedName, ePrefType _type, bool _hidden, bool _restart)
		{
			Key = _key;
		}
	}

	/// <summary>Preferences by key; Save writes them to preferences.json in a folder, which Register reads back.</summary>
	public static class PreferencesManager
	{
		private const string kFile = "preferences.json";
		private static readonly Dictionary<string, object> s_values = new Dictionary<string, object>();
		private static readonly Dictionary<Type, List<string>> s_registered = new Dictionary<Type, List<string>>();

		public static void Register(Type _settings)
		{
			object defaults = Activator.CreateInstance(_settings, true);
			string file = Path.Combine(MacroExpansion.Expand("${user_directory}"), kFile);
			var saved = File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) : new Dictionary<string, string>();
			var keys = new List<string>();
			foreach (PropertyInfo prop in _settings.GetProperties())
			{
				string key = prop.GetCustomAttribute<PrefsAttribute>()?.Key;
				if (key == null)
					continue;
				keys.Add(key);
				s_values[key] = saved.TryGetValue(key, out string text) ? ValueText.FromString(text, prop.PropertyType) : prop.GetValue(defaults);
			}
			s_registered[_settings] = keys;
		}

		public static void Unregister(Type _settings)
		{
			if (s_registered.Remove(_settings, out List<string> keys))
				keys.ForEach(_k => s_values.Remove(_k));
		}

		public static bool IsRegistered(string _key) { return s_values.ContainsKey(_key); }
		public static T Get<T>(string _key) { return (T)s_values[_key]; }
		public static void Set(string _key, object _value) { s_values[_key] = _value; }

		public static void Save(string _folder, bool _now)
		{
			string dir = MacroExpansion.Expand(_folder);
			Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, kFile), JsonSerializer.Serialize(s_values.ToDictionary(_p => _p.Key, _p => ValueText.ToText(_p.Value))));
		}
	}
}
