// Stand-in for the SolbeTec IDE: the inspector. It finds the InspectorResourceExt for its targets
// among the loaded assemblies, builds the plug-in's Inspector_<type> layout, binds each gadget to
// its property and writes input gadgets' values back. Plain working replacements, not the IDE's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Windows;
using SolbeTec.Plugins;
using SolbeTec.Resources;

namespace SolbeTec.Inspector
{
	public enum eInspectorCoalesceState { Single, Mixed }

	public delegate void InputValueChanged(string _value);

	public class InspectableAttribute : Attribute
	{
		public object InvocationTarget { get; }
		public PropertyInfo Property { get; }

		public InspectableAttribute(object _target, PropertyInfo _property)
		{
			InvocationTarget = _target;
			Property = _property;
		}
	}

	public interface IInspectorModule
	{
		void Deactivate(bool _deactivate);
		void DisableProperty(string _property, bool _disable);
		IEnumerable<InspectorCategory> GetCategoryGadgets();
	}

	public interface IInspectorPreviewGadget
	{
		GUIAlignmentInput PreviewHeight { get; }
		void SetSource(object _sourceObject);
	}

	public interface IInspectorRootGadget
	{
		bool IsExpanded { get; set; }
		bool IsNameGadget(GUIBase _gadget);
		void SetLocalisedNameAndTooltip(string _name, string _tooltip, params string[] _args);
		void SetNameAndTooltip(string _name, string _tooltip);
	}

	public interface IInspectorInputGadget
	{
		WeakEvent<InputValueChanged> OnValueChanged { get; }
		bool HookOnValueChanged { get; }
		eInspectorCoalesceState CurrentState { get; set; }
		void ChangeInspectorState(eInspectorCoalesceState _state);
		bool IsLengthyInputOperation { get; }
		string ValueToString();
		void ValueFromString(string _value);
	}

	public static class InspectorHelper
	{
		public static void BasicApplyInspectorState(GUIBase _gadget, eInspectorCoalesceState _state)
		{
			_gadget.Mixed = _state == eInspectorCoalesceState.Mixed;
		}
	}

	public abstract class InspectorResourceExt
	{
		public abstract Type SupportedType { get; }
		public virtual bool HasPreviewGadget => false;
		public virtual IInspectorPreviewGadget GetPreviewGadget(object _item, IInspectorModule _module) { return null; }
		public virtual ResourceBase EditorResource(object _target) { return _target as ResourceBase; }
		public virtual void Update(IInspectorModule _module, IList<object> _targets) { _module.Deactivate(false); }
	}

	/// <summary>A group of properties with an icon (its Image child named "icon").</summary>
	public class InspectorCategory : Grid
	{
		public Image CategoryIcon => FindGadget<Image>("icon", true);
	}

	/// <summary>A text input for one property: typing a value and Enter writes it back.</summary>
	public class InspectorInput : TextBox, IInspectorInputGadget
	{
		public WeakEvent<InputValueChanged> OnValueChanged { get; } = new WeakEvent<InputValueChanged>();
		public bool HookOnValueChanged => true;
		public eInspectorCoalesceState CurrentState { get; set; }
		public bool IsLengthyInputOperation => false;

		public InspectorInput() { OnTextEntered.DoEveryTime(_text => OnValueChanged.Throw(_text)); }

		public void ChangeInspectorState(eInspectorCoalesceState _state)
		{
			CurrentState = _state;
			InspectorHelper.BasicApplyInspectorState(this, _state);
		}

		public string ValueToString() { return Text; }
		public void ValueFromString(string _value) { Text = _value; }
	}

	public class InspectorWindow : Grid, IInspectorModule, IProvideIDE
	{
		private InspectorResourceExt m_ext;

		public bool Locked { get; set; }
		public ModulePackage Package { get; }
		public IList<object> Targets { get; private set; } = new List<object>();
		public GUIBase Content { get; private set; }
		public IInspectorPreviewGadget Preview { get; private set; }
		public bool IsDeactivated { get; private set; }
		public HashSet<string> DisabledProperties { get; } = new HashSet<string>();

