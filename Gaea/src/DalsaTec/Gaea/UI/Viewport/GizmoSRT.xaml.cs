/*
 * An on-canvas gizmo whose handles move, raise, rotate and scale an item, with the pose stored in
 * dependency properties that the host binds two way by default. Pressing one of four handles
 * records the start values and captures the mouse. Each mouse move turns the cursor displacement
 * into one pose property, with Shift, Alt and Control changing sensitivity or snapping. Release or
 * capture loss ends the drag. Every pose change passes through OnPoseChanged, which repositions
 * the control on its parent Canvas and raises Changed, while ChangeStarted and ChangeCompleted
 * bracket each drag and B.Current.Quality is Fast in between.
 */
using DalsaTec.Gaea.Logic;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace DalsaTec.Gaea.UI.Viewport;

/// <summary>
/// Interakční gizmo pro posun, výšku, rotaci a měřítko.
/// </summary>
public partial class GizmoSRT : UserControl
{
    /// <summary>
    /// A plain dependency property with no change callback, so nothing reacts to it except the CLR
    /// setter below and the handle visibility bindings made in Loaded.
    /// </summary>
    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.Register("IsActive", typeof(bool), typeof(GizmoSRT), new PropertyMetadata(false));

    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        // Opacity and the shadow fade run only when IsActive is assigned through this CLR
        // property; a binding or a direct SetValue on IsActiveProperty changes the value without
        // them.
        set
        {
            SetValue(IsActiveProperty, value);
            ColorIndicator.Opacity = value ? 1.0 : 0.6;
            if (value) { WPF.FadeIn(shadow, 0.25, 1, 0); }
            else { WPF.FadeOut(shadow, 0.5, 0, 0); }
        }
    }

    /// <summary>
    /// Raised on any left press that reaches OnMouseLeftButtonDown; IsActive is not changed here,
    /// so the host decides what activation means.
    /// </summary>
    public event EventHandler? Activated;

    // --- Input movement parameters (user-adjustable) ---
    private double _heightStepPerPixel =
            0.005;      // Z units per mouse px
    /// <summary>HeightStepPerPixel</summary>
    public double HeightStepPerPixel
    {
        get => _heightStepPerPixel;
        set => _heightStepPerPixel = value;
    }
    private double _rotateStepPerPixel =
            0.5;        // degrees per mouse px
    /// <summary>RotateStepPerPixel</summary>
    public double RotateStepPerPixel
    {
        get => _rotateStepPerPixel;
        set => _rotateStepPerPixel = value;
    }

    // --- Dependency properties (host binds these) ---
    public static readonly DependencyProperty XProperty =
        DependencyProperty.Register(nameof(X), typeof(float), typeof(GizmoSRT),
            new FrameworkPropertyMetadata(0f, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPoseChanged, Coercions.Coerce01));
    /// <summary>X</summary>
    public float X
    {
        get => (float)GetValue(XProperty);
        set => SetValue(XProperty, value);
    }
    /// <summary>
    /// Each pose property binds two way by default, passes through its Coercions method before it
    /// is stored and calls OnPoseChanged after a change; Y, like X, is a fraction of the parent
    /// canvas size that UpdateVisual turns into pixels.
    /// </summary>
    public static readonly DependencyProperty YProperty =
        DependencyProperty.Register(nameof(Y), typeof(float), typeof(GizmoSRT),
            new FrameworkPropertyMetadata(0f, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPoseChanged, Coercions.Coerce01));
    /// <summary>Y</summary>
    public float Y
    {
        get => (float)GetValue(YProperty);
        set => SetValue(YProperty, value);
    }

    /// <summary>
    /// The height drag clamps to 0..2 itself before assigning, and Reset puts Z at 1.
    /// </summary>
    public static readonly DependencyProperty ZProperty =
        DependencyProperty.Register(nameof(Z), typeof(float), typeof(GizmoSRT),
            new FrameworkPropertyMetadata(0f, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPoseChanged, Coercions.CoerceZ02));
    /// <summary>Z</summary>
    public float Z
    {
        get => (float)GetValue(ZProperty);
        set => SetValue(ZProperty, value);
    }

    /// <summary>
    /// Degrees; the rotate drag assigns values normalized to 0..360, and Control snapping can still
    /// produce exactly 360.
    /// </summary>
    public static readonly DependencyProperty RotateProperty =
        DependencyProperty.Register(nameof(Rotate), typeof(float), typeof(GizmoSRT),
            new FrameworkPropertyMetadata(0f, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPoseChanged, Coercions.CoerceAngle));
    /// <summary>Rotate</summary>
    public float Rotate
    {
        get => (float)GetValue(RotateProperty);
        set => SetValue(RotateProperty, value);
    }

    /// <summary>
    /// Defaults to 1; the scale drag never assigns less than 0.01.
    /// </summary>
    public static readonly DependencyProperty ScaleProperty =
        DependencyProperty.Register(nameof(Scale), typeof(float), typeof(GizmoSRT),
            new FrameworkPropertyMetadata(1f, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPoseChanged, Coercions.CoerceMin001));
    /// <summary>Scale</summary>
    public float Scale
    {
        get => (float)GetValue(ScaleProperty);
        set => SetValue(ScaleProperty, value);
    }

    /// <summary>
    /// Read only once, in the Loaded handler, so changing it later neither shows nor hides the
    /// rotate handle.
    /// </summary>
    public static readonly DependencyProperty CanRotateProperty =
        DependencyProperty.Register(nameof(CanRotate), typeof(bool), typeof(GizmoSRT),
            new FrameworkPropertyMetadata(true));
    /// <summary>CanRotate</summary>
    public bool CanRotate
    {
        get => (bool)GetValue(CanRotateProperty);
        set => SetValue(CanRotateProperty, value);
    }

    /// <summary>
    /// Governs both the scale handle and the height handle, and like CanRotate is read only once in
    /// Loaded.
    /// </summary>
    public static readonly DependencyProperty CanScaleProperty =
        DependencyProperty.Register(nameof(CanScale), typeof(bool), typeof(GizmoSRT),
            new FrameworkPropertyMetadata(true));
    /// <summary>CanScale</summary>
    public bool CanScale
    {
        get => (bool)GetValue(CanScaleProperty);
        set => SetValue(CanScaleProperty, value);
    }

    public static readonly DependencyProperty ColorProperty =
        DependencyProperty.Register(nameof(Color), typeof(Brush), typeof(GizmoSRT),
            new FrameworkPropertyMetadata(new SolidColorBrush(System.Windows.Media.Color.FromRgb(128, 0, 128))));
    /// <summary>Color</summary>
    public Brush Color
    {
        get => (Brush)GetValue(ColorProperty);
        set => SetValue(ColorProperty, value);
    }

    /// <summary>
    /// In canvas pixels, because the move drag rounds canvas coordinates to multiples of it before
    /// normalizing; a value of 0 or less turns Alt snapping off.
    /// </summary>
    public static readonly DependencyProperty TranslateSnapProperty =
            DependencyProperty.Register(nameof(TranslateSnap), typeof(double), typeof(GizmoSRT),
                new FrameworkPropertyMetadata(0.0));
    /// <summary>TranslateSnap</summary>
    public double TranslateSnap
    {
        get => (double)GetValue(TranslateSnapProperty);
        set => SetValue(TranslateSnapProperty, value);
    }

    /// <summary>
    /// Used only while Control is held during a rotate drag.
    /// </summary>
    public static readonly DependencyProperty RotateSnapDegreesProperty =
            DependencyProperty.Register(nameof(RotateSnapDegrees), typeof(double), typeof(GizmoSRT),
                new FrameworkPropertyMetadata(15.0));
    /// <summary>RotateSnapDegrees</summary>
    public double RotateSnapDegrees
    {
        get => (double)GetValue(RotateSnapDegreesProperty);
        set => SetValue(RotateSnapDegreesProperty, value);
    }

    /// <summary>
    /// Scale change per pixel of horizontal drag; Alt uses a tenth of it.
    /// </summary>
    public static readonly DependencyProperty ScaleStepProperty =
            DependencyProperty.Register(nameof(ScaleStep), typeof(double), typeof(GizmoSRT),
                new FrameworkPropertyMetadata(0.02));
    /// <summary>ScaleStep</summary>
    public double ScaleStep
    {
        get => (double)GetValue(ScaleStepProperty);
        set => SetValue(ScaleStepProperty, value);
    }

    // --- Internal drag state ---
    private UIElement? _activeHandle;
    /// <summary>
    /// Chosen at press time by which half of the scale handle was hit, so dragging outward from
    /// either half grows the scale.
    /// </summary>
    private int _scaleDir = +1;                 // -1 levá polovina, +1 pravá
    private float _dragStartScale;
    private double _dragStartRotateDegrees;
    /// <summary>
    /// Keeps the unsnapped angle, so Control snapping never feeds back into the next move and a
    /// wrap restarts from the true angle.
    /// </summary>
    private double _rawRotateDegrees;
    private Point _dragStartScreen;             // obrazovkové souřadnice
    /// <summary>
    /// Relies on Canvas.Left and Canvas.Top already set by UpdateVisual; before that they read as
    /// NaN and so does this center.
    /// </summary>
    private Point _moveDragStartCenterCanvas;  // střed gizma na plátně při startu přesunu
    private Vector _mouseOffsetFromCenter;      // kde se kurzor "drží" vůči středu
    private float _heightDragStartZ;
    private Point _heightDragStartScreen;

    /// <summary>
    /// All four handles share the same three handlers, which branch on the sender. SizeChanged
    /// re-centers because UpdateVisual subtracts half of ActualWidth and ActualHeight.
    /// </summary>
    public GizmoSRT()
    {
        InitializeComponent();
        AttachEvents(MoveHandle);
        AttachEvents(RotateHandleBR);
        AttachEvents(HeightHandleBR);
        AttachEvents(ScaleHandle);
        SizeChanged += (_, _) => UpdateVisual();
        Loaded += (_, _) =>
        {
            if (RotateHandleBR != null)
            {
                if (CanRotate)
                    RotateHandleBR.SetBinding(VisibilityProperty, new Binding(nameof(IsActive)) { Source = this, Converter = new BooleanToVisibilityConverter() });
                else
                    RotateHandleBR.Visibility = Visibility.Collapsed;
            }

            if (ScaleHandle != null)
            {
                if (CanScale)
                {
                    ScaleHandle.SetBinding(VisibilityProperty, new Binding(nameof(IsActive)) { Source = this, Converter = new BooleanToVisibilityConverter() });
                    // The height handle follows CanScale and is handled only inside the
                    // ScaleHandle null check.
                    HeightHandleBR.SetBinding(VisibilityProperty, new Binding(nameof(IsActive)) { Source = this, Converter = new BooleanToVisibilityConverter() });
                }
                else
                {
                    ScaleHandle.Visibility = Visibility.Collapsed;
                    HeightHandleBR.Visibility = Visibility.Collapsed;
                }
            }

            // Runs once the control is in the tree, when Parent can already be the Canvas that
            // UpdateVisual needs.
            UpdateVisual();
        };
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (Activated != null) Activated(this, EventArgs.Empty);
        base.OnMouseLeftButtonDown(e);
    }

    private static void OnPoseChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Static callback shared by all five pose properties; it runs only when a value actually
        // changes after coercion.
        var g = (GizmoSRT)d;
        g.UpdateVisual();
        g.RaiseChanged();
    }

    #region Handle interactions
    private void AttachEvents(UIElement handle)
    {
        handle.MouseLeftButtonDown += Handle_MouseLeftButtonDown;
        handle.MouseMove += Handle_MouseMove;
        handle.MouseLeftButtonUp += Handle_MouseLeftButtonUp;
    }
    private void Handle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A sender that is not a UIElement leaves _activeHandle null, so the following moves and
        // the release do nothing.
        _activeHandle = sender as UIElement;
        if (_activeHandle == null) return;

        // Screen coordinates drive the scale, height and rotate drags; the move drag uses canvas
        // coordinates instead.
        Point p = NativeMethods.GetCursorScreen();
        _dragStartScreen = p;

        if (_activeHandle == MoveHandle)
        {
            if (Parent is Canvas canvas)
            {
                Point layout = e.GetPosition(canvas);

                double cx = Canvas.GetLeft(this) + ActualWidth / 2;
                double cy = Canvas.GetTop(this) + ActualHeight / 2;

                _moveDragStartCenterCanvas = new Point(cx, cy);
                // The cursor's offset from the center at press time; subtracting it during moves
                // keeps the grabbed point under the cursor instead of snapping the center to it.
                _mouseOffsetFromCenter = layout - _moveDragStartCenterCanvas;
            }
        }
        else if (_activeHandle == ScaleHandle)
        {
            Point elemPos = e.GetPosition(ScaleHandle);
            // For a handle 40 px wide, a press at x=12 gives -1 and one at x=30 gives +1.
            _scaleDir = (elemPos.X < ScaleHandle.RenderSize.Width * 0.5) ? -1 : +1;
            _dragStartScale = Scale;
        }
        else if (_activeHandle == HeightHandleBR)
        {
            _heightDragStartScreen = p;
            _heightDragStartZ = Z;
        }
        else if (_activeHandle == RotateHandleBR)
        {
            _dragStartRotateDegrees = Rotate;
            _rawRotateDegrees = Rotate;
        }

        // Capture keeps move and release events coming to this handle even when the cursor leaves
        // it.
        _activeHandle.CaptureMouse();
        // Only a press that starts a handle drag switches the renderer to fast mode. Normal mode
        // is restored on drag completion.
        B.Current.Quality = RendererQuality.Fast;
        RaiseChangeStarted();
        _ = e.Handled = true;
    }
    private void Handle_MouseMove(object sender, MouseEventArgs e)
    {
        // A move without the left button, or with no drag in progress, is ignored.
        if (_activeHandle == null || e.LeftButton != MouseButtonState.Pressed) return;

        Point p = NativeMethods.GetCursorScreen();
        // Only the scale branch uses dS; the rotate branch recomputes from _dragStartScreen after
        // a possible wrap.
        Vector dS = p - _dragStartScreen;

        if (_activeHandle == MoveHandle)
        {
            if (Parent is Canvas canvas)
            {
                // Ideální poloha = kurzor - offset ze startu tahu
                Point wanted = e.GetPosition(canvas) - _mouseOffsetFromCenter;

                // Shift → jemný posun
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                {
                    Vector delta = wanted - _moveDragStartCenterCanvas;
                    // Shift halves the displacement from the start center: a start at (100,100)
                    // and a wanted (140,100) becomes (120,100).
                    wanted = _moveDragStartCenterCanvas + delta * 0.5;
                }

                // Alt → snap na TranslateSnap
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) && TranslateSnap > 0)
                {
                    double s = TranslateSnap;
                    // With TranslateSnap 10, 123.4 rounds to 120.
                    wanted.X = Math.Round(wanted.X / s) * s;
                    wanted.Y = Math.Round(wanted.Y / s) * s;
                }

                // Pixels become fractions: 480 on a canvas 800 wide gives X 0.6; positions off the
                // canvas are clamped to its edges.
                X = Math.Clamp((float)(wanted.X / canvas.ActualWidth), 0f, 1f);
                Y = Math.Clamp((float)(wanted.Y / canvas.ActualHeight), 0f, 1f);
            }
        }

        else if (_activeHandle == ScaleHandle)
        {
            // From a start scale of 1.0 with ScaleStep 0.02, 50 px right on the right half gives
            // 2.0; with Alt it gives 1.1, and the same drag on the left half gives 0.01 after the
            // floor.
            double projected = dS.X * _scaleDir;
            double sens = ScaleStep;
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)) sens *= 0.1;
            float s = Math.Max(0.01f, _dragStartScale + (float)(projected * sens));
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                // Shift rounds to steps of 0.05, so 1.23 becomes 1.25; rounding could fall below
                // the floor, hence the second check.
                s = (float)(Math.Round(s / 0.05) * 0.05);
                if (s < 0.01f) s = 0.01f;
            }
            Scale = s;
        }

        else if (_activeHandle == HeightHandleBR)
        {
            // Tah nahoru = Z+
            double dYScreen = -(p.Y - _heightDragStartScreen.Y) * HeightStepPerPixel;
            // With HeightStepPerPixel 0.005, dragging 100 px up from Z 1 gives 1.5, or 1.05 with
            // Shift.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) dYScreen *= 0.1;

            float newZ = _heightDragStartZ + (float)dYScreen;
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
                newZ = (float)(Math.Round(newZ / 0.05) * 0.05);

            // Clamping comes after Alt snapping, so the result always stays within 0..2.
            Z = Math.Clamp(newZ, 0f, 2f);
        }
        else if (_activeHandle == RotateHandleBR)
        {
            // When the helper reports a wrap and moves p, this move only rebases the drag and
            // changes no value.
            if (NativeMethods.TryWrapCursorVertically(ref p))
            {
                // Kurzor přeskočil na druhý okraj: nová výchozí poloha tahu
                _dragStartScreen = p ;
                // Continuing from the raw angle at the new cursor position avoids a jump in
                // rotation across the wrap.
                _dragStartRotateDegrees = _rawRotateDegrees ;
                _ = e.Handled = true ;
                return ;
            }
            // With RotateStepPerPixel 0.5, 30 px up adds 15 degrees, or 1.5 with Shift.
            double dYScreen = -(p.Y - _dragStartScreen.Y) * RotateStepPerPixel;
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                dYScreen *= 0.1;

            _rawRotateDegrees = _dragStartRotateDegrees + dYScreen;

            // Normalizace do 0..360
            _rawRotateDegrees %= 360;
            // The C# remainder keeps the sign, so -10 stays -10 and becomes 350 here.
            if (_rawRotateDegrees < 0)
                _rawRotateDegrees += 360;

            double newRotate = _rawRotateDegrees;
            // With 15-degree snapping, 352 gives 345 and 358 gives 360.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                newRotate = Math.Round(newRotate / RotateSnapDegrees) * RotateSnapDegrees;
            Rotate = (float)newRotate;
        }

        // The property callbacks already reposition on change; this call also covers moves where
        // no value changed.
        UpdateVisual();
        _ = e.Handled = true;
    }
    private void Handle_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_activeHandle != null)
        {
            // Clearing _activeHandle before releasing capture lets OnLostMouseCapture find it
            // null, so ChangeCompleted is raised once.
            UIElement handle = _activeHandle;
            _activeHandle = null;
            handle.ReleaseMouseCapture();
            B.Current.Quality = RendererQuality.Normal; RaiseChangeCompleted();
        }
        _ = e.Handled = true;
    }
    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        // Covers capture ending without a left-button release: quality returns to Normal and the
        // drag is completed with the current pose.
        if (_activeHandle != null) { _activeHandle = null; B.Current.Quality = RendererQuality.Normal; RaiseChangeCompleted(); }
    }
    #endregion
    #region Visual layout

    /// <summary>Umístí gizmo na plátno podle X a Y.</summary>
    internal void UpdateVisual()
    {
        // Without a Canvas parent the control is not positioned at all.
        if (Parent is not Canvas canvas) return;

        double pixelWidth = canvas.ActualWidth;
        double pixelHeight = canvas.ActualHeight;

        // X 0.25 on an 800 px canvas puts the center at 200; the control's left edge is then 200
        // minus half its own width.
        double cX = X * pixelWidth;
        double cY = Y * pixelHeight;
        Canvas.SetLeft(this, cX - ActualWidth / 2);
        Canvas.SetTop(this, cY - ActualHeight / 2);
    }
    #endregion
    #region Pose API
    public readonly record struct Pose(float X, float Y, float Z, float Rotate, float Scale);
    public Pose GetPose() => new(X, Y, Z, Rotate, Scale);
    public void SetPose(Pose p)
    {
        // SetCurrentValue keeps any bindings on the properties in place. Each call may fire
        // OnPoseChanged, so Changed can be raised up to five times with a partly updated pose.
        SetCurrentValue(XProperty, p.X); SetCurrentValue(YProperty, p.Y);
        SetCurrentValue(ZProperty, p.Z); SetCurrentValue(RotateProperty, (p.Rotate));
        SetCurrentValue(ScaleProperty, p.Scale);
    }
    #endregion

    public void SetPose(float x, float y, float z, float rotate, float scale)
        => SetPose(new Pose(x, y, z, (float)rotate, scale));

    /// <summary>
    /// Places the center at the canvas's top-left corner with Z 1, no rotation and scale 1.
    /// </summary>
    public void Reset()
        => SetPose(new Pose(0, 0, 1, 0, 1));

    #region Events
    public delegate void ChangedHandler(object sender, float X, float Y, float Z, float Rotate, float Scale);
    public delegate void ChangeCompletedHandler(object sender, float X, float Y, float Z, float Rotate, float Scale);
    public delegate void ChangeStartedHandler(object sender);
    public event ChangedHandler? Changed;
    public event ChangeCompletedHandler? ChangeCompleted;
    public event ChangeStartedHandler? ChangeStarted;
    /// <summary>
    /// Raised from OnPoseChanged for every pose change, whether it comes from a drag, SetPose or a
    /// binding.
    /// </summary>
    protected virtual void RaiseChanged() { if (Changed != null) Changed(this, X, Y, Z, Rotate, Scale); }
    /// <summary>
    /// Raised on release or capture loss, carrying the final pose of the drag.
    /// </summary>
    protected virtual void RaiseChangeCompleted() { if (ChangeCompleted != null) ChangeCompleted(this, X, Y, Z, Rotate, Scale); }
    protected virtual void RaiseChangeStarted() { if (ChangeStarted != null) ChangeStarted(this); }

    #endregion
}
