/*
 * Tests of the particle system editor preview, run through a TestHost that executes text commands
 * and then inspects global state: the active tab's sequence canvas, the Renderer counters and
 * textures, the system clipboard and the studio console. Each test opens a sample system, changes
 * emitters either directly or through commands, and checks how the canvas, preview or generated
 * GML responds.
 */
using System.Globalization;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.Resources;
using Xunit;

namespace ParticleSystemEditor.Tests
{
	public class PreviewTests
	{
		/// <summary>
		/// Looked up again on every access, so after an "open" command it finds the canvas of
		/// whichever tab is now active.
		/// </summary>
		private static SequenceCanvas Canvas => WindowManager.Desktop.ActiveTab.Descendants().OfType<SequenceCanvas>().First();
		/// <summary>
		/// First throws if no canvas item has that resource name, failing the test at the lookup.
		/// </summary>
		private static CanvasItem Item(string _name) => Canvas.Items.First(_i => _i.GetResourceId().name == _name);

		[Fact]
		public void CanvasDrawsOneRegionPerShownEmitter()
		{
			using (var host = new TestHost())
			{
				host.Run("open ps_fire", "frames 1");
				// ps_fire starts with three emitters, each giving one canvas item and one drawn
				// shape.
				Assert.Equal(3, Canvas.Items.Count);
				Assert.Equal(3, Renderer.Shapes);
				// Disabling Fire and hiding Sparks' shape each remove one region, so one shape is
				// left.
				host.Emitter("ps_fire", "Fire").enabled = false;
				host.Emitter("ps_fire", "Sparks").editorDrawShape = false;
				host.Run("frames 1");
				Assert.Equal(1, Renderer.Shapes);
			}
		}

		[Fact]
		public void DragMovesAndResizesRegionAtLeastOneByOne()
		{
			using (var host = new TestHost())
			{
				GMPSEmitter fire = host.Emitter("ps_fire", "Fire");
				host.Run("open ps_fire", "drag Fire 10 -5 20 -100");
				// The negative height change leaves the region one unit high rather than negative,
				// while X and Y take the dragged values.
				Assert.Equal(new[] { 10f, -5f, 68f, 1f }, new[] { fire.regionX, fire.regionY, fire.regionW, fire.regionH });
				// The item's own offset stays zero, so the move is stored in the emitter's region
				// fields.
				Assert.Equal(0, Item("Fire").Deltas.X);
			}
		}

		[Fact]
		public void LockedEmitterItemIsLockedLosesSelectionAndIsNotDragged()
		{
			using (var host = new TestHost())
			{
				GMPSEmitter fire = host.Emitter("ps_fire", "Fire");
				host.Run("open ps_fire", "select Sparks", "select Fire");
				Assert.True(Item("Fire").IsSelected);
				// Set on the emitter directly with no command, so the item must notice the change
				// without a frame being run.
				fire.locked = true;
				Assert.True(Item("Fire").Locked);
				Assert.False(Item("Fire").IsSelected);
				// The drag is refused with a printed message and the region keeps its X of zero.
				Assert.Equal("locked\n", host.Run("drag Fire 10 10 0 0"));
				Assert.Equal(0, fire.regionX);
			}
		}

		[Fact]
		public void PreviewRunsOnlyInTheActiveTabAndRewindRestarts()
		{
			using (var host = new TestHost())
			{
				host.Run("open ps_rain", "frames 5");
				int drawn = Renderer.Vertices;
				Assert.True(drawn > 0);
				host.Run("open ps_fire", "frames 20", "open ps_rain", "frames 1");
				// The 20 frames run while ps_fire was active must not advance ps_rain, so its
				// vertex count stays close to the earlier reading.
				Assert.InRange(Renderer.Vertices, drawn, drawn + 20 * 6);
				host.Run("frames 30");
				Assert.Contains(Renderer.Textures, _t => _t.Path.EndsWith("pt_shape_pixel.png"));
				host.Run("click particle_rewind_button", "frames 1");
				// After rewinding, a single frame no longer draws the pixel-shape particles that
				// had built up over the earlier frames.
				Assert.DoesNotContain(Renderer.Textures, _t => _t.Path.EndsWith("pt_shape_pixel.png"));
			}
		}

