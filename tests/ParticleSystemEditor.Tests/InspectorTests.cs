/*
 * Drives the emitter and system inspectors through the host and checks their gadgets. The tests
 * cover which properties are disabled for the current targets, the system preview, the preset
 * caption, applying presets, the save-to-library dialog, the spawn-on-death picker and the texture
 * tile selector. The helper properties look up gadgets by name in InspectorManager.Current, so
 * they always see the inspector built for the latest selection. Dialog answers are given as "click
 * ok" or "click cancel" commands, and WindowManager.Windows shows whether a dialog is still open.
 */
using System.IO;
using System.Linq;
using ParticleSystemEditor.Inspector;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Resources;
using SolbeTec.Inspector;
using SolbeTec.Plugins.ParticleSystemEditor;
using SolbeTec.Resources;
using Xunit;

namespace ParticleSystemEditor.Tests
{
	public class InspectorTests
	{
		private static InspectorWindow Inspector => InspectorManager.Current;
		private static T Gadget<T>(string _name) where T : GUIBase => Inspector.FindGadget<T>(_name, true);
		/// <summary>
		/// The caption of the resource button inside the "presets" gadget, which names the
		/// emitter's preset state.
		/// </summary>
		private static string Caption => Gadget<InspectorParticlePresets>("presets").FindGadget<ResourceButton>("resource_button", true).Caption;

		[Fact]
		public void EmitterInspectorRulesFollowTheTargets()
		{
			using (var host = new TestHost())
			{
				host.Run("open ps_fire", "select Fire");
				// Fire has no sprite yet, so the sprite options and headPosition start disabled
				// and every category icon asks to be shown disabled. Picking spr_spark enables
				// them all.
				Assert.Equal(new[] { "headPosition", "spriteAnimate", "spriteRandom", "spriteStretch" }, Inspector.DisabledProperties.OrderBy(_p => _p));
				Assert.All(Inspector.GetCategoryGadgets(), _c => Assert.True(_c.CategoryIcon.RequestDisabled));
				host.Run("pick spriteId spr_spark");
				Assert.Empty(Inspector.DisabledProperties);
				host.Run("select Sparks");
				// Sparks alone disables only the emit interval fields. With all three emitters
				// selected, no property is disabled.
				Assert.Equal(new[] { "emitIntervalMax", "emitIntervalMin", "emitIntervalUnits" }, Inspector.DisabledProperties.OrderBy(_p => _p));
				host.Run("select Fire Sparks Smoke");
				Assert.Empty(Inspector.DisabledProperties);
				Assert.All(Inspector.GetCategoryGadgets(), _c => Assert.False(_c.CategoryIcon.RequestDisabled));
				// After Fire is locked, Sparks alone is selected and then Fire with Sparks; a
				// selection that holds the locked emitter deactivates the whole inspector, the
				// texture selector included.
				host.Emitter("ps_fire", "Fire").locked = true;
				host.Run("select Sparks", "select Fire Sparks");
				Assert.True(Inspector.IsDeactivated);
				Assert.True(Gadget<InspectorParticleTexSelector>("texture").Deactivated);
			}
		}

		[Fact]
		public void SystemPreviewRunsDrawsAndFitsTheBounds()
		{
			using (var host = new TestHost())
			{
				host.Run("inspect ps_fire", "frames 5");
				var preview = Assert.IsType<ParticleSysPreviewGadget>(Inspector.Preview);
				Assert.True(Renderer.Vertices > 0);
				// One shape more than ps_fire's three emitters.
				Assert.Equal(1 + 3, Renderer.Shapes);
				host.System("ps_fire").GetBounds(out float left, out float bottom, out float right, out float top);
				// The preview's clip scale must equal 256 divided by (100 + bottom - top) from the
				// system's bounds, to three decimal places.
				Assert.Equal(256 / (100 + bottom - top), preview.Layout.ClipScale, 3);
			}
		}

		[Fact]
		public void PresetCaptionShowsDefaultCustomPresetAndLinkedName()
		{
			using (var host = new TestHost())
			{
				host.Run("open ps_fire", "select Fire");
				// The caption goes through four states: "Select preset" at first, the preset's
				// name once one is applied, and "Custom" after any later edit such as a texture
				// click. A linked emitter shows its library name, as Smoke shows LibSmoke.
				Assert.Equal("Select preset", Caption);
				host.Run("pick presets Snow", "click ok");
				Assert.Equal("Snow", Caption);
				host.Run("click SHAPE_STAR");
				Assert.Equal("Custom", Caption);
				host.Run("select Smoke");
				Assert.Equal("LibSmoke", Caption);
				host.Run("click link_button");
				Assert.False(host.Emitter("ps_fire", "Smoke").IsLinkedEmitter);
			}
		}

