/*
 * Keeps per-particle state for the particle editor preview and works out which texture each
 * particle is drawn with. CreatePSInstance gives each system instance a reference back to this
 * renderer, which the instance can use to call GetTexture: a particle gets a frame of its
 * emitter's sprite chosen from its age, or else one of the built-in particle images. Initialise
 * must run first to fill the built-in image lookup from the runtime's particle image folder,
 * reported through callbacks. Loaded textures live in one static cache shared by all renderers
 * until ReleaseCachedTextures disposes them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using SolbeTec.FileAPI;
using SolbeTec.Graphics;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Runtime;
using SolbeTec.Core.Utils;

namespace ParticleSystemEditor.Rendering
{
    /// <summary>
    /// Mutable state of one particle; GetTexture reads SpriteStartFrame, age and lifetime to pick
    /// the sprite frame.
    /// </summary>
    class Particle
    {
        public GMPSEmitter SourceEmitter { get; set; }
        public GMPSEmitter ParticleType { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Orientation { get; set; }
        public float Size { get; set; }
        public float ScaleX { get; set; }
        public float ScaleY { get; set; }
        public uint RGB { get; set; }
        public int SpriteStartFrame { get; set; }

        public float Xold;
        public float Yold;
        public float speed;
        public float direction;
        public float age;
        public float lifetime;
        public int random;
        public float actualsize;
        public float actualorientation;
    }

    class ParticleRenderer : IParticleRender
    {
        #region FIELDS
        const string kParticleImagesDir = "bin\\assetcompiler\\ParticleImages";
        String[] mParticleImageFiles;
        Dictionary<ePSysTexture, string> mParticleImageLookup = new Dictionary<ePSysTexture, string>();
        Dictionary<string, string> mPresetImageLookup = new Dictionary<string, string>();
        Dictionary<string, GMPSEmitter> mPresetLookup = new Dictionary<string, GMPSEmitter>();
        /// <summary>
        /// Static, so every renderer shares it; keyed by texture path, created on demand by
        /// GetTexture and set back to null by ReleaseCachedTextures, so the next GetTexture builds
        /// a fresh one.
        /// </summary>
        static IDictionary<string, TextureRef> m_loadedTextures;
        #endregion FIELDS

        #region ctor
        #endregion ctor

        #region API
        #region IParticleRender implementation
        public IParticleSystemInstance CreatePSInstance(GMParticleSystem _psys)
        {
            return new ParticleSystemInstance(_psys, this);
        }
        #endregion IParticleRender implementation

        internal TextureRef GetTexture(GMPSEmitter pt, Particle _p)
        {
            TextureRef tex = null;
            if (m_loadedTextures == null)
            {
                m_loadedTextures = new Dictionary<string, TextureRef>();
            }
            GMSprite sprite = pt.spriteId;
            string texturepath = null;
            if (null != sprite)
            {
                int index = 0;
                int count = (int)sprite.sequence.length;
                // Frame choice, e.g. count 8, start frame 2: not animated stays on 2; stretched
                // with age 30 of lifetime 60 gives 2 + (int)(8*30/60) = 6, spreading the whole
                // sequence over the lifetime; otherwise age 10.5 gives (int)12.5 = 12, one frame
                // per unit of age.
                if (!pt.spriteAnimate)
                {
                    index = _p.SpriteStartFrame;
                }
                else if (pt.spriteStretch)
                {
                    index = _p.SpriteStartFrame + (int)(count*_p.age/_p.lifetime);
                }
                else
                {
                    index = (int)(_p.SpriteStartFrame + _p.age);
                }
                int offset = (index % count);   // get offset of current frame (cyclic sequence)
                // C# % keeps the sign of the dividend, so a negative index gives a negative
                // remainder; adding count maps, say, -3 with count 8 to 5.
                if (offset < 0) offset += count;

                // We take the first possible composite in the frame - likely the modulo will be the same as source res
                // wherein the only available composite is the source or from a set of composites ordered lowest res
                // to highest res, so it is either the same or lower than the source res that is selected. An optimisation
                // might be to order composites from highest to lowest. Of course, a game might utilise composites to
                // select different versions of sprites based on say language or platform (not supported in PS Editor).
                // See GMI-20401 for more detail.
                GMSpriteFrame currentFrame = sprite.adapter<GMSpriteAdapter>().GetFrameAtHead(offset);
                if (null != currentFrame)
                {
                    texturepath = currentFrame.adapter<GMSpriteFrameAdapter>().GetCompositePath();
                }
            }
            else if (pt.texture != ePSysTexture.None)
            {
                // Used only when the emitter has no sprite; may be null if Initialise found no
                // matching image or has not run.
                texturepath = GetParticleTypeTexture(pt.texture);
            }
            // Each path is loaded once and then served from the cache. A cached texture whose
            // image failed to load is disposed and evicted, and null is returned, so the next call
            // for that path tries to load it again.
            if (!string.IsNullOrEmpty(texturepath))
            {
                if (!m_loadedTextures.TryGetValue(texturepath, out tex))
                {
                    tex = TextureManager.Load(texturepath);
                    m_loadedTextures[texturepath] = tex;
                }
                else if (true == tex?.ActualTexture?.ImageRef?.LoadFailed)
                {
                    tex.Dispose();
                    m_loadedTextures.Remove(texturepath);   // Evict failed texture from cache
                    tex = null;
                }
            }
            return tex;
        }

        public IEnumerable<GMPSEmitter> GMPresetParticles => mPresetLookup.Values;

        internal void Initialise()
        {
            FileSystem.GetFiles
                ( YoYoPath.Combine(MacroExpansion.Expand("${runtimeLocation}"), kParticleImagesDir)
                , System.IO.SearchOption.TopDirectoryOnly
                , (object _result, object _data) =>
                  {
                      var result = _result as string[];
                      if (null != result)
                      {
                          // Only .png files are kept, compared without regard to case.
                          mParticleImageFiles = result.Where(_f => _f.EndsWith(".png", StringComparison.OrdinalIgnoreCase)).ToArray();
                          foreach (var pst in Enum.GetValues<ePSysTexture>())
                          {
                              if (pst != ePSysTexture.None)
                              {
                                  string name = $"{pst}.png";
                                  // Looks for a file whose name ends with the enum value's name
                                  // plus .png; the first match wins, and a value with no file is
                                  // stored as null.
                                  string found = mParticleImageFiles.FirstOrDefault(_fname => _fname.EndsWith(name,StringComparison.OrdinalIgnoreCase));
                                  mParticleImageLookup[pst] = found;
                              }
                          }
                      }
                      else
                      {
                          // A result that is not a string array leaves the image lookup empty, so
                          // every built-in texture resolves to null.
                          Log.WriteLine(eLog.error, $"Failed to obtain particle images in runtime {RuntimeEntry.Active.Version.ToString(4)}");
                      }
                  }
                , (_result,_message,_data) =>
                  {
                      Log.WriteLine(eLog.error, $"Failed to obtain particle images in runtime {RuntimeEntry.Active.Version.ToString(4)}({_message})");
                  }
                );
        }

        /// <summary>
        /// Returns null for an unmapped value, including None, which Initialise never adds.
        /// </summary>
        public String GetParticleTypeTexture(ePSysTexture _texType)
        {
            string found = null;
            mParticleImageLookup.TryGetValue(_texType, out found);
            return found;
        }

        /// <summary>
        /// A repeated key replaces the earlier path.
        /// </summary>
        public void AddGMPresetImage(String _key, string _imagePath)
        {
            mPresetImageLookup[_key] = _imagePath;
        }
        /// <summary>
        /// Stores the caller's emitter object itself and clears its spawn-on-update and
        /// spawn-on-death links on that object, so a preset never spawns other emitters; a repeated
        /// name replaces the earlier preset.
        /// </summary>
        public void AddGMPreset(String _name, GMPSEmitter _preset)
        {
            mPresetLookup[_name] = _preset;
            _preset.spawnOnUpdateId = null;
            _preset.spawnOnDeathId = null;
        }

        /// <summary>
        /// Returns null when no preset has that name.
        /// </summary>
        public GMPSEmitter GetGMPreset(String name)
        {
            GMPSEmitter preset = null;
            mPresetLookup.TryGetValue(name, out preset);
            return preset;
        }
        /// <summary>
        /// Returns null when no image was registered under that key.
        /// </summary>
        public String GetParticlePresetTexture(String _presetTexName)
        {
            string found;
            mPresetImageLookup.TryGetValue(_presetTexName, out found);
            return found;
        }



        /// <summary>
        /// Disposes every cached texture and drops the cache; later GetTexture calls reload from
        /// disk.
        /// </summary>
        public static void ReleaseCachedTextures()
        {
            if (m_loadedTextures != null)
            {
                foreach (var texture in m_loadedTextures)
                {
                    texture.Value.Dispose();
                }
                m_loadedTextures = null;
            }
        }
        #endregion API
    }
}