		[Fact]
		public void ModeChangeAndAppliedPresetRestartThePreview()
		{
			using (var host = new TestHost())
			{
				host.Run("open ps_fire", "frames 10", "select Sparks", "click mode", "type Stream", "frames 1");
				Assert.Equal(ePSysEmitMode.Stream, host.Emitter("ps_fire", "Sparks").mode);
				Assert.Equal(6 * (3 + 10 + 2), Renderer.Vertices);
				Assert.Contains(Renderer.Textures, _t => _t.Path.Contains("spr_spark"));
				host.Run("frames 10", "pick presets Snow", "click ok", "frames 1");
				// Both readings are 6 * 15 = 90 vertices even though 10 more frames ran before the
				// preset, which shows the preview restarted.
				Assert.Equal(6 * (3 + 10 + 2), Renderer.Vertices);
			}
		}

		[Fact]
		public void CopyGmlPutsTheSystemOnTheClipboardAndSaysSo()
		{
			using (var host = new TestHost())
			{
				host.Run("open ps_fire", "click button_copygml");
				// Removing "\r" lets the prefix match whether the clipboard text uses CRLF or LF
				// line endings.
				Assert.StartsWith("//ps_fire\nvar _ps = part_system_create();", SystemClipboard.Text.Replace("\r", ""));
				Assert.Equal("Particle system GML copied to the clipboard", StudioConsole.Lines.Last());
				// A comma decimal separator must not reach the numbers in the script's argument lists.
				host.Emitter("ps_fire", "Fire").sizeMin = 0.25f;
				CultureInfo culture = CultureInfo.CurrentCulture;
				// German culture formats 0.25 as "0,25", so this shows whether the GML writer
				// depends on the current culture.
				CultureInfo.CurrentCulture = new CultureInfo("de-DE");
				host.Run("click button_copygml");
				CultureInfo.CurrentCulture = culture;
				Assert.Contains("part_type_size(_ptype1, 0.25, ", SystemClipboard.Text);
				// Any digit, comma, digit sequence fails, so "0.25, 1" passes but "0,25" does not.
				Assert.DoesNotMatch(@"\d,\d", SystemClipboard.Text);
			}
		}

		[Fact]
		public void GmlWritesSpritesSharedLinkedTypesPresetTargetsDelaysAndIntervals()
		{
			using (var host = new TestHost())
			{
				GMParticleSystem ps = host.System("ps_fire");
				ps.AddEmitter("Smoke2", 3).linkedEmitter = host.Res<GMPSEmitter>("LibSmoke");
				GMPSEmitter fire = host.Emitter("ps_fire", "Fire");
				fire.spawnOnUpdateId = SolbeTec.Plugins.ParticleSystemEditor.ParticleEditorModule.GMPresetParticles.First(_p => _p.name == "Snow");
				fire.spawnOnUpdateCount = 1;
				GMPSEmitter sparks = host.Emitter("ps_fire", "Sparks");
				sparks.emitDelayMin = 5;
				sparks.emitDelayMax = 10;
				sparks.emitDelayUnits = ePSEmitterTimeUnits.Seconds;
				host.Run("open ps_fire", "click button_copygml");
				string gml = SystemClipboard.Text;
				// Splitting gives one more piece than there are matches, so this counts the
				// part_type_create calls.
				Assert.Equal(4, gml.Split("part_type_create").Length - 1);
				Assert.Contains("part_type_sprite(_ptype2, spr_spark, false, false, false)", gml);
				Assert.Contains("part_type_step(_ptype1, 1, _ptype3);", gml);
				Assert.Contains("part_type_shape(_ptype3, pt_shape_snow);", gml);
				Assert.Contains("part_emitter_delay(_ps, _pemit2, 5, 10, time_source_units_seconds)", gml);
				Assert.Contains("part_emitter_interval(_ps, _pemit3, 5, 10, time_source_units_frames);", gml);
				Assert.Contains("part_emitter_stream(_ps, _pemit4, _ptype4, 2);", gml);
			}
		}

		[Fact]
		public void BackdropSettingsUpdateTheCanvasBackdrop()
		{
			using (var host = new TestHost())
			{
				host.Run("open ps_fire", "inspect ps_fire", "click backdropImagePath", "type back.png", "click showBackdrop", "type true");
				// Setting only the image path and showBackdrop is not enough to create a backdrop
				// image.
				Assert.Null(Canvas.BackdropImage);
				host.Run("click showBackdropImage", "type true", "click backdropXOffset", "type 12", "click backdropWidth", "type 300");
				Assert.Equal("back.png", Canvas.BackdropImage.ImagePath);
				Assert.Equal(12, Canvas.BackdropImage.Deltas.X);
				Assert.Equal(300, Canvas.BackdropImage.ContentArea.w);
			}
		}
	}
}
