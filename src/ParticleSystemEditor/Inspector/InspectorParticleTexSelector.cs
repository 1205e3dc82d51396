/*
 * Inspector input gadget that shows one clickable tile per particle texture and reports the chosen
 * texture as a string through OnValueChanged. Tiles are built during binding with the owner's
 * window manager, one for each ePSysTexture value except None that has a texture path, and each
 * tile's Tag holds its enum value. Clicking a tile or calling ValueFromString sets Value. Value
 * moves the selection frame to the matching tile and raises OnValueChanged only when the value
 * actually changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Resources;
using SolbeTec.GUI.Styles;
using SolbeTec.Inspector;
using SolbeTec.Plugins;
using SolbeTec.Plugins.ParticleSystemEditor;
using SolbeTec.Resources;

namespace ParticleSystemEditor.Inspector
{
    /// <summary>
    /// Gadget for selecting Particle Texture Enum from sprites in the inspector.
    /// </summary>
    public class InspectorParticleTexSelector : ScrollPanel, IInspectorRootGadget, IInspectorInputGadget
    {
        public WeakEvent<InputValueChanged> OnValueChanged { get; } = new WeakEvent<InputValueChanged>();

        public bool IsExpanded { get; set; } = true;

        private StackPanel m_stack;
        private GUIBase m_selectedItem;
        /// <summary>
        /// Starts at None, which never gets a tile, so no tile is framed until another value is
        /// set.
        /// </summary>
        private ePSysTexture m_value = ePSysTexture.None;
        public InspectorParticleTexSelector()
        {
            AllowInspectableBinding = true;

            StyleName = "bordered_scrollpanel_dark_alpha";
            ScrollPanelFlags = eScrollPanelFlags.Horizontal | eScrollPanelFlags.ResizeHorizontal;

            // Tiles are added to this stack, and the scroll panel scrolls and resizes horizontally
            // around it.
            m_stack = new StackPanel();
            m_stack.StyleName = "list_view_wrap_panel";

            AddChildGadget(m_stack);
        }

        public override void Destroy()
        {
            base.Destroy();
            OnValueChanged.ClearListeners();
        }


        public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
        {
            // The owner must implement IProvideIDE, because its window manager builds the tile
            // layouts; the tiles exist before the base binding runs.
            IProvideIDE owner_ide = Owner as IProvideIDE;
            Populate(owner_ide.Package.WindowManager);

            base.BindInspectable(_inspectable, _recurse);
        }

        public override void SetInspectableTargets(IEnumerable<object> _objects, bool _recurse = true)
        {
            base.SetInspectableTargets(_objects, _recurse);
        }

        public override bool Deactivated
        {
            get
            {
                return base.Deactivated;
            }
            set
            {
                // Deactivation only turns off mouse handling on each tile, so clicks can no longer
                // change Value.
                if (m_deactivated != value)
                {
                    m_deactivated = value;

                    // Enable/disable all children gadgets and make it unresponsive
                    foreach (GUIBase child_gadget in m_stack.StackedGadgets)
                    {
                        child_gadget.HandleMouseEvents = !m_deactivated;
                    }
                }
            }
        }

        private void Populate(IWindowInterface _iwin)
        {
            if (_iwin == null)
            {
                return;
            }

            IEnumerable<ePSysTexture> enum_values = (IEnumerable<ePSysTexture>)Enum.GetValues(typeof(ePSysTexture));
            foreach (ePSysTexture texture in enum_values)
            {
                if (texture != ePSysTexture.None)
                {
                    string texture_path = ParticleEditorModule.ParticleRender.GetParticleTypeTexture(texture);
                    
                    // Textures without a path get no tile, so Value can hold a texture that has no
                    // tile to frame.
                    if (!string.IsNullOrEmpty(texture_path))
                    {
                        List<IGadget> gadgets = _iwin.CreateLayout("Ins_ParticleTexItem");
                        GUIBase panel = gadgets[0] as GUIBase;
                        Image image = panel.FindGadget<Image>("icon", true);
                        Label label = panel.FindGadget<Label>("label", true);

                        label.FontSize = 7;

                        // The localisation key is "ListBoxEnum_ePSysTexture_" followed by the enum
                        // value's name.
                        string caption = "ListBoxEnum_" + typeof(ePSysTexture).Name + "_" + texture.ToString();
                        label.LocalisationCaption = caption;

                        image.ImagePath = texture_path;

                        // Only the panel takes mouse input, so clicks on the image or label reach
                        // the panel's handler.
                        panel.HandleMouseEvents = true;
                        image.HandleMouseEvents = false;
                        label.HandleMouseEvents = false;

                        panel.Tag = texture;

                        // The tile for the enum's zero value gets a fixed 128 by 128 absolute
                        // image size.
                        if (texture == default(ePSysTexture))
                        {
                            // This one is serious, since there's no label, add some more space to it
                            image.Width = new GUIAlignmentInput(128, eGUIAlignmentMode.Absolute);
                            image.Height = new GUIAlignmentInput(128, eGUIAlignmentMode.Absolute);
                        }

                        panel.OnMouseDown.DoEveryTime(
                            (_mousex, _mousey, _buttons)=>
                            {
                                // Reads back the enum value stored in Tag, so each tile selects
                                // its own texture.
                                Value = (ePSysTexture)panel.Tag;
                            });

                        m_stack.AddChildGadget(panel);
                    }
                }
            }
        }

        public bool HookOnValueChanged
        {
            get { return true; }
        }

        public eInspectorCoalesceState CurrentState
        {
            get;
            set;
        }

        /// <summary>
        /// Stores the coalesce state, then lets InspectorHelper apply its basic handling to this
        /// gadget.
        /// </summary>
        public void ChangeInspectorState(eInspectorCoalesceState _state)
        {
            CurrentState = _state;
            InspectorHelper.BasicApplyInspectorState(this, _state);
        }

        public bool IsLengthyInputOperation { get { return false; } }

        private ePSysTexture Value
        {
            get
            {
                return m_value;
            }
            set
            {
                if (value != m_value)
                {
                    m_value = value;

                    // assume gadget, which is not ideal, but faster
                    GUIBase found = m_stack.StackedGadgets.Find(_g => _g.Tag is ePSysTexture texture && texture == m_value);

                    // The previous tile goes back to the plain frame, and the matching tile, if
                    // any, gets the select frame. A value with no tile leaves nothing framed.
                    if (m_selectedItem != null)
                    {
                        m_selectedItem.StyleName = "ab_asset_frame";
                    }

                    if (found != null)
                    {
                        found.StyleName = "ab_asset_select_frame";
                    }

                    m_selectedItem = found;

                    // Sends the enum name from ValueToString, which is the same form
                    // ValueFromString parses.
                    if (OnValueChanged.HasListeners)
                    {
                        OnValueChanged.Throw(ValueToString());
                    }
                }
            }
        }

        public string ValueToString()
        {
            return m_value.ToString();
        }

        public void ValueFromString(string _value)
        {
            // A string that does not parse leaves result at its default, so it selects the enum's
            // zero value instead of keeping the current one.
            ePSysTexture result = default(ePSysTexture);
            Enum.TryParse(_value, out result);
            Value = result;
        }

        #region IInspectorGadget implementation

        /// <summary>
        /// The gadget has no name label, so this member and the two below do nothing.
        /// </summary>
        public bool IsNameGadget(GUIBase _gadget)
        {
            return false;
        }

        public void SetLocalisedNameAndTooltip(string _name, string _tooltip, params string[] _args)
        {
            return;
        }

        public void SetNameAndTooltip(string _name, string _tooltip)
        {
            return;
        }
        #endregion

    }
}
