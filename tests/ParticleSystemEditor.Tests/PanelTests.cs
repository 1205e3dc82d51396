using System.IO;
using System.Linq;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.Inspector;
using SolbeTec.Plugins.ParticleSystemEditor;
using SolbeTec.Resources;
using Xunit;

namespace ParticleSystemEditor.Tests
{
	/// <summary>
	/// Exercises the emitter list panel of an open editor through host commands. The tests cover
	/// selection shared between list, canvas and inspector, reordering, inserting with generated
	/// names, deleting, cut, copy and paste, duplicating, renaming, unlinking from the library, the
	/// saved panel orientation and which editor the hotkeys act on. A menu entry that refuses to
	/// run makes host.Run return "menu entry not run" followed by a newline, and an empty string
	/// means it ran. Emitter order is read back through TestHost.Names as a comma-separated string.
	/// </summary>
	public class PanelTests
	{
		/// <summary>
		/// The first SequenceCanvas in the active tab, which belongs to the editor that was opened
		/// last.
		/// </summary>
		private static SequenceCanvas Canvas => WindowManager.Desktop.ActiveTab.Descendants().OfType<SequenceCanvas>().First();
		private static string CanvasSelection => string.Join(",", Canvas.SelectedItems.Select(_i => _i.GetResourceId().name));

		[Fact]
		public void SelectionFollowsBetweenListCanvasAndInspectorWithLinkIcons()
		{
			using (var host = new TestHost())
			{
				host.Run("open ps_fire", "select Sparks Smoke");
				Assert.Equal("Sparks,Smoke", CanvasSelection);
				Assert.Equal(new object[] { host.Emitter("ps_fire", "Sparks"), host.Emitter("ps_fire", "Smoke") }, InspectorManager.Current.Targets);
				// Smoke is the third list item. Being linked and selected, its icon uses the
				// highlighted link style.
				Assert.Equal("particle_link_colour_hi", TestHost.List.Items[2].FindGadget<Image>("icon", true).StyleName);
				Canvas.ClearSelectedItems(false);
				// Selecting on the canvas must carry through to the list and to the inspector
				// targets.
				Canvas.SelectItem(Canvas.Items[0], true);
				Assert.Equal("Fire", TestHost.Selected);
				Assert.Equal(new object[] { host.Emitter("ps_fire", "Fire") }, InspectorManager.Current.Targets);
			}
		}

		[Fact]
		public void DraggingInTheListReordersTheSystem()
		{
			using (var host = new TestHost())
			{
				host.Run("open ps_fire", "reorder Smoke 0");
				Assert.Equal("Smoke,Fire,Sparks", TestHost.Names(host.System("ps_fire")));
			}
		}

		[Fact]
		public void InsertAddsLowestFreeEmitterNameAtFirstSelectedPlace()
		{
			using (var host = new TestHost())
			{
				// Insert adds Emitter1 in Sparks's place and selects it. The add button then puts
				// Emitter2 in Emitter1's place, which gives Fire, Emitter2, Emitter1, Sparks,
				// Smoke.
				host.Run("open ps_fire", "select Sparks", "key Insert", "click button_add");
				Assert.Equal("Fire,Emitter2,Emitter1,Sparks,Smoke", TestHost.Names(host.System("ps_fire")));
				Assert.Equal("Emitter2", TestHost.Selected);
				// Deleting Emitter1 frees its name, so the next Insert reuses it as the lowest
				// free number and places it before the selected Smoke.
				host.Run("select Emitter1", "key Delete", "select Smoke", "key Insert");
				Assert.Equal("Fire,Emitter2,Sparks,Emitter1,Smoke", TestHost.Names(host.System("ps_fire")));
			}
		}

		[Fact]
		public void DeleteRemovesTheSelectedEmittersAndSelectsTheFirst()
		{
			using (var host = new TestHost())
			{
				host.Run("open ps_fire", "select Fire Sparks", "key Backspace");
				Assert.Equal("Smoke", TestHost.Names(host.System("ps_fire")));
				Assert.Equal("Smoke", TestHost.Selected);
				// The menu entry runs and removes the last emitter, leaving the system with no
				// emitters.
				Assert.Equal("", host.Run("menu Smoke ResourceNode_Delete"));
				Assert.Empty(host.System("ps_fire").emitters);
			}
		}

		[Fact]
		public void CutAndPasteGivesUniqueNamesAtFirstSelectedPlace()
		{
			using (var host = new TestHost())
			{
				// Cutting Fire leaves Sparks and Smoke. Each paste goes before the selected Smoke,
				// and the second paste is renamed Fire_1 because Fire is taken.
				host.Run("open ps_fire", "select Fire", "menu Fire ContextMenu_Cut", "select Smoke", "key Paste", "select Smoke", "menu list ContextMenu_Paste");
				Assert.Equal("Sparks,Fire,Fire_1,Smoke", TestHost.Names(host.System("ps_fire")));
				Assert.Equal(ePSysEmitterShape.Ellipse, host.Emitter("ps_fire", "Fire_1").shape);
				// The pasted copy keeps its settings, here the ellipse shape, and gets ps_fire as
				// its parent.
				Assert.Same(host.System("ps_fire"), host.Emitter("ps_fire", "Fire_1").parent);
			}
		}

