/*
 * Shows a particle-system emitter's region as a movable, resizable frame on a sequence canvas and
 * keeps the frame and the emitter in step. Edits made on the canvas are written into the emitter's
 * region fields when sequence state is recorded. Changes reported by the emitter reload its lock
 * state, colour and origin into the frame. During that write-back a flag ignores the emitter's own
 * change notifications. Rendering draws the emitter's shape inside the frame's content area.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Gadgets.Sequences.Traits;
using SolbeTec.Graphics;
using SolbeTec.Resources;
using SolbeTec.Sequences;

namespace SolbeTec.Plugins.ParticleSystemEditor
{
	class ParticleEditor_CanvasEmitter : CanvasFrameItem, STraitBoundingBox
	{
		private GMPSEmitter m_emitter;
		private bool        m_ignoreChange;

		public GMPSEmitter ParticleEmitter
		{
			get { return m_emitter; }
			// Replacing the emitter moves the change subscription to the new one and reloads from
			// it. Setting null, as Destroy does, only unsubscribes. Assigning the same instance
			// does nothing.
			private set
			{
				if (value != m_emitter)
				{
					if (m_emitter != null)
						m_emitter.StopWatchingForChange(this.EmitterChanged, null);

					m_emitter = value;

					if (m_emitter != null)
					{
						m_emitter.StartWatchingForChange(this.EmitterChanged, null);
						this.LoadEmitter();
					}
				}
			}
		}

		public float BoundingBoxWidth { get; private set; }
		public float BoundingBoxHeight { get; private set; }
		public polygon OrientedBoundingBox { get; set; }

        private ePSysEmitterShape EmitterShape => ParticleEmitter.shape;

		public int	EllipseSmoothness { get; set; } = 64;
		public int	LineWidth { get; set; } = 3;

		/******************************
				Constructor
		******************************/
        public ParticleEditor_CanvasEmitter(SequenceCanvas _canvas, GMPSEmitter _emitter)
			: base(_canvas)
        {
			// Assigning through the property subscribes and runs LoadEmitter. The lines below read
			// m_emitter directly, so a non-null emitter is required.
			this.ParticleEmitter = _emitter;

			base.Visible = true;

			// The origin is half the region size, so a 200 by 100 region gives (100, 50). With
			// CentreOrigin the frame is placed by its centre.
			base.SourceOriginX = m_emitter.regionW * 0.5f;
			base.SourceOriginY = m_emitter.regionH * 0.5f;
			base.CentreOrigin = true;
		}

		/******************************
				Public API
		******************************/
        public override void Destroy()
        {
            base.Destroy();

			this.ParticleEmitter = null;
        }

        public override ResourceBase GetResourceId()
        {
			return this.ParticleEmitter;
        }

        protected override void RecordSequenceState(bool _autoCreateKeyframe)
        {
			// Saving comes first so the delta-adjusted size and position reach the emitter.
			// Clearing the deltas afterwards keeps them from being added again on top of the saved
			// region.
			this.SaveEmitter();
			this.ResetDeltas();
		}

        public override void UpdateHead(float _headPosition, IKeyframe _keyframe)
        {
            // no-op
        }

        protected override void ApplyDeltas(CanvasItem _item, ref TrackEvalResult _result)
        {
			// Position comes from the emitter's region, and the base then applies any pending
			// deltas on top.
			_result.x = m_emitter.regionX;
			_result.y = m_emitter.regionY;

			base.ApplyDeltas(_item, ref _result);
        }

		public override System.Collections.Generic.IEnumerable<ResourceBase> GetUndoControllers()
		{
			return new ResourceBase[]{ this.ParticleEmitter };
        }

		/******************************
				Private
		******************************/
		protected override void PostEvaluateTrack()
		{
			base.PostEvaluateTrack();

			// Size is the region plus the resize delta, clamped to at least 1. For example,
			// regionW 50 with DeltaFrameW -80 gives 1 rather than -30.
			mFrameW = Math.Max(m_emitter.regionW + this.DeltaFrameW, 1.0f);
			mFrameH = Math.Max(m_emitter.regionH + this.DeltaFrameH, 1.0f);

			this.BoundingBoxWidth = mFrameW;
			this.BoundingBoxHeight = mFrameH;

			base.SourceOriginX = mFrameW * 0.5f;
			base.SourceOriginY = mFrameH * 0.5f;
		}

		public override void UserUpdated()
        {
            base.UserUpdated();
        }

		private void EmitterChanged(object _sender, string _property)
		{
			// This is true only while SaveEmitter writes region fields, so those writes cannot
			// trigger a reload that resets deltas mid-record.
			if (m_ignoreChange)
				return;

			this.LoadEmitter();
		}

		/// <summary>
		/// Loads from the emitter structure/resource.
		/// </summary>
		private void LoadEmitter()
		{
			base.Locked = m_emitter.locked;

			// A locked emitter cannot stay selected on the canvas.
			if (base.Locked && base.IsSelected)
				base.Canvas.DeselectItem(this, true);

			this.ResetDeltas();

			this.ContentColour = new Colour(m_emitter.editorColour);

			base.SourceOriginX = m_emitter.regionW * 0.5f;
			base.SourceOriginY = m_emitter.regionH * 0.5f;

			base.RebuildMatrices(true);

			this.UpdateBoundsBasedOnChildren();

			base.Canvas?.UpdateViewportGizmo();
		}

		/// <summary>
		/// Saves to the emitter structure/resource.
		/// </summary>
		private void SaveEmitter()
		{
			m_ignoreChange = true;

			m_emitter.regionX = LocalVars.X;
			m_emitter.regionY = LocalVars.Y;
			m_emitter.regionW = mFrameW;
			m_emitter.regionH = mFrameH;

			m_ignoreChange = false;
		}

		protected override bool ShouldRenderGhosted()
		{
			// Ghosting is turned off while the canvas is in add-emitter mode.
			return base.ShouldRenderGhosted() && !(Canvas.MouseAction == CanvasAction.AddParticleEmitter);
		}

		protected override void RenderItem(TimeSpan _deltatime, GUI.GUILayout _canvasLayout, rect _contentarea)
		{
			// Nothing is drawn for a disabled emitter or when shape drawing is off. Shapes other
			// than the four cases below also draw nothing.
			if (!this.Visible || !m_emitter.enabled || !m_emitter.editorDrawShape)
				return;

			switch (this.EmitterShape)
			{
			 case ePSysEmitterShape.Rectangle:      Scene.DrawQuad(_contentarea.x, _contentarea.y, _contentarea.w, _contentarea.h, this.ContentColour, null); break;
			 // The line runs diagonally from the content area's top-left corner to its
			 // bottom-right corner.
			 case ePSysEmitterShape.Line:      Scene.DrawLine(_contentarea.left, _contentarea.top, _contentarea.right, _contentarea.bottom, this.LineWidth, this.ContentColour); break;
			 // The radii are half the content width and height, centred in the area.
			 case ePSysEmitterShape.Ellipse:   { point centre = _contentarea.Centre(); Scene.DrawEllipse(centre.x, centre.y, _contentarea.w * 0.5f, _contentarea.h * 0.5f, this.EllipseSmoothness, this.ContentColour); } break;
			 case ePSysEmitterShape.Diamond:   Scene.DrawDiamond(_contentarea.x, _contentarea.y, _contentarea.w, _contentarea.h, this.ContentColour, null); break;
			}
		}

    }
}
