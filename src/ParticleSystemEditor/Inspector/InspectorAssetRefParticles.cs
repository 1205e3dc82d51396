/*
 * Configures the resource picker of an emitter-reference inspector field. After the base binding,
 * it turns off the default option and supplies a preset list headed by a "none" entry. It also
 * filters choices down to emitters that are neither one of the inspected objects nor the linked
 * emitter of one of them.
 */
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.Inspector;
using SolbeTec.Resources;

namespace ParticleSystemEditor.Inspector
{
    internal class InspectorAssetRefParticles : InspectorAssetRefNew
    {
        public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
        {
            base.BindInspectable(_inspectable, _recurse);

            // The picker is only reconfigured when the base binding has created it.
            if (null != m_resourceButton)
            {
                m_resourceButton.HasDefault = false;
                m_resourceButton.ProvideListItems = GMPresetProvider;

                //Filter out self-referencing and our targets' linked emitter
                m_resourceButton.FilterFunction = _res =>
                {
                    // Resources that are not emitters are never offered.
                    if (!(_res is GMPSEmitter))
                    {
                        return false;
                    }

                    var targets = InspectableInvocationTargets.Select(_obj => (_obj as GMPSEmitter));
                    if (targets.Any(_em => _em == _res || _em.linkedEmitter == _res))
                    { //Can't select as link because it would de-sync
                        return false;
                    }

                    return true;
                };
            }
        }
        
        private static List<ListViewItem> GMPresetProvider()
        {
            var raw = InspectorParticlePresets.GMPresetProvider();
            var it = new ListViewItem("ListViewExplorer/none_icon.png", "ListViewExplorer_None");
            // Inserting at index 0 makes the "none" entry the first item shown.
            raw.Insert(0, it);
            return raw;
        }
    }
}
