using System.Collections.Generic;
using System.Linq;
using System.Xml;
using CorePlugins.Attributes;
using Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;
using SolbeTec.Utils;
using SolbeTec.Core.Utils.Preferences;
using ParticleSystemEditor.Rendering;
using SolbeTec.Inspector;
using SolbeTec.GUI.Windows;


namespace SolbeTec.Plugins.ParticleSystemEditor
{
    /// <summary>
    /// One instance edits one particle system in one tab. The static m_openEditors map ensures each
    /// system has at most one open editor.
    /// </summary>
    [CorePlugins.Attributes.Module("Particle Editor", "")]
    internal class ParticleEditorModule : IProvideIDE, System.IDisposable, KeyboardShortcuts.IShortcutContext, IResourceEditor
    {
        // Interface Property Implementation
        public ModulePackage Package { get { return m_ide; } }
        /// <summary>
        /// Always a one-element array. The element is null before an editor has been created.
        /// </summary>
        public IReadOnlyList<ResourceBase> GetResourceIds() { return new GMParticleSystem[] { ParticleSystem }; }
        public string OpenCommand { get { return "open_particle_editor"; } }

        // Particle renderer instance
        public static ParticleRenderer ParticleRender { get; private set; }

        // Open editors 
        static IDictionary<GMParticleSystem, ParticleEditorModule> m_openEditors = new Dictionary<GMParticleSystem, ParticleEditorModule>();

        // The particle system that is being edited.
        private GMParticleSystem m_ParticleSystem;
        /// <summary>
        /// The setter moves the OnDeleted subscription to the new value. Assigning the same value
        /// does nothing, so the handler is never attached twice. Assigning null only unsubscribes.
        /// </summary>
        private GMParticleSystem ParticleSystem
        {
            get { return m_ParticleSystem; }
            set
            {
                if (m_ParticleSystem != value)
                {
                    if (m_ParticleSystem != null)
                    {
                        m_ParticleSystem.OnDeleted -= this.ParticleSystem_Deleted;
                    }

                    m_ParticleSystem = value;

                    if (m_ParticleSystem != null)
                    {
                        m_ParticleSystem.OnDeleted += this.ParticleSystem_Deleted;
                    }
                }
            }
        }

        // The display tab for the particle editor
        private TabItem m_editorTab;

        // The canvas on which we place the preview particles for the particle system
        private ParticleCanvas m_canvas;

        // The top level module for this editor
        private ModulePackage m_ide;

        // Used to prevent infinite recursion when propagating selection state between the panel and the canvas
        private bool m_bIgnoreSelectionChange = false;
        private SnappableWidgetContainer m_snappableContainer;
        private EmittersPanel m_emittersPanel;

        private Grid m_rootGrid;


        // The GM Particle editor starts with a default set of GMPresets which come from an built-in yyp
        private const string kParticlePresetProject = "bin/ParticlePresets/GMPresetParticles/GMPresetParticles.yyp";
        /// <summary>
        /// Shared by all editor instances. It is set once the preset project has loaded and stays
        /// null if loading fails.
        /// </summary>
        private static GMProject GMPresetsProject = null;

        #region Plugin initialisation

        /// <summary>
        /// Performs startup actions. Initialises the particle preference system and registers some icons.
        /// Also registers a command to be called when the IDE is ready.
        /// </summary>
        public static void PluginInitialised()
        {
            // The renderer must exist before the "ide_loaded" callback runs, because
            // RegisterPresets adds presets to ParticleRender.
            PreferencesManager.Register(typeof(ParticleEditorSettings));

            // Add icons for particle editor
            IconTTF.Indirection.Add("icon_ps_link", 0xE900);
            IconTTF.Indirection.Add("icon_ps_particle_system", 0xE901);
            IconTTF.Indirection.Add("icon_ps_emmiter", 0xE902);
            IconTTF.Indirection.Add("icon_ps_GM_Particle", 0xE903);

            ParticleRender = new ParticleRenderer();
            ParticleManager.RegisterParticleRenderer(ParticleRender);
            ParticleRender.Initialise();

            // Set up project load callback for GMPresets
            long cid = 0;

            // The lambda reads cid when it runs, not when it is created, so it sees the id
            // returned here and removes its own command. Presets therefore load at most once.
            cid = Command.add(() =>
            {
                LoadGMPresets();

                Command.remove(cid);
            }, "LoadParticlePresets", "ide_loaded");


            // Cached textures are released on every project close, not just the first.
            IDE.OnProjectClosed.DoEveryTime(ProjectClosedEvent);
        }

