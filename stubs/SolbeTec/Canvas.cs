// Stand-in for the SolbeTec IDE: the sequence canvas and its items, without drawing. Items keep
// position and frame size deltas; evaluating runs ApplyDeltas and PostEvaluateTrack; auto-record
// has each item record its state. Plain working replacements, not the IDE's code.
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.Resources;
using SolbeTec.Sequences;

namespace SolbeTec.Sequences
{
	public struct TrackEvalResult
	{
		public float x;
		public float y;
	}
}

namespace SolbeTec.GUI.Gadgets.Sequences
{
	public interface IKeyframe
	{
		float Key { get; }
	}
}

namespace SolbeTec.GUI.Gadgets.Sequences.Traits
{
	public interface STraitBoundingBox
	{
		float BoundingBoxWidth { get; }
		float BoundingBoxHeight { get; }
		polygon OrientedBoundingBox { get; set; }
	}
}

namespace SolbeTec.GUI.Gadgets.Sequences.Canvas
{
	public enum eEditorFlags { None, CanvasZoom }

	[Flags]
	public enum eUserInteraction { None = 0, Pinch = 1, RightMouse = 2 }

	public enum CanvasAction { None, Select, Move, AddParticleEmitter }

	/// <summary>The canvas settings that a bound resource offers (its backdrop).</summary>
	public interface ICanvasSettings
	{
		bool showBackdrop { get; }
		bool showBackdropImage { get; }
		string backdropImagePath { get; }
		float backdropXOffset { get; }
		float backdropYOffset { get; }
		float backdropWidth { get; }
		float backdropHeight { get; }
	}

	public class ItemPosition
	{
		public float X { get; set; }
		public float Y { get; set; }
	}

	public abstract class CanvasItem
	{
		public SequenceCanvas Canvas { get; }
		public bool Visible { get; set; }
		public bool Locked { get; set; }
		public bool IsSelected { get; internal set; }
		public bool Ghosted { get; private set; }
		public Colour ContentColour { get; set; }
		public ItemPosition Deltas { get; } = new ItemPosition();
		public ItemPosition LocalVars { get; } = new ItemPosition();
		public float DeltaFrameW { get; set; }
		public float DeltaFrameH { get; set; }
		public float SourceOriginX { get; set; }
		public float SourceOriginY { get; set; }
		public bool CentreOrigin { get; set; }
		public float Head { get; private set; }
		public rect Bounds { get; private set; }

		protected virtual float FrameWidth => 0;
		protected virtual float FrameHeight => 0;

		/// <summary>Where the item stands on the canvas after its last evaluation.</summary>
		public rect ContentArea => new rect(LocalVars.X - SourceOriginX, LocalVars.Y - SourceOriginY, FrameWidth, FrameHeight);

		protected CanvasItem(SequenceCanvas _canvas)
		{
			Canvas = _canvas;
			Canvas.OnRecordSequenceState.DoEveryTime(Record);
		}

		private void Record(bool _autoCreateKeyframe)
		{
			Evaluate();
			RecordSequenceState(_autoCreateKeyframe);
		}

		public void Evaluate()
		{
			var result = new TrackEvalResult();
			ApplyDeltas(this, ref result);
			LocalVars.X = result.x;
			LocalVars.Y = result.y;
			PostEvaluateTrack();
		}

		protected virtual void ApplyDeltas(CanvasItem _item, ref TrackEvalResult _result)
		{
			_result.x += _item.Deltas.X;
			_result.y += _item.Deltas.Y;
		}

		protected virtual void PostEvaluateTrack() { UserUpdated(); }
		protected abstract void RecordSequenceState(bool _autoCreateKeyframe);
		protected abstract void RenderItem(TimeSpan _deltatime, GUILayout _canvasLayout, rect _contentarea);
		protected virtual bool ShouldRenderGhosted() { return Locked; }

		public virtual ResourceBase GetResourceId() { return Canvas.BoundResource; }
		public virtual IEnumerable<ResourceBase> GetUndoControllers() { return new[] { GetResourceId() }; }
		public virtual void UpdateHead(float _headPosition, IKeyframe _keyframe) { Head = _headPosition; }
		public virtual void UserUpdated() { Canvas.RequireRender = true; }

		public void ResetDeltas()
		{
			Deltas.X = Deltas.Y = 0;
			DeltaFrameW = DeltaFrameH = 0;
		}

