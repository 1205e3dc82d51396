/*
 * Shows a live particle system preview on a pannable area, drawing a checkered background, then
 * the particles, then a box around each emitter region. SetSource stores the system and builds a
 * renderer instance only when the system changes, then schedules a fit-to-centre after the next
 * layout. On every window process tick the instance advances and asks for a redraw when it reports
 * a change. Destroy unhooks that tick and disposes the background texture, so per-tick updates
 * continue until it is called.
 */
using System;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI;

using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.Inspector;
using SolbeTec.Graphics;
using SolbeTec.Plugins;
using SolbeTec.Plugins.ParticleSystemEditor;

using ParticleSystemEditor.Rendering;



namespace ParticleSystemEditor.Inspector
{

  class ParticleSysPreviewGadget : PanArea, IInspectorPreviewGadget
  {
    /// <summary>
    /// Gets the Height of the Preview for its Parent Inspector.
    /// </summary>
    public GUIAlignmentInput PreviewHeight
    {
      get
      {
        // Returns null, so the gadget supplies no preview height of its own.
        return null;
      }
    }

    

    private ParticleRenderer ParticleRender
    {
      get
      {
        return ParticleEditorModule.ParticleRender;
      }
    }

    private Colour mFrameColour = new Colour(0xFFCFC236);

    private IParticleSystemInstance mPSysInstance;

    private GMParticleSystem mParticleSystem;

    private TextureRef m_bgTex;

    public ParticleSysPreviewGadget()
    {
      ShowZoomWidget = false;

      m_bgTex = TextureManager.Load(GUIStyle.ResolveGUIPath("Alice/alpha_bg.png"));

      OnRender.DoEveryTime(RenderBackground);
      OnClientRender.DoEveryTime(RenderParticles);

      // The handler is global to the window manager, which is why Destroy must remove it.
      WindowManager.OnProcess.DoEveryTime(UpdateParticles);
    }

    public override void Destroy()
    {
      WindowManager.OnProcess.Remove(UpdateParticles);

      m_bgTex?.Dispose();

      base.Destroy();
    }

    public void SetSource(object _sourceObject)
    {
      GMParticleSystem psys = _sourceObject as GMParticleSystem;
      mParticleSystem = psys;

      if(psys != null)
      {
        // Reselecting the same system keeps the existing instance and its running particles.
        if(mPSysInstance == null || mPSysInstance.ParticleSystem != psys)
        {
          mPSysInstance = ParticleRender?.CreatePSInstance(psys);
          // The fit is deferred until after layout so that it uses the gadget's final size.
          WindowManager.OnPostLayout.DoOnce(() => ZoomCentreFit());
        }
      }
    }

    protected override void GetCentreFitArea(out float _width, out float _height, out float _centreX, out float _centreY)
    {
      // Without a system the fit area is 100 by 100 at the origin. With bounds from -20 to 60
      // horizontally, the centre is 20 and the width is 180, because 100 of padding is added.
      _width    = 100;
      _height   = 100;
      _centreX  = 0;
      _centreY  = 0;

      if(mParticleSystem != null)
      {
        float left, bottom, right, top;
        mParticleSystem.GetBounds(out left, out bottom, out right, out top);
        _centreX  = (left + right) * 0.5f;
        _centreY  = (bottom + top) * 0.5f;

        _width += Math.Abs(right - left);
        _height += Math.Abs(top - bottom);
      }
    }

    private void UpdateParticles(TimeSpan _delta)
    {
      // Skips simulation while the gadget is detached from any parent.
      if(parent == null)
      {
        return;
      }

      if(mPSysInstance != null)
      {
        // Uses OR so a redraw that is already pending is never cleared.
        RequireRender |= mPSysInstance.UpdateParticles(false);
      }
    }
    


    private void RenderBackground(TimeSpan _deltatime, rect _contentarea)
    {
      // The source region follows the view's clip offset and scale, so the background pans and
      // zooms with the content.
      Scene.DrawTexturedQuadRegion(m_bgTex, _contentarea, new rect(Layout.ClipOffsetX, Layout.ClipOffsetY, _contentarea.w / Layout.ClipScale, _contentarea.h / Layout.ClipScale));
    }

    private void RenderParticles(TimeSpan _deltatime, rect _contentArea)
    {
      // Render Particles
      if(mPSysInstance != null)
      {
        mPSysInstance.DrawParticles(0, 0);

        foreach(var emitter in mParticleSystem.emitters)
        {
          // Region coordinates are centres; for example, regionX 10 with width 40 gives a left
          // edge of -10.
          var x = emitter.regionX - emitter.regionW * 0.5f;
          var y = emitter.regionY - emitter.regionH * 0.5f;
          // A line width of one over the clip scale keeps the box about one screen pixel wide at
          // any zoom.
          Scene.DrawBox(x, y, emitter.regionW, emitter.regionH, mFrameColour, null, 1f / m_layout.ClipScale);
        }
      }
    }
  }
}
