// Stand-in for the SolbeTec IDE: its GUI toolkit as an object tree without drawing, the window
// manager, layouts built from the plug-in's XML views, dialogs and menus. Plain working
// replacements, not the IDE's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Graphics;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Inspector;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins;

namespace SolbeTec.GUI
{
	public interface IGadget
	{
		string Name { get; }
	}

	[Flags]
	public enum eMouseButtons { None = 0, Left = 1, Right = 2 }

	public enum eSnappableWidgetOrientation { Floating, LEFT, RIGHT, TOP, BOTTOM }

	public delegate void SnappableOrientationChanged(eSnappableWidgetOrientation _orientation);

	public class GUILayout
	{
		public float ClipOffsetX { get; set; }
		public float ClipOffsetY { get; set; }
		public float ClipScale { get; set; } = 1;
	}

	public class GUIBase : IGadget
	{
		public string Name { get; set; }
		public string StyleName { get; set; }
		public object Tag { get; set; }
		public GUIBase parent;
		public List<GUIBase> Children { get; } = new List<GUIBase>();

		/// <summary>The property that a layout's bind attribute names.</summary>
		public string Bind { get; set; }
		public object BoundObject { get; private set; }
		public IEnumerable<object> InspectableInvocationTargets { get; private set; } = new object[0];

		protected bool m_deactivated;
		public virtual bool Deactivated { get { return m_deactivated; } set { m_deactivated = value; } }
		public bool HandleMouseEvents { get; set; }
		public bool RequestDisabled { get; set; }
		public bool RequireRender { get; set; }
		public bool AllowInspectableBinding { get; set; }
		public bool Mixed { get; set; }
		public bool Destroyed { get; private set; }
		public string ToolTipLocalisationCaption { get; set; }
		public GUIAlignmentInput Left { get; set; }
		public GUIAlignmentInput Right { get; set; }
		public GUIAlignmentInput Width { get; set; }
		public GUIAlignmentInput Height { get; set; }

		private object m_owner;
		/// <summary>The module that owns this gadget: its own, or its parent's.</summary>
		public object Owner { get { return m_owner ?? parent?.Owner; } set { m_owner = value; } }

		public WeakEvent<Action<GUIBase>> OnDestroyed { get; } = new WeakEvent<Action<GUIBase>>();
		public WeakEvent<Action<bool>> OnFocus { get; } = new WeakEvent<Action<bool>>();
		public WeakEvent<Action<float, float, eMouseButtons>> OnMouseDown { get; } = new WeakEvent<Action<float, float, eMouseButtons>>();
		public WeakEvent<Action> OnLayoutCreated { get; } = new WeakEvent<Action>();
		public WeakEvent<Action<bool, rect, rect>> OnLayoutUpdate { get; } = new WeakEvent<Action<bool, rect, rect>>();

		public void AddChildGadget(GUIBase _child, int _index = -1)
		{
			_child.RemoveFromParent();
			_child.parent = this;
			Children.Insert(_index < 0 ? Children.Count : _index, _child);
		}

		public void RemoveFromParent()
		{
			parent?.Children.Remove(this);
			parent = null;
		}

		public IEnumerable<GUIBase> Descendants()
		{
			return Children.SelectMany(_c => new[] { _c }.Concat(_c.Descendants()));
		}

		public GUIBase FindGadget(string _name, bool _recurse)
		{
			return (_recurse ? Descendants() : Children).FirstOrDefault(_g => _g.Name == _name);
		}

		public T FindGadget<T>(string _name, bool _recurse) where T : GUIBase
		{
			return (_recurse ? Descendants() : Children).OfType<T>().FirstOrDefault(_g => _g.Name == _name);
		}

		public void AddLayout(string _layoutId)
		{
			foreach (GUIBase gadget in LayoutManager.CreateLayout(_layoutId) ?? new List<IGadget>())
				AddChildGadget(gadget);
		}

		public void BindModelObject(object _model)
		{
			BoundObject = _model;
			Children.ForEach(_c => _c.BindModelObject(_model));
		}

		public void UnbindModelObject() { BindModelObject(null); }

		public virtual void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
		{
			if (_recurse)
				Children.ForEach(_c => _c.BindInspectable(_inspectable, _recurse));
		}