		public void RebuildMatrices(bool _immediate) { Evaluate(); }
		public void UpdateBoundsBasedOnChildren() { Bounds = ContentArea; }

		internal void Render(TimeSpan _deltatime, GUILayout _layout)
		{
			Evaluate();
			Ghosted = ShouldRenderGhosted();
			RenderItem(_deltatime, _layout, ContentArea);
		}

		public virtual void Destroy()
		{
			Canvas.OnRecordSequenceState.Remove(Record);
			Canvas.RemoveItem(this);
		}
	}

	public abstract class CanvasFrameItem : CanvasItem
	{
		protected float mFrameW;
		protected float mFrameH;
		protected override float FrameWidth => mFrameW;
		protected override float FrameHeight => mFrameH;

		protected CanvasFrameItem(SequenceCanvas _canvas) : base(_canvas) { }
	}

	/// <summary>The canvas backdrop image.</summary>
	public class CanvasImageItem : CanvasItem
	{
		private float m_width;
		private float m_height;

		public string ImagePath { get; set; }
		public TextureRef Texture { get; set; }
		protected override float FrameWidth => m_width;
		protected override float FrameHeight => m_height;

		public CanvasImageItem(SequenceCanvas _canvas) : base(_canvas) { Visible = true; }

		public void SetWidth(float _width) { m_width = _width; }
		public void SetHeight(float _height) { m_height = _height; }

		protected override void RecordSequenceState(bool _autoCreateKeyframe) { UpdateBoundsBasedOnChildren(); }

		protected override void RenderItem(TimeSpan _deltatime, GUILayout _canvasLayout, rect _contentarea)
		{
			Scene.DrawTexturedQuadRegion(Texture, _contentarea, new rect(0, 0, 1, 1));
		}
	}

	public class SequenceCanvas : GUIBase
	{
		protected List<CanvasItem> m_allItemsInCanvas = new List<CanvasItem>();
		protected List<CanvasItem> ChildElements = new List<CanvasItem>();
		protected GUIBase m_zoomWidget;
		protected CanvasImageItem canvasBackdropImage;
		private ResourceBase m_boundResource;
		private int m_ignoreChanges;

		public SequenceCanvas(bool _a, bool _b, bool _c, object _d, eEditorFlags _flags) { }

		public bool EnableContextMenu { get; set; }
		public bool EnableOverlapWindow { get; set; }
		public bool AllowRenderBackground { get; set; }
		public bool AutoRecord { get; set; }
		public eUserInteraction AllowedInteractions { get; set; }
		public IWindowInterface WindowInterface { get; set; }
		public CanvasAction MouseAction { get; set; }
		public GUILayout Layout { get; } = new GUILayout();
		/// <summary>The canvas's area on the screen.</summary>
		public rect View { get; set; } = WindowManager.Screen;
		public rect ViewportBounds { get; private set; }
		public CanvasImageItem BackdropImage => canvasBackdropImage;
		public IReadOnlyList<CanvasItem> Items => m_allItemsInCanvas;
		public IEnumerable<CanvasItem> SelectedItems => m_allItemsInCanvas.Where(_i => _i.IsSelected).ToList();

		public WeakEvent<Action> OnSelectionChanged { get; } = new WeakEvent<Action>();
		public WeakEvent<Action> OnApplyAutoRecord { get; } = new WeakEvent<Action>();
		public WeakEvent<Action> OnPreRecordSequenceState { get; } = new WeakEvent<Action>();
		public WeakEvent<Action<bool>> OnRecordSequenceState { get; } = new WeakEvent<Action<bool>>();
		public WeakEvent<Action> OnPostRecordSequenceState { get; } = new WeakEvent<Action>();

		public ResourceBase BoundResource
		{
			get { return m_boundResource; }
			set
			{
				m_boundResource = value;
				UpdateBackdropImage(CanvasSettings?.backdropImagePath);
			}
		}

		public ICanvasSettings CanvasSettings => m_boundResource as ICanvasSettings;

		public void AddGadget(GUIBase _gadget) { AddChildGadget(_gadget); }
		public void PushIgnoreChanges() { m_ignoreChanges++; }
		public void PopIgnoreChanges() { m_ignoreChanges--; }

		public void ExplicitAddCanvasElement(int _index, CanvasItem _item)
		{
			m_allItemsInCanvas.Insert(_index < 0 ? m_allItemsInCanvas.Count : _index, _item);
			ChildElements.Add(_item);
		}