		public InspectorWindow()
		{
			Package = new ModulePackage(new object[0], new WindowManager(this));
			Owner = this;
		}

		/// <summary>Shows the targets; targets already shown are only updated.</summary>
		public void Inspect(IEnumerable<object> _targets)
		{
			if (_targets.SequenceEqual(Targets) && Content != null)
			{
				m_ext?.Update(this, Targets);
				return;
			}
			Watch(false);
			Content?.Destroy();
			(Preview as GUIBase)?.Destroy();
			Content = null;
			Preview = null;
			m_ext = null;
			IsDeactivated = false;
			DisabledProperties.Clear();
			Targets = _targets.ToList();
			Watch(true);
			object first = Targets.FirstOrDefault();
			if (first == null)
				return;

			Content = LayoutManager.CreateLayout("Inspector_" + first.GetType().Name)?.FirstOrDefault() as GUIBase;
			if (Content != null)
			{
				AddChildGadget(Content);
				foreach (GUIBase gadget in Content.Descendants().Where(_g => _g.Bind != null).ToList())
					BindGadget(gadget, first.GetType().GetProperty(gadget.Bind));
			}

			m_ext = TypeFinder.Subclasses<InspectorResourceExt>().Select(_t => (InspectorResourceExt)Activator.CreateInstance(_t, true))
				.FirstOrDefault(_e => _e.SupportedType.IsInstanceOfType(first));
			m_ext?.Update(this, Targets);
			if (m_ext?.HasPreviewGadget == true)
			{
				Preview = m_ext.GetPreviewGadget(first, this);
				if (Preview is GUIBase preview)
					AddChildGadget(preview);
			}
		}

		private void BindGadget(GUIBase _gadget, PropertyInfo _prop)
		{
			_gadget.BindInspectable(new InspectableAttribute(Targets[0], _prop));
			_gadget.SetInspectableTargets(Targets);
			if (_gadget is IInspectorInputGadget input && _prop != null)
			{
				input.ValueFromString(ValueText.ToText(_prop.GetValue(Targets[0])));
				input.ChangeInspectorState(Targets.Select(_t => _prop.GetValue(_t)).Distinct().Count() > 1 ? eInspectorCoalesceState.Mixed : eInspectorCoalesceState.Single);
				if (input.HookOnValueChanged)
					input.OnValueChanged.DoEveryTime(_value =>
					{
						foreach (object target in Targets)
							_prop.SetValue(target, ValueText.FromString(_value, _prop.PropertyType));
					});
			}
		}

		private void Watch(bool _watch)
		{
			foreach (ResourceBase res in Targets.OfType<ResourceBase>())
				if (_watch)
					res.StartWatchingForChange(TargetChanged);
				else
					res.StopWatchingForChange(TargetChanged);
		}

		/// <summary>A shown target changed: updates the rules and re-reads each bound gadget's value.</summary>
		private void TargetChanged(object _sender, string _property)
		{
			m_ext?.Update(this, Targets);
			foreach (GUIBase gadget in Content?.Descendants().Where(_g => _g.Bind != null).ToList() ?? new List<GUIBase>())
			{
				PropertyInfo prop = Targets[0].GetType().GetProperty(gadget.Bind);
				if (prop != null && gadget is IInspectorInputGadget input)
					input.ValueFromString(ValueText.ToText(prop.GetValue(Targets[0])));
				else if (prop != null && gadget is SolbeTec.GUI.Gadgets.Inspector.InspectorAssetRefNew)
					gadget.FindGadget<SolbeTec.GUI.Gadgets.Resources.ResourceButton>("resource_button", false).Label = (prop.GetValue(Targets[0]) as ResourceBase)?.name;
			}
		}

		public override void Destroy()
		{
			Watch(false);
			base.Destroy();
		}

		/// <summary>Deactivates the input gadgets.</summary>
		public void Deactivate(bool _deactivate)
		{
			IsDeactivated = _deactivate;
			foreach (GUIBase input in Content?.Descendants().Where(_g => _g is IInspectorInputGadget).ToList() ?? new List<GUIBase>())
				input.Deactivated = _deactivate;
		}

