/*
 * Adapts the inspector to particle emitters by resolving an emitter to the particle system
 * resource that owns it, and by switching inspector controls on or off from the whole selection on
 * each update. A locked emitter anywhere in the selection deactivates the module and skips the
 * per-property toggles. Otherwise sprite options stay enabled only if some target has a sprite,
 * and interval options only if some target uses stream mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.Inspector;

using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Inspector;


using ParticleSystemEditor.Rendering;

namespace ParticleSystemEditor.Inspector
{
  class ParticleEmitterInspectorExt : InspectorResourceExt
  {
    public override Type SupportedType
    {
      get
      {
        return typeof(GMPSEmitter);
      }
    }

    public override ResourceBase EditorResource(object _target)
    {
      GMPSEmitter emitter = _target as GMPSEmitter;
      // Yields null when the target is not an emitter or its parent is not a particle system.
      return emitter?.parent as GMParticleSystem;
    }

    public override void Update(IInspectorModule _module, IList<object> _targets)
    {
      bool isLockedEmitter = _targets.Any(_obj => _obj is GMPSEmitter emitter && emitter.locked);

      _module.Deactivate(isLockedEmitter);

      // Category icons are only enabled for linked emitters
      var gadgets = _module.GetCategoryGadgets();
      // The null-conditional comparison treats a null gadget list the same as an empty one.
      if(gadgets?.Any() == true)
      {
        bool anyLinked = _targets.Any(_obj => _obj is GMPSEmitter emitter && emitter.IsLinkedEmitter);
        foreach(var icon in gadgets.Select(_cat => _cat.CategoryIcon).Where(_img => _img != null))
        {
          icon.RequestDisabled = !anyLinked;
        }
      }

      if(isLockedEmitter == false)
      {
        // A property is disabled only when no target qualifies, so if one of two selected emitters
        // has a sprite, its options stay enabled for both.
        var disable = !_targets.Any(_obj => _obj is GMPSEmitter emitter && emitter.spriteId != null);
        _module.DisableProperty("headPosition", disable);
        _module.DisableProperty("spriteAnimate", disable);
        _module.DisableProperty("spriteStretch", disable);
        _module.DisableProperty("spriteRandom", disable);

        disable = !_targets.Any(_obj => _obj is GMPSEmitter emitter && emitter.mode == ePSysEmitMode.Stream);
        _module.DisableProperty("emitIntervalMin", disable);
        _module.DisableProperty("emitIntervalMax", disable);
        _module.DisableProperty("emitIntervalUnits", disable);
      }
    }
  }
}