		[Fact]
		public void PasteIsInactiveWithEmptyBufferAndRenameDuplicateNeedOneSelected()
		{
			using (var host = new TestHost())
			{
				// Copying with nothing selected leaves the buffer empty, so Paste does not run.
				host.Run("open ps_fire", "select", "key Copy");
				Assert.Equal("menu entry not run\n", host.Run("menu list ContextMenu_Paste"));
				host.Run("select Fire Sparks");
				// Duplicate and Rename need exactly one selected emitter.
				Assert.Equal("menu entry not run\n", host.Run("menu Fire ResourceNode_Duplicate"));
				Assert.Equal("menu entry not run\n", host.Run("menu Fire Button_Rename"));
				host.Run("select Fire", "menu Fire ResourceNode_Duplicate");
				// The duplicate goes before its source.
				Assert.Equal("Fire_1,Fire,Sparks,Smoke", TestHost.Names(host.System("ps_fire")));
			}
		}

		[Fact]
		public void RenameTakesValidNameAndPutsBackEmptyOrTaken()
		{
			using (var host = new TestHost())
			{
				host.Run("open ps_fire", "select Sparks", "key Rename", "type Flame");
				Assert.Equal("Fire,Flame,Smoke", TestHost.Names(host.System("ps_fire")));
				// Renaming to a taken name (Smoke) or to an empty one is refused, and the list
				// label goes back to Flame.
				host.Run("select Flame", "key Rename", "type Smoke", "select Flame", "key Rename", "type ");
				Assert.Equal("Fire,Flame,Smoke", TestHost.Names(host.System("ps_fire")));
				Assert.Equal("Flame", TestHost.List.Items[1].FindGadget<Label>("name_label", true).Caption);
			}
		}

		[Fact]
		public void RenameWithoutAnEmitterItemFocusedEditsTheTabTitle()
		{
			using (var host = new TestHost())
			{
				host.Run("open ps_fire", "key Rename", "type Fireworks");
				Assert.Equal("Fireworks", WindowManager.Desktop.ActiveTab.Title);
				Assert.Equal("Fire,Sparks,Smoke", TestHost.Names(host.System("ps_fire")));
			}
		}

		[Fact]
		public void UnlinkAfterConfirmationKeepsSettingsAndCancelKeepsLink()
		{
			using (var host = new TestHost())
			{
				GMPSEmitter smoke = host.Emitter("ps_fire", "Smoke");
				// With Fire selected, the unlink entry on Smoke does not run; the right-clicked
				// emitter must be the one selected.
				Assert.Equal("menu entry not run\n", host.Run("open ps_fire", "select Fire", "menu Smoke ParticleEd_TT_UnlinkEmitter"));
				host.Run("select Smoke", "menu Smoke ParticleEd_TT_UnlinkEmitter", "click cancel");
				Assert.True(smoke.IsLinkedEmitter);
				host.Run("select Smoke", "menu Smoke ParticleEd_TT_UnlinkEmitter", "click ok");
				Assert.False(smoke.IsLinkedEmitter);
				// Once unlinked, Smoke keeps the settings it had from the library, such as its
				// texture, and shows the plain emitter icon.
				Assert.Equal(ePSysTexture.SHAPE_SMOKE, smoke.texture);
				Assert.Equal("particle_emitter_icon", TestHost.List.Items[2].FindGadget<Image>("icon", true).StyleName);
			}
		}

		[Fact]
		public void UnlinkPreferenceAnswersWithoutDialog()
		{
			using (var host = new TestHost())
			{
				// ALWAYS_OK answers the confirmation, so unlinking happens with no dialog.
				PreferencesManager.Set(ParticleEditorSettings.UnlinkConfirmPref, ConfirmDialog.eStandardAcceptancePreference.ALWAYS_OK);
				host.Run("open ps_fire", "select Smoke", "menu Smoke ParticleEd_TT_UnlinkEmitter");
				Assert.Empty(WindowManager.Windows);
				Assert.False(host.Emitter("ps_fire", "Smoke").IsLinkedEmitter);
			}
		}

		[Fact]
		public void PanelOrientationIsSavedOnlyWhenChangedAndReadOnOpen()
		{
			using (var host = new TestHost())
			{
				string prefs = Path.Combine(host.Dir, "Sample", ".user", "preferences.json");
				host.Run("open ps_fire", "close");
				// Opening and closing without moving the panel writes no preferences file.
				Assert.False(File.Exists(prefs));
				host.Run("open ps_fire", "click snap_left", "close");
				Assert.Contains("LEFT", File.ReadAllText(prefs));
				host.Run("open ps_fire");
				// The saved LEFT orientation is applied to the panel when the editor is next
				// opened.
				Assert.Equal(eSnappableWidgetOrientation.LEFT, WindowManager.Desktop.ActiveTab.Descendants().OfType<ISnappableWidget>().Single().SnappableOrientation);
			}
		}

		[Fact]
		public void HotkeysActOnTheFocusedEditorOnly()
		{
			using (var host = new TestHost())
			{
				// ps_rain is opened last and has focus, so Delete removes its emitter Drops and
				// leaves ps_fire as it was.
				host.Run("open ps_fire", "open ps_rain", "key Delete");
				Assert.Equal("Splash", TestHost.Names(host.System("ps_rain")));
				Assert.Equal("Fire,Sparks,Smoke", TestHost.Names(host.System("ps_fire")));
			}
		}
	}
}
