/*
 * Shows a particle system's emitters as a reorderable, multi-select list and lets the user add,
 * delete, cut, copy, paste, duplicate, rename and unlink them, passing the selection to the
 * inspector and to OnSelectionChanged subscribers. Assigning ParticleSystem subscribes to the
 * model's change notifications, and any "emitters" or "linkedEmitter" change rebuilds the list
 * through Populate, which keeps the selection by row index. Operations that edit the emitter list
 * themselves set m_bIgnoreEmittersChange around the model call, so the notification does not
 * rebuild the list while they are still working. A static buffer shared by every panel holds
 * detached copies for paste. The snappable-widget members store the panel's orientation, which is
 * saved to preferences on Destroy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Inspector;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.ParticleSystemEditor
{
	internal class EmittersPanel : ScrollPanel, ISnappableWidget
	{
		/// <summary>
		/// One list row. The emitter is kept in Tag, which is how the selection, reorder and
		/// Populate code map row gadgets back to emitters.
		/// </summary>
		internal class EmitterItemGadget : Grid
		{
			public Image Icon;

			public GMPSEmitter Emitter
			{
				get { return Tag as GMPSEmitter; }
				set
				{
					Tag = value;
				}
			}

			public EmitterItemGadget( GMPSEmitter _emitter )
			{
				this.StyleName = "particle_emitteritem_grid";

				this.AddLayout( LayoutManager.RetrieveLayoutID( "PartEd_EmitterItem_Content" ) );

				this.Icon = this.FindGadget<Image>( "icon", true );
				// The icon style is chosen once, at construction. HighlightLinkIcons later
				// switches the style on rows whose emitter has a linkedEmitter.
				this.Icon.StyleName = _emitter.IsLinkedEmitter ? "particle_link_icon" : "particle_emitter_icon";

				this.Emitter = _emitter;

				this.HandleMouseEvents = true;
			}
		}

		private Button m_addButton;
		private Button m_deleteButton;
		private ListBox m_listbox;
		private IWindowInterface m_iwin;

		private ContextMenu m_contextMenu;
		private ContextMenu m_panelContextMenu;

		private GUIBase m_snapControlsContainer;

		/// <summary>
		/// Static, so a copy made in one panel can be pasted in another. It holds duplicates rather
		/// than the source emitters, so later edits to a source do not change what gets pasted.
		/// </summary>
		private static readonly List<GMPSEmitter> ms_copyBuffer = new List<GMPSEmitter>();

		private ConfirmDialog m_messageDialog;

		public delegate void SelectionChangeEvent(IEnumerable<GMPSEmitter> _selected);
		public event SelectionChangeEvent OnSelectionChanged;

		public GMParticleSystem ParticleSystem
		{
			get
			{
				return mParticleSystem;
			}
			set
			{
				// Assigning the same system again does nothing. Assigning null unsubscribes, and
				// Populate then leaves the list empty.
				if (mParticleSystem != value)
				{
					// stop watching.
					if (mParticleSystem != null)
					{
						mParticleSystem.StopWatchingForChange(ParticleSystem_OnChange);
					}
					mParticleSystem = value;
					// start watching
					if (mParticleSystem != null)
					{
						mParticleSystem.StartWatchingForChange(ParticleSystem_OnChange);
					}

					Populate();
					SetFloatingWindowTitle();
				}
			}
		}

		public IList<GMPSEmitter> SelectedEmitters
		{
			get
			{
				// Rows without an emitter tag are dropped. The result is a new list in the list
				// box's selection order.
				return m_listbox.GadgetSelections
					.Select(_g => _g.Tag as GMPSEmitter)
					.Where(_e => _e != null)
					.ToList();
			}
		}

		/// <summary>
		/// Set while this panel edits the emitter list itself, so ParticleSystem_OnChange skips the
		/// "emitters" rebuild until the operation is done.
		/// </summary>
		private bool m_bIgnoreEmittersChange;

		public EmittersPanel(IWindowInterface _iwin)
		{
			m_iwin = _iwin;

			// load in the layout
			List<IGadget> layout = _iwin.CreateLayout("PartEd_EmittersPanel");
			// If the layout is missing, construction stops here and the control fields stay null;
			// Populate checks for a null list box.
			GUIBase gbase = layout?.FirstOrDefault() as GUIBase;

			if (gbase == null)
			{
				YYDebug.MissingLayout("EmittersPanel", ".ctor");
				return;
			}

			// add as floater's content
			AddChildGadget(gbase, -1);

			// find controls
			m_addButton = FindGadget<Button>( "button_add", true );
			m_deleteButton = FindGadget<Button>( "button_delete", true );
			m_listbox = FindGadget<ListBox>( "listbox", true );
			m_snapControlsContainer = FindGadget( "snap_controls_container", true );

			// add button events
			m_addButton.OnButtonClick.DoEveryTime(AddEmitter);
			m_deleteButton.OnButtonClick.DoEveryTime(DeleteSelectedEmitters);

			// Event when selection changes
			m_listbox.OnValueChanged.DoEveryTime((string _value) =>
			{
				IList<GMPSEmitter> selected = this.SelectedEmitters;

				// The inspector is updated only for a non-empty selection, but subscribers are
				// told even when nothing is selected.
				if (selected.Any())
				{
					InspectEmitters(selected);
				}

				OnSelectionChanged?.Invoke(selected);
				this.HighlightLinkIcons();
			});

			// Event when clicked on
			m_listbox.OnGadgetSelected.DoEveryTime((_gadget, _listIndex) =>
			{
				GMPSEmitter emitter = (_gadget?.Tag) as GMPSEmitter;

				if (emitter != null)
				{
					IList<GMPSEmitter> selected = this.SelectedEmitters;

					// Clicking the row that is already the only selection inspects it again, which
					// brings it back into the inspector.
					if (selected.Contains(emitter) && selected.Count == 1)
					{
						InspectEmitters(new GMPSEmitter[] { emitter });
					}
				}
			});

			m_listbox.OnGadgetsReordered.DoEveryTime(ListBoxGadgetsReordered);

			m_listbox.MultiSelect = true;
			m_listbox.AllowReorder = true;

			// Build the right-click menu
			CreateContextMenu();

			// Stuff to make the panel snappable
			InitSnappableStuff();
		}


		public override void Destroy()
		{
			// The preference is written only when the orientation differs from the one loaded in
			// InitSnappableStuff.
			if (SnappableOrientation != SnappableOrientationDefault)
			{
				// Save orientation pref
				PreferencesManager.Set(ParticleEditorSettings.EmittersPanelOrientationPref, SnappableOrientation);
				PreferencesManager.Save("${user_directory}", true);
			}

			base.Destroy();

			OnSelectionChanged = null;

			m_contextMenu?.Destroy();
			m_contextMenu = null;

			m_panelContextMenu?.Destroy();
			m_panelContextMenu = null;

			m_messageDialog?.Destroy();
			m_messageDialog = null;

			// Clearing the system unsubscribes from change notifications. The Populate this
			// triggers returns early once the list box is destroyed.
			ParticleSystem = null;
		}

		private void HighlightLinkIcons()
		{
			// Collects the link targets of the selected rows. Each row that shares one of those
			// targets gets the highlight style, and the other link rows go back to normal. For
			// example, if rows A and B both link to L, selecting A highlights B as well.
			var selectedLinkEmitters = (from g in m_listbox.GadgetSelections
										let em = (g as EmitterItemGadget)?.Emitter?.linkedEmitter
										where em != null
										select em)
										.ToList();

			foreach (var gadget in m_listbox.Items)
			{
				var itemGadget = gadget as EmitterItemGadget;
				var linkEmitter = itemGadget?.Emitter?.linkedEmitter;
				if (linkEmitter != null)
				{
					itemGadget.Icon.StyleName = selectedLinkEmitters.Contains(linkEmitter) ? "particle_link_colour_hi" : "particle_link_colour";
				}
			}
		}

		private void InspectEmitters(IEnumerable<GMPSEmitter> _emitters)
		{
			// inspect selection
			InspectorManager.InspectMultiple(_emitters);
		}

		public void SelectEmitters( IEnumerable<GMPSEmitter> _emitters )
		{
			m_listbox.SelectByTag(_emitters);
		}

		private void ParticleSystem_OnChange(object _sender, string _property)
		{
			// The sender can be the system itself or one of its emitters.
			if (_sender is GMParticleSystem)
			{
				if (_property == "emitters" && !m_bIgnoreEmittersChange)
				{
					Populate();
				}
				else if (_property == "name")
				{
					SetFloatingWindowTitle();
				}
			}
			else if (_sender is GMPSEmitter && _property == "linkedEmitter")
			{
				Populate();
			}
		}

		private void ListBoxGadgetsReordered()
		{
			// Reads the order the user dragged the rows into.
			var orderedEmitters = m_listbox.Items.Select(_g => _g.Tag as GMPSEmitter).Where(_e => _e != null).ToList();

			m_bIgnoreEmittersChange = true;

			// The list box already shows this order, so the flag stops the resulting notification
			// from rebuilding it.
			mParticleSystem.ReorderEmitters(orderedEmitters);

			m_bIgnoreEmittersChange = false;
		}

		private void Populate()
		{
			if (m_listbox == null || m_listbox.Destroyed)
				return;

			// The selection is remembered by row position, not by emitter object. For example, if
			// rows 0 and 2 of five are selected and the list rebuilds with three items, rows 0 and
			// 2 are selected again.
			var selectedIndices = new List<int>();

			foreach (GUIBase g in m_listbox.GadgetSelections)
			{
				int index = m_listbox.Items.IndexOf(g);
				if (index != -1)
				{
					selectedIndices.Add(index);
				}
			}

			m_listbox.RemoveAllListItems(true);

			if (mParticleSystem?.emitters == null)
			{
				return;
			}

			foreach (var em in mParticleSystem.emitters)
			{
				var emitterItem = new EmitterItemGadget(em);

				// Bind to Model Object
				emitterItem.BindModelObject(em);

				m_listbox.AddListItem(emitterItem);

				// Each row gets the emitter menu. The paste menu is attached to the list box
				// itself in CreateContextMenu.
				m_contextMenu.AttachToGadget(emitterItem);
			}

			var newSelection = new List<GMPSEmitter>();
			var items = m_listbox.Items;

			foreach (var index in selectedIndices)
			{
				// Positions past the new end are dropped, for example row 4 after the list shrinks
				// to three items.
				if (index >= 0 && index < items.Count)
				{
					var em = items[index].Tag as GMPSEmitter;
					if (em != null)
					{
						newSelection.Add(em);
					}
				}
			}

			// Falls back to the first emitter when none of the old positions survive.
			if (mParticleSystem.emitters.Any() && !newSelection.Any())
			{
				// select first item
				newSelection.Add(mParticleSystem.emitters.First());
			}

			m_listbox.SelectByTag(newSelection);
			OnSelectionChanged?.Invoke(SelectedEmitters);
		}

		/// <summary>
		/// Returns the list position of the first emitter, in system order, that is selected, or 0
		/// with no selection. For example, with emitters [A, B, C] and selection {C, B}, it returns
		/// 1, so a new emitter goes in before B.
		/// </summary>
		private int GetEmitterInsertIndex()
		{
			int index = 0;
			IList<GMPSEmitter> selected = this.SelectedEmitters;
			if( selected.Any()) {
				for(int i = 0; i < ParticleSystem.emitters.Count; i++) {
					if( selected.Contains(ParticleSystem.emitters[i]) ) {
						index = i;
						break;
					}
				}
			}
			return index;
		}
	
		internal void AddEmitter()
		{
			// Assemble their final names.
			string name = this.MakeEmitterName();
			int insertIndex = this.GetEmitterInsertIndex();

			GMPSEmitter emitter = null;

			// The add runs as an undoable action on the system. The model's "emitters"
			// notification rebuilds the list before the new emitter is selected below.
			UndoManager.DoUndoableAction("Delete Particle Emitters", mParticleSystem, () =>
			{
				emitter = ParticleSystem.AddEmitter(name, insertIndex);
			});

			if (emitter != null)
			{
				// Select em
				m_listbox.SelectByTag(new GMPSEmitter[] { emitter });
			}
		}

		/// <summary>
		/// Tries Emitter1, Emitter2 and so on until a name is unused, so gaps are reused. With only
		/// Emitter2 present, the result is Emitter1.
		/// </summary>
		private string MakeEmitterName()
		{
			string baseName = "Emitter";
			int emCount = 1;
			string name = baseName + emCount;

			while (ParticleSystem.emitters.Any(_em => _em.name == name))
			{
				name = baseName + ++emCount;
			}

			return name;
		}

		private void CreateContextMenu()
		{
			Hotkey GetHotkey(string name)
			{
				return KeyboardShortcutManager.GetHotkeyByName(name);
			}

			// Emitter context menu
			m_contextMenu = new ContextMenu();

			m_contextMenu.AddLocalisedEntry("ResourceNode_Delete", null, GetHotkey("Delete"), DeleteSelectedEmitters);
			m_contextMenu.AddLocalisedEntry("ContextMenu_Cut", null, GetHotkey("Cut"), () => { CopySelectedEmitters(true); });
			m_contextMenu.AddLocalisedEntry("ContextMenu_Copy", null, GetHotkey("Copy"), () => { CopySelectedEmitters(false); });

			m_duplicateEntry = m_contextMenu.AddLocalisedEntry("ResourceNode_Duplicate", null, GetHotkey("Duplicate"), DuplicateSelectedEmitter);

			m_renameEntry = m_contextMenu.AddLocalisedEntry("Button_Rename", null, GetHotkey("Rename"), RenameSelectedEmitter);

			m_unlinkEntry = m_contextMenu.AddLocalisedEntry("ParticleEd_TT_UnlinkEmitter", Menu_UnlinkSelectedEmitters);

			// Entries are enabled each time the menu opens. Rename and duplicate need exactly one
			// selected emitter, and unlink needs at least one linked emitter in the selection.
			m_contextMenu.OnActiveStateChange.DoEveryTime(_active =>
			{
				if (_active)
				{
					var selection = SelectedEmitters;
					var selCount = selection.Count;

					m_renameEntry.Deactivated = selCount != 1;
					m_duplicateEntry.Deactivated = selCount != 1;
					m_unlinkEntry.Deactivated = !selection.Any(_emitter => _emitter.IsLinkedEmitter);
				}
			});

			// Create a context menu and attach to listbox
			m_panelContextMenu = new ContextMenu();

			m_pasteEntry = m_panelContextMenu.AddLocalisedEntry("ContextMenu_Paste", null, GetHotkey("Paste"), PasteEmitters);

			m_panelContextMenu.OnActiveStateChange.DoEveryTime(_active =>
			{
				if (_active)
				{
					// Paste is available only when the shared buffer has something in it.
					m_pasteEntry.Deactivated = !ms_copyBuffer.Any();
				}
			});

			m_panelContextMenu.AttachToGadget(m_listbox);
		}

		private MenuEntry m_renameEntry;
		private MenuEntry m_duplicateEntry;
		private MenuEntry m_pasteEntry;
		private MenuEntry m_unlinkEntry;

		private void Menu_UnlinkSelectedEmitters()
		{
			// A dialog still open from an earlier request is destroyed before a new one is shown.
			m_messageDialog?.Destroy();

			this.m_messageDialog = ConfirmDialog.ShowDialog("OKCancelDialog", _result =>
			{
				if (_result == ConfirmDialog.eResult.Ok)
				{
					var selectedEmitters = this.SelectedEmitters;

					bool bModifiedEmitter = false;
					foreach (var emitter in selectedEmitters)
					{
						var parent = emitter?.parent as GMParticleSystem;
						if (parent != null)
						{
							// The OR-assignment means a single successful unlink is enough to
							// trigger a rebuild.
							bModifiedEmitter |= parent.UnlinkEmitter(emitter);
						}
					}

					if (bModifiedEmitter)
					{
						this.Populate();
					}
				}
			}, "ParticleEd_Unlink_Message", "ParticleEd_Unlink_Title", ParticleEditorSettings.UnlinkConfirmPref);

			if (m_messageDialog != null)
			{
				// Clears the field when the dialog goes away, so Destroy does not destroy it a
				// second time.
				m_messageDialog.OnDestroyed.DoEveryTime(_g => { m_messageDialog = null; });
			}
		}

		#region Menu Commands

		public void DeleteSelectedEmitters()
		{
			// Don't do anything unless there's a selection
			var selected = m_listbox.GadgetSelections
				.Select(_g => _g.Tag as GMPSEmitter)
				.Where(_emitter => _emitter != null);

			if (selected.Any())
			{
				m_bIgnoreEmittersChange = true;

				UndoManager.DoUndoableAction("Delete Particle Emitters", mParticleSystem, () =>
				{
					foreach( GMPSEmitter emitter in selected ) {
						ParticleSystem.RemoveEmitter(emitter);
					}
				});
				m_bIgnoreEmittersChange = false;
				// The list is rebuilt by hand after the flag is cleared, then the first item is
				// selected, which replaces the selection that Populate restored by position.
				Populate();
				m_listbox.SelectFirstItem();
			}
		}

		public void CopySelectedEmitters( bool _cut = false)
		{
			var selected = this.SelectedEmitters;

			ms_copyBuffer.Clear();

			foreach (GMPSEmitter emitter in selected)
			{
				// The copy keeps the source's name and project, whatever the duplicate was given.
				GMPSEmitter copy = emitter.Duplicate(false, emitter.project) as GMPSEmitter;
				if( copy != null ) {
					copy.name = emitter.name;
					copy.project = emitter.project;
					ms_copyBuffer.Add(copy);
				}
			}

			// A cut fills the buffer first, then deletes the selected originals.
			if (_cut)
			{
				this.DeleteSelectedEmitters();
			}
		}
		
		public void PasteEmitters()
		{
			if( !ms_copyBuffer.Any() )
			{
				return;
			}

			UndoManager.DoUndoableAction("Paste PSEmitters", ParticleSystem, () =>
			{
				// The insert position is read once and then increased, so pasted emitters stay in
				// buffer order in consecutive slots. For example, from index 1, two copies go to
				// positions 1 and 2.
				int index = this.GetEmitterInsertIndex();
				foreach (GMPSEmitter copy in ms_copyBuffer)
				{
					// Each paste duplicates the buffer entry again, so the same buffer can be
					// pasted more than once.
					GMPSEmitter p = copy.Duplicate(false, copy.project) as GMPSEmitter;
					if( p != null ) {
						p.name = MakeUniqueEmitterName(ParticleSystem,copy.name);
						ParticleSystem.AddEmitter(p, index++);
						p.PostDeserialise(ParticleSystem.project);
						SelectEmitters(new GMPSEmitter[]{p});
					}
				}
			});
		}

		/// <summary>
		/// A name is valid when it is not empty and no emitter already uses it. A null emitter list
		/// counts as no conflict.
		/// </summary>
		private static bool ValidateEmitterName(GMParticleSystem _ps, string _name) {
			// Cannot be empty
			if (string.IsNullOrEmpty(_name))
			{
				return false;
			}

			// Cannot conflict with an existing emitter's name
			if (_ps.emitters != null && _ps.emitters.Any(_ch => _ch.name == _name))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Keeps the name when it is free, otherwise adds a counter. For example, if "Fire" is
		/// taken the result is "Fire_1", or "Fire_2" if that is taken too.
		/// </summary>
		private static string MakeUniqueEmitterName( GMParticleSystem _ps, string _baseName )
		{
			if (ValidateEmitterName(_ps, _baseName))
			{
				return _baseName;
			}

			string name = _baseName;
			int num = 0;

			do
			{
				name = _baseName + "_" + (++num).ToString();
			}
			while (!ValidateEmitterName(_ps, name));

			return name;
		}
		
		/// <summary>
		/// Goes through the shared buffer, so duplicating replaces whatever was copied before.
		/// </summary>
		public void DuplicateSelectedEmitter()
		{
			this.CopySelectedEmitters();
			this.PasteEmitters();
		}

		public void RenameSelectedEmitter()
		{
			GUIBase selEmitter = m_listbox.GadgetSelections.FirstOrDefault();
			if (selEmitter == null)
			{
				return;
			}

			GMPSEmitter emitter = selEmitter.Tag as GMPSEmitter;

			Label nameLabel = selEmitter.FindGadget<Label>("name_label", true);

			if (emitter == null || nameLabel == null)
			{
				return;
			}

			// The label turns into an input in place. The handler below runs once, when editing
			// ends.
			nameLabel.EditLabelInPlace();

			// Make sure the Label isn't bound to the emitter whilst it's turned into an input because
			// the binding system will get confused because the input's Value property will match the emitter's name

			var boundObject = nameLabel.BoundObject;
			nameLabel.UnbindModelObject();

			// Validate emitter name changes as they come in and respond to edit complete when editing ends.
			nameLabel.OnEditComplete.DoOnce((_newCaption, _oldCaption) =>
			{
				// An unchanged caption only rebinds. An invalid or duplicate name puts the old
				// caption back and leaves the emitter's name as it was.
				if (_newCaption != _oldCaption)
				{
					if (EmittersPanel.ValidateEmitterName(ParticleSystem, _newCaption))
					{
						emitter.name = _newCaption;
					}
					else
					{
						nameLabel.Caption = _oldCaption;
					}
				}

				// Rebinding keeps the label in step with the emitter's name again.
				nameLabel.BindModelObject(boundObject);
			});
		}

		#endregion

		#region SNAPPABLE STUFF

		private void InitSnappableStuff()
		{
			this.SnappableDesktopTitle = ParticleSystem?.name;
			this.SnappableGridLayout = new GridLayout(180f, eGridLayoutMode.Width_Fill, true);

			// determine which orientation
			eSnappableWidgetOrientation orientation = PreferencesManager.Get<eSnappableWidgetOrientation>(ParticleEditorSettings.EmittersPanelOrientationPref);

			// The current orientation and the default are both set from the preference, so Destroy
			// saves only changes made during this session.
			m_snappableOrientation = this.SnappableOrientationDefault = orientation;


			// make snap controls
			if (m_snapControlsContainer != null)
			{
				this.SnappableControls = new SnappableControls(this);

				// The snap controls sit against the right edge, 42 pixels wide.
				this.SnappableControls.Right = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixels, true);
				this.SnappableControls.Width = new GUIAlignmentInput(42, eGUIAlignmentMode.Pixels, true);

				m_snapControlsContainer.AddChildGadget(this.SnappableControls);
			}
		}

		private void SetFloatingWindowTitle()
		{
			if (mParticleSystem != null)
			{
				// The title combines the system's name with its project's name.
				this.SnappableDesktopTitle = Language.GetString("ParticleEd_FloatingEmitters_TitleBar", mParticleSystem.name, mParticleSystem.project.name);
			}
		}

		public eSnappableWidgetOrientation SnappableOrientationDefault { get; set; } = eSnappableWidgetOrientation.Floating;

		private eSnappableWidgetOrientation m_snappableOrientation = eSnappableWidgetOrientation.Floating;
		public eSnappableWidgetOrientation SnappableOrientation
		{
			get
			{
				return m_snappableOrientation;
			}
			set
			{
				// Setting the same value raises no event.
				if (m_snappableOrientation == value)
				{
					return;
				}

				m_snappableOrientation = value;

				this.OnSnappableOrientationChanged.Throw(m_snappableOrientation);
			}
		}

		public WeakEvent<SnappableOrientationChanged> OnSnappableOrientationChanged { get; } = new WeakEvent<SnappableOrientationChanged>();

		public SnappableControls SnappableControls
		{
			get
			{
				return m_snappableControls;
			}
			set
			{
				// The previous controls are detached before they are replaced.
				if (m_snappableControls != null)
				{
					m_snappableControls.RemoveFromParent();
				}

				m_snappableControls = value;

				if (m_snappableControls != null && m_snappableControlsContainer != null)
				{
					this.m_snappableControlsContainer.AddChildGadget(m_snappableControls);
				}
			}
		}

		/// <summary>
		/// -1 is the starting value before any desktop id is assigned.
		/// </summary>
		public int SnappableDesktopId { get; set; } = -1;

		public SnappableWidgetContainer SnappableContainer { get; set; }

		public string SnappableDesktopTitle { get; set; }

		public GridLayout SnappableGridLayout { get; set; }

		private SnappableControls m_snappableControls;
		private GUIBase m_snappableControlsContainer;
		private GMParticleSystem mParticleSystem;

		#endregion

	}
}
