/*
 * Runs a ParticleSystemInstance directly, with no host, to check the emission and drawing rules.
 * It covers burst and stream timing, delays in frames and in seconds, negative and zero counts,
 * spawn on death and on update, colour over lifetime, draw order and the seeded random helpers.
 * xUnit makes a new class instance for every test, so each test starts from an empty system. The
 * constructor fixes IDE.DeltaTime at 0.25 s, so a half-second delay takes two updates. Particle
 * lists are read through reflection, because the emitter instances are private to
 * ParticleSystemInstance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ParticleSystemEditor.Rendering;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Resources;
using Xunit;

namespace ParticleSystemEditor.Tests
{
	public class ParticleRuleTests
	{
		/// <summary>
		/// Emitters added to this system are read by m_inst on every update, so tests can change
		/// them between calls.
		/// </summary>
		private readonly GMParticleSystem m_ps = new GMParticleSystem { name = "ps" };
		private readonly ParticleSystemInstance m_inst;

		public ParticleRuleTests()
		{
			// Set before the renderer initialises, as the load test also does.
			MacroExpansion.Set("runtimeLocation", Path.Combine(AppContext.BaseDirectory, "runtime"));
			var renderer = new ParticleRenderer();
			renderer.Initialise();
			m_inst = new ParticleSystemInstance(m_ps, renderer);
			IDE.DeltaTime = TimeSpan.FromSeconds(0.25);
		}

		/// <summary>
		/// Appends the emitter at the end of the system. The minimum and maximum lifetime are set
		/// to the same value, so every particle lives exactly _life updates.
		/// </summary>
		private GMPSEmitter Add(string _name, ePSysEmitMode _mode, int _count, float _life = 100)
		{
			GMPSEmitter e = m_ps.AddEmitter(_name, m_ps.emitters.Count);
			e.mode = _mode;
			e.emitCount = _count;
			e.lifetimeMin = e.lifetimeMax = _life;
			return e;
		}

		private List<Particle> Particles(GMPSEmitter _emitter)
		{
			// The private "Emitters" dictionary is keyed by emitter. An emitter that has no
			// instance yet gives an empty list, so checks work before the first update too.
			var emitters = (IDictionary)typeof(ParticleSystemInstance).GetField("Emitters", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(m_inst);
			object einst = emitters[_emitter];
			return einst == null ? new List<Particle>() : (List<Particle>)einst.GetType().GetField("Particles").GetValue(einst);
		}

		private int[] Counts(GMPSEmitter _emitter, int _updates)
		{
			// Each step runs one UpdateParticles for the whole system, then counts the given
			// emitter's particles.
			return Enumerable.Range(0, _updates).Select(_i => { m_inst.UpdateParticles(); return Particles(_emitter).Count; }).ToArray();
		}

		[Fact]
		public void BurstFiresOnceUntilResetAndStreamFollowsItsInterval()
		{
			GMPSEmitter burst = Add("burst", ePSysEmitMode.Burst, 5);
			GMPSEmitter stream = Add("stream", ePSysEmitMode.Stream, 1);
			stream.emitIntervalMin = stream.emitIntervalMax = 3;
			// The burst fires 5 particles once, and they all live through four updates. The stream
			// emits one every 3 updates, so after 4 updates it has 2 particles.
			Assert.Equal(new[] { 5, 5, 5, 5 }, Counts(burst, 4));
			Assert.Equal(2, Particles(stream).Count);
			// ResetParticles(true) clears the burst particles while the stream keeps its 2, and
			// the next update fires the burst again.
			m_inst.ResetParticles(true);
			Assert.Empty(Particles(burst));
			Assert.Equal(2, Particles(stream).Count);
			Assert.Equal(new[] { 5 }, Counts(burst, 1));
		}

		[Fact]
		public void DelayCountsInFramesOrSeconds()
		{
			GMPSEmitter frames = Add("frames", ePSysEmitMode.Burst, 1);
			frames.emitDelayMin = frames.emitDelayMax = 3;
			GMPSEmitter seconds = Add("seconds", ePSysEmitMode.Burst, 1);
			seconds.emitDelayMin = seconds.emitDelayMax = 0.5f;
			seconds.emitDelayUnits = ePSEmitterTimeUnits.Seconds;
			// A 3-frame delay emits on the third update. A 0.5 s delay at 0.25 s per update emits
			// on the second.
			Assert.Equal(new[] { 0, 0, 1 }, Counts(frames, 3));
			m_inst.ResetParticles();
			Assert.Equal(new[] { 0, 1 }, Counts(seconds, 2));
		}

		[Fact]
		public void NegativeCountIsOneInNChanceAndZeroEmitsNothing()
		{
			GMPSEmitter once = Add("once", ePSysEmitMode.Stream, -1);
			GMPSEmitter none = Add("none", ePSysEmitMode.Stream, 0);
			// A count of -1 is a 1-in-1 chance, so one particle is added every update; a count of
			// 0 adds none.
			Assert.Equal(new[] { 1, 2, 3 }, Counts(once, 3));
			Assert.Empty(Particles(none));
		}

		[Fact]
		public void SpawnOnDeathAndUpdateNeverIntoTheSameEmitterOrItsLink()
		{
			GMPSEmitter target = Add("target", ePSysEmitMode.Burst, 0);
			GMPSEmitter dying = Add("dying", ePSysEmitMode.Burst, 1, 1);
			dying.spawnOnDeathId = target;
			dying.spawnOnDeathCount = 3;
			GMPSEmitter self = Add("self", ePSysEmitMode.Burst, 1, 1);
			self.spawnOnDeathId = self;
			self.spawnOnDeathCount = 3;
			GMPSEmitter updating = Add("updating", ePSysEmitMode.Burst, 1, 3);
			updating.spawnOnUpdateId = target;
			updating.spawnOnUpdateCount = 2;
			var library = new GMPSEmitter { name = "lib" };
			GMPSEmitter linked = Add("linked", ePSysEmitMode.Burst, 1, 3);
			linked.linkedEmitter = library;
			library.spawnOnUpdateId = library;
			library.spawnOnUpdateCount = 2;

			Counts(dying, 2);
			// dying's particle lives one update and is replaced by three target particles, which
			// stay in dying's own list.
			Assert.Equal(new[] { "target", "target", "target" }, Particles(dying).Select(_p => _p.ParticleType.name));
			// An emitter that would spawn into itself adds nothing.
			Assert.Empty(Particles(self));
			Assert.Equal(new[] { "updating", "target", "target" }, Particles(updating).Select(_p => _p.ParticleType.name));
			// The library emitter's spawn points back at itself, so the linked emitter keeps only
			// its own particle.
			Assert.Single(Particles(linked));
		}

		[Fact]
		public void ColourMovesFromStartThroughMidToEndOverLife()
		{
			GMPSEmitter e = Add("e", ePSysEmitMode.Burst, 1, 10);
			e.startColour = 0xFF0000FF;
			e.midColour = 0xFF00FF00;
			e.endColour = 0xFFFF0000;
			Counts(e, 1);
			// Lifetime is 10: the first update shows the start colour, and after 6 updates the
			// particle is halfway through its life and shows the mid colour. After 9 updates it is
			// 3/5 of the way from mid to end, so the channel going from 0x00 to 0xFF reads 0x99
			// and the one going from 0xFF to 0x00 reads 0x66.
			Assert.Equal(0xFF0000FFu, Particles(e)[0].RGB);
			Counts(e, 5);
			Assert.Equal(0xFF00FF00u, Particles(e)[0].RGB);
			Counts(e, 3);
			Assert.Equal(0xFF996600u, Particles(e)[0].RGB);
		}

		[Fact]
		public void DrawOrderAndTexturelessParticles()
		{
			GMPSEmitter e = Add("e", ePSysEmitMode.Burst, 1);
			e.texture = ePSysTexture.SHAPE_DISK;
			GMPSEmitter star = Add("star", ePSysEmitMode.Burst, 0);
			star.texture = ePSysTexture.SHAPE_STAR;
			e.spawnOnUpdateId = star;
			e.spawnOnUpdateCount = 1;
			Counts(e, 2);
			string Order()
			{
				// Each call starts a fresh frame, so Renderer.Textures and Vertices only show this
				// draw.
				Renderer.BeginFrame();
				m_inst.DrawParticles(0, 0);
				return string.Join(",", Renderer.Textures.Select(_t => Path.GetFileNameWithoutExtension(_t.Path)));
			}
			m_ps.drawOrder = ePSysDrawOrder.Oldest;
			// Oldest draws e's disk before the star it spawned, and Newest reverses that.
			Assert.Equal("pt_shape_disk,pt_shape_star", Order());
			m_ps.drawOrder = ePSysDrawOrder.Newest;
			Assert.Equal("pt_shape_star,pt_shape_disk", Order());
			Assert.Equal(12, Renderer.Vertices);
			e.texture = star.texture = ePSysTexture.None;
			Order();
			// With no texture set, particles are skipped and no vertices are drawn.
			Assert.Equal(0, Renderer.Vertices);
		}

		[Fact]
		public void UpdateReportsOnceMoreAfterTheLastParticleGoes()
		{
			Add("e", ePSysEmitMode.Burst, 1, 2);
			// Lifetime 2: the update that removes the last particle still returns true, and only
			// the next one returns false.
			Assert.Equal(new[] { true, true, true, false }, Enumerable.Range(0, 4).Select(_i => m_inst.UpdateParticles()));
		}

		[Fact]
		public void RandomRepeatsPerSeedAndStaysInRange()
		{
			YYRandom.InitRandom(7);
			int[] first = Enumerable.Range(0, 5).Select(_i => YYRandom.Randi(1000)).ToArray();
			YYRandom.InitRandom(7);
			Assert.Equal(first, Enumerable.Range(0, 5).Select(_i => YYRandom.Randi(1000)));
			// Equal bounds give that bound back exactly, and every distribution keeps its 200
			// samples within [2, 4].
			Assert.Equal(3f, YYRandom.DistRandom(3, 3, ePSysDistribution.Gaussian));
			foreach (ePSysDistribution d in Enum.GetValues<ePSysDistribution>())
				Assert.All(Enumerable.Range(0, 200).Select(_i => YYRandom.DistRandom(2, 4, d)), _v => Assert.InRange(_v, 2f, 4f));
		}
	}
}
