/*
 * Inspector gadget for one particle emitter that lets the user pick a library preset, unlink a
 * shared emitter and save the emitter into the project's library. It binds to a GMPSEmitter
 * through EmitterRes, which keeps OnEmitterChanged subscribed to that emitter's change
 * notifications. Binding and those notifications call SetButtonStates to refresh the resource
 * button label and the link and save buttons. The buttons are looked up and wired in
 * ThisLayoutCreated after the layout exists, so the button fields stay null before then. Picking a
 * preset goes through a confirmation dialog to ApplyPresetEmitter, and saving goes through a name
 * dialog, TrySaveAsPreset and SaveAsPreset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Inspector;
using SolbeTec.Plugins;
using SolbeTec.Plugins.ParticleSystemEditor;
using SolbeTec.Resources;
using SolbeTec.GUI.Gadgets.Resources;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;
using SolbeTec.Core;
using Graphics;

namespace ParticleSystemEditor.Inspector
{
    internal class InspectorParticlePresets : Grid, IInspectorRootGadget
    {
        public bool IsExpanded { get; set; } = true;

        private ResourceButton m_resourceButton;
        private ToggleButton m_linkButton;
        private Button m_saveButton;
        private IProvideIDE m_moduleOwner;
        /// <summary>
        /// Name-entry window opened by SaveButtonClick; its OnDestroyed handler clears this field,
        /// and it is destroyed when new targets are set or the gadget is destroyed.
        /// </summary>
        private Window m_dialog;
        /// <summary>
        /// Holds at most one confirmation or warning dialog: each new one destroys the previous
        /// one, and OnDestroyed handlers set this field back to null.
        /// </summary>
        private Window m_messageDialog;

        /// <summary>
        /// Localisation keys shown on the resource button when the emitter's preset name is null or
        /// empty, respectively.
        /// </summary>
        private const string kDefaultCaption = "ParticleEd_SelectPresetParticles";
        private const string kCustomCaption = "ParticleEd_CustomParticles";

        private GMPSEmitter m_emitter;

        /// <summary>
        /// Set while ApplyPresetEmitter runs, so property changes made while applying a preset do
        /// not reach OnEmitterChanged and clear the preset name.
        /// </summary>
        private bool m_bIgnoreChange;

        /// <summary>
        /// Null when no owning module or package is found, in which case SaveButtonClick returns
        /// without opening a dialog.
        /// </summary>
        private IWindowInterface WindowInterface
        {
            get
            {
                return m_moduleOwner?.Package?.WindowManager;
            }
        }

        /// <summary>
        /// Assigning the same emitter again does nothing. Switching moves the change subscription
        /// from the old emitter to the new one, so one emitter is watched at a time. The buttons
        /// are refreshed only when the new emitter is not null.
        /// </summary>
        private GMPSEmitter EmitterRes
        {
            get
            {
                return m_emitter;
            }
            set
            {
                if (value != m_emitter)
                {
                    if (m_emitter != null)
                    {
                        m_emitter.StopWatchingForChange(OnEmitterChanged);
                    }

                    m_emitter = value;

                    if (m_emitter != null)
                    {
                        m_emitter.StartWatchingForChange(OnEmitterChanged);
                        SetButtonStates();
                    }
                }
            }
        }

        /// <summary>
        /// Reads m_emitter directly, so it needs a bound emitter.
        /// </summary>
        private bool IsSharedEmitter
        {
            get
            {
                return m_emitter.IsLinkedEmitter;
            }
        }

        /// <summary>
        /// Chooses one of four display states from the emitter's linkedEmitter and GMPresetName.
        /// </summary>
        private void SetButtonStates()
        {
            // shared
            if (EmitterRes?.linkedEmitter != null)
            {
                // A linked emitter shows the link button pressed and active so it can be unlinked,
                // turns saving off, and labels the resource button with the linked emitter's name.
                m_linkButton.Pressed = true;
                m_linkButton.Deactivated = false;
                m_linkButton.ToolTipLocalisationCaption = "ParticleEd_TT_UnlinkEmitter";

                m_saveButton.Deactivated = true;
                m_saveButton.ToolTipLocalisationCaption = string.Empty;

                m_resourceButton.LocalisedLabel = null;
                m_resourceButton.Label = EmitterRes.linkedEmitter.name;
            }
            else     // Standard OR self-contained OR custom preset
            {
                // An unlinked emitter cannot be linked from this button, so it is released and
                // disabled; linking happens only through the save path.
                m_linkButton.Pressed = false;
                m_linkButton.Deactivated = true;
                m_linkButton.ToolTipLocalisationCaption = string.Empty;

                // A non-empty preset name is shown as it is. Null means no preset has been chosen
                // and shows kDefaultCaption. Empty, which OnEmitterChanged sets after a restricted
                // edit, shows kCustomCaption.
                if (!string.IsNullOrEmpty(EmitterRes.GMPresetName))
                {
                    m_resourceButton.LocalisedLabel = null;
                    m_resourceButton.Label = EmitterRes.GMPresetName;
                }
                else if (EmitterRes.GMPresetName == null)       // Default
                {
                    m_resourceButton.LocalisedLabel = kDefaultCaption;
                }
                else    // No GM preset information (self-contained)
                {
                    m_resourceButton.LocalisedLabel = kCustomCaption;
                }

                m_saveButton.Deactivated = false;
                m_saveButton.ToolTipLocalisationCaption = "ParticleEd_TT_SaveToLibrary";
            }
        }

        public InspectorParticlePresets() : base()
        {
            StyleName = "ins_particle_presets_grid";

            // The child buttons exist only after the layout is built, so looking them up and
            // wiring them waits until ThisLayoutCreated runs once.
            OnLayoutCreated.DoOnce(ThisLayoutCreated);
        }

        public override void Destroy()
        {
            // Assigning null through the property unsubscribes OnEmitterChanged from the emitter
            // before teardown.
            EmitterRes = null;
            m_dialog?.Destroy();
            m_messageDialog?.Destroy();
            base.Destroy();
        }

        private void ThisLayoutCreated()
        {
            m_resourceButton = FindGadget<ResourceButton>("resource_button", true);
            m_linkButton = FindGadget<ToggleButton>("link_button", true);
            m_saveButton = FindGadget<Button>("save_button", true);

            // The resource button lists only the entries from GMPresetProvider, offers no default
            // entry and no dragging, and passes selections to OnPresetSelected.
            m_resourceButton.SelectResourceDelegate = OnPresetSelected;
            m_resourceButton.HasDefault = false;
            m_resourceButton.AllowDrag = false;
            m_resourceButton.ResourceTypeName = typeof(GMPSEmitter).Name;
            m_resourceButton.ProvideListItems = GMPresetProvider;
            m_resourceButton.ShowResourceContextMenu = ShowResourceContextMenu;

            // Both buttons stay disabled until an emitter is bound and SetButtonStates runs.
            m_linkButton.Deactivated = true;

            m_saveButton.Deactivated = true;
            m_saveButton.OnButtonClick.DoEveryTime(SaveButtonClick);

            // The link button can only unlink. When UnlinkSharedEmitter returns false, the toggle
            // is pressed again, which undoes the click.
            m_linkButton.OnButtonClick.DoEveryTime(() =>
            {
                if (!UnlinkSharedEmitter())
                {
                    m_linkButton.Pressed = true;    // force inverse
                }
            });
        }

        /// <summary>
        /// Returns true only for GMPSEmitter resources that are not presets; preset emitters and
        /// every other resource type get no context menu.
        /// </summary>
        private bool ShowResourceContextMenu(ResourceBase _resource)
        {
            // Preset emitters do not have a context menu
            if (_resource is GMPSEmitter emitter)
            {
                if (emitter.IsGMPreset)
                {
                    return false;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Static, so it does not depend on a bound emitter. It builds one item per emitter in
        /// ParticleEditorModule.GMPresetParticles, sorted by name, and stores the emitter in Tag so
        /// a selection can hand it back as a resource.
        /// </summary>
        public static List<ListViewItem> GMPresetProvider()
        {
            List<ListViewItem> preset_items = new List<ListViewItem>();

            // Inspect Editor Resources Library
            IEnumerable<GMPSEmitter> provided_emitters = ParticleEditorModule.GMPresetParticles;

            // The icon-font string is built once and shared by every item.
            string icon_fnt = new IconTTF("particle_editor_icon_font", "icon_ps_GM_Particle").ToString();

            foreach (GMPSEmitter emitter in provided_emitters.OrderBy(_em => _em.name).ToList())
            {
                ListViewItem item = new ListViewItem(icon_fnt, null, emitter.name);
                item.Tag = emitter;
                preset_items.Add(item);
            }

            return preset_items;
        }

        /// <summary>
        /// Resolves the owning module that WindowInterface uses, then binds to the inspected
        /// object. A target that is not a GMPSEmitter leaves EmitterRes null.
        /// </summary>
        public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
        {
            m_moduleOwner = FindOwnerModule();

            EmitterRes = _inspectable.InvocationTarget as GMPSEmitter;
        }
        
        public override void SetInspectableTargets(IEnumerable<object> _objects, bool _recurse = true)
        {
            // The save dialog acts on whatever EmitterRes is when Save is pressed, so an open one
            // is closed before switching. Only the first target is used, and a first target that
            // is not an emitter clears the binding.
            m_dialog?.Destroy();
            EmitterRes = _objects.FirstOrDefault() as GMPSEmitter;
        }

        private void OnEmitterChanged(object _sender, string _property)
        {
            // Notifications raised while ApplyPresetEmitter runs are dropped, as are those from
            // any sender other than the bound emitter.
            if (m_bIgnoreChange)
            {
                return;
            }

            if (_sender == EmitterRes)
            {
                // A change of linkedEmitter switches between the shared and unshared display
                // states.
                if (_property == "linkedEmitter")
                {
                    SetButtonStates();
                }
                else if (EmitterRes.IsLinkedEmitter == false && !string.IsNullOrEmpty(EmitterRes.GMPresetName))
                {
                    // Reached only for an unlinked emitter with a non-empty preset name. The
                    // changed property is looked up by reflection from its name, and a name that
                    // matches no public property gives null and is ignored.
                    System.Reflection.PropertyInfo propInfo = EmitterRes.GetType().GetProperty(_property);
                    if (propInfo != null && Attribute.IsDefined(propInfo, typeof(LinkedPropertyAttribute)))
                    {
                        // Unlock "From Library" menu if attempting a property edit that is not allowed in Super Property mode
                        EmitterRes.GMPresetName = string.Empty;
                        // The now-empty preset name makes SetButtonStates show kCustomCaption.
                        SetButtonStates();
                    }
                }
            }
        }

        /// <summary>
        /// Asks for confirmation before applying the chosen preset to the bound emitter. Selections
        /// that are not emitters, and emitters without a GMParticleSystem parent, are ignored.
        /// </summary>
        private void OnPresetSelected(ResourceBase _preset)
        {
            if (!(_preset is GMPSEmitter selected))
            {
                return;
            }

            GMParticleSystem psys = m_emitter.parent as GMParticleSystem;
            if (psys == null)
            {
                return;
            }

            // A pending message dialog is destroyed before the new one is shown.
            m_messageDialog?.Destroy();

            // Dialog box with OK/Cancel options
            m_messageDialog = ConfirmDialog.ShowDialog("OKCancelDialog",
                                                        _result =>
                {
                    // Only OK applies the preset; any other result leaves the emitter unchanged.
                    if (_result == ConfirmDialog.eResult.Ok)
                    {
                        ApplyPresetEmitter(psys, selected);
                    }
                                                        },
                                                        "ParticleEd_ApplyPresetMessage", "ParticleEd_ApplyPresetTitle", ParticleEditorSettings.PresetApplyConfirmPref, true, -1, null);

            // The null check covers ShowDialog returning no window.
            if (m_messageDialog != null)
            {
                // Clearing the field on destroy stops later code from destroying a dialog that is
                // already gone.
                m_messageDialog.OnDestroyed.DoEveryTime((_g) =>
                {
                    m_messageDialog = null;
                });
            }
        }

        private void ApplyPresetEmitter(GMParticleSystem psys, GMPSEmitter _preset)
        {
            m_bIgnoreChange = true;

            // Only when the particle system reports success are the buttons refreshed and the
            // sprite brought over from another project; on failure only the suppression flag is
            // reset.
            if (psys.ApplyPresetEmitter(EmitterRes, _preset))
            {
                SetButtonStates();

                GMProject project = ProjectInfo.Current;

                // Sprite must be valid in the current project through copy
                if (_preset.project != project && _preset.spriteId != null)
                {
                    GMSprite sprite = _preset.spriteId;

                    GMSprite add_sprite = null;

                    // Need a new name for insert
                    string new_name = string.Format("{0}_{1}", _preset.name, sprite.name);

                    // Check if we have previously added it
                    add_sprite = project.FindResourceByName(new_name, null) as GMSprite;
                    // The copy is named from the preset and sprite names, e.g. preset "Fire" with
                    // sprite "spr_flame" gives "Fire_spr_flame". A GMSprite already in the project
                    // under that name is reused, so repeated applies do not copy again.
                    if (add_sprite == null)
                    {
                        // Set the texture group to the default
                        sprite.textureGroupId = null;   // Default
                        // Make sure this gets copied
                        GMSprite copy_sprite = sprite.Duplicate(true, sprite.project) as GMSprite;
                        // The duplicate is created in the preset's own project. A null duplicate
                        // leaves add_sprite null.
                        if (copy_sprite != null)
                        {
                            // Disable watcher to stop it loading sprite, but instead we rely on ExportProject
                            project.Watcher.IgnoreResource(copy_sprite);

                            // Ensure there is a unique name
                            copy_sprite.name = new_name;

                            // Both paths are the directories holding each project's .yyp file, and
                            // they are passed with the source sprite's name to copy its files.
                            string source_dir = YoYoPath.GetDirectoryName(_preset.project.pathToYYP.String);
                            string target_dir = YoYoPath.GetDirectoryName(ProjectInfo.Current.pathToYYP.String);

                            GMProject.CopyResourceFiles(copy_sprite, source_dir, target_dir, sprite.name);

                            var container = psys.parent as IResourceContainer;
                            // The copy becomes the emitter's sprite only if it was added to the
                            // project under the particle system's container; PostDuplicate and
                            // PostDeserialise run only after that add.
                            if (ProjectManager.AddResourceToProject(project, copy_sprite, container, true))
                            {
                                copy_sprite.PostDuplicate(sprite);
                                copy_sprite.PostDeserialise(project);

                                add_sprite = copy_sprite;
                            }

                            // Allow back to normal time
                            project.Watcher.UnignoreResource(sprite);

                            // Allow watcher to correct frame data
                            project.Watcher.UnignoreResource(copy_sprite);
                        }
                    }

                    // add_sprite is null if the duplicate or the add failed, and in that case the
                    // emitter's sprite is cleared.
                    EmitterRes.spriteId = add_sprite;
                }
            }

            m_bIgnoreChange = false;
        }

        /// <summary>
        /// Builds the save window from the PartEd_SavePreset_Dialog layout, fills the name box with
        /// the emitter's name, and keeps the window in m_dialog.
        /// </summary>
        private void SaveButtonClick()
        {
            // Make sure a previous dialog of this time is not connected before proceeding
            m_dialog?.Destroy();

            if (WindowInterface == null)
            {
                return;
            }

            List<IGadget> layout = WindowInterface.CreateLayout("PartEd_SavePreset_Dialog");
            // Only the first gadget of the layout is used, and it must be a Window.
            Window win = layout.FirstOrDefault() as Window;
            if (win == null)
            {
                return;
            }

            TextBox text = win.FindGadget<TextBox>("preset_name", true);
            Button cancel = win.FindGadget<Button>("button_cancel", true);
            Button save = win.FindGadget<Button>("button_save", true);

            text.Text = EmitterRes.name;

            cancel.OnButtonClick.DoEveryTime(() =>
            {
                win.Close();
            });

            save.OnButtonClick.DoEveryTime(() =>
            {
                // Just try and auto-save upon "Save" press (i.e. no further interrogation unless invalid)
                string filename = text.Text;

                // A valid name is saved at once. An invalid one shows a warning, and when the
                // warning starts closing, focus goes back to the save window if it is still open
                // so the name can be corrected.
                if (CoreValidation.IsValidFilename(filename))
                {
                    TrySaveAsPreset(filename, win);
                }
                else
                {
                    m_messageDialog?.Destroy();

                    m_messageDialog = MessageDialog.ShowWarning("Validation_Error", "Validate_InvalidFilename", new string[] { filename }, true, null, -1);
                    m_messageDialog.OnCloseBegin.DoEveryTime(
                        () =>
                        {
                            if (m_dialog != null)
                            {
                                WindowInterface.SetFocus(m_dialog, true);
                            }
                        });

                    m_messageDialog.OnDestroyed.DoEveryTime((_g) =>
                    {
                        m_messageDialog = null;
                    });
                }
            });

            m_dialog = win;
            // The identity check stops a destroy event from an older window from clearing a newer
            // m_dialog.
            m_dialog.OnDestroyed.DoEveryTime((_g) =>
            {
                if (_g == m_dialog)
                {
                    m_dialog = null;
                }
            });

            WindowInterface.AddWindow(m_dialog);
            // Focus goes to the name box so the user can type straight away.
            WindowInterface.SetFocus(text, true);
        }

        /// <summary>
        /// Returns false when the emitter is not shared or has no GMParticleSystem parent.
        /// Otherwise it returns the particle system's own result, which the link button handler
        /// uses to undo the toggle.
        /// </summary>
        private bool UnlinkSharedEmitter()
        {
            if (!IsSharedEmitter)
            {
                return false;
            }

            GMParticleSystem psys = EmitterRes.parent as GMParticleSystem;
            if (psys == null)
            {
                return false;
            }

            return psys.UnlinkEmitter(EmitterRes);
        }

        private void TrySaveAsPreset(string _presetName, Window _saveDialog)
        {
            if (string.IsNullOrEmpty(_presetName))
            {
                return;
            }

            GMProject project = ProjectInfo.Current;

            // The match ignores case, so "Smoke" finds an existing "smoke"; a match asks before
            // overwriting, and no match saves at once.
            GMPSEmitter existing = project.LibraryEmitters.Find((_em) => _presetName.Equals(_em.name, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                m_messageDialog?.Destroy();

                // Dialog box with OK/Cancel options
                m_messageDialog = ConfirmDialog.ShowDialog("OKCancelDialog",
                                                            _result =>
                    {
                        if (_result == ConfirmDialog.eResult.Ok)
                        {
                            SaveAsPreset(_presetName, existing);
                            // The save window closes only after a confirmed save; cancelling the
                            // overwrite leaves it open for another name.
                            _saveDialog.Close();
                        }
                    },
                                                            "ParticleEd_OverwritePresetMessage", "ParticleEd_OverwritePresetTitle", null, true, -1, new string[] { _presetName });
                if (m_messageDialog != null)
                {
                    m_messageDialog.OnDestroyed.DoEveryTime((_g) =>
                    {
                        m_messageDialog = null;
                    });
                }
            }
            else
            {
                SaveAsPreset(_presetName);
                _saveDialog.Close();
            }
        }

        /// <summary>
        /// Saving links the emitter into the library under the name. _overwriteEmitter is not used.
        /// </summary>
        private void SaveAsPreset(string _presetName, GMPSEmitter _overwriteEmitter = null)
        {
            if (string.IsNullOrEmpty(_presetName))
            {
                return;
            }

            // Linking is done by the owning particle system; without one, nothing is saved.
            GMParticleSystem psys = EmitterRes?.parent as GMParticleSystem;
            if (psys == null)
            {
                return;
            }

            psys.LinkEmitter(EmitterRes, _presetName);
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
