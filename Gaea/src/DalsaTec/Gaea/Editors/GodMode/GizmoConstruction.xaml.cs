/*
 * Implements a WPF gizmo for a construction pose that sits on a parent Canvas and can be dragged
 * to edit position, scale, height and rotation. Pose values live in dependency properties, and any
 * change to one of them re-runs UpdateVisual, which places the gizmo on the canvas and moves its
 * arc thumbs. A drag runs in this order: mouse down snapshots the starting pose and raises
 * ChangeStarted, each mouse move writes new values and raises Changed, and release or loss of
 * mouse capture raises ChangeCompleted. Pressing Escape during a drag restores the snapshot and
 * raises ChangeCancelled. IsActive shows or hides the secondary handles with animated fades.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

using DalsaTec.Gaea.Nodes.Fx.GodMode;

using DalsaTec.Gaea.Controls.Gizmos;

using Point = System.Windows.Point;

namespace DalsaTec.Gaea.Editors.GodMode;

public partial class GizmoConstruction : UserControl
{
	/// <summary>
	/// Immutable snapshot of every pose property, so a whole pose can be passed in events, restored
	/// on cancel, or applied at once through SetPose.
	/// </summary>
	public readonly record struct Pose(
		float X,
		float Y,
		float HeightScale,
		float Rotation,
		float ScaleX,
		float ScaleY,
		float HeightOffset,
		float Shape,
		float MaskBias,
		bool FlipX,
		bool FlipY,
		ConstructionPivot Pivot)
	{
		/// <summary>
		/// Centred on the canvas (0.5, 0.5), with unit height and scale, no rotation, offset or
		/// shape, and a mask bias of 0.25; these match the property defaults registered below.
		/// </summary>
		public static Pose Default => new(
			0.5f,
			0.5f,
			1f,
			0f,
			1f,
			1f,
			0f,
			0f,
			0.25f,
			false,
			false,
			ConstructionPivot.Center);
	}

	/// <summary>
	/// Centre of the gizmo's own coordinate space, in device-independent pixels; every arc position
	/// and every mouse angle or distance is measured from this point.
	/// </summary>
	private const double CenterX = 56d;
	private const double CenterY = 56d;
	/// <summary>
	/// Both side arcs share this radius and span 110 degrees, centred on their side. The height arc
	/// runs from 125 to 235 degrees (the left side, since WPF y grows downward) and the rotation
	/// arc runs from -55 to 55 degrees (the right side).
	/// </summary>
	private const double SideArcRadius = 48d;
	private const double SideArcHalfSweep = 55d;
	private const double SideArcSweep = SideArcHalfSweep * 2d;
	/// <summary>
	/// Range that HeightScale is mapped onto along the height arc.
	/// </summary>
	private const double HeightMinimum = 0d;
	private const double HeightMaximum = 2d;

	/// <summary>
	/// Handle being dragged, or null when no drag is in progress; every drag path checks it first.
	/// </summary>
	private UIElement? _activeHandle;
	/// <summary>
	/// Move-drag state: the gizmo centre in canvas pixels at press, and the offset from that centre
	/// to the cursor, so the gizmo does not jump to centre itself under the cursor.
	/// </summary>
	private Point _moveStartCenter;
	private Vector _moveMouseOffset;
	/// <summary>
	/// Pose at mouse down; used as the scale base during the drag and restored by CancelDrag.
	/// </summary>
	private Pose _dragStartPose;
	/// <summary>
	/// Cursor distance from the centre at the start of a scale drag, never below 1.
	/// </summary>
	private double _scaleStartRadius;
	/// <summary>
	/// True only while SetPose is writing properties, and checked before Changed is raised.
	/// </summary>
	private bool _settingPose;
	/// <summary>
	/// Set while CancelDrag releases capture, so the resulting capture loss is not treated as a
	/// completed drag.
	/// </summary>
	private bool _cancelling;

	public event EventHandler? Activated;
	public delegate void ChangedHandler(object sender, Pose pose);
	public event ChangedHandler? Changed;
	public event ChangedHandler? ChangeCompleted;
	public event ChangedHandler? ChangeCancelled;
	public delegate void ChangeStartedHandler(object sender, Pose pose);
	public event ChangeStartedHandler? ChangeStarted;

	public bool IsActive
	{
		get => (bool)GetValue(IsActiveProperty);
		set => SetValue(IsActiveProperty, value);
	}

	public float X
	{
		get => (float)GetValue(XProperty);
		set => SetValue(XProperty, value);
	}

	public float Y
	{
		get => (float)GetValue(YProperty);
		set => SetValue(YProperty, value);
	}

	public float HeightScale
	{
		get => (float)GetValue(HeightScaleProperty);
		set => SetValue(HeightScaleProperty, value);
	}

	public float Rotation
	{
		get => (float)GetValue(RotationProperty);
		set => SetValue(RotationProperty, value);
	}

	public float ScaleX
	{
		get => (float)GetValue(ScaleXProperty);
		set => SetValue(ScaleXProperty, value);
	}

	public float ScaleY
	{
		get => (float)GetValue(ScaleYProperty);
		set => SetValue(ScaleYProperty, value);
	}

	public float HeightOffset
	{
		get => (float)GetValue(HeightOffsetProperty);
		set => SetValue(HeightOffsetProperty, value);
	}

	public float Shape
	{
		get => (float)GetValue(ShapeProperty);
		set => SetValue(ShapeProperty, value);
	}

	public float MaskBias
	{
		get => (float)GetValue(MaskBiasProperty);
		set => SetValue(MaskBiasProperty, value);
	}

	public bool FlipX
	{
		get => (bool)GetValue(FlipXProperty);
		set => SetValue(FlipXProperty, value);
	}

	public bool FlipY
	{
		get => (bool)GetValue(FlipYProperty);
		set => SetValue(FlipYProperty, value);
	}

	public ConstructionPivot Pivot
	{
		get => (ConstructionPivot)GetValue(PivotProperty);
		set => SetValue(PivotProperty, value);
	}

	public Brush Color
	{
		get => (Brush)GetValue(ColorProperty);
		set => SetValue(ColorProperty, value);
	}

	/// <summary>
	/// Toggling IsActive runs UpdateState, which animates handle visibility and size.
	/// </summary>
	public static readonly DependencyProperty IsActiveProperty =
		DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(GizmoConstruction),
			new FrameworkPropertyMetadata(false, OnStateChanged));

	/// <summary>
	/// Each pose property re-runs UpdateVisual when it changes. Most also pass through a coercion
	/// callback from Coercions; HeightOffset has none.
	/// </summary>
	public static readonly DependencyProperty XProperty =
		DependencyProperty.Register(nameof(X), typeof(float), typeof(GizmoConstruction),
			new FrameworkPropertyMetadata(0.5f,
				FrameworkPropertyMetadataOptions.Journal,
				OnPoseChanged, Coercions.Coerce01));

	public static readonly DependencyProperty YProperty =
		DependencyProperty.Register(nameof(Y), typeof(float), typeof(GizmoConstruction),
			new FrameworkPropertyMetadata(0.5f,
				FrameworkPropertyMetadataOptions.Journal,
				OnPoseChanged, Coercions.Coerce01));

	public static readonly DependencyProperty HeightScaleProperty =
		DependencyProperty.Register(nameof(HeightScale), typeof(float), typeof(GizmoConstruction),
			new FrameworkPropertyMetadata(1f,
				FrameworkPropertyMetadataOptions.Journal,
				OnPoseChanged, Coercions.CoerceZ02));

	public static readonly DependencyProperty RotationProperty =
		DependencyProperty.Register(nameof(Rotation), typeof(float), typeof(GizmoConstruction),
			new FrameworkPropertyMetadata(0f,
				FrameworkPropertyMetadataOptions.Journal,
				OnPoseChanged, Coercions.CoerceAngle));

	public static readonly DependencyProperty ScaleXProperty =
		DependencyProperty.Register(nameof(ScaleX), typeof(float), typeof(GizmoConstruction),
			new FrameworkPropertyMetadata(1f,
				FrameworkPropertyMetadataOptions.Journal,
				OnPoseChanged, Coercions.CoerceMin001));

	public static readonly DependencyProperty ScaleYProperty =
		DependencyProperty.Register(nameof(ScaleY), typeof(float), typeof(GizmoConstruction),
			new FrameworkPropertyMetadata(1f,
				FrameworkPropertyMetadataOptions.Journal,
				OnPoseChanged, Coercions.CoerceMin001));

	public static readonly DependencyProperty HeightOffsetProperty =
		DependencyProperty.Register(nameof(HeightOffset), typeof(float), typeof(GizmoConstruction),
			new FrameworkPropertyMetadata(0f,
				FrameworkPropertyMetadataOptions.Journal,
				OnPoseChanged));

	public static readonly DependencyProperty ShapeProperty =
		DependencyProperty.Register(nameof(Shape), typeof(float), typeof(GizmoConstruction),
			new FrameworkPropertyMetadata(0f,
				FrameworkPropertyMetadataOptions.Journal,
				OnPoseChanged, Coercions.CoerceMinus11));

	public static readonly DependencyProperty MaskBiasProperty =
		DependencyProperty.Register(nameof(MaskBias), typeof(float), typeof(GizmoConstruction),
			new FrameworkPropertyMetadata(0.25f,
				FrameworkPropertyMetadataOptions.Journal,
				OnPoseChanged, Coercions.Coerce01));

	public static readonly DependencyProperty FlipXProperty =
		DependencyProperty.Register(nameof(FlipX), typeof(bool), typeof(GizmoConstruction),
			new FrameworkPropertyMetadata(false, OnPoseChanged));

	public static readonly DependencyProperty FlipYProperty =
		DependencyProperty.Register(nameof(FlipY), typeof(bool), typeof(GizmoConstruction),
			new FrameworkPropertyMetadata(false, OnPoseChanged));

	public static readonly DependencyProperty PivotProperty =
		DependencyProperty.Register(nameof(Pivot), typeof(ConstructionPivot), typeof(GizmoConstruction),
			new FrameworkPropertyMetadata(ConstructionPivot.Center, OnPoseChanged));

	public static readonly DependencyProperty ColorProperty =
		DependencyProperty.Register(nameof(Color), typeof(Brush), typeof(GizmoConstruction),
			new FrameworkPropertyMetadata(new SolidColorBrush(System.Windows.Media.Color.FromRgb(188, 0, 255))));

	/// <summary>
	/// Snap increments applied only while Ctrl is held during a drag; a value of zero or less turns
	/// snapping off for that kind of edit.
	/// </summary>
	public double TranslateSnap { get; set; } = 0.025d;
	public double RotateSnapDegrees { get; set; } = 15d;
	public double ScaleSnap { get; set; } = 0.05d;
	public double ValueSnap { get; set; } = 0.05d;

	public GizmoConstruction()
	{
		InitializeComponent();
		// All four handles share the same mouse handlers, and those handlers tell the handles
		// apart by reference.
		Attach(MoveHandle);
		Attach(HeightHandle);
		Attach(RotateHandle);
		Attach(ScaleHandle);

		PreviewKeyDown += OnPreviewKeyDown;
		// Layout and initial visibility can only be computed once the named XAML parts and the
		// parent canvas exist, so both are refreshed on Loaded and again after each size change.
		Loaded += (_, _) =>
		{
			UpdateState();
			UpdateVisual();
		};
		SizeChanged += (_, _) => UpdateVisual();
	}

	public Pose GetPose()
	{
		return new Pose(
			X,
			Y,
			HeightScale,
			Rotation,
			ScaleX,
			ScaleY,
			HeightOffset,
			Shape,
			MaskBias,
			FlipX,
			FlipY,
			Pivot);
	}

	/// <summary>
	/// SetCurrentValue changes the effective values without replacing any bindings on these
	/// properties. SetPose raises no Changed, ChangeCompleted or ChangeCancelled events itself.
	/// </summary>
	public void SetPose(Pose pose)
	{
		_settingPose = true;
		try
		{
			SetCurrentValue(XProperty, pose.X);
			SetCurrentValue(YProperty, pose.Y);
			SetCurrentValue(HeightScaleProperty, pose.HeightScale);
			SetCurrentValue(RotationProperty, pose.Rotation);
			// Non-finite or non-positive scales are replaced with 1 rather than passed on.
			SetCurrentValue(ScaleXProperty, IsFinitePositive(pose.ScaleX) ? pose.ScaleX : 1f);
			SetCurrentValue(ScaleYProperty, IsFinitePositive(pose.ScaleY) ? pose.ScaleY : 1f);
			SetCurrentValue(HeightOffsetProperty, pose.HeightOffset);
			SetCurrentValue(ShapeProperty, pose.Shape);
			SetCurrentValue(MaskBiasProperty, pose.MaskBias);
			SetCurrentValue(FlipXProperty, pose.FlipX);
			SetCurrentValue(FlipYProperty, pose.FlipY);
			SetCurrentValue(PivotProperty, pose.Pivot);
		}
		finally
		{
			_settingPose = false;
		}

		// Each property callback has already called UpdateVisual; this last call also covers a
		// pose that matches the current values, where no callback fires.
		UpdateVisual();
	}

	public void Reset()
	{
		SetPose(Pose.Default);
	}

	/// <summary>
	/// Centres the gizmo on (X·width, Y·height) of the parent canvas. For example, on an 800×600
	/// canvas with X = 0.25 and a 112-pixel-wide gizmo, Left becomes 200 − 56 = 144.
	/// </summary>
	internal void UpdateVisual()
	{
		UpdateControlVisuals();

		// Only positioning is skipped when there is no parent Canvas or it has not been laid out;
		// the thumbs are still updated above.
		if (Parent is not Canvas canvas)
		{
			return;
		}

		double width = canvas.ActualWidth;
		double height = canvas.ActualHeight;
		if (width <= 0d || height <= 0d)
		{
			return;
		}

		Canvas.SetLeft(this, X * width - ActualWidth * 0.5d);
		Canvas.SetTop(this, Y * height - ActualHeight * 0.5d);
	}

	private void UpdateControlVisuals()
	{
		// The thumbs are fields created by InitializeComponent, so they are not touched before the
		// control is initialized.
		if (!IsInitialized)
		{
			return;
		}

		UpdateHeightThumb();
		UpdateRotationThumb();
	}

	private void UpdateHeightThumb()
	{
		// Maps HeightScale onto the height arc. For example, HeightScale 1 gives t = 0.5, then
		// angle 125 + 55 = 180 degrees, which puts the thumb at (8, 56), the leftmost point of the
		// arc.
		double heightT = (HeightScale - HeightMinimum) / (HeightMaximum - HeightMinimum);
		heightT = Math.Clamp(heightT, 0d, 1d);

		Point point = PointOnCircle(125d + heightT * SideArcSweep, SideArcRadius);
		Canvas.SetLeft(HeightThumb, point.X - HeightThumb.Width * 0.5d);
		Canvas.SetTop(HeightThumb, point.Y - HeightThumb.Height * 0.5d);
	}

	private void UpdateRotationThumb()
	{
		// A full turn of rotation is compressed into the 110-degree right arc. For example, 90
		// degrees gives t = 0.25, then angle −55 + 27.5 = −27.5, which lies above the horizontal
		// because screen y points down.
		double rotationT = NormalizeDegrees(Rotation) / 360d;
		Point point = PointOnCircle(-55d + rotationT * SideArcSweep, SideArcRadius);
		Canvas.SetLeft(RotationThumb, point.X - RotationThumb.Width * 0.5d);
		Canvas.SetTop(RotationThumb, point.Y - RotationThumb.Height * 0.5d);
	}

	private static bool IsFinitePositive(float value)
	{
		return float.IsFinite(value) && value > 0f;
	}

	private static void OnPoseChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		((GizmoConstruction)d).UpdateVisual();
	}

	private static void OnStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		((GizmoConstruction)d).UpdateState();
	}

	/// <summary>
	/// Animate and AnimateElement build the same 200 ms quadratic ease-in animation, one for a
	/// Freezable transform and one for an element. From is set to the current value so each
	/// animation starts where the last one left off, and BeginAnimation replaces any animation
	/// already running on that property.
	/// </summary>
	private static void Animate(Animatable target, DependencyProperty property, double from, double to)
	{
		var animation = new DoubleAnimation
		{
			From = from,
			To = to,
			Duration = TimeSpan.FromMilliseconds(200d),
			EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn },
		};
		target.BeginAnimation(property, animation);
	}

	private static void AnimateElement(FrameworkElement target, DependencyProperty property, double from, double to)
	{
		var animation = new DoubleAnimation
		{
			From = from,
			To = to,
			Duration = TimeSpan.FromMilliseconds(200d),
			EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn },
		};
		target.BeginAnimation(property, animation);
	}

	private void UpdateState()
	{
		if (!IsInitialized)
		{
			return;
		}

		// When active, the scale, height and rotation parts fade in quickly and become clickable.
		if (IsActive)
		{
			WPF.FadeInAndShow(ScaleOutline, 0.15, 0d);
			WPF.FadeInAndShow(ScaleVisual, 0.15, 0d);
			WPF.FadeInAndShow(ScaleHandle, 0.15, 0d);
			WPF.FadeInAndShow(HeightVisual, 0.15, 0d);
			WPF.FadeInAndShow(HeightHandle, 0.15, 0d);
			WPF.FadeInAndShow(RotateVisual, 0.15, 0d);
			WPF.FadeInAndShow(RotateHandle, 0.15, 0d);
			ScaleHandle.IsHitTestVisible = true;
			HeightHandle.IsHitTestVisible = true;
			RotateHandle.IsHitTestVisible = true;
		}
		else
		{
			// When inactive, hit testing is turned off before the slower fade, so handles that are
			// fading out cannot start a drag.
			ScaleHandle.IsHitTestVisible = false;
			HeightHandle.IsHitTestVisible = false;
			RotateHandle.IsHitTestVisible = false;
			WPF.FadeOutAndCollapse(ScaleOutline, 0.5, 0d);
			WPF.FadeOutAndCollapse(ScaleVisual, 0.5, 0d);
			WPF.FadeOutAndCollapse(ScaleHandle, 0.5, 0d);
			WPF.FadeOutAndCollapse(HeightVisual, 0.5, 0d);
			WPF.FadeOutAndCollapse(HeightHandle, 0.5, 0d);
			WPF.FadeOutAndCollapse(RotateVisual, 0.5, 0d);
			WPF.FadeOutAndCollapse(RotateHandle, 0.5, 0d);
			HideReadout();
		}

		// The move handle stays clickable in both states. Its visual scales to 1 or 0.5 and its
		// size grows to 64 or shrinks to 40.
		double opacity = IsActive ? 1.0 : 0.5;
		double expandedSize = IsActive ? 64d : 40d;
		var scaleTransform = (ScaleTransform)MoveVisual.RenderTransform;
		Animate(scaleTransform, ScaleTransform.ScaleXProperty, scaleTransform.ScaleX, opacity);
		Animate(scaleTransform, ScaleTransform.ScaleYProperty, scaleTransform.ScaleY, opacity);
		AnimateElement(MoveHandle, WidthProperty, MoveHandle.ActualWidth, expandedSize);
		AnimateElement(MoveHandle, HeightProperty, MoveHandle.ActualHeight, expandedSize);
		MoveHandle.IsHitTestVisible = true;
		UpdateControlVisuals();
	}

	private void Attach(UIElement handle)
	{
		handle.MouseLeftButtonDown += HandleMouseDown;
		handle.MouseMove += HandleMouseMove;
		handle.MouseLeftButtonUp += HandleMouseUp;
	}

	private void HandleMouseDown(object sender, MouseButtonEventArgs e)
	{
		// Dragging needs the canvas to convert between pixels and the 0–1 pose coordinates.
		if (sender is not UIElement handle || Parent is not Canvas canvas)
		{
			return;
		}

		// Focus is taken so OnPreviewKeyDown can see Escape while the drag is in progress.
		Focus();
		_activeHandle = handle;
		_dragStartPose = GetPose();

		if (ReferenceEquals(handle, MoveHandle))
		{
			// The current centre is rebuilt from X and Y, and the mouse offset from it is kept;
			// mouse moves subtract this offset.
			_moveStartCenter = new Point(X * canvas.ActualWidth, Y * canvas.ActualHeight);
			_moveMouseOffset = e.GetPosition(canvas) - _moveStartCenter;
		}
		else if (ReferenceEquals(handle, ScaleHandle))
		{
			_scaleStartRadius = DistanceFromCenter(e.GetPosition(this));
			// The floor of 1 keeps the scale ratio finite when the press lands on or very near the
			// centre.
			if (_scaleStartRadius < 1d)
			{
				_scaleStartRadius = 1d;
			}
		}

		Activated?.Invoke(this, EventArgs.Empty);
		// ChangeStarted receives the pose from before any edit, because the height and rotation
		// updates below change the values immediately.
		ChangeStarted?.Invoke(this, _dragStartPose);
		handle.CaptureMouse();

		// The height and rotation arcs jump to the clicked position on press, while move and scale
		// change only once the mouse moves.
		if (ReferenceEquals(handle, HeightHandle))
		{
			UpdateHeightFromPoint(e.GetPosition(this));
		}
		else if (ReferenceEquals(handle, RotateHandle))
		{
			UpdateRotationFromPoint(e.GetPosition(this));
		}

		UpdateReadout();
		e.Handled = true;
	}

	private void HandleMouseMove(object sender, MouseEventArgs e)
	{
		if (_activeHandle is null || e.LeftButton != MouseButtonState.Pressed)
		{
			return;
		}

		if (Parent is not Canvas canvas || canvas.ActualWidth <= 0d || canvas.ActualHeight <= 0d)
		{
			return;
		}

		// Holding Ctrl turns on snapping for whichever handle is being dragged.
		bool snap = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
		if (ReferenceEquals(_activeHandle, MoveHandle))
		{
			// The position is read relative to the canvas, not the gizmo, so moving the gizmo
			// during the drag does not feed back into the reading.
			Point point = e.GetPosition(canvas) - _moveMouseOffset;
			float x = Math.Clamp((float)(point.X / canvas.ActualWidth), 0f, 1f);
			float y = Math.Clamp((float)(point.Y / canvas.ActualHeight), 0f, 1f);
			if (snap && TranslateSnap > 0d)
			{
				x = Snap(x, TranslateSnap);
				y = Snap(y, TranslateSnap);
			}

			// The values are clamped again because snapping can push them past the range. For
			// example, 0.95 with an increment of 0.6 rounds to 1.2.
			X = Math.Clamp(x, 0f, 1f);
			Y = Math.Clamp(y, 0f, 1f);
		}
		else if (ReferenceEquals(_activeHandle, ScaleHandle))
		{
			// Both axes are multiplied by the same ratio of current to starting distance. For
			// example, a start radius of 20 and a current radius of 30 give a ratio of 1.5, so
			// ScaleX 2 becomes 3. Snapping then rounds each axis on its own, so the aspect ratio
			// can shift.
			double ratio = DistanceFromCenter(e.GetPosition(this)) / _scaleStartRadius;
			float scaleX = Math.Max(0.01f, _dragStartPose.ScaleX * (float)ratio);
			float scaleY = Math.Max(0.01f, _dragStartPose.ScaleY * (float)ratio);
			if (snap && ScaleSnap > 0d)
			{
				scaleX = Math.Max(0.01f, Snap(scaleX, ScaleSnap));
				scaleY = Math.Max(0.01f, Snap(scaleY, ScaleSnap));
			}

			ScaleX = scaleX;
			ScaleY = scaleY;
		}
		else if (ReferenceEquals(_activeHandle, HeightHandle))
		{
			UpdateHeightFromPoint(e.GetPosition(this), snap);
		}
		else if (ReferenceEquals(_activeHandle, RotateHandle))
		{
			UpdateRotationFromPoint(e.GetPosition(this), snap);
		}

		UpdateReadout();
		if (!_settingPose)
		{
			Changed?.Invoke(this, GetPose());
		}
		e.Handled = true;
	}

	private void UpdateHeightFromPoint(Point point, bool snap = false)
	{
		// The angle is normalized to 0–360 and clamped to the arc, so a cursor on the right side
		// is pinned to one end: just below horizontal gives 125 (height 0) and just above gives
		// 235 (height 2). For example, a pointer directly to the left is at 180, which gives t =
		// 0.5 and height 1.
		double centered = NormalizeDegrees(GetMouseAngle(point));
		centered = Math.Clamp(centered, 125d, 235d);

		double t = (centered - 125d) / SideArcSweep;
		float value = (float)(HeightMinimum + t * (HeightMaximum - HeightMinimum));
		if (snap && ValueSnap > 0d)
		{
			value = Snap(value, ValueSnap);
		}

		HeightScale = Math.Clamp(value, (float)HeightMinimum, (float)HeightMaximum);
	}

	private void UpdateRotationFromPoint(Point point, bool snap = false)
	{
		// The signed angle is clamped to ±55, shifted to 0–110, then stretched to 0–360. For
		// example, a pointer directly to the right is at 0, which becomes 55 and then 180 degrees.
		// With snapping, 352 rounds to 345 (23.47 × 15); a result of 360 wraps back to 0.
		double degrees = NormalizeSignedDegrees(GetMouseAngle(point));
		degrees = Math.Clamp(degrees, -SideArcHalfSweep, SideArcHalfSweep);
		degrees += SideArcHalfSweep;
		degrees = (degrees / SideArcSweep) * 360d;
		if (snap && RotateSnapDegrees > 0d)
		{
			degrees = Math.Round(degrees / RotateSnapDegrees) * RotateSnapDegrees;
		}

		Rotation = (float)NormalizeDegrees(degrees);
	}

	private void HandleMouseUp(object sender, MouseButtonEventArgs e)
	{
		CompleteDrag();
		e.Handled = true;
	}

	private void OnPreviewKeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key != Key.Escape || _activeHandle is null)
		{
			return;
		}

		CancelDrag();
		e.Handled = true;
	}

	/// <summary>
	/// _activeHandle is cleared before capture is released, so the capture-loss override reaching
	/// CompleteDrag returns early. _cancelling blocks that path as well.
	/// </summary>
	private void CancelDrag()
	{
		if (_activeHandle is null)
		{
			return;
		}

		_cancelling = true;
		UIElement handle = _activeHandle;
		_activeHandle = null;
		if (handle.IsMouseCaptured)
		{
			handle.ReleaseMouseCapture();
		}

		// Restoring through SetPose moves the visuals back without raising Changed.
		SetPose(_dragStartPose);
		HideReadout();
		ChangeCancelled?.Invoke(this, _dragStartPose);
		_cancelling = false;
	}

	/// <summary>
	/// Capture loss that does not come from a cancel, such as a release caused elsewhere, finishes
	/// the drag with whatever pose it had reached.
	/// </summary>
	protected override void OnLostMouseCapture(MouseEventArgs e)
	{
		base.OnLostMouseCapture(e);
		if (!_cancelling)
		{
			CompleteDrag();
		}
	}

	/// <summary>
	/// Returns early when no drag is active, so a mouse-up followed by the capture loss it triggers
	/// raises ChangeCompleted only once.
	/// </summary>
	private void CompleteDrag()
	{
		if (_activeHandle is null)
		{
			return;
		}

		UIElement handle = _activeHandle;
		_activeHandle = null;
		if (handle.IsMouseCaptured)
		{
			handle.ReleaseMouseCapture();
		}

		HideReadout();
		ChangeCompleted?.Invoke(this, GetPose());
	}

	private void UpdateReadout()
	{
		if (_activeHandle is null)
		{
			HideReadout();
			return;
		}

		// The readout shows the values the active handle edits; any other handle falls through to
		// the height text.
		string value = _activeHandle switch
		{
			UIElement element when ReferenceEquals(element, MoveHandle) => $"X {X:0.000}   Y {Y:0.000}",
			UIElement element when ReferenceEquals(element, RotateHandle) => $"R {Rotation:0.0}°",
			UIElement element when ReferenceEquals(element, ScaleHandle) => $"Scale {ScaleX:0.000} × {ScaleY:0.000}",
			_ => $"Height {HeightScale:0.000}",
		};
		ReadoutText.Text = value;
		Readout.Visibility = Visibility.Visible;
	}

	private void HideReadout()
	{
		Readout.Visibility = Visibility.Collapsed;
	}

	/// <summary>
	/// Converts an angle in degrees on a circle around (CenterX, CenterY) into gizmo coordinates; 0
	/// degrees points right and positive angles turn downward.
	/// </summary>
	private static Point PointOnCircle(double degrees, double radius)
	{
		double radians = degrees * Math.PI / 180d;
		return new Point(
			CenterX + Math.Cos(radians) * radius,
			CenterY + Math.Sin(radians) * radius);
	}

	private static double DistanceFromCenter(Point point)
	{
		double dx = point.X - CenterX;
		double dy = point.Y - CenterY;
		return Math.Sqrt(dx * dx + dy * dy);
	}

	private static double GetMouseAngle(Point point)
	{
		double dx = point.X - CenterX;
		double dy = point.Y - CenterY;
		// Atan2 returns an angle in the range −180 to 180 degrees, measured the same way as
		// PointOnCircle, so the arc maths can convert in both directions.
		return Math.Atan2(dy, dx) * 180d / Math.PI;
	}

	/// <summary>
	/// Rounds to the nearest multiple of the increment. For example, 0.537 with an increment of
	/// 0.025 gives 21.48, rounded to 21, so 0.525. Math.Round sends exact midpoints to the even
	/// multiple.
	/// </summary>
	private static float Snap(float value, double increment)
	{
		if (increment <= 0d)
		{
			return value;
		}

		return (float)(Math.Round(value / increment) * increment);
	}

	/// <summary>
	/// Wraps any angle into 0 ≤ value &lt; 360; for example, −30 becomes 330 and 725 becomes 5.
	/// </summary>
	private static double NormalizeDegrees(double value)
	{
		value %= 360d;
		if (value < 0d)
		{
			value += 360d;
		}

		return value;
	}

	/// <summary>
	/// Wraps an angle into −180 to 180; for example, 270 becomes −90.
	/// </summary>
	private static double NormalizeSignedDegrees(double value)
	{
		value %= 360d;
		if (value > 180d)
		{
			value -= 360d;
		}
		else if (value < -180d)
		{
			value += 360d;
		}

		return value;
	}
}