		public virtual void SetInspectableTargets(IEnumerable<object> _objects, bool _recurse = true)
		{
			InspectableInvocationTargets = _objects.ToList();
			if (_recurse)
				Children.ForEach(_c => _c.SetInspectableTargets(_objects, _recurse));
		}

		public IProvideIDE FindOwnerModule() { return Owner as IProvideIDE; }

		public virtual void Destroy()
		{
			if (Destroyed)
				return;
			Destroyed = true;
			WindowManager.LoseFocus(this);
			Children.ToList().ForEach(_c => _c.Destroy());
			OnDestroyed.Throw(this);
			RemoveFromParent();
		}

		/// <summary>A left click: gadgets that handle the mouse get a mouse-down; the click focuses them.</summary>
		public virtual void Click()
		{
			WindowManager.Focus(this);
			if (HandleMouseEvents)
				OnMouseDown.Throw(0f, 0f, eMouseButtons.Left);
		}

		public void RightClick() { OnMouseDown.Throw(0f, 0f, eMouseButtons.Right); }
	}

	public interface IWindowInterface
	{
		List<IGadget> CreateLayout(string _name);
		void SetFocus(GUIBase _gadget, bool _focus, bool _a = false, bool _b = false);
		TabItem CurrentWorkspace { get; }
		TabItem OpenDesktopTab(string _title, bool _focus);
		GUIBase ActiveGadget { get; }
		Window ActiveWindow { get; }
		void AddWindow(Window _window);
	}

	/// <summary>The desktop's tabs, its open windows and the focus; one instance per module.</summary>
	public class WindowManager : IWindowInterface
	{
		public static TabControl Desktop { get; } = new TabControl();
		public static List<Window> Windows { get; } = new List<Window>();
		public static GUIBase Focused { get; private set; }
		public static WeakEvent<Action<TimeSpan>> OnProcess { get; } = new WeakEvent<Action<TimeSpan>>();
		public static WeakEvent<Action> OnPostLayout { get; } = new WeakEvent<Action>();
		/// <summary>The area that a tab's gadgets are laid out in.</summary>
		public static rect Screen { get; } = new rect(0, 0, 800, 600);

		private readonly object m_module;

		public WindowManager(object _module) { m_module = _module; }

		/// <summary>The workspace tab that new tabs go into; the stand-in's desktop has none.</summary>
		public TabItem CurrentWorkspace { get; set; }
		public GUIBase ActiveGadget => Focused;
		public Window ActiveWindow => Windows.LastOrDefault();

		public List<IGadget> CreateLayout(string _name) { return LayoutManager.CreateLayout(_name); }

		public void SetFocus(GUIBase _gadget, bool _focus, bool _a = false, bool _b = false) { Focus(_gadget); }

		public TabItem OpenDesktopTab(string _title, bool _focus)
		{
			var tab = new TabItem { Owner = m_module, Name = _title };
			tab.TitleLabel.Caption = _title;
			Desktop.AddTab(tab);
			if (_focus)
				Focus(tab);
			return tab;
		}

		public void AddWindow(Window _window)
		{
			_window.Owner = _window.Owner ?? m_module;
			Windows.Add(_window);
		}

		/// <summary>Focuses a gadget: it and its parents get a focus event; a gadget in a tab makes that tab the active one.</summary>
		public static void Focus(GUIBase _gadget)
		{
			Focused = _gadget;
			for (GUIBase g = _gadget; g != null; g = g.parent)
			{
				if (g is TabItem tab)
					Desktop.Activate(tab);
				g.OnFocus.Throw(true);
			}
		}

		/// <summary>A destroyed gadget passes the focus to its parent, a closed window to the active tab.</summary>
		internal static void LoseFocus(GUIBase _gadget)
		{
			if (Focused == _gadget)
				Focused = _gadget.parent ?? Desktop.ActiveTab;
		}

		/// <summary>One frame of the IDE: process, lay out, then render the focused tab and the inspector.</summary>
		public static void RunFrame(TimeSpan _delta)
		{
			IDE.DeltaTime = _delta;
			OnProcess.Throw(_delta);
			foreach (GUIBase g in Desktop.ActiveTab?.Descendants().ToList() ?? new List<GUIBase>())
				g.OnLayoutUpdate.Throw(true, Screen, Screen);
			OnPostLayout.Throw();
			Renderer.BeginFrame();
			Desktop.ActiveTab?.Descendants().OfType<SequenceCanvas>().ToList().ForEach(_c => _c.Render(_delta));
			InspectorManager.Current?.Descendants().OfType<PanArea>().ToList().ForEach(_p => _p.Render(_delta));
		}
	}
}

