/*
 * Previews one particle system inside an editor tab and can turn it into GML. Assigning
 * ParticleSystem subscribes to change notifications, rebuilds one canvas item per emitter and
 * creates a render instance. On each window-manager process tick the instance advances while the
 * tab is active, and the overlay layer draws it. Edits are recorded as undoable actions that cover
 * every canvas item's controllers plus the system itself. A toolbar button puts GML that recreates
 * the system on the clipboard, and internal developers get a menu that exports every enabled
 * emitter into a separate presets project.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Layout;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using ParticleSystemEditor.Rendering;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.ParticleSystemEditor
{
    /// <summary>
    /// Holds one particle system at a time. Destroy must run so that the shared process event stops
    /// calling this instance.
    /// </summary>
    internal class ParticleCanvas : SequenceCanvas
    {
        /// <summary>
        /// Backing field. Assign it through ParticleSystem so that watchers, canvas items and the
        /// render instance stay in step.
        /// </summary>
        GMParticleSystem mParticleSystem;
        public GMParticleSystem ParticleSystem
        {
            get { return mParticleSystem; }
            set
            {
                // Reassigning the same system does nothing, so the change handler is not
                // registered twice and the render instance is not rebuilt.
                if (mParticleSystem != value)
                {
                    //Stop listening for the old particle being changed
                    if (mParticleSystem != null) mParticleSystem.StopWatchingForChange(ParticleSystem_OnChange);
                        
                    //Store reference
                    mParticleSystem = value;
                    // BoundResource is set even when the value is null, which is how Destroy
                    // clears the binding.
                    this.BoundResource = value;

                    //Listen for the new one changing
                    if (mParticleSystem != null)
                    {
                        mParticleSystem.StartWatchingForChange(ParticleSystem_OnChange);
                        // Emitter items are rebuilt before the render instance is created, and
                        // both read the system's current emitter list.
                        UpdateEmitterItems();
                        // A new instance is created on each rebind, so live particles from the
                        // previous system are not carried over.
                        mPSysInstance = ParticleRenderer.CreatePSInstance(mParticleSystem);

                        // Both widgets are null-checked because the toolbar layout lookup in the
                        // constructor can yield nothing.
                        if (m_toolbar != null)
                        {
                            m_toolbar.BindModelObject(mParticleSystem);
                        }
                        if (m_zoomWidget != null)
                        {
                            m_zoomWidget.BindModelObject(mParticleSystem);
                        }
                    }
                }
            }
        }

        public ParticleRenderer ParticleRenderer { get; private set; }

        /// <summary>
        /// Render-side state for the bound system. ProcessParticles advances it,
        /// RenderParticleSystem draws it, and rewind, preset and emitter-mode changes reset it.
        /// </summary>
        IParticleSystemInstance mPSysInstance { get; set; }
        
        GUIBase m_toolbar;
        Button m_buttonCopyGML;
        ContextMenu m_developerMenu;
        /// <summary>
        /// Tab that hosts this canvas. ProcessParticles uses it to skip updates while the tab is
        /// not active.
        /// </summary>
        TabItem m_tabContainer;
        
        /// <summary>
        /// Wires the toolbar, a rewind button, auto-recording and the per-tick process hook. The
        /// particle system is bound afterwards through the ParticleSystem setter.
        /// </summary>
        public ParticleCanvas(ParticleRenderer _renderer, TabItem _tabContainer)
            : base(true, true, true, null, eEditorFlags.CanvasZoom)
        {
            ParticleRenderer = _renderer;
            m_tabContainer = _tabContainer;

            EnableContextMenu = false;
            EnableOverlapWindow = false;
            AllowRenderBackground = true;

            // Assigning and then OR-ing leaves exactly pinch and right-mouse as the allowed
            // interactions.
            AllowedInteractions = eUserInteraction.Pinch;
            AllowedInteractions |= eUserInteraction.RightMouse;

            // The toolbar comes from a named layout. When the layout yields no gadget, the
            // copy-to-GML button is never wired.
            var layout = LayoutManager.CreateLayout("ParticleEd_Toolbar");
            m_toolbar = layout?.FirstOrDefault() as GUIBase;
            
            if (m_toolbar != null)
            {
                AddGadget(m_toolbar);

                // The button is searched for after the toolbar has been added, since it lives
                // inside that layout.
                m_buttonCopyGML = FindGadget<Button>("button_copygml", true);
                if (m_buttonCopyGML != null)
                {
                    m_buttonCopyGML.OnButtonClick.DoEveryTime(CopyGMLToClipboard);
                }
            }

            var rewindButton = new Button();
            rewindButton.StyleName = "particle_rewind_button";
            this.AddGadget(rewindButton);

            rewindButton.OnButtonClick.DoEveryTime(() =>
                                                   {
                                                       // The null check keeps rewind harmless before any
                                                       // system has been bound.
                                                       this.mPSysInstance?.ResetParticles();
                                                   });
            
            // With auto-record on, each applied edit calls AutoRecordChanges, which wraps the edit
            // in an undo step.
            AutoRecord = true;
            OnApplyAutoRecord.DoEveryTime(AutoRecordChanges);

            // Every particle canvas subscribes to this shared event, which is why Destroy has to
            // remove the handler.
            WindowManager.OnProcess.DoEveryTime(ProcessParticles);

            // The export menu exists only for internal developers. It opens on any mouse-down
            // whose buttons include the right button.
            if (IDE.CurrentUser.InternalDeveloper)
            {
                m_developerMenu = new ContextMenu();
                m_developerMenu.AddEntry("[Developer] Export to GMPresets project", ExportToPresetsProject);
                OnMouseDown.DoEveryTime(delegate(float _mousex, float _mousey, eMouseButtons _buttons)
                                        {
                                            if (_buttons.HasFlag(eMouseButtons.Right))
                                            {
                                                m_developerMenu.ActivateMenuAtMousePos(this);
                                            }
                                        });
            }
        }

        /// <summary>
        /// Records the current sequence state as one undoable "Modified" action over the dirty
        /// controllers. If the controller lookup returns null, an empty list is used instead.
        /// </summary>
        void AutoRecordChanges()
        {
            var controllers = GetDirtyControllersForUndo(false) ?? new List<ResourceBase>();
            
            // Push and pop bracket the undo action so that changes raised during recording are
            // ignored. The two calls must stay paired.
            PushIgnoreChanges();
            UndoManager.DoUndoableAction("Modified", controllers,
                                            delegate
                                            {
                                                // The three record events fire in pre, record, post
                                                // order inside the undo delegate, so everything they
                                                // capture belongs to that one action.
                                                OnPreRecordSequenceState.Throw();
                                                OnRecordSequenceState.Throw(true);
                                                OnPostRecordSequenceState.Throw();
                                            });
            PopIgnoreChanges();
        }
        
        /// <summary>
        /// Collects undo controllers from every canvas item, or only from selected items when
        /// _selectedOnly is true. It then always appends the particle system and drops duplicates.
        /// Example: two items that both return controller C, plus system S, give [C, C, S], which
        /// becomes [C, S].
        /// </summary>
        protected override IEnumerable<ResourceBase> GetDirtyControllersForUndo(bool _selectedOnly)
        {
            List<ResourceBase> allControllers = new List<ResourceBase>(this.m_allItemsInCanvas.Count);
            foreach (CanvasItem item in this.m_allItemsInCanvas)
            {
                if (_selectedOnly == false || item.IsSelected)
                {
                    var itemControllers = item?.GetUndoControllers();
                    if (itemControllers != null)
                    {
                        allControllers.AddRange(itemControllers);
                    }
                }
            }

            // The system is added even when there are no items, so system-level edits still have
            // an undo target.
            allControllers.Add(ParticleSystem);

            // Distinct is lazy, so duplicates are removed only when the caller enumerates the
            // result.
            return allControllers.Distinct();
        }
        
        public override void Destroy()
        {
            //Stop listening for particles being processed (there are a few canvases: all particle editor canvases listen for it, so unless we remove ourselves we leak!)
            WindowManager.OnProcess.Remove(ProcessParticles);
            // Unbinding comes before the system is cleared, and base teardown runs last.
            this.UnbindModelObject();
            // Setting null goes through the setter, which stops watching the old system.
            ParticleSystem = null;
            base.Destroy();
        }

        /// <summary>
        /// Replaces the selection with the canvas items whose emitter matches one of those given.
        /// Null emitters, and emitters that have no item, are skipped.
        /// </summary>
        public void SelectEmitters(IEnumerable<GMPSEmitter> _emitters)
        {
            ClearSelectedItems(false);

            foreach (var emitter in _emitters)
            {
                if (emitter != null)
                {
                    // Items are matched by comparing emitters with ==, and the first matching item
                    // is selected.
                    var item = this.m_allItemsInCanvas.FirstOrDefault(_item => (_item as ParticleEditor_CanvasEmitter)?.ParticleEmitter == emitter);
                    if (item != null)
                    {
                        SelectItem(item, false);
                    }
                }
            }
        }
        
        /// <summary>
        /// Routes change notifications by sender type and property name. An emitter-list change
        /// rebuilds the items, a preset or emitter-mode change restarts the particles, and backdrop
        /// properties update the backdrop image.
        /// </summary>
        void ParticleSystem_OnChange(object _sender, string _property)
        {
            if (_sender is GMParticleSystem)
            {
                switch (_property)
                {
                    case "emitters":
                        UpdateEmitterItems();
                        break;

                    case "PresetApplied":
                    {
                        mPSysInstance?.ResetParticles();
                        break;
                    }

                    // Any of these three properties reloads the backdrop from the current path.
                    case "showBackdrop":
                    case "showBackdropImage":
                    case "backdropImagePath":
                    {
                        UpdateBackdropImage(CanvasSettings.backdropImagePath);
                        break;
                    }

                    case "backdropXOffset":
                    {
                        // Offset and size changes apply only when a backdrop image exists. Each
                        // change rebuilds the image's matrices after updating the value.
                        if (canvasBackdropImage != null)
                        {
                            canvasBackdropImage.Deltas.X = CanvasSettings.backdropXOffset;
                            canvasBackdropImage.RebuildMatrices(true);
                        }
                        break;
                    }
                    case "backdropYOffset":
                    {
                        if (canvasBackdropImage != null)
                        {
                            canvasBackdropImage.Deltas.Y = CanvasSettings.backdropYOffset;
                            canvasBackdropImage.RebuildMatrices(true);
                        }
                        break;
                    }

                    case "backdropWidth":
                    {
                        if (canvasBackdropImage != null)
                        {
                            canvasBackdropImage.SetWidth(CanvasSettings.backdropWidth);
                            canvasBackdropImage.RebuildMatrices(true);
                        }
                        break;
                    }
                    case "backdropHeight":
                    {
                        if (canvasBackdropImage != null)
                        {
                            canvasBackdropImage.SetHeight(CanvasSettings.backdropHeight);
                            canvasBackdropImage.RebuildMatrices(true);
                        }
                        break;
                    }

                    // Any other system property is ignored here.
                    default:
                        break;
                }
            }

            else if (_sender is GMPSEmitter)
            {
                // Only a change of emit mode resets the particles. Other emitter edits leave
                // running particles as they are.
                if (_property == "mode")
                {
                    mPSysInstance?.ResetParticles();
                }
            }
        }
        /// <summary>
        /// Rebuilds the canvas items to match ParticleSystem.emitters in order. It reuses the
        /// existing item for each emitter still present and destroys items whose emitter is gone.
        /// Example: with items for A, B and C and emitters now C and A, C and A are reused in that
        /// order and B is destroyed.
        /// </summary>
        void UpdateEmitterItems()
        {
            // The snapshot is taken before removal so the old items can be found and reused below.
            List<ParticleEditor_CanvasEmitter> old_item_list = m_allItemsInCanvas.OfType<ParticleEditor_CanvasEmitter>().ToList();
            foreach (var item in old_item_list)
            {
                m_allItemsInCanvas?.Remove(item);
                // Every item is detached from both collections first and re-added below in emitter
                // order.
                ChildElements?.Remove(item);
            }

            foreach (var emitter in ParticleSystem.emitters)
            {
                //Create or retrieve existing item controller for this emitter
                int emitter_node_index = old_item_list.FindIndex(_item=>(_item.ParticleEmitter == emitter));
                ParticleEditor_CanvasEmitter item;
                if (emitter_node_index < 0)
                {
                    item = new ParticleEditor_CanvasEmitter(this, emitter);
                }
                else
                {
                    item = old_item_list[emitter_node_index];
                    // Removing the reused item leaves only orphans in the list. It also means an
                    // emitter listed twice gets a new item on its second occurrence.
                    old_item_list.RemoveAt(emitter_node_index);
                }

                ExplicitAddCanvasElement(-1, item);
            }

            // Whatever is left belongs to emitters that are no longer in the system.
            foreach (var item in old_item_list)
            {
                item.Destroy();
            }
        }

        /// <summary>
        /// Runs on every window-manager process tick. A render is requested only when
        /// UpdateParticles returns true.
        /// </summary>
        public void ProcessParticles(TimeSpan _delta)
        {
            // A null tab container means the canvas is always updated.
            if (m_tabContainer != null && !m_tabContainer.IsActive)
                return;
            
            if (mPSysInstance != null)
            {
                if (mPSysInstance.UpdateParticles())
                {
                    RequireRender = true;
                }
            }
        }

        protected override void RenderLayer_Overlays(TimeSpan _deltatime, rect _contentarea)
        {
            // Particles are drawn before the base overlays, so the base overlays paint on top of
            // them.
            RenderParticleSystem(_deltatime, _contentarea);

            base.RenderLayer_Overlays(_deltatime, _contentarea);
        }

        void RenderParticleSystem(TimeSpan _deltatime, rect _contentArea)
        {
            if (mPSysInstance != null)
            {
                mPSysInstance.DrawParticles(0, 0);
            }
        }

		/// <summary>
		/// Menu handler. The export runs inside the save callback, whatever result the callback
		/// receives.
		/// </summary>
		private void ExportToPresetsProject()
        {
            //Need to ensure the project has been saved allowing us to copy resources
            IDE.SaveProjectIncremental(_result => { DoExportToPresetsProject(); });
        }

        /// <summary>
        /// Builds a new project under ParticlePresets in the user's Documents folder. It holds a
        /// copy of every enabled emitter from each particle system in the current project, plus
        /// copies of their sprites. The method then saves that project, copies the sprite folders
        /// across and opens the presets folder.
        /// </summary>
        private void DoExportToPresetsProject()
        {
            string docsFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            string presetsFolder = YoYoPath.Combine(docsFolder, "ParticlePresets");
            // Any earlier export is deleted first, so the folder holds only this run's output.
            FileIO.DeleteFolder(presetsFolder);

            var currentProj = ProjectInfo.Current;
            var exportProj = new GMProject();
            exportProj.name = "GMPresetParticles";

            // Directory of the source project. The save callback joins sprite folders onto it to
            // find the files to copy.
            string projDir = YoYoPath.GetDirectoryName(currentProj.pathToYYP.String);
            var yypPath = YoYoPath.Combine(presetsFolder, exportProj.name, exportProj.GetPath());
            exportProj.pathToYYP = yypPath;
            // Directory of the export project, derived from its new yyp path. Sprite folders are
            // copied into it.
            string destDir = YoYoPath.GetDirectoryName(yypPath);

            var particleResources = currentProj.GetResourcesByType<GMParticleSystem>();
            var spritesToCopy = new List<GMSprite>();
            //For each system
            foreach (GMParticleSystem particlesystem in particleResources)
            {
                // The number of enabled emitters decides how the exported emitters are named
                // below.
                int emitterCount = particlesystem.emitters.Count(_em => _em.enabled);

                foreach (GMPSEmitter origEmitter in particlesystem.emitters) 
                {
                    if (origEmitter.enabled == false) 
                    {
                        continue;
                    }

                    //Create a duplicate emitter
                    var emitter = origEmitter.Duplicate(false, origEmitter.project) as GMPSEmitter;

                    //Make sure we can access this emitter in the future
                    emitter.locked = false;

                    //Force a few settings onto the emitter for export
                    emitter.enabled = true;
                    emitter.editorDrawShape = true;
                    emitter.editorColour = 0x40FFFFFF;

                    //Modify the emitter name to allow for simple random-access
                    if (emitterCount > 1)
                    {
                        // A system with more than one enabled emitter keeps each emitter's own
                        // name. A system with exactly one names that emitter after the system.
                        // Example: system "Fire" with one enabled emitter "Emitter1" is exported
                        // as "Fire".
                        emitter.name = origEmitter.name;
                    }
                    else
                    {
                        emitter.name = particlesystem.name;
                    }

                    // Sprites are handled only for emitters that were added. A failed add is
                    // written to the console and the loop moves on.
                    if (ProjectManager.AddResourceToProject(exportProj, emitter, exportProj))
                    {
                        if (emitter.spriteId != null)
                        {
                            //Duplicate the sprite into the new project
                            GMSprite sprite = emitter.spriteId.Duplicate(true, emitter.spriteId.project) as GMSprite;
                            if (sprite != null)
                            {
                                sprite.name = emitter.spriteId.name;

                                //Add the new sprite to the project, and sync with it's original counterpart
                                if (ProjectManager.AddResourceToProject(exportProj, sprite, exportProj, true))
                                {
                                    sprite.PostDuplicate(emitter.spriteId);
                                    sprite.PostDeserialise(exportProj);
                                }
                                // The sprite is queued for the folder copy whether or not adding
                                // it to the project succeeded.
                                spritesToCopy.Add(sprite);
                            }
                        }
                    }
                    else
                    {
                        StudioConsole.WriteLine($"failed to emitter {emitter.name} from particle system {particlesystem.name}");
                    }
                }
            }

            ProjectManager.SaveProject(exportProj,
                                       delegate(GMProject _project, bool _wasSuccessful)
                                       {
                                           //Copy sprites manually since they'll be created in a subfolder
                                           foreach (GMSprite sprite in spritesToCopy)
                                           {
                                               // The callback copies each queued sprite's folder
                                               // from the source project to the same relative
                                               // folder in the export. Sprites with no directory
                                               // are skipped.
                                               string spriteFolder = sprite?.GetDirectory();

                                               if (!string.IsNullOrEmpty(spriteFolder))
                                               {
                                                   // Both paths join the same relative sprite folder
                                                   // onto the source and export project directories, so
                                                   // the layout is mirrored.
                                                   string srcDir = FileIO.PathCombine(projDir, spriteFolder);
                                                   string dstDir = FileIO.PathCombine(destDir, spriteFolder);

                                                   // Copy sprite folder from project to working directory.
                                                   FileIO.CopyFolder(srcDir, dstDir, ".yy");
                                               }
                                           }

                                           //Delete the resource order file from the root, which seems to get generated for some reason?
                                           FileIO.DeleteFile(YoYoPath.Combine(destDir, exportProj.name + ".resource_order"));

                                           // Reports and opens the presets folder, which is the
                                           // parent of the exported project's directory.
                                           StudioConsole.WriteLine("Saved " + exportProj.name + " to: " + presetsFolder);
                                           FileSystem.OpenLocation(presetsFolder);
                                       }, true);
        }

        //Copies the selected particle system to clipboard as GML code
        private static Dictionary<GMPSEmitter, string> ms_emitterWriteMap;
        /// <summary>
        /// These are shared by CopyGMLToClipboard and WriteParticleType. The map holds the GML
        /// variable already written for each emitter, and the index numbers the _ptypeN variables.
        /// Both are reset at the start of each copy.
        /// </summary>
        private static int ms_ptype_index;
        /// <summary>
        /// Writes GML that creates the system and one emitter per list entry, each with its region,
        /// emission call, delay and interval. It positions the system at room centre and puts the
        /// text on the clipboard. Particle types go through WriteParticleType, so emitters that
        /// share a type reuse one variable.
        /// </summary>
        void CopyGMLToClipboard()
        {
            // Resetting here makes each copy start numbering at _ptype1 with an empty cache.
            ms_emitterWriteMap = new Dictionary<GMPSEmitter, string>();

            ms_ptype_index = 0;
            
            GMParticleSystem _ps = ParticleSystem;
            var sb = new StringBuilder();
            sb.AppendLine($"//{_ps.name}");
            sb.AppendLine($"var _ps = part_system_create();");
            
            // Only the Oldest draw order writes true. Every other value writes false.
            bool drawOrder = (_ps.drawOrder == ePSysDrawOrder.Oldest);
            sb.AppendLine($"part_system_draw_order(_ps, {GMBool(drawOrder)});");

            //Emitters
            for (int ei = 0; ei < _ps.emitters.Count; ei++)
            {
                var em = _ps.emitters[ei];
                sb.AppendLine();
                sb.AppendLine($"//{em.name}");

                //Write Particle Type
                string type = WriteParticleType(em, sb);
                
                //Create the emitter
                string emit = $"_pemit{ei + 1}";
                sb.AppendLine();
                // Emitters are numbered from 1 by list position, so the third entry becomes
                // _pemit3. No enabled check is made here.
                sb.AppendLine($"var {emit} = part_emitter_create(_ps);");

                //Emitter Settings
                float regX1 = em.regionX - em.regionW * 0.5f;
                // The region's centre and size become edge coordinates. Example: regionX 100 and
                // regionW 40 give x1 80 and x2 120.
                float regX2 = em.regionX + em.regionW * 0.5f;
                float regY1 = em.regionY - em.regionH * 0.5f;
                float regY2 = em.regionY + em.regionH * 0.5f;
                string shape;
                // Any shape not listed falls back to rectangle.
                switch (em.shape)
                {
                    case ePSysEmitterShape.Ellipse:
                        shape = "ps_shape_ellipse";
                        break;
                    case ePSysEmitterShape.Diamond:
                        shape = "ps_shape_diamond";
                        break;
                    case ePSysEmitterShape.Line:
                        shape = "ps_shape_line";
                        break;
                    default:
                        shape = "ps_shape_rectangle";
                        break;
                }

                string distr;
                // Gaussian and Inverse map to their own GML constants, and anything else is
                // written as linear.
                switch (em.distribution)
                {
                    case ePSysDistribution.Gaussian: 
                        distr = "ps_distr_gaussian"; 
                        break;
                    case ePSysDistribution.Inverse: 
                        distr = "ps_distr_invgaussian"; 
                        break;
                    default:
                        distr = "ps_distr_linear";
                        break;
                }
                // Invariant culture keeps a '.' decimal separator in the generated code whatever
                // the user's locale.
                sb.AppendLine(CultureInfo.InvariantCulture, $"part_emitter_region(_ps, {emit}, {regX1}, {regX2}, {regY1}, {regY2}, {shape}, {distr});");

                // Any mode other than Stream is written as a burst.
                string emitMethod = (em.mode == ePSysEmitMode.Stream) ? "part_emitter_stream" : "part_emitter_burst";
                sb.AppendLine($"{emitMethod}(_ps, {emit}, {type}, {em.emitCount});");

                // The delay call is written only when at least one bound is non-zero.
                if (em.emitDelayMin != 0 || em.emitDelayMax != 0)
                {
                    string timeSrc = PTimeUnitToGML(em.emitDelayUnits);
                    sb.AppendLine(CultureInfo.InvariantCulture, $"part_emitter_delay(_ps, {emit}, {em.emitDelayMin}, {em.emitDelayMax}, {timeSrc})");
                }

                // The interval applies only to streams, and only when at least one bound is
                // non-zero.
                if (em.mode == ePSysEmitMode.Stream)
                {
                    if (em.emitIntervalMin != 0 || em.emitIntervalMax != 0)
                    {
                        string timeSrc = PTimeUnitToGML(em.emitIntervalUnits);
                        sb.AppendLine(CultureInfo.InvariantCulture, $"part_emitter_interval(_ps, {emit}, {em.emitIntervalMin}, {em.emitIntervalMax}, {timeSrc});");
                    }
                }
            }

            sb.AppendLine();
            // The generated code places the system at the centre of the room.
            sb.AppendLine($"part_system_position(_ps, room_width/2, room_height/2);");
            
            SystemClipboard.SetText(sb.ToString());
            StudioConsole.WriteLine(Language.GetString("ParticleEd_CopyClipboardMsg"));
        }
        
        /// <summary>
        /// Writes the part_type calls for an emitter once and returns the type's variable name. A
        /// linked emitter is cached under its link target. The name is stored before the death and
        /// step spawns are written, so a chain back to an earlier emitter returns that emitter's
        /// name instead of recursing. Example: if A spawns B on death and B spawns A on step, A
        /// gets _ptype1, B gets _ptype2, and B's step call refers to _ptype1.
        /// </summary>
        private string WriteParticleType(GMPSEmitter em, StringBuilder sb)
        {
            //Check if we've already written this particle type
            var referenceEm = em.linkedEmitter ?? em;
            // A cached emitter writes nothing and returns the name already used.
            if (ms_emitterWriteMap.TryGetValue(referenceEm, out var type))
                return type;
            
            ms_ptype_index++;
            
            type = $"_ptype{ms_ptype_index}";
            sb.AppendLine($"var {type} = part_type_create();");

            //Particle Shape
            if (em.spriteId != null)
            {
                //Sprite
                string spname = em.spriteId.name;
                // A sprite takes precedence over the built-in shape texture and is referenced by
                // its resource name.
                string spani = GMBool(em.spriteAnimate);
                string spstretch = GMBool(em.spriteStretch);
                string sprandom = GMBool(em.spriteRandom);
                sb.AppendLine($"part_type_sprite({type}, {spname}, {spani}, {spstretch}, {sprandom})");
            }
            else
            {
                //Default shape
                string spname = PTextureToGML(em.texture);
                sb.AppendLine($"part_type_shape({type}, {spname});");
            }

            //Particle appearance
            sb.AppendLine(CultureInfo.InvariantCulture, $"part_type_size({type}, {em.sizeMin}, {em.sizeMax}, {em.sizeIncrease}, {em.sizeWiggle});");
            sb.AppendLine(CultureInfo.InvariantCulture, $"part_type_scale({type}, {em.scaleX}, {em.scaleY});");
            sb.AppendLine(CultureInfo.InvariantCulture, $"part_type_speed({type}, {em.speedMin}, {em.speedMax}, {em.speedIncrease}, {em.speedWiggle});");
            sb.AppendLine(CultureInfo.InvariantCulture, $"part_type_direction({type}, {em.directionMin}, {em.directionMax}, {em.directionIncrease}, {em.directionWiggle});");
            sb.AppendLine(CultureInfo.InvariantCulture, $"part_type_gravity({type}, {em.gravityForce}, {em.gravityDirection});");
            sb.AppendLine(CultureInfo.InvariantCulture, $"part_type_orientation({type}, {em.orientationMin}, {em.orientationMax}, {em.orientationIncrease}, {em.orientationWiggle}, {GMBool(em.orientationRelative)});");
            
            // Colour and alpha come from the same packed values: the low 24 bits give the colour
            // and the top byte gives the alpha.
            sb.AppendLine($"part_type_colour3({type}, {GMColour(em.startColour)}, {GMColour(em.midColour)}, {GMColour(em.endColour)});");
            sb.AppendLine($"part_type_alpha3({type}, {GMAlpha(em.startColour)}, {GMAlpha(em.midColour)}, {GMAlpha(em.endColour)});");
            sb.AppendLine($"part_type_blend({type}, {GMBool(em.additiveBlend)});");
            sb.AppendLine(CultureInfo.InvariantCulture, $"part_type_life({type}, {em.lifetimeMin}, {em.lifetimeMax});");

            // This must stay ahead of the spawn handling below, which can call back into this
            // method.
            ms_emitterWriteMap[referenceEm] = type;
            
            //Particle lifetime events
            if (em.spawnOnDeathCount > 0)
            {
                GMPSEmitter emNext = null;
                // A named preset takes priority over the emitter reference in the local project.
                if (!string.IsNullOrEmpty(em.spawnOnDeathGMPreset))
                {
                    //Reference in GM Default project
                    emNext = ParticleManager.ParticleRender.GetGMPreset(em.spawnOnDeathGMPreset);
                }
                else
                {
                    //Reference in local project
                    emNext = em.spawnOnDeathId;
                }
                // No death call is written when no target emitter is found.
                if (emNext != null)
                {
                    // The target's type block is appended before this line, or was written
                    // earlier, so its variable is declared before the generated code uses it.
                    string nextpt = WriteParticleType(emNext, sb);
                    sb.AppendLine($"part_type_death({type}, {em.spawnOnDeathCount}, {nextpt});");
                }
            }

            if (em.spawnOnUpdateCount > 0)
            {
                GMPSEmitter emNext = null;
                if (!string.IsNullOrEmpty(em.spawnOnUpdateGMPreset))
                {
                    //Reference in GM Default project
                    emNext = ParticleManager.ParticleRender.GetGMPreset(em.spawnOnUpdateGMPreset);
                }
                else
                {
                    //Reference in local project
                    emNext = em.spawnOnUpdateId;
                }

                // Resolved the same way as the death spawn, but written as part_type_step.
                if (emNext != null)
                {
                    string nextpt = WriteParticleType(emNext, sb);
                    sb.AppendLine($"part_type_step({type}, {em.spawnOnUpdateCount}, {nextpt});");
                }
            }
            
            return type;
        }

        static string GMBool(bool _value) { return _value ? "true" : "false"; }

        /// <summary>
        /// Keeps the low 24 bits as six uppercase hex digits after '$'. Example: 0x80FF8000 gives
        /// $FF8000.
        /// </summary>
        static string GMColour(uint ucol)
        {
            return $"${ucol & 0xFFFFFF:X6}";
        }

        /// <summary>
        /// Scales the top byte to the range 0 to 1, with at most three decimals. Example:
        /// 0x80FF8000 has a top byte of 128, which gives 0.502.
        /// </summary>
        static string GMAlpha(uint ucol)
        {
            return (((ucol & 0xFF000000) >> 24) / 255f).ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The lookup is built on every call. Any texture not in it falls back to pt_shape_pixel.
        /// </summary>
        static string PTextureToGML(ePSysTexture _tex)
        {
            var dict = new Dictionary<ePSysTexture, string>
                       {
                               { ePSysTexture.SHAPE_PIXEL, "pt_shape_pixel"},
                               { ePSysTexture.SHAPE_DISK, "pt_shape_disk"},
                               { ePSysTexture.SHAPE_SQUARE, "pt_shape_square"},
                               { ePSysTexture.SHAPE_LINE, "pt_shape_line"},
                               { ePSysTexture.SHAPE_STAR, "pt_shape_star"},
                               { ePSysTexture.SHAPE_CIRCLE, "pt_shape_circle"},
                               { ePSysTexture.SHAPE_RING, "pt_shape_ring"},
                               { ePSysTexture.SHAPE_SPHERE, "pt_shape_sphere"},
                               { ePSysTexture.SHAPE_FLARE, "pt_shape_flare"},
                               { ePSysTexture.SHAPE_SPARK, "pt_shape_spark"},
                               { ePSysTexture.SHAPE_EXPLOSION, "pt_shape_explosion"},
                               { ePSysTexture.SHAPE_CLOUD, "pt_shape_cloud"},
                               { ePSysTexture.SHAPE_SMOKE, "pt_shape_smoke"},
                               { ePSysTexture.SHAPE_SNOW, "pt_shape_snow"
                               }
                       };

            if (!dict.TryGetValue(_tex, out string shape))
            {
                shape = "pt_shape_pixel";
            }
            return shape;
        }

        /// <summary>
        /// Only Seconds maps to seconds, and any other unit is written as frames.
        /// </summary>
        static string PTimeUnitToGML(ePSEmitterTimeUnits _timeUnits)
        {
            return (_timeUnits == ePSEmitterTimeUnits.Seconds) ? "time_source_units_seconds" : "time_source_units_frames";
        }
    }
}
