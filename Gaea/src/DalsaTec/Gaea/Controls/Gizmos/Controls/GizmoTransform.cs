/*
 * Places a control on a parent Canvas at normalized X/Y and lets the user drag handles to edit a
 * pose: the move handle sets X/Y, the scale handle scales by distance from the control centre, and
 * two side-arc handles turn the mouse angle into height Z (0..2) and Rotate (0..360). The pose
 * lives in dependency properties, and each change to them calls UpdateVisual to reposition the
 * control and its thumbs. A drag starts on mouse down, which stores the start pose and raises
 * Activated and ChangeStarted; each handled move raises Changed. Mouse up or lost capture raises
 * ChangeCompleted, while Escape restores the start pose and raises ChangeCancelled. Capabilities
 * and IsActive together decide which handles are shown and can be hit.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using static DalsaTec.Gaea.WPF;

namespace DalsaTec.Gaea.Controls.Gizmos.Controls;

public partial class GizmoTransform : UserControl
{
   /// <summary>
   /// IsActive and Capabilities both route to UpdateState, so changing either re-evaluates which
   /// handles are visible and hit-testable.
   /// </summary>
   public static readonly DependencyProperty IsActiveProperty =
      DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(GizmoTransform),
                                  new FrameworkPropertyMetadata(false, OnStateChanged));

   public static readonly DependencyProperty CapabilitiesProperty =
      DependencyProperty.Register(nameof(Capabilities), typeof(GizmoCapabilities), typeof(GizmoTransform),
                                  new FrameworkPropertyMetadata(GizmoCapabilities.TranslateXY,
                                                                OnStateChanged));

   /// <summary>
   /// Binds two-way by default, so a bound source receives values written during a drag; every
   /// change repositions the control through OnPoseChanged.
   /// </summary>
   public static readonly DependencyProperty XProperty =
      DependencyProperty.Register(nameof(X), typeof(float), typeof(GizmoTransform),
                                  new FrameworkPropertyMetadata(0.5f,
                                                                FrameworkPropertyMetadataOptions
                                                                   .BindsTwoWayByDefault,
                                                                OnPoseChanged,
                                                                Coercions.Coerce01));

   public static readonly DependencyProperty YProperty =
      DependencyProperty.Register(nameof(Y), typeof(float), typeof(GizmoTransform),
                                  new FrameworkPropertyMetadata(0.5f,
                                                                FrameworkPropertyMetadataOptions
                                                                   .BindsTwoWayByDefault,
                                                                OnPoseChanged,
                                                                Coercions.Coerce01));

   /// <summary>
   /// Drag input also clamps Z to HeightMinimum..HeightMaximum in UpdateHeightFromPoint before it
   /// is assigned.
   /// </summary>
   public static readonly DependencyProperty ZProperty =
      DependencyProperty.Register(nameof(Z), typeof(float), typeof(GizmoTransform),
                                  new FrameworkPropertyMetadata(0f,
                                                                FrameworkPropertyMetadataOptions
                                                                   .BindsTwoWayByDefault,
                                                                OnPoseChanged,
                                                                Coercions.CoerceZ02));

   public static readonly DependencyProperty RotateProperty =
      DependencyProperty.Register(nameof(Rotate), typeof(float), typeof(GizmoTransform),
                                  new FrameworkPropertyMetadata(0f,
                                                                FrameworkPropertyMetadataOptions
                                                                   .BindsTwoWayByDefault,
                                                                OnPoseChanged,
                                                                Coercions.CoerceAngle));

   /// <summary>
   /// Defaults to 1; the scale drag path never writes less than 0.01, and SetPose replaces a
   /// non-finite or non-positive value with 1.
   /// </summary>
   public static readonly DependencyProperty ScaleProperty =
      DependencyProperty.Register(nameof(Scale), typeof(float), typeof(GizmoTransform),
                                  new FrameworkPropertyMetadata(1f,
                                                                FrameworkPropertyMetadataOptions
                                                                   .BindsTwoWayByDefault,
                                                                OnPoseChanged,
                                                                Coercions.CoerceMin001));

   /// <summary>
   /// Has no change callback, so setting it triggers neither UpdateState nor UpdateVisual.
   /// </summary>
   public static readonly DependencyProperty ColorProperty =
      DependencyProperty.Register(nameof(Color), typeof(Brush), typeof(GizmoTransform),
                                  new FrameworkPropertyMetadata(new SolidColorBrush(
                                                                   System.Windows.Media.Color.FromRgb(0xBC, 0x00,
                                                                      0xFF))));

   public delegate void ChangeStartedHandler(object sender);

   public delegate void ChangedHandler(object sender, GizmoPose pose);

   /// <summary>
   /// Pixel centre in the control's own coordinates; PointOnCircle, DistanceFromCenter and
   /// GetMouseAngle all measure from here, so thumb placement and mouse mapping share one origin.
   /// </summary>
   private const double CenterX = 56;
   private const double CenterY = 56;

   /// <summary>
   /// Both side arcs have radius 48 and cover 110 degrees: height uses 125..235 and rotation uses
   /// -55..55.
   /// </summary>
   private const double SideArcRadius = 48.0;
   private const double SideArcHalfSweep = 55.0;   // arc spans [-55, 55] degrees
   private const double SideArcSweep = 110.0;      // total sweep of each thumb's range
   private const double HeightMinimum = 0;
   private const double HeightMaximum = 2;
   /// <summary>
   /// Non-null only while a drag is in progress; move, readout, cancel and complete all use it as
   /// their guard.
   /// </summary>
   private UIElement? _activeHandle;
   /// <summary>
   /// Drag start state: the move grab offset, the pose to restore on Escape, and the radius that
   /// scale ratios divide by.
   /// </summary>
   private Point _moveStartCenter;
   private Vector _moveMouseOffset;
   private GizmoPose _dragStartPose;
   private double _scaleStartRadius;
   /// <summary>
   /// True only inside SetPose; HandleMouseMove checks it before raising Changed.
   /// </summary>
   private bool _settingPose;
   /// <summary>
   /// Set while CancelDrag releases capture, so OnLostMouseCapture does not also treat the drag as
   /// completed.
   /// </summary>
   private bool _cancelling;

   public event EventHandler? Activated;

   public event ChangedHandler? Changed;

   public event ChangedHandler? ChangeCompleted;

   public event ChangedHandler? ChangeCancelled;

   public event ChangeStartedHandler? ChangeStarted;

   public bool IsActive
   {
      get => (bool)GetValue(IsActiveProperty);
      set => SetValue(IsActiveProperty, value);
   }

   public GizmoCapabilities Capabilities
   {
      get => (GizmoCapabilities)GetValue(CapabilitiesProperty);
      set => SetValue(CapabilitiesProperty, value);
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

   public float Z
   {
      get => (float)GetValue(ZProperty);
      set => SetValue(ZProperty, value);
   }

   public float Rotate
   {
      get => (float)GetValue(RotateProperty);
      set => SetValue(RotateProperty, value);
   }

   public float Scale
   {
      get => (float)GetValue(ScaleProperty);
      set => SetValue(ScaleProperty, value);
   }

   public Brush Color
   {
      get => (Brush)GetValue(ColorProperty);
      set => SetValue(ColorProperty, value);
   }

   public double TranslateSnap { get; set; } = 0.025;

   public double RotateSnapDegrees { get; set; } = 15;

   public double ScaleSnap { get; set; } = 0.05;

   /// <summary>
   /// Snap step for height, used when Ctrl is held during a height drag.
   /// </summary>
   public double ValueSnap { get; set; } = 0.05;

   public double HeightStepPerPixel { get; set; } = 0.005;

   public double ScaleStepPerPixel { get; set; } = 0.01;

   public double RotateStepPerPixel { get; set; } = 0.5;

   public GizmoTransform()
   {
      InitializeComponent();

      // Each handle gets the same three mouse handlers; the handlers compare the sender against
      // each handle to choose the behaviour.
      Attach(MoveHandle);
      Attach(HeightHandle);
      Attach(RotateHandle);
      Attach(ScaleHandle);

      PreviewKeyDown += OnPreviewKeyDown;
      // State and position are applied on Loaded because UpdateVisual needs the parent Canvas and
      // its ActualWidth/ActualHeight.
      Loaded += (_, _) =>
      {
         UpdateState();
         UpdateVisual();
      };
      // Centering subtracts half of ActualWidth/ActualHeight, so a size change must reposition the
      // control.
      SizeChanged += (_, _) => UpdateVisual();
   }

   public GizmoPose GetPose() => new(X, Y, Z, Rotate, Scale);

   /// <summary>
   /// Writes with SetCurrentValue, so existing bindings on the properties stay in place. Each write
   /// also triggers UpdateVisual through OnPoseChanged. Because _settingPose is reset in finally, a
   /// throwing coercion cannot leave it set.
   /// </summary>
   public void SetPose(GizmoPose pose)
   {
      _settingPose = true;
      try
      {
         SetCurrentValue(XProperty, pose.X);
         SetCurrentValue(YProperty, pose.Y);
         SetCurrentValue(ZProperty, pose.Z);
         SetCurrentValue(RotateProperty, pose.Rotate);
         SetCurrentValue(ScaleProperty, IsFinitePositive(pose.Scale) ? pose.Scale : 1f);
      }
      finally
      {
         _settingPose = false;
      }
      UpdateVisual();
   }

   public void Reset()
   {
      SetPose(GizmoPose.Default);
   }

   /// <summary>
   /// Centres the control on the normalized point: on an 800x600 canvas with X 0.5, Y 0.25 and a
   /// 112x112 control, Left = 400-56 = 344 and Top = 150-56 = 94. Thumbs are still updated when
   /// there is no Canvas parent.
   /// </summary>
   internal void UpdateVisual()
   {
      UpdateControlVisuals();

      if (Parent is not Canvas canvas)
      {
         return;
      }

      var canvasWidth = canvas.ActualWidth;
      var canvasHeight = canvas.ActualHeight;
      if (canvasWidth <= 0 || canvasHeight <= 0)
      {
         return;
      }

      Canvas.SetLeft(this, X * canvasWidth - ActualWidth * 0.5);
      Canvas.SetTop(this, Y * canvasHeight - ActualHeight * 0.5);
   }

   private void UpdateControlVisuals()
   {
      if (!IsInitialized)
      {
         return;
      }

      UpdateHeightThumb();
      UpdateRotationThumb();
   }

   /// <summary>
   /// Example: Z 1 gives normalized 0.5 and angle 125+55 = 180, so the thumb centre is (56-48, 56)
   /// = (8, 56) on the left edge.
   /// </summary>
   private void UpdateHeightThumb()
   {
      // Height 0..2 -> angle 125..235 degrees (left side)
      var normalized = (Z - HeightMinimum) / (HeightMaximum - HeightMinimum);
      normalized = Math.Clamp(normalized, 0, 1);
      var angle = 125.0 + normalized * SideArcSweep;
      var point = PointOnCircle(angle, SideArcRadius);
      Canvas.SetLeft(HeightThumb, point.X - HeightThumb.Width * 0.5);
      Canvas.SetTop(HeightThumb, point.Y - HeightThumb.Height * 0.5);
   }

   /// <summary>
   /// Example: Rotate 90 gives 0.25 and angle -55+27.5 = -27.5, above centre on the right side
   /// because screen y grows downward. Rotate 360 normalizes to 0 and lands at -55.
   /// </summary>
   private void UpdateRotationThumb()
   {
      // Rotate 0..360 -> angle -55..55 degrees (right side)
      var normalized = NormalizeDegrees(Rotate) / 360.0;
      var angle = -SideArcHalfSweep + normalized * SideArcSweep;
      var point = PointOnCircle(angle, SideArcRadius);
      Canvas.SetLeft(RotationThumb, point.X - RotationThumb.Width * 0.5);
      Canvas.SetTop(RotationThumb, point.Y - RotationThumb.Height * 0.5);
   }

   private static bool IsFinitePositive(float value) => float.IsFinite(value) && value > 0;

   private static void OnPoseChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
   {
      ((GizmoTransform)d).UpdateVisual();
   }

   private static void OnStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
   {
      ((GizmoTransform)d).UpdateState();
   }

   /// <summary>
   /// The animation runs 200 ms with ease-out from the given start value. A running animation takes
   /// precedence over local values until it is replaced or cleared.
   /// </summary>
   private static void Animate(Animatable target, DependencyProperty property, double from, double to)
   {
      var animation = new DoubleAnimation
      {
         From = from,
         To = to,
         Duration = TimeSpan.FromMilliseconds(200),
         EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
      };
      target.BeginAnimation(property, animation);
   }

   private static void AnimateElement(FrameworkElement target, DependencyProperty property,
                                      double from, double to)
   {
      var animation = new DoubleAnimation
      {
         From = from,
         To = to,
         Duration = TimeSpan.FromMilliseconds(200),
         EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
      };
      target.BeginAnimation(property, animation);
   }

   /// <summary>
   /// Clears any running opacity animation first; otherwise the animated value would override the
   /// Opacity set below. Collapsing the handle and disabling hit testing keep a hidden handle from
   /// receiving clicks.
   /// </summary>
   private static void SetCapabilityState(FrameworkElement visual, FrameworkElement handle,
                                          bool visible)
   {
      visual.BeginAnimation(OpacityProperty, null);
      handle.BeginAnimation(OpacityProperty, null);
      visual.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
      handle.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
      visual.Opacity = visible ? 1 : 0;
      handle.Opacity = visible ? 1 : 0;
      handle.IsHitTestVisible = visible;
   }

   private static void SetCapabilityState(FrameworkElement outline, FrameworkElement visual,
                                          FrameworkElement handle, bool visible)
   {
      outline.BeginAnimation(OpacityProperty, null);
      visual.BeginAnimation(OpacityProperty, null);
      handle.BeginAnimation(OpacityProperty, null);

      var visibility = visible ? Visibility.Visible : Visibility.Collapsed;
      outline.Visibility = visibility;
      visual.Visibility = visibility;
      handle.Visibility = visibility;

      double opacity = visible ? 1 : 0;
      outline.Opacity = opacity;
      visual.Opacity = opacity;
      handle.Opacity = opacity;
      handle.IsHitTestVisible = visible;
   }

   /// <summary>
   /// The move handle depends only on capabilities. Scale, height and rotate handles also require
   /// IsActive. Translate is enabled by any of the three translate flags, and each axis is checked
   /// again during the drag.
   /// </summary>
   private void UpdateState()
   {
      if (!IsInitialized)
      {
         return;
      }

      var capabilities = Capabilities;
      var canTranslate = capabilities.HasFlag(GizmoCapabilities.TranslateXY) ||
                         capabilities.HasFlag(GizmoCapabilities.TranslateX) ||
                         capabilities.HasFlag(GizmoCapabilities.TranslateY);
      var canZ = capabilities.HasFlag(GizmoCapabilities.TranslateZ);
      var canRotate = capabilities.HasFlag(GizmoCapabilities.Rotate);
      var canScale = capabilities.HasFlag(GizmoCapabilities.Scale);

      MoveVisual.Visibility = canTranslate ? Visibility.Visible : Visibility.Collapsed;
      MoveHandle.Visibility = MoveVisual.Visibility;
      SetCapabilityState(ScaleOutline, ScaleVisual, ScaleHandle, IsActive && canScale);
      SetCapabilityState(HeightVisual, HeightHandle, IsActive && canZ);
      SetCapabilityState(RotateVisual, RotateHandle, IsActive && canRotate);

      // The 1.0 or 0.5 value is applied as the move visual's scale. The move handle animates to 64
      // or 40 pixels.
      var targetOpacity = IsActive ? 1.0 : 0.5;
      var targetMoveSize = IsActive ? 64.0 : 40.0;

      if (MoveVisual.RenderTransform is ScaleTransform moveTransform)
      {
         Animate(moveTransform, ScaleTransform.ScaleXProperty, moveTransform.ScaleX, targetOpacity);
         Animate(moveTransform, ScaleTransform.ScaleYProperty, moveTransform.ScaleY, targetOpacity);
      }

      // Starts the animation from ActualWidth once layout has produced one, otherwise from the
      // declared Width.
      AnimateElement(MoveHandle, FrameworkElement.WidthProperty,
                     MoveHandle.ActualWidth > 0 ? MoveHandle.ActualWidth : MoveHandle.Width,
                     targetMoveSize);
      AnimateElement(MoveHandle, FrameworkElement.HeightProperty,
                     MoveHandle.ActualHeight > 0 ? MoveHandle.ActualHeight : MoveHandle.Height,
                     targetMoveSize);

      MoveHandle.IsHitTestVisible = canTranslate;

      // Deactivation hides any readout left from a drag.
      if (!IsActive)
      {
         HideReadout();
      }
      UpdateControlVisuals();
   }

   /// <summary>
   /// Hit testing is turned off before fading out, so a handle that is still visible cannot start a
   /// drag.
   /// </summary>
   private static void SetActiveState(FrameworkElement visual, FrameworkElement handle,
                                      bool active)
   {
      if (active)
      {
         visual.FadeInAndShow(0.15, 0);
         handle.FadeInAndShow(0.15, 0);
         handle.IsHitTestVisible = true;
      }
      else
      {
         handle.IsHitTestVisible = false;
         visual.FadeOutAndCollapse(0.5, 0);
         handle.FadeOutAndCollapse(0.5, 0);
      }
   }

   private static void SetActiveState(FrameworkElement outline, FrameworkElement visual,
                                      FrameworkElement handle, bool active)
   {
      if (active)
      {
         outline.FadeInAndShow(0.15, 0);
         visual.FadeInAndShow(0.15, 0);
         handle.FadeInAndShow(0.15, 0);
         handle.IsHitTestVisible = true;
      }
      else
      {
         handle.IsHitTestVisible = false;
         outline.FadeOutAndCollapse(0.5, 0);
         visual.FadeOutAndCollapse(0.5, 0);
         handle.FadeOutAndCollapse(0.5, 0);
      }
   }

   private void Attach(UIElement handle)
   {
      handle.MouseLeftButtonDown += HandleMouseDown;
      handle.MouseMove += HandleMouseMove;
      handle.MouseLeftButtonUp += HandleMouseUp;
   }

   /// <summary>
   /// Drags need a Canvas parent. Focus is taken so the Escape key reaches OnPreviewKeyDown.
   /// </summary>
   private void HandleMouseDown(object sender, MouseButtonEventArgs e)
   {
      if (sender is not UIElement handle || Parent is not Canvas canvas)
      {
         return;
      }

      Focus();
      _activeHandle = handle;
      _dragStartPose = GetPose();

      // Records where inside the move handle the mouse grabbed, so the control does not jump: a
      // centre of (400,150) and a mouse at (410,140) give an offset of (10,-10).
      if (handle == MoveHandle)
      {
         _moveStartCenter = new Point(X * canvas.ActualWidth, Y * canvas.ActualHeight);
         _moveMouseOffset = e.GetPosition(canvas) - _moveStartCenter;
      }
      else if (handle == ScaleHandle)
      {
         _scaleStartRadius = DistanceFromCenter(e.GetPosition(this));
         // A floor of 1 pixel keeps the later scale ratio from dividing by zero when the press is
         // exactly at the centre.
         if (_scaleStartRadius < 1)
         {
            _scaleStartRadius = 1;
         }
      }

      Activated?.Invoke(this, EventArgs.Empty);
      ChangeStarted?.Invoke(this);

      // Capturing the mouse keeps move and up events coming to this handle even when the pointer
      // leaves it.
      handle.CaptureMouse();

      // Height and rotate jump to the clicked angle at once. Move and scale change only once the
      // mouse moves.
      if (handle == HeightHandle)
      {
         UpdateHeightFromPoint(e.GetPosition(this));
      }
      else if (handle == RotateHandle)
      {
         UpdateRotationFromPoint(e.GetPosition(this));
      }
      UpdateReadout();

      e.Handled = true;
   }

   /// <summary>
   /// Ignores moves outside a drag and moves after the button has been released without a mouse-up.
   /// </summary>
   private void HandleMouseMove(object sender, MouseEventArgs e)
   {
      if (_activeHandle == null || e.LeftButton != MouseButtonState.Pressed)
      {
         return;
      }

      if (Parent is not Canvas canvas || canvas.ActualWidth <= 0 || canvas.ActualHeight <= 0)
      {
         return;
      }

      // Holding Ctrl snaps the value. Example: x 0.513 with step 0.025 gives 20.52, which rounds
      // to 21, so x becomes 0.525.
      var snap = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

      if (_activeHandle == MoveHandle)
      {
         var point = e.GetPosition(canvas) - _moveMouseOffset;
         var x = (float)Math.Clamp(point.X / canvas.ActualWidth, 0, 1);
         var y = (float)Math.Clamp(point.Y / canvas.ActualHeight, 0, 1);
         if (snap && TranslateSnap > 0)
         {
            x = Snap(x, TranslateSnap);
            y = Snap(y, TranslateSnap);
         }

         // Axis capabilities decide which coordinate is written, so TranslateX alone keeps Y fixed
         // during the drag.
         if (CanTranslateX())
         {
            X = Math.Clamp(x, 0, 1);
         }
         if (CanTranslateY())
         {
            Y = Math.Clamp(y, 0, 1);
         }
      }
      else if (_activeHandle == ScaleHandle)
      {
         // Scale is the start scale times current distance over start distance: a start radius of
         // 20, a current radius of 30 and a start scale of 1 give 1.5.
         var scaleRatio = DistanceFromCenter(e.GetPosition(this)) / _scaleStartRadius;
         var scale = Math.Max(0.01f, _dragStartPose.Scale * (float)scaleRatio);
         if (snap && ScaleSnap > 0)
         {
            scale = Math.Max(0.01f, Snap(scale, ScaleSnap));
         }
         Scale = scale;
      }
      else if (_activeHandle == HeightHandle)
      {
         UpdateHeightFromPoint(e.GetPosition(this), snap);
      }
      else if (_activeHandle == RotateHandle)
      {
         UpdateRotationFromPoint(e.GetPosition(this), snap);
      }

      UpdateReadout();

      // _settingPose is false here unless a drag move runs inside SetPose, so Changed is raised
      // after each handled move.
      if (!_settingPose)
      {
         Changed?.Invoke(this, GetPose());
      }

      e.Handled = true;
   }

   private bool CanTranslateX() => Capabilities.HasFlag(GizmoCapabilities.TranslateXY) || Capabilities.HasFlag(GizmoCapabilities.TranslateX);

   private bool CanTranslateY() => Capabilities.HasFlag(GizmoCapabilities.TranslateXY) || Capabilities.HasFlag(GizmoCapabilities.TranslateY);

   /// <summary>
   /// Example: a mouse angle of 200 gives (75/110)*2 = 1.364; with Ctrl it snaps to 1.35. An angle
   /// outside the arc, such as 10, clamps to 125 and gives 0.
   /// </summary>
   private void UpdateHeightFromPoint(Point point, bool snap = false)
   {
      // Map mouse angle from [125, 235] to [0, 2]
      var mouseAngle = NormalizeDegrees(GetMouseAngle(point));
      double clamped = Math.Clamp(mouseAngle, 125, 235);
      var normalized = (clamped - 125) / SideArcSweep;
      var raw = (float)(HeightMinimum + normalized * (HeightMaximum - HeightMinimum));
      if (snap && ValueSnap > 0)
      {
         raw = Snap(raw, ValueSnap);
      }
      Z = Math.Clamp(raw, (float)HeightMinimum, (float)HeightMaximum);
   }

   /// <summary>
   /// Example: a mouse angle of 0 gives (55/110)*360 = 180; 55 gives 360, which NormalizeDegrees
   /// turns into 0. With Ctrl, values round to multiples of RotateSnapDegrees.
   /// </summary>
   private void UpdateRotationFromPoint(Point point, bool snap = false)
   {
      // Map mouse angle from [-55, 55] to [0, 360]
      var mouseAngle = NormalizeSignedDegrees(GetMouseAngle(point));
      double clamped = Math.Clamp(mouseAngle, -SideArcHalfSweep, SideArcHalfSweep);
      var normalized = ((clamped + SideArcHalfSweep) / SideArcSweep) * 360.0;
      if (snap && RotateSnapDegrees > 0)
      {
         normalized = Math.Round(normalized / RotateSnapDegrees) * RotateSnapDegrees;
      }
      Rotate = (float)NormalizeDegrees(normalized);
   }

   private void HandleMouseUp(object sender, MouseButtonEventArgs e)
   {
      CompleteDrag();
      e.Handled = true;
   }

   /// <summary>
   /// Escape does something only during a drag; outside a drag the key passes on unhandled.
   /// </summary>
   private void OnPreviewKeyDown(object sender, KeyEventArgs e)
   {
      if (e.Key != Key.Escape || _activeHandle == null)
      {
         return;
      }

      CancelDrag();
      e.Handled = true;
   }

   /// <summary>
   /// _activeHandle is cleared before capture is released, so events raised by the release find no
   /// active drag. SetPose restores the start pose without raising Changed, and the same start pose
   /// is passed to ChangeCancelled.
   /// </summary>
   private void CancelDrag()
   {
      if (_activeHandle == null)
      {
         return;
      }

      _cancelling = true;
      var handle = _activeHandle;
      _activeHandle = null;
      if (handle.IsMouseCaptured)
      {
         handle.ReleaseMouseCapture();
      }
      SetPose(_dragStartPose);
      HideReadout();
      ChangeCancelled?.Invoke(this, _dragStartPose);
      _cancelling = false;
   }

   /// <summary>
   /// Capture can be lost without a mouse-up. Outside a cancel, such a loss completes the drag with
   /// the current pose.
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
   /// Clearing _activeHandle first makes a repeated call return early, so ChangeCompleted is raised
   /// once per drag.
   /// </summary>
   private void CompleteDrag()
   {
      if (_activeHandle == null)
      {
         return;
      }

      var handle = _activeHandle;
      _activeHandle = null;
      if (handle.IsMouseCaptured)
      {
         handle.ReleaseMouseCapture();
      }
      HideReadout();
      ChangeCompleted?.Invoke(this, GetPose());
   }

   /// <summary>
   /// The text is chosen by the active handle, and any handle that is not move, rotate or scale
   /// shows height, for example "Height 1.350" or "R 180.0°".
   /// </summary>
   private void UpdateReadout()
   {
      if (_activeHandle == null)
      {
         HideReadout();
         return;
      }

      _ = _activeHandle;

      var text = _activeHandle == MoveHandle ? $"X {X:0.000}   Y {Y:0.000}" :
                 _activeHandle == RotateHandle ? $"R {Rotate:0.0}°" :
                 _activeHandle == ScaleHandle ? $"Scale {Scale:0.000}" :
                 $"Height {Z:0.000}";
      ReadoutText.Text = text;
      Readout.Visibility = Visibility.Visible;
   }

   private void HideReadout()
   {
      Readout.Visibility = Visibility.Collapsed;
   }

   /// <summary>
   /// Screen y points down, so angles grow clockwise: 0 degrees gives (104,56) and 90 gives
   /// (56,104).
   /// </summary>
   private static Point PointOnCircle(double degrees, double radius)
   {
      var radians = degrees * Math.PI / 180.0;
      return new Point(CenterX + Math.Cos(radians) * radius,
                       CenterY + Math.Sin(radians) * radius);
   }

   private static double DistanceFromCenter(Point point)
   {
      var dx = point.X - CenterX;
      var dy = point.Y - CenterY;
      return Math.Sqrt(dx * dx + dy * dy);
   }

   /// <summary>
   /// Atan2 returns -180..180 degrees in the same clockwise, y-down sense used by PointOnCircle.
   /// </summary>
   private static double GetMouseAngle(Point point)
   {
      var dx = point.X - CenterX;
      var dy = point.Y - CenterY;
      return Math.Atan2(dy, dx) * 180.0 / Math.PI;
   }

   /// <summary>
   /// Math.Round rounds midpoints to even by default, so 2.5 steps becomes 2 steps.
   /// </summary>
   private static float Snap(float value, double increment)
   {
      if (increment <= 0)
      {
         return value;
      }
      return (float)(Math.Round(value / increment) * increment);
   }

   /// <summary>
   /// C# % keeps the sign of the dividend, so -30 stays -30 and is moved to 330; 360 becomes 0.
   /// </summary>
   private static double NormalizeDegrees(double value)
   {
      value %= 360;
      if (value < 0)
      {
         value += 360;
      }
      return value;
   }

   /// <summary>
   /// Maps into -180..180: 270 becomes -90. This lets the -55..55 rotation clamp work on angles
   /// that NormalizeDegrees would report as 305 and similar.
   /// </summary>
   private static double NormalizeSignedDegrees(double value)
   {
      value %= 360;
      if (value > 180)
      {
         value -= 360;
      }
      else if (value < -180)
      {
         value += 360;
      }
      return value;
   }
}
