// Stand-in for the SolbeTec IDE: its resource and project model. A project is one hand-writable
// JSON file; references between resources are written as names. Plain working replacements, not
// the IDE's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.Plugins;

namespace SolbeTec.Resources
{
	public enum ePSysEmitterShape { Rectangle, Ellipse, Diamond, Line }
	public enum ePSysDistribution { Linear, Gaussian, Inverse }
	public enum ePSysEmitMode { Stream, Burst }
	public enum ePSysDrawOrder { Oldest, Newest }
	public enum ePSEmitterTimeUnits { Seconds, Frames }

	public enum ePSysTexture
	{
		None = -1,
		SHAPE_PIXEL, SHAPE_DISK, SHAPE_SQUARE, SHAPE_LINE, SHAPE_STAR, SHAPE_CIRCLE, SHAPE_RING,
		SHAPE_SPHERE, SHAPE_FLARE, SHAPE_SPARK, SHAPE_EXPLOSION, SHAPE_CLOUD, SHAPE_SMOKE, SHAPE_SNOW
	}

	/// <summary>A setting that a linked emitter shares with the library emitter it links to.</summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class LinkedPropertyAttribute : Attribute { }

	public interface IResourceContainer { }

	public delegate void ResourceChanged(object _sender, string _property);

	public class ResourceList<T> : List<T>
	{
		public ResourceList(IEnumerable<T> _items) : base(_items) { }
	}

	public class ResourceBookmark
	{
		public object _gadget;
		public object _owner;
		public ResourceBase _resourceId;
	}

	/// <summary>A resource: its settings by property name; every set tells the watchers of it and of its parents.</summary>
	public class ResourceBase
	{
		private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
		private readonly List<ResourceChanged> m_watchers = new List<ResourceChanged>();

		public GMProject project;
		public object parent;
		public event Action<object> OnDeleted;

		public string name { get { return Get<string>(); } set { Set(value); } }

		internal IEnumerable<KeyValuePair<string, object>> Values => m_values;

		protected virtual object DefaultOf(string _property) { return null; }
		internal virtual object Read(string _property) { return m_values.TryGetValue(_property, out object value) ? value : DefaultOf(_property); }
		internal virtual void Write(string _property, object _value) { m_values[_property] = _value; }

		protected T Get<T>([CallerMemberName] string _property = null)
		{
			object value = Read(_property);
			return value == null ? default(T) : (T)value;
		}

		protected void Set(object _value, [CallerMemberName] string _property = null)
		{
			Write(_property, _value);
			Changed(_property);
		}

		public void Changed(string _property)
		{
			for (ResourceBase res = this; res != null; res = res.parent as ResourceBase)
				foreach (ResourceChanged watcher in res.m_watchers.ToList())
					watcher(this, _property);
		}

		public void StartWatchingForChange(ResourceChanged _handler, object _tag = null) { m_watchers.Add(_handler); }
		public void StopWatchingForChange(ResourceChanged _handler, object _tag = null) { m_watchers.Remove(_handler); }

		/// <summary>Copies another resource's settings over this one's.</summary>
		public void CopyValuesFrom(ResourceBase _other)
		{
			foreach (var pair in _other.m_values)
				m_values[pair.Key] = pair.Value;
		}

		/// <summary>A new resource of the same type with the same settings.</summary>
		public virtual ResourceBase Duplicate(bool _deep, GMProject _project)
		{
			var copy = (ResourceBase)Activator.CreateInstance(GetType());
			copy.CopyValuesFrom(this);
			copy.project = _project;
			return copy;
		}

		/// <summary>Takes the original's settings that the duplicate doesn't hold.</summary>
		public virtual void PostDuplicate(ResourceBase _original)
		{
			foreach (var pair in _original.m_values)
				m_values.TryAdd(pair.Key, pair.Value);
		}

		public virtual void PostDeserialise(GMProject _project) { project = _project; }

		public T adapter<T>() { return (T)Activator.CreateInstance(typeof(T), this); }

		internal void RaiseDeleted() { OnDeleted?.Invoke(this); }
	}