namespace SolbeTec.GUI.Styles
{
	public enum eGUIAlignmentMode { Pixels, Absolute, DISTANCE }

	public class GUIAlignmentInput
	{
		public float Value { get; }
		public eGUIAlignmentMode Mode { get; }
		public bool FromOpposite { get; }

		public GUIAlignmentInput(float _value, eGUIAlignmentMode _mode, bool _fromOpposite = false)
		{
			Value = _value;
			Mode = _mode;
			FromOpposite = _fromOpposite;
		}
	}

	public static class GUIStyle
	{
		/// <summary>A path in the IDE's GUI art folder, which the stand-in does not have.</summary>
		public static string ResolveGUIPath(string _path) { return Path.Combine(AppContext.BaseDirectory, "GUI", _path); }
	}
}

namespace SolbeTec.GUI.Layout
{
	public enum eGridLayoutMode { Width_Fill }

	public class GridLayout
	{
		public float Size { get; }
		public eGridLayoutMode Mode { get; }

		public GridLayout(float _size, eGridLayoutMode _mode, bool _wrap)
		{
			Size = _size;
			Mode = _mode;
		}
	}

	/// <summary>Builds gadget trees from Layouts/NAME.xml beside the program: each element is a gadget
	/// class found by name, with name, style and bind attributes, children nested.</summary>
	public static class LayoutManager
	{
		private static string PathOf(string _name) { return Path.Combine(AppContext.BaseDirectory, "Layouts", _name + ".xml"); }

		public static string RetrieveLayoutID(string _name) { return File.Exists(PathOf(_name)) ? _name : null; }

		public static List<IGadget> CreateLayout(string _name)
		{
			if (_name == null || !File.Exists(PathOf(_name)))
				return null;
			return new List<IGadget> { Build(XDocument.Load(PathOf(_name)).Root) };
		}

		private static Dictionary<string, Type> s_gadgetTypes;

		private static GUIBase Build(XElement _element)
		{
			s_gadgetTypes = s_gadgetTypes ?? TypeFinder.Subclasses<GUIBase>().GroupBy(_t => _t.Name).ToDictionary(_g => _g.Key, _g => _g.First());
			Type type = s_gadgetTypes[_element.Name.LocalName];
			var gadget = (GUIBase)Activator.CreateInstance(type, true);
			gadget.Name = (string)_element.Attribute("name") ?? gadget.Name;
			gadget.StyleName = (string)_element.Attribute("style") ?? gadget.StyleName;
			gadget.Bind = (string)_element.Attribute("bind");
			foreach (XElement child in _element.Elements())
				gadget.AddChildGadget(Build(child));
			gadget.OnLayoutCreated.Throw();
			return gadget;
		}
	}

	public static class TypeFinder
	{
		/// <summary>Concrete subclasses of T in the loaded assemblies.</summary>
		public static IEnumerable<Type> Subclasses<T>()
		{
			foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				Type[] types;
				try { types = assembly.GetTypes(); }
				catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types.Where(_t => _t != null).ToArray(); }
				foreach (Type type in types.Where(_t => typeof(T).IsAssignableFrom(_t) && !_t.IsAbstract))
					yield return type;
			}
		}
	}
}

namespace SolbeTec.GUI.Gadgets
{
	[Flags]
	public enum eScrollPanelFlags { None = 0, Horizontal = 1, ResizeHorizontal = 2 }

	public class Grid : GUIBase { }

	public class ScrollPanel : GUIBase
	{
		public eScrollPanelFlags ScrollPanelFlags { get; set; }
	}

	public class StackPanel : GUIBase
	{
		public List<GUIBase> StackedGadgets => Children;
	}

	public class Image : GUIBase
	{
		public string ImagePath { get; set; }
	}

	public class Label : GUIBase
	{
		private string m_caption;

		/// <summary>The label being edited in place, if any.</summary>
		public static Label InPlaceEdit { get; private set; }

