/*
 * Simulates and draws an editor preview of a particle system. Each emitter gets an
 * EmitterInstance, created lazily by UpdateParticles, which holds its live particles and
 * countdowns for the start delay and the stream interval. UpdateParticles runs one tick: it may
 * restart finished burst emitters, ages, moves, resizes and recolours every particle (spawning
 * children on update or death), emits new ones through Burst and SpawnParticles, and drops
 * instances whose emitter left the system. DrawParticles reads the same per-emitter lists and
 * turns each particle into a textured quad, batched per texture. All randomness comes from
 * YYRandom's shared static generator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec;
using SolbeTec.Graphics;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Utils;
using SolbeTec.Core.Utils;

namespace ParticleSystemEditor.Rendering
{
    internal class ParticleSystemInstance : IParticleSystemInstance
    {
        /// <summary>
        /// Six-vertex scratch buffer shared by every instance, allocated on the first draw and
        /// overwritten for each particle. Vertices 0-1-2 and 3-4-5 are the quad's two triangles: 0
        /// and 5 sit at the top-left corner, 1 at top-right, 2 and 3 at bottom-right and 4 at
        /// bottom-left, before rotation.
        /// </summary>
        private static point[] pVerts;

        /// <summary>
        /// Runtime state for one emitter. Particles created by another particle's spawn-on-update
        /// or spawn-on-death settings are stored in this list too, with ParticleType set to the
        /// spawned type.
        /// </summary>
        private class EmitterInstance
        {
            public GMPSEmitter Emitter;
            public List<Particle> Particles;
            /// <summary>
            /// Countdown before the first emission, in frames or seconds according to
            /// emitDelayUnits; it is only counted down while positive.
            /// </summary>
            public float CurrentDelay;
            /// <summary>
            /// Countdown to the next stream emission, in emitIntervalUnits. It is 0 after
            /// construction and after Reset, so a stream emitter fires on the first tick its delay
            /// allows.
            /// </summary>
            public float CurrentInterval;
            
            /// <summary>
            /// Whether Non-Interval or Burst-Type emitters have fired their particles yet.
            /// Note that Non-Interval emitters will emit every time this is false.
            /// </summary>
            public bool HasEmitted;

            public EmitterInstance(GMPSEmitter _emitter)
            {
                Emitter = _emitter;
                // Preallocates room for 1000 particles; the list still grows past that if needed.
                Particles = new List<Particle>(1000);
                // Only the delay is randomised here; CurrentInterval keeps its default of 0.
                RandomizeDelay();
            }

            /// <summary>
            /// Returns the emitter to its pre-emission state: particles gone, a fresh random delay,
            /// the interval rearmed, and HasEmitted cleared so a burst emitter fires again.
            /// </summary>
            public void Reset()
            {
                Particles.Clear();
                RandomizeDelay();
                CurrentInterval = 0;
                HasEmitted = false;
            }

            public void RandomizeDelay()
            {
                // A zero range gives exactly the minimum, with no random draw.
                float range = Emitter.emitDelayMax - Emitter.emitDelayMin;
                if (range == 0)
                {
                    CurrentDelay = Emitter.emitDelayMin;
                    return;
                }

                // Frame delays get a whole-number offset from the truncated range: min 2 and max
                // 5.5 give range 3.5, Randi(3), and a delay of 2, 3 or 4 frames. Second-based
                // delays get a continuous offset in [0, range).
                CurrentDelay = Emitter.emitDelayUnits == ePSEmitterTimeUnits.Frames
                                    ? Emitter.emitDelayMin + YYRandom.Randi((int)range)
                                    : Emitter.emitDelayMin + (float)YYRandom.Randd(range);
            }

            /// <summary>
            /// Picks the next stream wait the same way RandomizeDelay picks the start delay, but
            /// from the interval minimum, maximum and units.
            /// </summary>
            public void RandomizeInterval()
            {
                float range = Emitter.emitIntervalMax - Emitter.emitIntervalMin;
                if (range == 0)
                {
                    CurrentInterval = Emitter.emitIntervalMin;
                    return;
                }

                CurrentInterval = Emitter.emitIntervalUnits == ePSEmitterTimeUnits.Frames
                                      ? Emitter.emitIntervalMin + YYRandom.Randi((int)range)
                                      : Emitter.emitIntervalMin + (float)YYRandom.Randd(range);
            }
        }


        #region Members

        private ParticleRenderer mParticleRenderer;
        /// <summary>
        /// Per-emitter runtime state. UpdateParticles fills it on demand and prunes entries whose
        /// emitter is gone; DrawParticles skips emitters that have no entry.
        /// </summary>
        private Dictionary<GMPSEmitter, EmitterInstance> Emitters = new Dictionary<GMPSEmitter, EmitterInstance>();

        public GMParticleSystem ParticleSystem
        {
            get;
            private set;
        }

        #endregion

        #region Creation

        public ParticleSystemInstance(GMParticleSystem _psys, ParticleRenderer _prend)
        {
            ParticleSystem = _psys;
            mParticleRenderer = _prend;
        }

        #endregion

        #region Mutators

        /// <summary>
        /// Resets every existing instance, or only burst-mode ones when _burstTypeOnly is set.
        /// Disabled emitters are reset as well; emitters with no instance yet are untouched.
        /// </summary>
        public void ResetParticles(bool _burstTypeOnly = false)
        {
            foreach (var pair in Emitters)
            {
                GMPSEmitter key = pair.Key;
                EmitterInstance value = pair.Value;
                if (!_burstTypeOnly || key.mode == ePSysEmitMode.Burst)
                {
                    value.Reset();
                }
            }
        }

        /// <summary>
        /// Particle total from the previous UpdateParticles call, so the return value stays true
        /// for one more tick after the last particle dies.
        /// </summary>
        private int m_lastParticleCount = 0;
        /// <summary>
        /// Advances the simulation by one tick and returns true when particles existed after this
        /// tick or after the previous one. With _loopBurst set, burst emitters restart together
        /// once all of them have finished.
        /// </summary>
        public bool UpdateParticles(bool _loopBurst = false)
        {
            GMParticleSystem psys = ParticleSystem;
            int particleCount = 0;

            if (_loopBurst)
            {
                bool readyToReset = true; //If all 'burst' emitters are finished, we should reset them.
                foreach (var pair in Emitters)
                {
                    GMPSEmitter key = pair.Key;
                    EmitterInstance value = pair.Value;
                    List<Particle> plist = value.Particles;

                    // Only enabled burst emitters that already have an instance can hold the
                    // restart back. One that has not fired yet, or still has live particles, keeps
                    // the whole group waiting.
                    if (key.mode == ePSysEmitMode.Burst && key.enabled)
                    {
                        if (!value.HasEmitted || plist.Count > 0) //If it hasn't emitted yet or it has particles left to show
                        {
                            readyToReset = false;
                            break;
                        }
                    }
                }

                //readyToReset is still true IF:
                //  There are not burst emitters that are not finished, or
                //  There are no burst emitters in this system at all.
                if (readyToReset)
                {
                    //Then we can reset the emitters
                    foreach (var value in Emitters.Values)
                    {
                        // Every burst instance is reset here, including disabled ones, so all of
                        // them start their delays on the same tick.
                        if (value.Emitter.mode == ePSysEmitMode.Burst)
                        {
                            value.Reset(); //This restarts the delay, so new particles aren't started immediately
                        }
                    }
                }
            }

            // Emitters are processed in the system's list order. A disabled emitter's particles
            // are neither updated nor counted, so they stay frozen in its instance until it is
            // enabled or reset.
            for (int i = 0; i < psys.emitters.Count; i++)
            {
                GMPSEmitter emitter = psys.emitters[i];
                if (!emitter.enabled)
                {
                    continue;
                }

                //Get data
                EmitterInstance einst;
                List<Particle> plist;

                // An emitter's first enabled tick creates its instance, with a freshly randomised
                // delay.
                if (!Emitters.TryGetValue(emitter, out einst))
                {
                    einst = new EmitterInstance(emitter);
                    Emitters[emitter] = einst;
                }

                plist = einst.Particles;

                //Evaluate Particles
                for (int j = plist.Count - 1; j != -1; j--)
                {
                    // The list is walked backwards so RemoveAt can drop a dead particle without
                    // shifting those still to visit. Particles that HandleLife appends during the
                    // walk land past the current index, so they are first updated on the next
                    // tick.
                    Particle p = plist[j];

                    //Run Emitter
                    if (HandleLife(p, plist))
                    {
                        // HandleLife reported that the particle reached its lifetime; any death
                        // spawns were already appended to this list.
                        plist.RemoveAt(j);
                        continue; //particle died
                    }

                    // Motion runs before shape and colour, and all three use the age HandleLife
                    // just increased.
                    HandleMotion(p);
                    HandleShape(p);
                    HandleColour(p);
                }

                //We have now evaluated the particles (and their emitters)
                //Time to check whether we need new particles:

                bool doEmit = false;
                {
                    //Stream emitters always emit; other emitters only until they have fired
                    if (emitter.mode == ePSysEmitMode.Stream)
                    {
                        doEmit = true;
                    }
                    else
                    {
                        // Burst-mode emitters fire once, then wait until Reset clears HasEmitted.
                        doEmit = !einst.HasEmitted;
                    }
                }

                //If we need to emit, remember to check delays, intervals, etc.
                if (doEmit)
                {
                    //of Non-interval emitters, only start counting delay after the delay phase. Once the first
                    //particles have been emitted, there is no further delay!
                    if (einst.CurrentDelay > 0)
                    {
                        // Emission happens on the tick the delay reaches zero or below: a 2-frame
                        // delay goes 2→1 with no emission, then 1→0 with emission. Once the delay
                        // is non-positive this block is skipped, so later stream emissions depend
                        // on the interval alone.
                        if (emitter.emitDelayUnits == ePSEmitterTimeUnits.Frames)
                        {
                            einst.CurrentDelay--;
                        }
                        else
                        {
                            einst.CurrentDelay -= (float) IDE.DeltaTime.TotalSeconds;
                        }
                        doEmit = einst.CurrentDelay <= 0;
                    }
                    //Handle interval emitters to see if they need to emit particles
                    if (emitter.mode == ePSysEmitMode.Stream && doEmit)
                    {
                        // Only stream emitters use the interval. With a 3-frame interval the
                        // stream fires and resets to 3, then counts 2, 1, 0 and fires again, so it
                        // fires on every third tick.
                        if (emitter.emitIntervalUnits == ePSEmitterTimeUnits.Frames)
                        {
                            einst.CurrentInterval--;
                        }
                        else
                        {
                            einst.CurrentInterval -= (float) IDE.DeltaTime.TotalSeconds;
                        }

                        if (einst.CurrentInterval <= 0)
                        {
                            einst.RandomizeInterval(); //Keep cycling between emissions
                        }
                        else
                        {
                            doEmit = false;
                        }
                    }

                    //Actually emit
                    if (doEmit)
                    {
                        // New particles go into the list after this tick's evaluation, so they are
                        // counted now but first aged and moved on the next call.
                        Burst(emitter, plist);
                        einst.HasEmitted = true;
                    }
                }

                //Add particle count
                particleCount += plist.Count;
            }//for

            //Clean up non-existent emitters
            List<GMPSEmitter> remove = Emitters.Keys.Except(psys.emitters).ToList();
            // Instances whose emitter is no longer in psys.emitters are discarded together with
            // their particles.
            if (remove.Any())
            {
                foreach (GMPSEmitter emitter in remove)
                {
                    Emitters.Remove(emitter);
                }
            }

            //If we havent emitted anything all time, we wont be re-rendering the particlesystem, which breaks everything.
            bool anyAlive = (particleCount > 0 || m_lastParticleCount > 0);

            m_lastParticleCount = particleCount;
            return anyAlive;
        }
        
        #endregion

        #region Factory
        
        /// <summary>
        /// Ages the particle by one tick and returns true once it has reached its lifetime, so a
        /// lifetime of 1 or less dies on its first update. Spawned particles are appended to
        /// _plist, which is the list UpdateParticles is walking.
        /// </summary>
        private bool HandleLife(Particle p, List<Particle> _plist)
        {
            p.age++;

            GMPSEmitter emitter = p.ParticleType;

            if (p.age >= p.lifetime)
            {
                //Handle spawn on death!
                GMPSEmitter id = emitter.spawnOnDeathId;
                // A death spawn is skipped when it would create the dying particle's own type or
                // its emitter's linked emitter.
                if (id != null && id != emitter && id != emitter.linkedEmitter)
                {
                    int c = emitter.spawnOnDeathCount;
                    // A negative count means a 1-in-|count| chance of a single particle. With -4,
                    // Randd(1)*4 truncates to 0 a quarter of the time; otherwise c stays negative
                    // and nothing spawns.
                    if (c < 0 && (int)(YYRandom.Randd(1) * (-c)) == 0)
                    {
                        c = 1;
                    }

                    if (0 < c)
                    {
                        // Children start where the parent died and record the parent's type as
                        // their source emitter.
                        SpawnParticles(p.X, p.Y, emitter.spawnOnDeathId, c, _plist, emitter);
                    }
                }

                return true;
            }

            //Handle spawn on update here
            {
                // Update spawns happen on every tick the particle survives, using the same
                // negative-count chance rule.
                var id = emitter.spawnOnUpdateId;
                if (id != null)
                {
                    int c = emitter.spawnOnUpdateCount;
                    if (c < 0 && (int)(YYRandom.Randd(1) * (-c)) == 0)
                    {
                        c = 1;
                    }
                    
                    //If the particles spawned would be the same type, don't allow it.
                    if ((0 < c) &&
                        (id == emitter ||
                         id == emitter.linkedEmitter))
                    {
                        // A positive spawn of the particle's own type or its linked emitter is
                        // refused; returning false keeps the particle alive without spawning.
                        return false;
                    }

                    if (0 < c)
                    {
                        SpawnParticles(p.X, p.Y, emitter.spawnOnUpdateId, c, _plist, emitter);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Moves the particle by one tick. It applies the speed, direction and orientation
        /// increments, bends the velocity by gravity, then adds a displacement that includes the
        /// side and speed wiggles. Directions are degrees, with 90 pointing up the screen as in
        /// DirectionToVector.
        /// </summary>
        private void HandleMotion(Particle p)
        {
            GMPSEmitter emitter = p.ParticleType;
            float speedh = 0.0f, speedv = 0.0f;
            float gravityh = 0.0f, gravityv = 0.0f;
            float wigglerange;

            // speed and motion rotate
            p.Xold = p.X;
            p.Yold = p.Y;
            p.speed += emitter.speedIncrease;
            // Speed is clamped at zero, so a negative speedIncrease slows particles to a stop
            // rather than reversing them.
            if (p.speed < 0.0) 
                p.speed = 0;
            p.direction += emitter.directionIncrease;
                
            // Orientation calculation
            p.actualorientation += emitter.orientationIncrease;
            // Triangle wave: ((age + 2*random) % 16)/4 runs from 0 to 4, and values above 2 fold
            // to 4 minus the value. The result rises from 0 to 2 and back over 16 ticks, with the
            // phase set by the particle's random number; subtracting 1 turns it into a swing from
            // -1 to 1.
            wigglerange = ((p.age + 2 * p.random) % 16) * (1.0f / 4.0f);
            if (wigglerange > 2) wigglerange = 4 - wigglerange;
            // The offset is ((wigglerange - 1) * orientationWiggle) % 360, because * and % bind
            // equally from left to right. actualorientation keeps the unwiggled accumulated angle.
            // For example, wigglerange 0 with a wiggle of 30 gives 30 degrees below the base.
            p.Orientation = p.actualorientation + (wigglerange - 1) * emitter.orientationWiggle % 360.0f;
            // Relative orientation adds the current travel direction on top of the wiggled angle.
            if (emitter.orientationRelative) p.Orientation += p.direction;

            // Gravity calculation
            if (emitter.gravityForce != 0.0f)
            {
                // The velocity is turned into a vector, the gravity vector is added, and the sum
                // is converted back, so gravity permanently changes the stored direction and
                // speed.
                DirectionToVector(p.direction, p.speed, ref speedh, ref speedv);
                DirectionToVector(emitter.gravityDirection, emitter.gravityForce, ref gravityh, ref gravityv);
                speedh += gravityh;
                speedv += gravityv;
                    
                VectorToDirection(speedh, speedv, ref p.direction, ref p.speed);
            }

            // The side wiggle uses the same fold with a 24-tick period and the speed wiggle below
            // uses 20 ticks, each with its own multiple of random, so the wiggles drift out of
            // step.
            wigglerange = ((p.age + 3 * p.random) % 24f) / 6f;
            if (wigglerange > 2) wigglerange = 4 - wigglerange;
            wigglerange -= 1.0f;
            float sidewiggle = wigglerange;
                
            wigglerange = ((p.age + 4 * p.random) % 20f) / 5f;
            if (wigglerange > 2f) wigglerange = 4 - wigglerange;
            wigglerange -= 1.0f;
            float speedwiggle = wigglerange;
                
            // The wiggles only affect this tick's displacement; p.direction and p.speed keep their
            // unwiggled values.
            DirectionToVector(p.direction + sidewiggle * emitter.directionWiggle, p.speed + speedwiggle * emitter.speedWiggle, ref speedh, ref speedv);

            //Add result to existing motion
            p.X += speedh;
            p.Y += speedv;
        }

        /// <summary>
        /// Grows the stored size by sizeIncrease, clamped at zero. The drawn Size is that value
        /// plus a swing of up to ±sizeWiggle, using the same 16-tick triangle wave as the
        /// orientation wiggle.
        /// </summary>
        private void HandleShape(Particle p)
        {
            GMPSEmitter emitter = p.ParticleType;
                
            // Size calculation
            p.actualsize += emitter.sizeIncrease;
            if (p.actualsize < 0) 
                p.actualsize = 0;
            // size wiggle
            float wigglerange = ((p.age + 2 * p.random) % 16f) * (1.0f / 4.0f);
            if (wigglerange > 2) wigglerange = 4 - wigglerange;
            p.Size = p.actualsize + (wigglerange - 1) * emitter.sizeWiggle;
        }

        private void HandleColour(Particle p)
        {
            // Get Colour
            ComputeColor(p);
        }

        /// <summary>
        /// Blends through three colours over the lifetime. prog = 2*age/lifetime, capped at 2,
        /// moves from start to mid over the first half and from mid to end over the second. With
        /// lifetime 100, age 25 gives prog 0.5 (halfway start→mid) and age 75 gives 1.5 (halfway
        /// mid→end).
        /// </summary>
        private static void ComputeColor(Particle p)
        {
            GMPSEmitter emitter = p.ParticleType;

            #region Special Cases
            // A new particle with age 0, or a non-positive lifetime, shows the start colour; this
            // also keeps the division below from using a zero lifetime.
            if (p.age <= 0 || p.lifetime <= 0)
            {
                p.RGB = emitter.startColour;
                return;
            }
            #endregion

            float prog = (2 * p.age) / p.lifetime;
            if (prog > 2)
            {
                prog = 2;
            }

            if (prog < 1)
            {
                p.RGB = ColorMerge(emitter.startColour, emitter.midColour, prog);
            }
            else
            {
                p.RGB = ColorMerge(emitter.midColour, emitter.endColour, prog - 1);
            }
        }

        /// <summary>
        /// Emits emitCount particles at random points in the emitter's region, each spawned singly
        /// through SpawnParticles.
        /// </summary>
        private void Burst(GMPSEmitter emitter, List<Particle> _plist)
        {
            if (!emitter.enabled || 0 == emitter.emitCount)
            {
                return;
            }

            int number = emitter.emitCount;
            // A negative count gives one particle with a 1-in-|count| chance; -3 fires only when
            // Randi(3) returns 0.
            if (number < 0)
            {
                if (YYRandom.Randi(-number) == 0)
                {
                    number = 1;
                }
                else
                {
                    return;
                }
            }

            while (0 < number--)
            {
                float xx = 0, yy = 0;

                bool found = false;
                // Rejection sampling draws a normalised point (xx, yy) in the unit square until it
                // lies inside the shape. Line and rectangle accept the first draw; diamond needs
                // |xx-0.5| + |yy-0.5| ≤ 0.5; ellipse needs the point within 0.5 of the centre.
                while (!found)
                {
                    xx = YYRandom.DistRandom(0, 1, emitter.distribution);
                    yy = YYRandom.DistRandom(0, 1, emitter.distribution);

                    // Inverse draws cluster near 0 and 1. Resampling one axis, chosen at random on
                    // each attempt, with a linear draw leaves only the other axis pushed toward
                    // the region's edges.
                    if (emitter.distribution == ePSysDistribution.Inverse && emitter.shape != ePSysEmitterShape.Line)
                    {
                        if (YYRandom.Randd(1) < 0.5)
                        {
                            xx = YYRandom.DistRandom(0, 1, ePSysDistribution.Linear);
                        }
                        else
                        {
                            yy = YYRandom.DistRandom(0, 1, ePSysDistribution.Linear);
                        }
                    }

                    switch (emitter.shape)
                    {
                        case ePSysEmitterShape.Line:
                            found = true;
                            break;

                        case ePSysEmitterShape.Diamond:
                            if (System.Math.Abs(xx - 0.5f) + System.Math.Abs(yy - 0.5f) <= 0.5)
                            {
                                found = true;
                            }
                            break;

                        case ePSysEmitterShape.Ellipse:
                            if ((xx - 0.5f) * (xx - 0.5f) + (yy - 0.5f) * (yy - 0.5f) <= 0.25)
                            {
                                found = true;
                            }
                            break;

                        case ePSysEmitterShape.Rectangle:
                        default:
                            found = true;
                            break;
                    }
                }

                // A line uses one value for both axes, so its points fall on the diagonal from the
                // region's top-left to its bottom-right corner.
                if (emitter.shape == ePSysEmitterShape.Line)
                {
                    yy = xx;
                }

                // regionX and regionY are the region's centre, and xoff and yoff its top-left
                // corner. With regionX 100 and regionW 40, xx from 0 to 1 places particles between
                // x 80 and 120.
                float xoff = emitter.regionX - emitter.regionW * 0.5f;
                float yoff = emitter.regionY - emitter.regionH * 0.5f;
                SpawnParticles(xoff + emitter.regionW * xx, yoff + emitter.regionH * yy, emitter, 1, _plist);
            }
        }

        /// <summary>
        /// Creates count particles of the given type at one point. Each gets its own linear random
        /// speed, direction, orientation, lifetime and size, and all are appended to plist as a
        /// block. _srcEmitter records the spawning emitter for child particles and defaults to the
        /// type itself.
        /// </summary>
        private void SpawnParticles(float x, float y, GMPSEmitter emitter, int count, List<Particle> plist, GMPSEmitter _srcEmitter = null)
        {
            if (count <= 0)
            {
                return;
            }

            List<Particle> plistnew = new List<Particle>(count);
            while (count-- > 0)
            {
                Particle p = new Particle();
                p.ParticleType = emitter;
                p.SourceEmitter = _srcEmitter ?? emitter;

                p.X = x;
                p.Y = y;
                p.Xold = x;
                p.Yold = y;

                p.speed = YYRandom.DistRandom(emitter.speedMin, emitter.speedMax, ePSysDistribution.Linear);
                p.direction = YYRandom.DistRandom(emitter.directionMin, emitter.directionMax, ePSysDistribution.Linear);
            
                p.actualorientation = p.Orientation =
                    YYRandom.DistRandom(emitter.orientationMin, emitter.orientationMax, ePSysDistribution.Linear);
                p.lifetime = YYRandom.DistRandom(emitter.lifetimeMin, emitter.lifetimeMax, ePSysDistribution.Linear);
                p.age = 0;

                // Age is 0 at this point, so ComputeColor assigns the start colour.
                ComputeColor(p);

                p.actualsize = p.Size = YYRandom.DistRandom(emitter.sizeMin, emitter.sizeMax, ePSysDistribution.Linear);
                p.ScaleX = emitter.scaleX;
                p.ScaleY = emitter.scaleY;

                // Per-particle phase offset used by the orientation, size, side and speed wiggles.
                p.random = YYRandom.Randi(100000);

                if (emitter.orientationRelative)
                {
                    p.Orientation += p.direction;
                }

                // Either a random start frame or headPosition truncated to an integer.
                p.SpriteStartFrame = emitter.spriteRandom ? YYRandom.Randi(10000) : (int)emitter.headPosition;

                plistnew.Add(p);
            }

            plist.AddRange(plistnew);
        }

        /// <summary>
        /// Converts a direction in degrees and a speed into a screen-space step. 0 degrees points
        /// right and 90 points up, because v is negated for a y-down screen; direction 90 with
        /// speed 2 gives h ≈ 0 and v = -2.
        /// </summary>
        private static void DirectionToVector(float dir, float speed, ref float h, ref float v)
        {
            var dirrad = dir * Math.PI / 180.0;
            h = speed * (float)System.Math.Cos(dirrad);
            v = -speed * (float)System.Math.Sin(dirrad);
        }

        /// <summary>
        /// Inverse of DirectionToVector. dir is Atan2's angle with its sign flipped for the y-down
        /// convention and mapped into [0, 360): h = 1, v = 1 (down-right) gives 45 from Atan2 and
        /// so dir 315. h = 0 is handled separately, where v &gt; 0 means straight down (270).
        /// </summary>
        private static void VectorToDirection(float h, float v, ref float dir, ref float speed)
        {
            if (h == 0)
            {
                if (v > 0)
                    dir = 270;
                else if (v < 0)
                    dir = 90;
                else
                    dir = 0;
            }
            else
            {
                float dirrad = (float)(180.0 * Math.Atan2(v, h) / Math.PI);
                if (dirrad <= 0)
                    dir = -dirrad;
                else
                    dir = 360 - dirrad;
            }

            // Folds 360 back to 0, which can happen when a tiny positive angle makes 360 - dirrad
            // round to 360.
            dir = dir - 360 * (int)(dir / 360f);
            speed = (float)System.Math.Sqrt(h * h + v * v);
        }

        /// <summary>
        /// Interpolates two packed colours channel by channel, with red in the low byte and alpha
        /// in the high byte; value 0 returns color1 and 1 returns color2. Blending red 0 and 255 at
        /// 0.5 gives 127.5, which Math.Round's default round-to-even turns into 128.
        /// </summary>
        private static uint ColorMerge(uint color1, uint color2, float value)
        {
            byte R0, G0, B0, A0;
            byte R1, G1, B1, A1;

            R0 = (byte)((color1 >> 0)  & 0xff);
            G0 = (byte)((color1 >> 8)  & 0xff);
            B0 = (byte)((color1 >> 16) & 0xff);
            A0 = (byte)((color1 >> 24) & 0xff);
            R1 = (byte)((color2 >> 0)  & 0xff);
            G1 = (byte)((color2 >> 8)  & 0xff);
            B1 = (byte)((color2 >> 16) & 0xff);
            A1 = (byte)((color2 >> 24) & 0xff);

            float inverseValue = 1 - value;
            byte Rnew = (byte)Math.Round((R0 * inverseValue) + (R1 * value));
            byte Gnew = (byte)Math.Round((G0 * inverseValue) + (G1 * value));
            byte Bnew = (byte)Math.Round((B0 * inverseValue) + (B1 * value));
            byte Anew = (byte)Math.Round((A0 * inverseValue) + (A1 * value));

            return ((uint)Anew) << 24 | ((uint)Bnew) << 16 | ((uint)Gnew) << 8 | Rnew;
        }
        #endregion

        #region Drawing

        /// <summary>
        /// Draws every enabled emitter's particles offset by (_x, _y), optionally tinted by
        /// multiplying each channel by _color. Emitters are visited from the end of the list
        /// backwards, so earlier emitters are drawn last and appear on top.
        /// </summary>
        public void DrawParticles(float _x, float _y, Colour _color = null)
        {
            if (Emitters == null || ParticleSystem == null)
            {
                return;
            }

            GMParticleSystem psys = ParticleSystem;
            
            bool additiveBlendOn = false;
            for (int e = psys.emitters.Count - 1; e >= 0; e--)
            {
                GMPSEmitter emitter = psys.emitters[e];
                if (emitter == null || !emitter.enabled)
                {
                    continue;
                }
                
                EmitterInstance emitterInst = null;
                Emitters.TryGetValue(emitter, out emitterInst);

                List<Particle> plist = emitterInst == null ? null : emitterInst.Particles;
                if (plist == null || !plist.Any())
                {
                    continue;
                }

                int start, end, step;
                // Oldest starts at index 0, where the earliest-appended particles sit; otherwise
                // the list is walked newest first.
                if (psys.drawOrder == ePSysDrawOrder.Oldest)
                {
                    start = 0;
                    end = plist.Count;
                    step = 1;
                }
                else
                {
                    start = plist.Count - 1;
                    end = -1;
                    step = -1;
                }

                // sprite, lastpEmitter and pb are declared per emitter, so each emitter starts
                // with a fresh batch.
                float spritewidth;
                TextureRef sprite = null;
                GMPSEmitter lastpEmitter = null;
                PrimitiveBuilder<VertexFormatXYCUV> pb = null;

                if (pVerts == null)
                {
                    pVerts = new point[6];
                    for (int ii = 0; ii < 6; ii++)
                    {
                        pVerts[ii] = new point();
                    }
                }

                //Prepare data commitment
                for (int it = start; it != end; it += step)
                {
                    Particle p = plist[it];
                    lastpEmitter = p.ParticleType;
                    TextureRef tp = mParticleRenderer.GetTexture(lastpEmitter, p);

                    //If the texture (sprite) changes, we should flush to work with the new one.
                    if (tp != sprite)
                    {
                        // A texture change ends the current batch and starts a new builder bound
                        // to the new texture, sized for six vertices per particle and at most 256
                        // particles.
                        if (pb != null)
                        {
                            pb.End(true);
                        }
                        sprite = tp;
                        const int verticesPerParticle = 6;
                        int expectedParticles = 256;
                        int primMax = verticesPerParticle * Math.Min(expectedParticles, plist.Count);
                        pb = new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriangleList, primMax, "DrawParticleSystem")
                                .SetTexture1(sprite);
                    }

                    // Particles whose texture lookup gave null are not drawn.
                    if (sprite == null)
                    {
                        continue;
                    }

                    spritewidth = sprite.width;
                    float spriteheight = sprite.height;
                    // additiveBlendOn carries the current blend state across particles and
                    // emitters, so the render state changes only when a particle's additiveBlend
                    // setting differs from the last drawn one.
                    bool isadditive = lastpEmitter.additiveBlend;
                    // commit graphics
                    if (!additiveBlendOn && isadditive)
                    {
                        SetAdditiveBlend();
                    }
                    else if (additiveBlendOn && !isadditive)
                    {
                        SetDefaultBlend();
                    }
                    additiveBlendOn = isadditive;

                    float imgwidth = spritewidth * p.Size * p.ScaleX;
                    float imgheight = spriteheight * p.Size * p.ScaleY;

                    //No point in drawing zero
                    if (imgwidth == 0 || imgheight == 0)
                    {
                        continue;
                    }

                    float w2, h2;
                    double drotation;
                    // w2 and h2 give the anchor point inside the quad: the sprite's origin scaled
                    // like the image when the emitter has a sprite, otherwise the quad's centre.
                    if (lastpEmitter.spriteId != null)
                    {
                        w2 = lastpEmitter.spriteId.xorigin * p.Size * p.ScaleX;
                        h2 = lastpEmitter.spriteId.yorigin * p.Size * p.ScaleY;
                    }
                    else
                    {
                        w2 = imgwidth * 0.5f;
                        h2 = imgheight * 0.5f;
                    }

                    //Rotate
                    if (p.Orientation != 0f)
                    {
                        // Each corner's offset (ox, oy) from the anchor becomes (ox·cos + oy·sin,
                        // -ox·sin + oy·cos). Positive angles therefore turn counter-clockwise on
                        // screen, matching the 90-is-up direction convention.
                        drotation = MathHelper.DegreesToRadians(p.Orientation);

                        float cosine = (float) Math.Cos(drotation);
                        float sine = (float) Math.Sin(drotation);

                        float ax = -w2 * cosine, bx = (imgwidth - w2) * cosine;
                        float ay = -h2 * cosine, by = (imgheight - h2) * cosine;
                        float cx = -w2 * sine, dx = (imgwidth - w2) * sine;
                        float cy = -h2 * sine, dy = (imgheight - h2) * sine;
                        float px = _x + p.X, py = _y + p.Y;

                        pVerts[5].x = pVerts[0].x = px + ax + cy;
                        pVerts[5].y = pVerts[0].y = py - cx + ay;
                        pVerts[1].x = px + bx + cy;
                        pVerts[1].y = py - dx + ay;
                        pVerts[3].x = pVerts[2].x = px + bx + dy;
                        pVerts[3].y = pVerts[2].y = py - dx + by;
                        pVerts[4].x = px + ax + dy;
                        pVerts[4].y = py - cx + by;
                    }
                    else
                    {
                        //Simple
                        float pointx = _x + p.X - w2;
                        float pointy = _y + p.Y - h2;

                        // With no rotation, the quad is an axis-aligned rectangle whose top-left
                        // corner is the particle position minus the anchor.
                        pVerts[4].x = pVerts[5].x = pVerts[0].x = pointx;
                        pVerts[5].y = pVerts[0].y = pVerts[1].y = pointy;
                        pVerts[1].x = pVerts[3].x = pVerts[2].x = pointx + imgwidth;
                        pVerts[3].y = pVerts[2].y = pVerts[4].y = pointy + imgheight;
                    }

                    Colour col = new Colour(p.RGB);
                    if (_color != null)
                    {
                        col.redf *= _color.redf;
                        col.greenf *= _color.greenf;
                        col.bluef *= _color.bluef;
                        col.alphaf *= _color.alphaf;
                    }

                    // Texture coordinates follow the corner layout of pVerts: (0,0) top-left,
                    // (1,0) top-right, (1,1) bottom-right, (0,1) bottom-left.
                    pb.AddXYCUV(pVerts[0].x,pVerts[0].y, col, 0, 0);
                    pb.AddXYCUV(pVerts[1].x,pVerts[1].y, col, 1, 0);
                    pb.AddXYCUV(pVerts[2].x,pVerts[2].y, col, 1, 1);
                    pb.AddXYCUV(pVerts[3].x,pVerts[3].y, col, 1, 1);
                    pb.AddXYCUV(pVerts[4].x,pVerts[4].y, col, 0, 1);
                    pb.AddXYCUV(pVerts[5].x,pVerts[5].y, col, 0, 0);
                }

                //Finally draw all
                if (pb != null)
                {
                    pb.End(true);
                }
            }//for(emitters)

            // Restores normal alpha blending if the last drawn particle was additive, so later
            // drawing is unaffected.
            if (additiveBlendOn)
            {
                SetDefaultBlend();
            }
        }

        /// <summary>
        /// Flushes queued vertices, then sets source-alpha-weighted colour to be added onto the
        /// destination (destination factor One).
        /// </summary>
        private void SetAdditiveBlend()
        {
            VertexManager.Flush();

            States.Set(eRenderState.Src, (uint)eBlendMode.SrcAlpha);
            States.Set(eRenderState.Src2, (uint)eBlendMode.SrcAlpha);
            States.Set(eRenderState.Dest, (uint)eBlendMode.One);
            States.Set(eRenderState.Dest2, (uint)eBlendMode.One);
        }

        /// <summary>
        /// Flushes queued vertices, then sets standard alpha blending, weighting the destination by
        /// inverse source alpha.
        /// </summary>
        private void SetDefaultBlend()
        {
            VertexManager.Flush();

            States.Set(eRenderState.Src, (uint)eBlendMode.SrcAlpha);
            States.Set(eRenderState.Src2, (uint)eBlendMode.SrcAlpha);
            States.Set(eRenderState.Dest, (uint)eBlendMode.InverseSrcAlpha);
            States.Set(eRenderState.Dest2, (uint)eBlendMode.InverseSrcAlpha);
        }

        #endregion
    }
}