	public class GMPSEmitter : ResourceBase
	{
		private static readonly Dictionary<string, object> s_defaults = new Dictionary<string, object>
		{
			["enabled"] = true, ["editorDrawShape"] = true, ["editorColour"] = 0xFFFFFFFFu,
			["regionW"] = 64f, ["regionH"] = 64f, ["emitCount"] = 2,
			["emitDelayUnits"] = ePSEmitterTimeUnits.Frames, ["emitIntervalUnits"] = ePSEmitterTimeUnits.Frames,
			["texture"] = ePSysTexture.SHAPE_PIXEL, ["sizeMin"] = 1f, ["sizeMax"] = 1f, ["scaleX"] = 1f, ["scaleY"] = 1f,
			["speedMin"] = 1f, ["speedMax"] = 2f, ["directionMax"] = 360f,
			["startColour"] = 0xFFFFFFFFu, ["midColour"] = 0xFFFFFFFFu, ["endColour"] = 0xFFFFFFFFu,
			["lifetimeMin"] = 60f, ["lifetimeMax"] = 80f,
		};

		private static readonly HashSet<string> s_linked = typeof(GMPSEmitter).GetProperties()
			.Where(_p => _p.IsDefined(typeof(LinkedPropertyAttribute))).Select(_p => _p.Name).ToHashSet();

		protected override object DefaultOf(string _property) { return s_defaults.GetValueOrDefault(_property); }

		/// <summary>A linked emitter reads and writes its linked settings in the library emitter.</summary>
		internal override object Read(string _property)
		{
			return s_linked.Contains(_property) && linkedEmitter != null ? linkedEmitter.Read(_property) : base.Read(_property);
		}

		internal override void Write(string _property, object _value)
		{
			if (s_linked.Contains(_property) && linkedEmitter != null)
				linkedEmitter.Write(_property, _value);
			else
				base.Write(_property, _value);
		}

		/// <summary>Takes another emitter's linked settings into this emitter's own.</summary>
		internal void CopyLinkedFrom(GMPSEmitter _other)
		{
			foreach (string property in s_linked)
				base.Write(property, _other.Read(property));
		}

		public GMPSEmitter linkedEmitter { get { return Get<GMPSEmitter>(); } set { Set(value); } }
		public bool IsLinkedEmitter => linkedEmitter != null;
		/// <summary>It belongs to the read-only preset project.</summary>
		public bool IsGMPreset => project?.isReadOnly == true;
		public string GMPresetName { get { return Get<string>(); } set { Set(value); } }

		public bool enabled { get { return Get<bool>(); } set { Set(value); } }
		public bool locked { get { return Get<bool>(); } set { Set(value); } }
		public bool editorDrawShape { get { return Get<bool>(); } set { Set(value); } }
		public uint editorColour { get { return Get<uint>(); } set { Set(value); } }
		public ePSysEmitMode mode { get { return Get<ePSysEmitMode>(); } set { Set(value); } }
		public ePSysEmitterShape shape { get { return Get<ePSysEmitterShape>(); } set { Set(value); } }
		public ePSysDistribution distribution { get { return Get<ePSysDistribution>(); } set { Set(value); } }
		public float regionX { get { return Get<float>(); } set { Set(value); } }
		public float regionY { get { return Get<float>(); } set { Set(value); } }
		public float regionW { get { return Get<float>(); } set { Set(value); } }
		public float regionH { get { return Get<float>(); } set { Set(value); } }
		public int emitCount { get { return Get<int>(); } set { Set(value); } }
		public float emitDelayMin { get { return Get<float>(); } set { Set(value); } }
		public float emitDelayMax { get { return Get<float>(); } set { Set(value); } }
		public ePSEmitterTimeUnits emitDelayUnits { get { return Get<ePSEmitterTimeUnits>(); } set { Set(value); } }
		public float emitIntervalMin { get { return Get<float>(); } set { Set(value); } }
		public float emitIntervalMax { get { return Get<float>(); } set { Set(value); } }
		public ePSEmitterTimeUnits emitIntervalUnits { get { return Get<ePSEmitterTimeUnits>(); } set { Set(value); } }