		/// <summary>Bound to a property, a label shows that property.</summary>
		public string Caption
		{
			get
			{
				if (BoundObject != null && Bind != null)
					return ValueText.ToText(BoundObject.GetType().GetProperty(Bind)?.GetValue(BoundObject));
				return LocalisationCaption != null ? Language.GetString(LocalisationCaption) : m_caption;
			}
			set { m_caption = value; }
		}

		public string LocalisationCaption { get; set; }
		public int FontSize { get; set; }
		public WeakEvent<Action<string, string>> OnEditComplete { get; } = new WeakEvent<Action<string, string>>();

		public void EditLabelInPlace()
		{
			m_caption = Caption;
			InPlaceEdit = this;
		}

		/// <summary>Ends the edit in place with the new text (new caption, old caption).</summary>
		public void EndEdit(string _text)
		{
			InPlaceEdit = null;
			string old = m_caption;
			m_caption = _text;
			OnEditComplete.Throw(_text, old);
		}
	}

	public class TextBox : GUIBase
	{
		public string Text { get; set; }
		public WeakEvent<Action<string>> OnTextEntered { get; } = new WeakEvent<Action<string>>();

		/// <summary>Typing a text and pressing Enter.</summary>
		public void Enter(string _text)
		{
			Text = _text;
			OnTextEntered.Throw(_text);
		}
	}

	public class Button : GUIBase
	{
		public WeakEvent<Action> OnButtonClick { get; } = new WeakEvent<Action>();

		public override void Click()
		{
			WindowManager.Focus(this);
			if (!Deactivated)
				OnButtonClick.Throw();
		}
	}

	public class ToggleButton : Button
	{
		public bool Pressed { get; set; }

		public override void Click()
		{
			if (!Deactivated)
				Pressed = !Pressed;
			base.Click();
		}
	}

	public class ListViewItem
	{
		public string Icon { get; }
		public string LocalisedName { get; }
		public string Name { get; }
		public object Tag { get; set; }
		public string Text => Name ?? Language.GetString(LocalisedName);

		public ListViewItem(string _icon, string _localisedName, string _name = null)
		{
			Icon = _icon;
			LocalisedName = _localisedName;
			Name = _name;
		}
	}

	public class ListBox : ScrollPanel
	{
		private readonly List<GUIBase> m_selection = new List<GUIBase>();

		public List<GUIBase> Items { get; } = new List<GUIBase>();
		public IEnumerable<GUIBase> GadgetSelections => m_selection.ToList();
		public bool MultiSelect { get; set; }
		public bool AllowReorder { get; set; }
		public WeakEvent<Action<string>> OnValueChanged { get; } = new WeakEvent<Action<string>>();
		public WeakEvent<Action<GUIBase, int>> OnGadgetSelected { get; } = new WeakEvent<Action<GUIBase, int>>();
		public WeakEvent<Action> OnGadgetsReordered { get; } = new WeakEvent<Action>();

		public void AddListItem(GUIBase _item)
		{
			Items.Add(_item);
			AddChildGadget(_item);
		}

		public void RemoveAllListItems(bool _destroy)
		{
			foreach (GUIBase item in Items.ToList())
			{
				if (_destroy)
					item.Destroy();
				else
					item.RemoveFromParent();
			}
			Items.Clear();
			m_selection.Clear();
		}

		public void SelectByTag(IEnumerable<object> _tags)
		{
			SetSelection(Items.Where(_g => _tags.Contains(_g.Tag)).ToList());
		}

		public void SelectFirstItem() { SetSelection(Items.Take(1).ToList()); }

		private void SetSelection(List<GUIBase> _selection)
		{
			if (_selection.SequenceEqual(m_selection))
				return;
			m_selection.Clear();
			m_selection.AddRange(_selection);
			OnValueChanged.Throw(string.Join(",", m_selection.Select(_g => _g.Name)));
		}

		/// <summary>The user clicking items (with Ctrl for more than one): selects and focuses them.</summary>
		public void ClickItems(IEnumerable<GUIBase> _items)
		{
			var items = _items.Take(MultiSelect ? int.MaxValue : 1).ToList();
			SetSelection(items);
			foreach (GUIBase item in items)
			{
				WindowManager.Focus(item);
				OnGadgetSelected.Throw(item, Items.IndexOf(item));
			}
		}