		internal void RemoveItem(CanvasItem _item)
		{
			m_allItemsInCanvas.Remove(_item);
			ChildElements.Remove(_item);
		}

		public void ClearSelectedItems(bool _notify)
		{
			m_allItemsInCanvas.ForEach(_i => _i.IsSelected = false);
			if (_notify)
				OnSelectionChanged.Throw();
		}

		/// <summary>Selects an item; a locked item can't be selected.</summary>
		public void SelectItem(CanvasItem _item, bool _notify)
		{
			if (_item.Locked)
				return;
			_item.IsSelected = true;
			if (_notify)
				OnSelectionChanged.Throw();
		}

		public void DeselectItem(CanvasItem _item, bool _notify)
		{
			_item.IsSelected = false;
			if (_notify)
				OnSelectionChanged.Throw();
		}

		protected virtual IEnumerable<ResourceBase> GetDirtyControllersForUndo(bool _selectedOnly)
		{
			return m_allItemsInCanvas.Where(_i => !_selectedOnly || _i.IsSelected).SelectMany(_i => _i.GetUndoControllers()).ToList();
		}

		/// <summary>The user dragging an item: set its deltas, evaluate, auto-record. A locked item does not move.</summary>
		public bool DragItem(CanvasItem _item, float _dx, float _dy, float _dw, float _dh)
		{
			if (_item.Locked)
				return false;
			_item.Deltas.X += _dx;
			_item.Deltas.Y += _dy;
			_item.DeltaFrameW += _dw;
			_item.DeltaFrameH += _dh;
			_item.Evaluate();
			if (AutoRecord)
				OnApplyAutoRecord.Throw();
			return true;
		}

		public void UpdateViewportGizmo()
		{
			var areas = m_allItemsInCanvas.Select(_i => _i.ContentArea).ToList();
			if (!areas.Any())
				return;
			float left = areas.Min(_a => _a.left), top = areas.Min(_a => _a.top);
			ViewportBounds = new rect(left, top, areas.Max(_a => _a.right) - left, areas.Max(_a => _a.bottom) - top);
		}

		public void ZoomCentreFit(bool _animate)
		{
			UpdateViewportGizmo();
			rect bounds = ViewportBounds;
			Layout.ClipScale = bounds.w > 0 && bounds.h > 0 ? Math.Min(View.w / bounds.w, View.h / bounds.h) : 1;
			Layout.ClipOffsetX = bounds.x;
			Layout.ClipOffsetY = bounds.y;
		}

		/// <summary>Shows the bound resource's backdrop image where its settings ask for one.</summary>
		protected void UpdateBackdropImage(string _path)
		{
			ICanvasSettings settings = CanvasSettings;
			if (settings == null || !settings.showBackdrop || !settings.showBackdropImage || string.IsNullOrEmpty(_path))
			{
				canvasBackdropImage?.Destroy();
				canvasBackdropImage = null;
				return;
			}
			canvasBackdropImage = canvasBackdropImage ?? new CanvasImageItem(this);
			canvasBackdropImage.ImagePath = _path;
			canvasBackdropImage.Texture = TextureManager.Load(_path);
			canvasBackdropImage.Deltas.X = settings.backdropXOffset;
			canvasBackdropImage.Deltas.Y = settings.backdropYOffset;
			canvasBackdropImage.SetWidth(settings.backdropWidth);
			canvasBackdropImage.SetHeight(settings.backdropHeight);
			canvasBackdropImage.RebuildMatrices(true);
		}

		/// <summary>Renders the backdrop, each visible item, then the overlays.</summary>
		public void Render(TimeSpan _deltatime)
		{
			canvasBackdropImage?.Render(_deltatime, Layout);
			foreach (CanvasItem item in m_allItemsInCanvas.Where(_i => _i.Visible).ToList())
				item.Render(_deltatime, Layout);
			RenderLayer_Overlays(_deltatime, View);
			RequireRender = false;
		}

		/// <summary>The selection boxes.</summary>
		protected virtual void RenderLayer_Overlays(TimeSpan _deltatime, rect _contentarea)
		{
			foreach (CanvasItem item in SelectedItems)
				Scene.DrawBox(item.ContentArea.x, item.ContentArea.y, item.ContentArea.w, item.ContentArea.h, new Colour(0xFFFFFFFF), null, 1);
		}

		public override void Destroy()
		{
			m_allItemsInCanvas.ToList().ForEach(_i => _i.Destroy());
			canvasBackdropImage?.Destroy();
			base.Destroy();
		}
	}
}