		[LinkedProperty] public ePSysTexture texture { get { return Get<ePSysTexture>(); } set { Set(value); } }
		[LinkedProperty] public GMSprite spriteId { get { return Get<GMSprite>(); } set { Set(value); } }
		[LinkedProperty] public bool spriteAnimate { get { return Get<bool>(); } set { Set(value); } }
		[LinkedProperty] public bool spriteStretch { get { return Get<bool>(); } set { Set(value); } }
		[LinkedProperty] public bool spriteRandom { get { return Get<bool>(); } set { Set(value); } }
		[LinkedProperty] public float headPosition { get { return Get<float>(); } set { Set(value); } }
		[LinkedProperty] public float sizeMin { get { return Get<float>(); } set { Set(value); } }
		[LinkedProperty] public float sizeMax { get { return Get<float>(); } set { Set(value); } }
		[LinkedProperty] public float sizeIncrease { get { return Get<float>(); } set { Set(value); } }
		[LinkedProperty] public float sizeWiggle { get { return Get<float>(); } set { Set(value); } }
		[LinkedProperty] public float scaleX { get { return Get<float>(); } set { Set(value); } }
		[LinkedProperty] public float scaleY { get { return Get<float>(); } set { Set(value); } }
		[LinkedProperty] public float speedMin { get { return Get<float>(); } set { Set(value); } }
		[LinkedProperty] public float speedMax { get { return Get<float>(); } set { Set(value); } }
		[LinkedProperty] public float speedIncrease { get { return Get<float>(); } set { Set(value); } }
		[LinkedProperty] public float speedWiggle { get { return Get<float>(); } set { Set(value); } }
		[LinkedProperty] public float directionMin { get { return Get<float>(); } set { Set(value); } }
		[LinkedProperty] public float directionMax { get { return Get<float>(); } set { Set(value); } }
		[LinkedProperty] public float directionIncrease { get { return Get<float>(); } set { Set(value); } }
		[LinkedProperty] public float directionWiggle { get { return Get<float>(); } set { Set(value); } }
		[LinkedProperty] public float gravityForce { get { return Get<float>(); } set { Set(value); } }
		[LinkedProperty] public float gravityDirection { get { return Get<float>(); } set { Set(value); } }
		[LinkedProperty] public float orientationMin { get { return Get<float>(); } set { Set(value); } }
		[LinkedProperty] public float orientationMax { get { return Get<float>(); } set { Set(value); } }
		[LinkedProperty] public float orientationIncrease { get { return Get<float>(); } set { Set(value); } }
		[LinkedProperty] public float orientationWiggle { get { return Get<float>(); } set { Set(value); } }
		[LinkedProperty] public bool orientationRelative { get { return Get<bool>(); } set { Set(value); } }
		[LinkedProperty] public uint startColour { get { return Get<uint>(); } set { Set(value); } }
		[LinkedProperty] public uint midColour { get { return Get<uint>(); } set { Set(value); } }
		[LinkedProperty] public uint endColour { get { return Get<uint>(); } set { Set(value); } }
		[LinkedProperty] public bool additiveBlend { get { return Get<bool>(); } set { Set(value); } }
		[LinkedProperty] public float lifetimeMin { get { return Get<float>(); } set { Set(value); } }
		[LinkedProperty] public float lifetimeMax { get { return Get<float>(); } set { Set(value); } }
		[LinkedProperty] public int spawnOnDeathCount { get { return Get<int>(); } set { Set(value); } }
		[LinkedProperty] public string spawnOnDeathGMPreset { get { return Get<string>(); } set { Set(value); } }
		[LinkedProperty] public int spawnOnUpdateCount { get { return Get<int>(); } set { Set(value); } }
		[LinkedProperty] public string spawnOnUpdateGMPreset { get { return Get<string>(); } set { Set(value); } }

		/// <summary>A built-in preset as spawn target also keeps its name in spawnOnDeathGMPreset.</summary>
		[LinkedProperty] public GMPSEmitter spawnOnDeathId
		{
			get { return Get<GMPSEmitter>(); }
			set { Set(value); spawnOnDeathGMPreset = value?.IsGMPreset == true ? value.name : null; }
		}

		[LinkedProperty] public GMPSEmitter spawnOnUpdateId
		{
			get { return Get<GMPSEmitter>(); }
			set { Set(value); spawnOnUpdateGMPreset = value?.IsGMPreset == true ? value.name : null; }
		}
	}

