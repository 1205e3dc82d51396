/*
 * Inspector adapter for GMParticleSystem resources that supplies a preview gadget.
 * GetPreviewGadget builds a ParticleSysPreviewGadget, points it at the given particle system
 * through SetSource, and returns null for any other item.
 */
using System;
using SolbeTec.Inspector;
using SolbeTec.Resources;

namespace ParticleSystemEditor.Inspector
{
    /// <summary>
    /// The Adapter used for displaying Particle System resources in the inspector.
    /// </summary>
    internal class ParticleSysInspectorExt : InspectorResourceExt
    {
        public override Type SupportedType => typeof(GMParticleSystem);
   
        /// <summary>
        /// Always true, even though GetPreviewGadget returns null for items that are not particle
        /// systems.
        /// </summary>
        public override bool HasPreviewGadget
        {
            get { return true; }
        }

        public override IInspectorPreviewGadget GetPreviewGadget(object _item, IInspectorModule _module)
        {
            GMParticleSystem part_sys = _item as GMParticleSystem;
            if (part_sys != null)
            {
                ParticleSysPreviewGadget part_sys_gadget = new ParticleSysPreviewGadget();
                part_sys_gadget.SetSource(part_sys);

                return part_sys_gadget;
            }

            return null;
        }
    }
}