		/// <summary>The user dragging an item to another place in the list.</summary>
		public void MoveItem(GUIBase _item, int _index)
		{
			if (!AllowReorder || !Items.Remove(_item))
				return;
			Items.Insert(Math.Min(_index, Items.Count), _item);
			OnGadgetsReordered.Throw();
		}
	}

	public class TabControl : GUIBase
	{
		public List<TabItem> Tabs { get; } = new List<TabItem>();
		public TabItem ActiveTab { get; private set; }

		public void AddTab(TabItem _tab)
		{
			_tab.TabControlGadget = this;
			Tabs.Add(_tab);
			AddChildGadget(_tab);
		}

		public void Activate(TabItem _tab) { ActiveTab = _tab; }

		public void CloseTab(TabItem _tab)
		{
			if (!Tabs.Remove(_tab))
				return;
			_tab.Destroy();
			if (ActiveTab == _tab)
			{
				ActiveTab = null;
				WindowManager.Focus(Tabs.LastOrDefault());
			}
		}
	}

	public class TabItem : GUIBase
	{
		public Label TitleLabel { get; } = new Label();
		public string Title => TitleLabel.Caption;
		public TabControl TabControlGadget { get; set; }
		public bool IsActive => TabControlGadget?.ActiveTab == this;

		public void EditTabTitle() { TitleLabel.EditLabelInPlace(); }
	}

	public class Window : Grid
	{
		public string Title { get; set; }
		public string Message { get; set; }
		public WeakEvent<Action> OnCloseBegin { get; } = new WeakEvent<Action>();

		public void Close()
		{
			OnCloseBegin.Throw();
			Destroy();
		}

		public override void Destroy()
		{
			WindowManager.Windows.Remove(this);
			base.Destroy();
		}

		protected Button AddButton(string _name, Action _action)
		{
			var button = new Button { Name = _name };
			button.OnButtonClick.DoEveryTime(() => { Close(); _action?.Invoke(); });
			AddChildGadget(button);
			return button;
		}
	}

	/// <summary>An OK/Cancel question; its preference can answer it at once (then no dialog is returned).</summary>
	public class ConfirmDialog : Window
	{
		public enum eResult { Ok, Cancel }
		public enum eStandardAcceptancePreference { ALWAYS_ASK, ALWAYS_OK, ALWAYS_CANCEL }

		public static ConfirmDialog ShowDialog(string _layout, Action<eResult> _result, string _message, string _title, string _preference, bool _modal = true, int _default = -1, string[] _args = null)
		{
			var choice = _preference != null && PreferencesManager.IsRegistered(_preference)
				? PreferencesManager.Get<eStandardAcceptancePreference>(_preference)
				: eStandardAcceptancePreference.ALWAYS_ASK;
			if (choice != eStandardAcceptancePreference.ALWAYS_ASK)
			{
				_result(choice == eStandardAcceptancePreference.ALWAYS_OK ? eResult.Ok : eResult.Cancel);
				return null;
			}
			var dialog = new ConfirmDialog { Name = _layout, Title = Language.GetString(_title), Message = Language.GetString(_message, _args) };
			dialog.AddButton("ok", () => _result(eResult.Ok));
			dialog.AddButton("cancel", () => _result(eResult.Cancel));
			WindowManager.Windows.Add(dialog);
			return dialog;
		}
	}

	public class MessageDialog : Window
	{
		public static Window ShowWarning(string _title, string _message, string[] _args, bool _modal, object _owner, int _default)
		{
			var dialog = new MessageDialog { Name = "WarningDialog", Title = Language.GetString(_title), Message = Language.GetString(_message, _args) };
			dialog.AddButton("ok", null);
			WindowManager.Windows.Add(dialog);
			return dialog;
		}
	}

	public class MenuEntry
	{
		public string Caption { get; set; }
		public string Key { get; set; }
		public Hotkey Hotkey { get; set; }
		public Action Action { get; set; }
		public bool Deactivated { get; set; }
	}

	public class ContextMenu : GUIBase
	{
		/// <summary>The menu open on the screen, if any.</summary>
		public static ContextMenu Open { get; private set; }

		public List<MenuEntry> Entries { get; } = new List<MenuEntry>();
		public WeakEvent<Action<bool>> OnActiveStateChange { get; } = new WeakEvent<Action<bool>>();