		[Fact]
		public void PickingAPresetAsksAndCopiesItsSpriteOnce()
		{
			using (var host = new TestHost())
			{
				// Cancelling the confirmation leaves GMPresetName unset.
				host.Run("open ps_fire", "select Fire", "pick presets Stars", "click cancel");
				Assert.Null(host.Emitter("ps_fire", "Fire").GMPresetName);
				host.Run("pick presets Stars", "click ok");
				// Accepting copies the preset's sprite into the project as Stars_spr_star, with
				// its image written under the project's sprites folder.
				GMSprite copy = host.Res<GMSprite>("Stars_spr_star");
				Assert.Same(copy, host.Emitter("ps_fire", "Fire").spriteId);
				Assert.Equal("Stars_spr_star", Gadget<GUIBase>("spriteId").FindGadget<ResourceButton>("resource_button", true).Caption);
				Assert.True(File.Exists(Path.Combine(host.Dir, "Sample", "sprites", "Stars_spr_star", "0.png")));
				// With the preference set to ALWAYS_OK, no dialog opens. Applying Stars to Sparks
				// reuses the sprite already copied, so the project keeps one Stars sprite.
				PreferencesManager.Set(ParticleEditorSettings.PresetApplyConfirmPref, ConfirmDialog.eStandardAcceptancePreference.ALWAYS_OK);
				host.Run("select Sparks", "pick presets Stars");
				Assert.Empty(WindowManager.Windows);
				Assert.Same(copy, host.Emitter("ps_fire", "Sparks").spriteId);
				Assert.Single(host.Project.resources.OfType<GMSprite>(), _s => _s.name.StartsWith("Stars"));
			}
		}

		[Fact]
		public void SaveToLibraryWarnsOnInvalidNameAsksOnTakenNameElseLinks()
		{
			using (var host = new TestHost())
			{
				host.Run("open ps_fire", "select Fire", "click save_button");
				// The name box starts with the emitter's own name.
				Assert.Equal("Fire", WindowManager.Windows.Last().FindGadget<TextBox>("preset_name", true).Text);
				host.Run("type a/b", "click button_save");
				Assert.Equal("a/b is not a valid file name", WindowManager.Windows.Last().Message);
				// LIBSMOKE is reported as taken even though the library holds LibSmoke, so the
				// name check ignores case here. Cancelling the overwrite keeps the dialog open for
				// a new name.
				host.Run("click ok", "click preset_name", "type LIBSMOKE", "click button_save");
				Assert.Equal("The library already has an emitter named LIBSMOKE. Overwrite it?", WindowManager.Windows.Last().Message);
				host.Run("click cancel", "click preset_name", "type FireLib", "click button_save");
				Assert.Empty(WindowManager.Windows);
				Assert.Equal("FireLib", host.Emitter("ps_fire", "Fire").linkedEmitter.name);
				// A new library emitter is appended after the existing ones, and the saved emitter
				// becomes linked to it.
				Assert.Equal(new[] { "LibSmoke", "FireLib" }, host.Project.LibraryEmitters.Select(_e => _e.name));
			}
		}

		[Fact]
		public void SpawnPickerListsNoneThenPresetsThenEmittersButNotItselfOrTheLinkedOne()
		{
			using (var host = new TestHost())
			{
				host.Run("open ps_fire", "select Smoke");
				var button = Gadget<InspectorAssetRefParticles>("spawnOnDeathId").FindGadget<ResourceButton>("resource_button", true);
				// The list holds "none", then the presets, then emitters from both systems (Drops
				// and Splash come from ps_rain). Smoke itself and its linked LibSmoke are left
				// out.
				Assert.Equal(new[] { "none", "Explosion", "Snow", "Stars", "Fire", "Sparks", "Drops", "Splash" }, button.ListItems().Select(_i => _i.Text));
				host.Run("pick spawnOnDeathId Snow");
				GMPSEmitter smoke = host.Emitter("ps_fire", "Smoke");
				Assert.Equal("Snow", smoke.spawnOnDeathId.name);
				// Picking a preset sets both the reference and the preset name; picking "none"
				// clears the reference to null.
				Assert.Equal("Snow", smoke.spawnOnDeathGMPreset);
				host.Run("pick spawnOnDeathId none");
				Assert.Null(smoke.spawnOnDeathId);
			}
		}

		[Fact]
		public void TextureSelectorHasATilePerImageMarksTheClickAndIgnoresMouseWhenDeactivated()
		{
			using (var host = new TestHost())
			{
				host.Run("open ps_fire", "select Fire");
				var selector = Gadget<InspectorParticleTexSelector>("texture");
				var tiles = selector.Descendants().Where(_g => _g.Tag is ePSysTexture).ToList();
				// One tile per texture, found by the ePSysTexture tag on each gadget.
				Assert.Equal(14, tiles.Count);
				host.Run("click SHAPE_RING");
				Assert.Equal(ePSysTexture.SHAPE_RING, host.Emitter("ps_fire", "Fire").texture);
				// The clicked tile gets the selection frame style.
				Assert.Equal("ab_asset_select_frame", tiles.Single(_t => (ePSysTexture)_t.Tag == ePSysTexture.SHAPE_RING).StyleName);
				// Values pass as enum names in both directions.
				selector.ValueFromString("SHAPE_SNOW");
				Assert.Equal("SHAPE_SNOW", selector.ValueToString());
				selector.Deactivated = true;
				// While deactivated the selector ignores the click, so the texture stays
				// SHAPE_SNOW.
				host.Run("click SHAPE_DISK");
				Assert.Equal(ePSysTexture.SHAPE_SNOW, host.Emitter("ps_fire", "Fire").texture);
			}
		}
	}
}