	public class GMParticleSystem : ResourceBase, ICanvasSettings
	{
		public List<GMPSEmitter> emitters { get; } = new List<GMPSEmitter>();

		public ePSysDrawOrder drawOrder { get { return Get<ePSysDrawOrder>(); } set { Set(value); } }
		public bool showBackdrop { get { return Get<bool>(); } set { Set(value); } }
		public bool showBackdropImage { get { return Get<bool>(); } set { Set(value); } }
		public string backdropImagePath { get { return Get<string>(); } set { Set(value); } }
		public float backdropXOffset { get { return Get<float>(); } set { Set(value); } }
		public float backdropYOffset { get { return Get<float>(); } set { Set(value); } }
		public float backdropWidth { get { return Get<float>(); } set { Set(value); } }
		public float backdropHeight { get { return Get<float>(); } set { Set(value); } }

		public GMPSEmitter AddEmitter(string _name, int _index)
		{
			return AddEmitter(new GMPSEmitter { name = _name }, _index);
		}

		public GMPSEmitter AddEmitter(GMPSEmitter _emitter, int _index)
		{
			_emitter.parent = this;
			_emitter.project = project;
			emitters.Insert(Math.Clamp(_index, 0, emitters.Count), _emitter);
			Changed("emitters");
			return _emitter;
		}

		public void RemoveEmitter(GMPSEmitter _emitter)
		{
			if (emitters.Remove(_emitter))
				Changed("emitters");
		}

		public void ReorderEmitters(IList<GMPSEmitter> _order)
		{
			emitters.Clear();
			emitters.AddRange(_order);
			Changed("emitters");
		}

		/// <summary>Copies the emitter into the project's library under the name (replacing a library
		/// emitter of that name, in any case) and links the emitter to it.</summary>
		public void LinkEmitter(GMPSEmitter _emitter, string _name)
		{
			GMPSEmitter library = project.LibraryEmitters.Find(_e => string.Equals(_e.name, _name, StringComparison.OrdinalIgnoreCase));
			if (library == null)
			{
				library = new GMPSEmitter { name = _name };
				ProjectManager.AddResourceToProject(project, library, project);
			}
			library.CopyValuesFrom(_emitter);
			library.name = _name;
			_emitter.linkedEmitter = library;
		}

		/// <summary>The emitter takes the linked settings back and drops the link.</summary>
		public bool UnlinkEmitter(GMPSEmitter _emitter)
		{
			if (!_emitter.IsLinkedEmitter)
				return false;
			_emitter.CopyLinkedFrom(_emitter.linkedEmitter);
			_emitter.linkedEmitter = null;
			return true;
		}

		/// <summary>Copies a built-in preset's settings in and remembers its name, or links to a
		/// project library emitter.</summary>
		public bool ApplyPresetEmitter(GMPSEmitter _emitter, GMPSEmitter _preset)
		{
			if (_preset.IsGMPreset)
			{
				_emitter.linkedEmitter = null;
				_emitter.CopyLinkedFrom(_preset);
				_emitter.GMPresetName = _preset.name;
			}
			else
			{
				_emitter.linkedEmitter = _preset;
			}
			Changed("PresetApplied");
			return true;
		}

		/// <summary>The box around the emitters' regions (y grows downwards, so bottom is the largest y).</summary>
		public void GetBounds(out float _left, out float _bottom, out float _right, out float _top)
		{
			_left = _bottom = _right = _top = 0;
			if (!emitters.Any())
				return;
			_left = emitters.Min(_e => _e.regionX - _e.regionW * 0.5f);
			_right = emitters.Max(_e => _e.regionX + _e.regionW * 0.5f);
			_top = emitters.Min(_e => _e.regionY - _e.regionH * 0.5f);
			_bottom = emitters.Max(_e => _e.regionY + _e.regionH * 0.5f);
		}
	}

	public class SpriteSequence
	{
		public float length;
	}

	/// <summary>A sprite: its frames are the PNG files in its folder (sprites/NAME) in the project.</summary>
	public class GMSprite : ResourceBase
	{
		public List<string> Frames { get; private set; } = new List<string>();
		public float xorigin { get { return Get<float>(); } set { Set(value); } }
		public float yorigin { get { return Get<float>(); } set { Set(value); } }
		public string textureGroupId { get { return Get<string>(); } set { Set(value); } }
		public SpriteSequence sequence => new SpriteSequence { length = Frames.Count };