		public MenuEntry AddLocalisedEntry(string _key, object _icon, Hotkey _hotkey, Action _action)
		{
			var entry = new MenuEntry { Key = _key, Caption = Language.GetString(_key), Hotkey = _hotkey, Action = _action };
			Entries.Add(entry);
			return entry;
		}

		public MenuEntry AddLocalisedEntry(string _key, Action _action) { return AddLocalisedEntry(_key, null, null, _action); }

		public MenuEntry AddEntry(string _caption, Action _action)
		{
			var entry = new MenuEntry { Caption = _caption, Action = _action };
			Entries.Add(entry);
			return entry;
		}

		/// <summary>A right click on the gadget opens this menu.</summary>
		public void AttachToGadget(GUIBase _gadget)
		{
			_gadget.OnMouseDown.DoEveryTime((_x, _y, _buttons) =>
			{
				if (_buttons.HasFlag(eMouseButtons.Right))
					ActivateMenuAtMousePos(_gadget);
			});
		}

		public void ActivateMenuAtMousePos(GUIBase _gadget)
		{
			Open = this;
			OnActiveStateChange.Throw(true);
		}

		/// <summary>Picks an entry by its caption key or text and closes the menu; a deactivated entry does nothing.</summary>
		public bool Pick(string _entry)
		{
			MenuEntry entry = Entries.FirstOrDefault(_e => _e.Key == _entry || _e.Caption == _entry);
			Open = null;
			OnActiveStateChange.Throw(false);
			if (entry == null || entry.Deactivated)
				return false;
			entry.Action();
			return true;
		}
	}

	public interface ISnappableWidget
	{
		eSnappableWidgetOrientation SnappableOrientation { get; set; }
		SnappableWidgetContainer SnappableContainer { get; set; }
		string SnappableDesktopTitle { get; set; }
	}

	/// <summary>Buttons that dock the widget: snap_floating, snap_left, snap_right, snap_top, snap_bottom.</summary>
	public class SnappableControls : Grid
	{
		public SnappableControls(ISnappableWidget _widget)
		{
			foreach (eSnappableWidgetOrientation orientation in Enum.GetValues<eSnappableWidgetOrientation>())
			{
				var button = new Button { Name = "snap_" + orientation.ToString().ToLower() };
				button.OnButtonClick.DoEveryTime(() => _widget.SnappableOrientation = orientation);
				AddChildGadget(button);
			}
		}
	}

	public class SnappableWidgetContainer : GUIBase
	{
		public SnappableWidgetContainer(SolbeTec.GUI.Windows.ModulePackage _ide, TabItem _tab, string _style)
		{
			StyleName = _style;
		}

		public void AddSnappableWidget(ISnappableWidget _widget, string _name)
		{
			_widget.SnappableContainer = this;
			AddChildGadget((GUIBase)_widget);
		}

		public void AddNonSnappableWidget(GUIBase _gadget) { AddChildGadget(_gadget); }
	}

	/// <summary>A pannable, zoomable view; centre fit frames the area that GetCentreFitArea gives.</summary>
	public class PanArea : GUIBase
	{
		protected GUILayout m_layout = new GUILayout();
		public GUILayout Layout => m_layout;
		public bool ShowZoomWidget { get; set; }
		public rect View { get; set; } = new rect(0, 0, 256, 256);
		public WeakEvent<Action<TimeSpan, rect>> OnRender { get; } = new WeakEvent<Action<TimeSpan, rect>>();
		public WeakEvent<Action<TimeSpan, rect>> OnClientRender { get; } = new WeakEvent<Action<TimeSpan, rect>>();

		protected virtual void GetCentreFitArea(out float _width, out float _height, out float _centreX, out float _centreY)
		{
			_width = View.w;
			_height = View.h;
			_centreX = View.w * 0.5f;
			_centreY = View.h * 0.5f;
		}

		public void ZoomCentreFit()
		{
			GetCentreFitArea(out float width, out float height, out float centreX, out float centreY);
			m_layout.ClipScale = Math.Min(View.w / width, View.h / height);
			m_layout.ClipOffsetX = centreX - View.w * 0.5f / m_layout.ClipScale;
			m_layout.ClipOffsetY = centreY - View.h * 0.5f / m_layout.ClipScale;
		}

		public void Render(TimeSpan _delta)
		{
			OnRender.Throw(_delta, View);
			OnClientRender.Throw(_delta, View);
			RequireRender = false;
		}
	}
}