        private static void ProjectClosedEvent()
        {
            ParticleRenderer.ReleaseCachedTextures();
        }

        /// <summary>
        /// Performs clean up when the module is unloaded.
        /// </summary>
        public static void Unload()
        {
            // Removes the same four icon names added in PluginInitialised. Keep both lists in
            // step.
            PreferencesManager.Unregister(typeof(ParticleEditorSettings));

            IconTTF.Indirection.Remove("icon_ps_link");
            IconTTF.Indirection.Remove("icon_ps_particle_system");
            IconTTF.Indirection.Remove("icon_ps_emmiter");
            IconTTF.Indirection.Remove("icon_ps_GM_Particle");
        }
        #endregion

        #region Library access

        // GMPreset particles
        public static IEnumerable<GMPSEmitter> GMPresetParticles
        {
            get { return ParticleRender.GMPresetParticles; }
        }

        private static void LoadGMPresets()
        {
            // The preset project path is relative to the runtime location, not the user's project.
            string root = MacroExpansion.Expand("${runtimeLocation}");
            string projectFile = YoYoPath.Combine(root, kParticlePresetProject);
            if (!FileIO.CheckFileExists(projectFile))
            {
                Log.WriteLine(eLog.WARNING, "Failed to find particle presets project at: {0}", projectFile);
                return;
            }

            // Load the project.
            ProjectManager.LoadProject(projectFile, (GMProject _project, bool _success) =>
            {
                if (_success)
                {
                    RegisterPresets(_project);
                }
                else
                {
                    Log.WriteLine(eLog.WARNING, "Error loading particle presets project: '{0}'", projectFile);
                }
                return;
            }, false);
        }

        private static void RegisterPresets(GMProject _presetProject)
        {
            GMPresetsProject = _presetProject;

            // The preset project is marked read-only at "load_project_end", not here.
            Command.add(SetReadOnly, "load_project_end");

            ResourceList<GMPSEmitter> presetEmitters = GMPresetsProject?.LibraryEmitters;
            int nExportedPresets = 0;
            // A project with no library emitters registers nothing and logs a count of 0.
            if(presetEmitters != null)
                foreach(GMPSEmitter gmpsEmit in presetEmitters)                
                {
                    ParticleRender.AddGMPreset(gmpsEmit.name, gmpsEmit);
                    nExportedPresets ++;
                }

            Log.WriteLine(eLog.WARNING, "ParticleEditor: registered {0} GMPresets", nExportedPresets);
        }

        private static void SetReadOnly()
        {
            GMPresetsProject.isReadOnly = true;
        }


        #endregion

        #region Initialisation

        /// <summary>
        /// Params[0] selects the path. An XmlNode restores from a saved layout; anything else is
        /// treated as the resource(s) to edit. Every failure path deactivates this module.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            m_ide = _ide;

            // Possible nothing was provided to this module...
            if (m_ide == null || m_ide.Params == null)
            {
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                return;
            }

            XmlNode layoutNode = m_ide.Params[0] as XmlNode;

            if (layoutNode != null)
            {
                if (!LoadProjectLayout(layoutNode))
                {
                    // This indicates that the module was not able to create an editor based
                    // on the project desktop layout. 
                    PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                }
                // This returns on layout success too. The editor is created later, once layout
                // restore completes.
                return;
            }
            else
            {
                // Get the particle system to be editor from the params passed to the module from the plugin system
                // This may be an IEnumerable of resources, a resource bookmark or a resource.
                IList<GMParticleSystem> resolvedResource = null;

                // Entries that are not particle systems become null, and OpenResources skips them.
                var asResourceList = m_ide.Params[0] as IEnumerable<ResourceBase>;
                if (asResourceList != null)
                {
                    resolvedResource = asResourceList.Select(_x => _x as GMParticleSystem).ToList();
                }
                else if (m_ide.Params[0] is ResourceBase)
                {
                    // A non-particle resource gives a one-element list holding null. OpenResources
                    // then returns false.
                    resolvedResource = new List<GMParticleSystem>
                    {
                        m_ide.Params[0] as GMParticleSystem
                    };
                }
                else if (m_ide.Params[0] is ResourceBookmark)
                {
                    resolvedResource = new List<GMParticleSystem>
                    {
                        (m_ide.Params[0] as ResourceBookmark)._resourceId as GMParticleSystem
                    };
                }

                // resolvedResource stays null when Params[0] is none of the three handled types.
                if(!OpenResources(resolvedResource))
                {
                    // This indicates that the module was not able to create an editor based
                    // on the provided resource. 
                    PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                }
            }
        }
        