		public string GetDirectory() { return "sprites/" + name; }

		public override void PostDeserialise(GMProject _project)
		{
			base.PostDeserialise(_project);
			string dir = Path.Combine(_project.Directory, GetDirectory());
			Frames = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.png").Select(Path.GetFileName).OrderBy(_f => _f).ToList() : new List<string>();
		}
	}

	public class GMSpriteFrame : ResourceBase
	{
		public GMSprite Sprite { get; }
		public int Index { get; }

		public GMSpriteFrame(GMSprite _sprite, int _index)
		{
			Sprite = _sprite;
			Index = _index;
		}
	}

	public class GMSpriteAdapter
	{
		private readonly GMSprite m_sprite;
		public GMSpriteAdapter(GMSprite _sprite) { m_sprite = _sprite; }

		public GMSpriteFrame GetFrameAtHead(int _index)
		{
			return _index >= 0 && _index < m_sprite.Frames.Count ? new GMSpriteFrame(m_sprite, _index) : null;
		}
	}

	public class GMSpriteFrameAdapter
	{
		private readonly GMSpriteFrame m_frame;
		public GMSpriteFrameAdapter(GMSpriteFrame _frame) { m_frame = _frame; }

		public string GetCompositePath()
		{
			return Path.Combine(m_frame.Sprite.project.Directory, m_frame.Sprite.GetDirectory(), m_frame.Sprite.Frames[m_frame.Index]);
		}
	}

	public class ProjectPath
	{
		public string String { get; }
		public ProjectPath(string _path) { String = _path; }
		public static implicit operator ProjectPath(string _path) { return new ProjectPath(_path); }
	}

	public class ProjectWatcher
	{
		public HashSet<ResourceBase> Ignored { get; } = new HashSet<ResourceBase>();
		public void IgnoreResource(ResourceBase _res) { Ignored.Add(_res); }
		public void UnignoreResource(ResourceBase _res) { Ignored.Remove(_res); }
	}

	public class GMProject : IResourceContainer
	{
		public string name;
		public bool isReadOnly;
		public ProjectPath pathToYYP;
		public List<ResourceBase> resources { get; } = new List<ResourceBase>();
		public ProjectWatcher Watcher { get; } = new ProjectWatcher();

		public string Directory => Path.GetDirectoryName(pathToYYP.String);
		/// <summary>The project's emitters that stand alone.</summary>
		public ResourceList<GMPSEmitter> LibraryEmitters => new ResourceList<GMPSEmitter>(resources.OfType<GMPSEmitter>());
		/// <summary>Every resource, with the emitters inside the particle systems.</summary>
		public IEnumerable<ResourceBase> AllResources => resources.Concat(resources.OfType<GMParticleSystem>().SelectMany(_s => _s.emitters)).ToList();

		public string GetPath() { return name + ".yyp"; }

		public ResourceBase FindResourceByName(string _name, Type _type)
		{
			return resources.FirstOrDefault(_r => _r.name == _name && (_type == null || _type.IsInstanceOfType(_r)));
		}

		public IEnumerable<T> GetResourcesByType<T>() { return AllResources.OfType<T>().ToList(); }

		/// <summary>Copies a resource's folder from one project folder to another, under its new name.</summary>
		public static void CopyResourceFiles(ResourceBase _res, string _srcDir, string _dstDir, string _oldName)
		{
			if (_res is GMSprite sprite)
				FileIO.CopyFolder(Path.Combine(_srcDir, "sprites", _oldName), Path.Combine(_dstDir, sprite.GetDirectory()), null);
		}
	}

	public static class ProjectInfo
	{
		public static GMProject Current => ProjectManager.Current;
	}

	/// <summary>Loads and saves projects as JSON: {"resources": [{"resourceType": "GMSprite", "name": ...,
	/// settings...}, ...]}; a particle system holds its emitters in "emitters".</summary>
	public static class ProjectManager
	{
		public static GMProject Current { get; private set; }