		public void DisableProperty(string _property, bool _disable)
		{
			if (_disable)
				DisabledProperties.Add(_property);
			else
				DisabledProperties.Remove(_property);
		}

		public IEnumerable<InspectorCategory> GetCategoryGadgets()
		{
			return Content?.Descendants().OfType<InspectorCategory>().ToList() ?? new List<InspectorCategory>();
		}
	}

	public static class InspectorManager
	{
		public static Dictionary<InspectorWindow, GUIBase> OpenInspectors { get; } = new Dictionary<InspectorWindow, GUIBase>();
		public static int SuppressCount { get; private set; }
		public static InspectorWindow Current => OpenInspectors.Keys.FirstOrDefault(_i => !_i.Locked);

		public static InspectorWindow Open()
		{
			var inspector = new InspectorWindow { Name = "inspector" };
			OpenInspectors[inspector] = inspector;
			return inspector;
		}

		/// <summary>Counts the requests to keep the inspector from following the resource tree.</summary>
		public static void SuppressInspect() { SuppressCount++; }

		public static void InspectMultiple(IEnumerable<object> _targets) { Current?.Inspect(_targets); }
	}
}

namespace SolbeTec.GUI.Gadgets.Resources
{
	/// <summary>Picks a resource: the list from ProvideListItems, then the project's resources of its
	/// type that pass FilterFunction.</summary>
	public class ResourceButton : Button
	{
		public bool HasDefault { get; set; } = true;
		public bool AllowDrag { get; set; } = true;
		public string ResourceTypeName { get; set; }
		public Func<List<ListViewItem>> ProvideListItems { get; set; }
		public Func<ResourceBase, bool> FilterFunction { get; set; }
		public Action<ResourceBase> SelectResourceDelegate { get; set; }
		public Func<ResourceBase, bool> ShowResourceContextMenu { get; set; }
		public string LocalisedLabel { get; set; }
		public string Label { get; set; }
		public string Caption => LocalisedLabel != null ? Language.GetString(LocalisedLabel) : Label;

		public List<ListViewItem> ListItems()
		{
			var items = ProvideListItems?.Invoke() ?? new List<ListViewItem>();
			if (HasDefault)
				items.Insert(0, new ListViewItem(null, "ListViewExplorer_None"));
			items.AddRange(ProjectManager.Current?.GetResourcesByType<ResourceBase>()
				.Where(_r => _r.GetType().Name == ResourceTypeName && (FilterFunction?.Invoke(_r) ?? true))
				.Select(_r => new ListViewItem(null, null, _r.name) { Tag = _r }) ?? new ListViewItem[0]);
			return items;
		}

		/// <summary>The user choosing an entry by its text.</summary>
		public bool Pick(string _text)
		{
			ListViewItem item = ListItems().FirstOrDefault(_i => _i.Text == _text);
			if (item == null || Deactivated)
				return false;
			SelectResourceDelegate?.Invoke(item.Tag as ResourceBase);
			return true;
		}
	}
}

namespace SolbeTec.GUI.Gadgets.Inspector
{
	/// <summary>A resource reference input: picking sets the bound property on every target.</summary>
	public class InspectorAssetRefNew : Grid
	{
		protected SolbeTec.GUI.Gadgets.Resources.ResourceButton m_resourceButton;

		public InspectorAssetRefNew()
		{
			m_resourceButton = new SolbeTec.GUI.Gadgets.Resources.ResourceButton { Name = "resource_button" };
			AddChildGadget(m_resourceButton);
		}

		public override void BindInspectable(SolbeTec.Inspector.InspectableAttribute _inspectable, bool _recurse = true)
		{
			base.BindInspectable(_inspectable, _recurse);
			PropertyInfo prop = _inspectable.Property;
			m_resourceButton.ResourceTypeName = prop.PropertyType.Name;
			m_resourceButton.Label = (prop.GetValue(_inspectable.InvocationTarget) as ResourceBase)?.name;
			m_resourceButton.SelectResourceDelegate = _res =>
			{
				foreach (object target in InspectableInvocationTargets)
					prop.SetValue(target, _res);
				m_resourceButton.Label = _res?.name;
			};
		}
	}
}