        /// <summary>
        /// Returns true only if this instance created an editor. If every system is null or already
        /// open, the existing tabs are focused and false is returned.
        /// </summary>
        bool OpenResources(IList<GMParticleSystem> psList)
        {
            if (psList == null)
            {
                return false;
            }

            List<GMParticleSystem> openedResources = new List<GMParticleSystem>();
            // Check if any of the selected particle systems are already edited.
            foreach (GMParticleSystem ps in psList)
            {
                if (ps == null)
                {
                    continue;
                }

                // Keyed by the particle system instance, so a second open of the same system
                // focuses its tab.
                if (m_openEditors.TryGetValue(ps, out ParticleEditorModule module))
                {
                    m_ide.WindowManager.SetFocus(module.m_editorTab, true, false, false);
                }
                else
                {
                    openedResources.Add(ps);
                }
            }

            // Open the remaining - the first one needs to be handled specially to ensure we're opening in this windows workspace
            // And ensure we focus on it.
            if (openedResources.Any())
            {
                // Open tabs in custom workspace or main window workspace
                TabItem workspace = m_ide.Params.Length > 2 
                    ? m_ide.Params[2] as TabItem 
                    : null;
                // Params[2] supplies a workspace only if it is a TabItem. Otherwise the current
                // workspace is used. It applies only to the extra systems opened via the command.
                workspace = workspace ?? m_ide.WindowManager.CurrentWorkspace;            

                // The first system is edited by this instance. Each remaining one goes through
                // OpenCommand, which gives it its own module. Example: 3 unopened systems means
                // this editor plus 2 commands.
                this.CreateEditor(openedResources[0], null);

                for (int i = 1; i < openedResources.Count; i++)
                {
                    Command.execute(OpenCommand, new List<ResourceBase> { openedResources[i] }, null, workspace);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Creates an instance of the particle editor UI for a given particle system.
        /// </summary>
        /// <param name="ps">The particle system to editor</param>
        private void CreateEditor(GMParticleSystem ps, TabItem _workspace = null)
        {
            // Save shortcuts for use when closing
            m_shortcuts = AddShortcuts();

            // Store the particle system so that we know which to edit
            this.ParticleSystem = ps;

            // Create the editor tab either in the current workspace  or in a custom workspace, which
            // is focused first so that the new tab opens in it
            if (_workspace != null)
                m_ide.WindowManager.SetFocus(_workspace, true);
            // ParticleSystem must be assigned before the tab is opened, because its name becomes
            // the tab title.
            m_editorTab = m_ide.WindowManager.OpenDesktopTab(m_ParticleSystem.name, true);

            // Removed again in Dispose. Until then, OpenResources focuses this tab instead of
            // opening another.
            m_openEditors[ParticleSystem] = this;

            // Subscribe to tab destruction
            m_editorTab.OnDestroyed.DoEveryTime((GUIBase _g) => CloseEditor());
            // Refreshes the inspector whenever this tab regains focus.
            m_editorTab.OnFocus.DoEveryTime(this.OnTabFocusChange);

            // Root gadget contains the two windows (settings & preview)
            m_snappableContainer = new SnappableWidgetContainer(m_ide, m_editorTab, "snappable_widget_container");

            // Insets the container 4 units from the left and right edges.
            m_snappableContainer.Left = new GUIAlignmentInput(4, eGUIAlignmentMode.DISTANCE, false);
            m_snappableContainer.Right = new GUIAlignmentInput(4, eGUIAlignmentMode.DISTANCE, true);
            m_editorTab.AddChildGadget(m_snappableContainer);

            var rootGadget = m_snappableContainer;

            // Create emitters panel and canvas.
            m_emittersPanel = new EmittersPanel(m_ide.WindowManager);
            m_emittersPanel.ParticleSystem = ParticleSystem;

            // The canvas must exist before it is added below and before the selection handlers,
            // which dereference m_canvas.
            this.CreateCanvas();

            m_snappableContainer.AddSnappableWidget(m_emittersPanel, "Dopesheet");
            m_snappableContainer.AddNonSnappableWidget(m_canvas);
            m_editorTab.AddChildGadget(rootGadget);

            // Ensure layout data for the workspace is saved & clean it up when the tab is destroyed.
            ProjectLayout.RegisterForSave(rootGadget, this, SaveProjectLayout, OpenCommand);

            // Registers this module as the bookmark provider for OpenCommand; see SetBookmark.
            Command.execute("register_bookmark_type", this, OpenCommand);

            // Selection changes
            m_emittersPanel.OnSelectionChanged += _selected =>
            {
                // Don't allow circular looping as we propagate selection between canvas & panel
                if (m_bIgnoreSelectionChange)
                    return;

                // Selecting on the canvas raises its own OnSelectionChanged. That handler returns
                // early while this flag is set, so selection does not bounce back to the panel.
                m_bIgnoreSelectionChange = true;

                // Propagate the selection state to the canvas (which will preview the selected emitters).
                this.m_canvas.SelectEmitters(_selected);

                m_bIgnoreSelectionChange = false;
            };

            m_canvas.OnSelectionChanged.DoEveryTime(() =>
            {
                // Don't allow circular looping as we propagate selection between canvas & panel
                if (m_bIgnoreSelectionChange)
                    return;

                m_bIgnoreSelectionChange = true;

                // Canvas items that are not emitters, or that have no emitter, are dropped.
                var emitters = from _item in m_canvas.SelectedItems
                               let emitter = (_item as ParticleEditor_CanvasEmitter)?.ParticleEmitter
                               where emitter != null
                               select emitter;

                m_emittersPanel.SelectEmitters(emitters);

                m_bIgnoreSelectionChange = false;
            });

            // Open an inspector if there is no unlocked one already open
            var liveInspectors = InspectorManager.OpenInspectors.Where(_kvp => _kvp.Key.Locked == false);
            // An inspector is opened only when none is open or every open one is locked.
            if (liveInspectors.Any() == false)
            {
                Command.execute("open_inspector");
            }

            // Prevent inspector from changing while the editor is open
            InspectorManager.SuppressInspect();
            m_ide.WindowManager.SetFocus(m_canvas, true, false, false);
        }

        #endregion

        /// <summary>
        /// Acts only on focus gain, and only when this tab is the active tab of its control. The
        /// null checks cover focus events arriving before creation finishes or after close.
        /// </summary>
        private void OnTabFocusChange(bool _focus)
        {
            if (_focus == false)
                return;

            if((m_editorTab?.TabControlGadget?.ActiveTab == m_editorTab) && m_emittersPanel != null && ParticleSystem != null)
            {
                InspectorManager.InspectMultiple(m_emittersPanel.SelectedEmitters);
            }
        }

        /// <summary>
        /// Requires m_editorTab to be set, because the canvas is parented to it.
        /// </summary>
        private void CreateCanvas()
        {
            // To ensure the particle system appears in a sensible way on the canvas, ensure we perform an initial zoom & pan.
            void onLayoutUpdate(bool _upd, rect _cont, rect _clip)
            {
                // Zoom-to-fit needs a real canvas size. Passes that are not updates, or that have
                // zero width, are ignored. The handler then unhooks itself so the fit happens
                // once.
                if (!_upd || _cont.w == 0)
                    return;

                // Perform the pan once only - as window size is calculated based on items on the canvas
                m_canvas.OnLayoutUpdate.Remove(onLayoutUpdate);

                m_canvas.ZoomCentreFit(true);
            }

            // Create canvas
            m_canvas = new ParticleCanvas(ParticleRender, m_editorTab);
            m_canvas.WindowInterface = m_ide.WindowManager;
            m_canvas.ParticleSystem = ParticleSystem;

            // Need the canvas to be in a known size to perform a good initial zoom centrefit
            m_canvas.OnLayoutUpdate.DoEveryTime(onLayoutUpdate);
        }

        /// <summary>
        /// Called when the particle system that is being edited gets deleted from the resource system.
        /// </summary>
        private void ParticleSystem_Deleted(object _sender)
        {
            // Close tab if resource is deleted outside of particle editor
            m_editorTab?.TabControlGadget?.CloseTab(m_editorTab);
        }

        /// <summary>
        /// Called when the tab that is owned by this module gets closed
        /// </summary>
        private void CloseEditor()
        {
            // Tidy up
            RemoveShortcuts(m_shortcuts);
            // Cleared so a repeated close finds null and unregisters nothing twice.
            m_shortcuts = null;

            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
        }
        #region Shortcuts

        /// <summary>
        /// Holds only the shortcuts that registered successfully.
        /// </summary>
        Shortcut[] m_shortcuts;

        // Registers keyboard shortcuts and returns an array of them for deregistration later
        Shortcut[] AddShortcuts()
        {
            List<Shortcut> shortcuts = new List<Shortcut>();

            Hotkey hotkey;

            // Delete and Backspace are both bound to Shortcut_Delete.
            hotkey = KeyboardShortcutManager.GetHotkeyByName("Delete");
            shortcuts.Add(BuildShortcut(hotkey, Shortcut_Delete, "Delete"));

            hotkey = KeyboardShortcutManager.GetHotkeyByName("Backspace");
            shortcuts.Add(BuildShortcut(hotkey, Shortcut_Delete, "Backspace"));

            hotkey = KeyboardShortcutManager.GetHotkeyByName("Copy");
            shortcuts.Add(BuildShortcut(hotkey, Shortcut_Copy, "Copy"));

            hotkey = KeyboardShortcutManager.GetHotkeyByName("Cut");
            shortcuts.Add(BuildShortcut(hotkey, Shortcut_Cut, "Cut"));

            hotkey = KeyboardShortcutManager.GetHotkeyByName("Paste");
            shortcuts.Add(BuildShortcut(hotkey, Shortcut_Paste, "Paste"));

            hotkey = KeyboardShortcutManager.GetHotkeyByName("Duplicate");
            shortcuts.Add(BuildShortcut(hotkey, Shortcut_Duplicate, "Duplicate"));

            hotkey = KeyboardShortcutManager.GetHotkeyByName("Rename");
            shortcuts.Add(BuildShortcut(hotkey, Shortcut_Rename, "Rename"));

            hotkey = KeyboardShortcutManager.GetHotkeyByName("Insert");
            shortcuts.Add(BuildShortcut(hotkey, Shortcut_AddEmitter, "Insert"));

            // Remove any shortcut which failed to register.
            shortcuts.RemoveAll((Shortcut shortcut) => shortcut == null);

            // Only non-null shortcuts remain here, so RemoveShortcuts never receives a null entry.
            return shortcuts.ToArray();
        }

        // Creates and registers a shortcut for this module; returns null if it could not be registered
        Shortcut BuildShortcut(Hotkey hotkey, System.Action action, string hotkeyName)
        {
            // Returns null rather than throwing. AddShortcuts strips the nulls.
            if (hotkey == null)
            {
                Log.WriteLine(eLog.WARNING, $"Error registering shortcut '{hotkeyName}' in {nameof(ParticleEditorModule)} - Hotkey not found");
                return null;
            }

            if (action == null)
            {
                Log.WriteLine(eLog.WARNING, $"Error registering shortcut '{hotkeyName}' in {nameof(ParticleEditorModule)} - Action is required");
                return null;
            }

            // Passes this module as the shortcut context.
            ModuleShortcut shortcut = new ModuleShortcut(hotkey, action, this);
            KeyboardShortcutManager.RegisterShortcut(shortcut);
            return shortcut;
        }

        void RemoveShortcuts(Shortcut[] shortcuts)
        {
            if (shortcuts == null)
            {
                return;
            }

            foreach (Shortcut shortcut in shortcuts)
            {
                // A failed unregister is logged, and the remaining shortcuts are still removed.
                if (!KeyboardShortcutManager.UnregisterShortcut(shortcut))
                {
                    Log.WriteLine(eLog.WARNING, $"Error removing shortcut from {nameof(ParticleEditorModule)}");
                }
            }
        }

        [PluginFunction("particle_editor_delete", "", "delete selected", "command")]
        public void Shortcut_Delete()
        {
            m_emittersPanel.DeleteSelectedEmitters();
        }

        [PluginFunction("particle_editor_copy", "", "copy selected", "command")]
        public void Shortcut_Copy()
        {
            m_emittersPanel.CopySelectedEmitters(false);
        }

        [PluginFunction("particle_editor_cut", "", "cut selected", "command")]
        public void Shortcut_Cut()
        {
            m_emittersPanel.CopySelectedEmitters(true);
        }

        [PluginFunction("particle_editor_paste", "", "paste emitters", "command")]
        public void Shortcut_Paste()
        {
            m_emittersPanel.PasteEmitters();
        }

        [PluginFunction("particle_editor_duplicate", "", "duplicate selected", "command")]
        public void Shortcut_Duplicate()
        {
            m_emittersPanel.DuplicateSelectedEmitter();
        }

        [PluginFunction("particle_editor_rename", "", "renamed selected", "command")]
        public void Shortcut_Rename()
        {
            // Renames the emitter when an emitter item has focus. Otherwise it renames the editor
            // tab.
            if (m_ide.WindowManager.ActiveGadget is EmittersPanel.EmitterItemGadget)
            {
                m_emittersPanel.RenameSelectedEmitter();
                return;
            }

            m_editorTab.EditTabTitle();
        }

        /// <summary>
        /// Bound to the Insert hotkey in AddShortcuts.
        /// </summary>
        public void Shortcut_AddEmitter()
        {
            m_emittersPanel.AddEmitter();
        }

        #endregion

        #region Layout Event Handlers

        /// <summary>
        /// The attribute name is written by SaveProjectLayout and read by LoadProjectLayout. Both
        /// must use the same name.
        /// </summary>
        const string LAYOUT_PSYS_ID = "resourceId";
        // Loads window properties and creates a window if there was one open previously
        bool LoadProjectLayout(XmlNode _xmlNode)
        {
            // Load fields from document
            if (_xmlNode?.Attributes == null)
                return false;

            // A missing or empty attribute returns false, and Initialise then deactivates the
            // module.
            XmlAttribute attr = _xmlNode.Attributes[LAYOUT_PSYS_ID];
            string resName = attr?.Value;
            if (string.IsNullOrEmpty(resName))
            {
                return false;
            }
            // Create tab in main window.
            var currentWorkspace = m_ide.WindowManager.CurrentWorkspace;
            // The resource lookup waits for layout restore to complete. It is looked up by name,
            // so a renamed or removed system deactivates the module instead. The workspace was
            // captured before the deferral.
            IDE.OnCompleteLayoutRestore.DoOnce(() =>
            {
                var resource = ProjectManager.Current?.FindResourceByName(resName, null) as GMParticleSystem;
                if (resource != null)
                {
                    CreateEditor(resource, currentWorkspace);
                    return;
                }
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            });

            // True means restore has been scheduled. A later lookup failure is handled inside the
            // callback.
            return true;
        }

        void SaveProjectLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
        {
            XmlElement windowNode = _xmlDoc.CreateElement("ParticleEditor");
            _layoutNode.AppendChild(windowNode);

            // Stores the name, not an object reference, because LoadProjectLayout looks the
            // resource up by name.
            windowNode.SetAttribute(LAYOUT_PSYS_ID, ParticleSystem.name);
        }

        #endregion

        #region Bookmark Callbacks
        [PluginFunction("set_bookmark", "", "Set a bookmark", "function")]
        public ResourceBookmark SetBookmark()
        {
            ResourceBookmark bookmark = new ResourceBookmark();
            // Falls back to the active window when no gadget has focus.
            bookmark._gadget = m_ide.WindowManager.ActiveGadget ?? m_ide.WindowManager.ActiveWindow;
            bookmark._owner = this;
            // Initialise reads _resourceId back when a bookmark is reopened.
            bookmark._resourceId = ParticleSystem;
            return bookmark;
        }
        #endregion

        #region IDisposable Implementation

        bool m_disposed;
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose(false) releases nothing, because all cleanup here is managed.
        /// </summary>
        ~ParticleEditorModule()
        {
            Dispose(false);
        }

        void Dispose(bool _alsoManaged)
        {
            // Repeated Dispose calls are ignored.
            if (m_disposed)
                return;

            if (_alsoManaged)
            {
                if (ParticleSystem != null)
                {
                    // The entry must be removed before ParticleSystem is cleared, since the system
                    // is the key.
                    m_openEditors.Remove(ParticleSystem);
                }

                // Setting null also detaches the OnDeleted handler.
                ParticleSystem = null;

                m_disposed = true;
            }
        }

        public ParticleEditorModule()
        {
        }

        #endregion
    }
}