		public static void LoadProject(string _path, Action<GMProject, bool> _done, bool _makeCurrent)
		{
			GMProject project;
			try
			{
				project = Read(_path);
			}
			catch (Exception e) when (e is IOException || e is System.Text.Json.JsonException || e is ArgumentException || e is FormatException || e is InvalidOperationException)
			{
				Log.WriteLine(eLog.error, "Failed to load {0}: {1}", _path, e.Message);
				_done(null, false);
				return;
			}
			if (_makeCurrent)
				Current = project;
			_done(project, true);
			if (_makeCurrent)
				Command.execute("load_project_end");
		}

		public static void CloseProject()
		{
			IDE.OnProjectClosed.Throw();
			Current = null;
		}

		public static void SaveProject(GMProject _project, Action<GMProject, bool> _done, bool _now)
		{
			Directory.CreateDirectory(_project.Directory);
			var root = new JsonObject { ["resources"] = new JsonArray(_project.resources.Select(WriteResource).ToArray()) };
			File.WriteAllText(_project.pathToYYP.String, root.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
			_done?.Invoke(_project, true);
		}

		public static bool AddResourceToProject(GMProject _project, ResourceBase _res, IResourceContainer _container, bool _copyFiles = false)
		{
			if (_project == null || _res == null || _project.FindResourceByName(_res.name, _res.GetType()) != null)
				return false;
			_project.resources.Add(_res);
			_res.project = _project;
			_res.parent = _container;
			return true;
		}

		public static void DeleteResource(ResourceBase _res)
		{
			if (_res.project?.resources.Remove(_res) == true)
				_res.RaiseDeleted();
		}

		private static JsonNode WriteResource(ResourceBase _res)
		{
			var node = new JsonObject { ["resourceType"] = _res.GetType().Name };
			foreach (var pair in _res.Values)
			{
				node[pair.Key] = pair.Value switch
				{
					null => null,
					ResourceBase res => (JsonNode)res.name,
					bool b => (JsonNode)b,
					string s => (JsonNode)s,
					Enum e => (JsonNode)e.ToString(),
					_ => (JsonNode)Convert.ToDouble(pair.Value),
				};
			}
			if (_res is GMParticleSystem system)
				node["emitters"] = new JsonArray(system.emitters.Select(WriteResource).ToArray());
			return node;
		}

		private static GMProject Read(string _path)
		{
			var project = new GMProject { name = Path.GetFileNameWithoutExtension(_path), pathToYYP = _path };
			var references = new List<(ResourceBase res, PropertyInfo prop, string target)>();
			foreach (JsonNode node in JsonNode.Parse(File.ReadAllText(_path))["resources"].AsArray())
				project.resources.Add(ReadResource(node, project, project, references));
			foreach (var (res, prop, target) in references)
			{
				ResourceBase found = (res.parent as GMParticleSystem)?.emitters.FirstOrDefault(_e => _e.name == target)
					?? project.FindResourceByName(target, prop.PropertyType);
				if (found != null)
					prop.SetValue(res, found);
			}
			foreach (ResourceBase res in project.AllResources)
				res.PostDeserialise(project);
			return project;
		}

		private static ResourceBase ReadResource(JsonNode _node, GMProject _project, object _parent, List<(ResourceBase, PropertyInfo, string)> _references)
		{
			Type type = typeof(ResourceBase).Assembly.GetType("SolbeTec.Resources." + ((string)_node["resourceType"] ?? "GMPSEmitter"), true);
			var res = (ResourceBase)Activator.CreateInstance(type);
			res.project = _project;
			res.parent = _parent;
			foreach (var pair in _node.AsObject())
			{
				if (pair.Key == "resourceType" || pair.Value == null)
					continue;
				if (pair.Key == "emitters")
				{
					foreach (JsonNode emitter in pair.Value.AsArray())
						((GMParticleSystem)res).emitters.Add((GMPSEmitter)ReadResource(emitter, _project, res, _references));
					continue;
				}
				PropertyInfo prop = type.GetProperty(pair.Key) ?? throw new FormatException("unknown setting " + pair.Key);
				if (typeof(ResourceBase).IsAssignableFrom(prop.PropertyType))
					_references.Add((res, prop, pair.Value.ToString()));
				else
					prop.SetValue(res, ValueText.FromString(pair.Value.ToString(), prop.PropertyType));
			}
			return res;
		}
	}
}
