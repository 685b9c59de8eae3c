/*
 * Implements a draggable 2D gizmo placed on a parent Canvas. Its pose is a normalized center X/Y
 * plus a Scale, held in two-way dependency properties. Pressing the move or scale handle records
 * the start state, captures the mouse and raises ChangeStarted. Each mouse move turns cursor
 * motion into a new X, Y or Scale, and the change callback repositions the control and raises
 * Changed. Release or lost capture raises ChangeCompleted. UpdateVisual maps the normalized center
 * onto the canvas size, and Shift and Alt change how drags move or scale.
 */
using DalsaTec.Gaea.Logic;
using DalsaTec.Gaea.Models;
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Binding = System.Windows.Data.Binding;
using Brush = System.Windows.Media.Brush;
using EventArgs = System.EventArgs;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseButtonEventHandler = System.Windows.Input.MouseButtonEventHandler;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseEventHandler = System.Windows.Input.MouseEventHandler;
using Point = System.Windows.Point;
using UserControl = System.Windows.Controls.UserControl;
using Vector = System.Windows.Vector;

namespace DalsaTec.Gaea.UI.Viewport;

/// <summary>
///     Interaction logic for Gizmo2DControl.xaml
/// </summary>
public partial class Gizmo2DControl : UserControl
{
    public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
        nameof(IsActive), typeof(bool), typeof(Gizmo2DControl), new PropertyMetadata(false));

    /// <summary>
    /// X and Y are fractions of the parent canvas width and height, defaulting to its center; every
    /// effective change runs OnPoseChanged.
    /// </summary>
    public static readonly DependencyProperty XProperty = DependencyProperty.Register(
        nameof(X), typeof(float), typeof(Gizmo2DControl),
        new FrameworkPropertyMetadata(0.5f, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPoseChanged, Coercions.Coerce01));

    public static readonly DependencyProperty YProperty = DependencyProperty.Register(
        nameof(Y), typeof(float), typeof(Gizmo2DControl),
        new FrameworkPropertyMetadata(0.5f, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPoseChanged, Coercions.Coerce01));

    public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register(
        nameof(Scale), typeof(float), typeof(Gizmo2DControl),
        new FrameworkPropertyMetadata(1f, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPoseChanged, Coercions.CoerceMin001));

    public static readonly DependencyProperty CanScaleProperty = DependencyProperty.Register(
        nameof(CanScale), typeof(bool), typeof(Gizmo2DControl), new PropertyMetadata(true));

    public static readonly DependencyProperty ColorProperty = DependencyProperty.Register(
        nameof(Color), typeof(Brush), typeof(Gizmo2DControl),
        new PropertyMetadata(new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 0, 128))));

    /// <summary>
    /// Grid step in canvas pixels for Alt-snapped moves; the default 0 turns snapping off.
    /// </summary>
    public static readonly DependencyProperty TranslateSnapProperty = DependencyProperty.Register(
        nameof(TranslateSnap), typeof(double), typeof(Gizmo2DControl), new PropertyMetadata(0.0));

    /// <summary>
    /// Scale change per horizontal screen pixel of a scale drag; at 0.005 a 40 px drag adds 0.2.
    /// </summary>
    public static readonly DependencyProperty ScaleStepProperty = DependencyProperty.Register(
        nameof(ScaleStep), typeof(double), typeof(Gizmo2DControl), new PropertyMetadata(0.005));

    /// <summary>
    /// The handle being dragged. It is non-null only between a press and the release or capture
    /// loss, and move events are ignored while it is null.
    /// </summary>
    private UIElement? _activeHandle;
    private float _dragStartScale;
    private Point _dragStartScreen;
    /// <summary>
    /// The canvas-space center at press and the offset from it to the cursor let a move drag keep
    /// the grab point under the cursor instead of jumping the center to it.
    /// </summary>
    private Point _moveDragStartCenterCanvas;
    private Vector _mouseOffsetFromCenter;

    /// <summary>
    /// Sign for scale drags: -1 when the press hit the left half of the scale handle, so dragging
    /// left then grows the scale.
    /// </summary>
    private int _scaleDir = 1;

    public Gizmo2DControl()
    {
        InitializeComponent();
        // MoveHandle and ScaleHandle come from InitializeComponent, so events can only be attached
        // after it.
        AttachEvents(MoveHandle);
        Loaded += (_, _) =>
        {
            if (ScaleHandle != null)
            {
                // CanScale is read once here at Loaded, so changing it later neither shows nor
                // hides the scale handle.
                if (CanScale)
                {
                    ScaleHandle.SetBinding(VisibilityProperty, new Binding(nameof(IsActive))
                    {
                        Source = this,
                        Converter = new BoolToVisibilityConverter()
                    });
                }
                else
                {
                    ScaleHandle.Visibility = Visibility.Collapsed;
                }
            }

            UpdateVisual();
        };
        AttachEvents(ScaleHandle);

        SizeChanged += (_, _) => UpdateVisual();
    }

    public delegate void ChangedHandler(object sender, float X, float Y, float Scale);

    public delegate void ChangeCompletedHandler(object sender, float X, float Y, float Scale);

    public delegate void ChangeStartedHandler(object sender);

    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        // Opacity and the shadow fade run only through this CLR setter; a binding or a direct
        // SetValue on IsActiveProperty changes the value without them.
        set
        {
            SetValue(IsActiveProperty, value);
            ColorIndicator.Opacity = value ? 1.0 : 0.7;

            if (value)
            {
                WPF.FadeIn(shadow, 0.3, 0.1, 0.0);
            }
            else
            {
                WPF.FadeOut(shadow, 0.5, 0.0, 0.0);
            }
        }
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

    public float Scale
    {
        get => (float)GetValue(ScaleProperty);
        set => SetValue(ScaleProperty, value);
    }

    public bool CanScale
    {
        get => (bool)GetValue(CanScaleProperty);
        set => SetValue(CanScaleProperty, value);
    }

    public Brush Color
    {
        get => (Brush)GetValue(ColorProperty);
        set => SetValue(ColorProperty, value);
    }

    public double TranslateSnap
    {
        get => (double)GetValue(TranslateSnapProperty);
        set => SetValue(TranslateSnapProperty, value);
    }

    public double ScaleStep
    {
        get => (double)GetValue(ScaleStepProperty);
        set => SetValue(ScaleStepProperty, value);
    }

    public event EventHandler? Activated;

    public event ChangedHandler? Changed;

    public event ChangeCompletedHandler? ChangeCompleted;

    public event ChangeStartedHandler? ChangeStarted;

    /// <summary>Raise the <see cref="Activated" /> event.</summary>
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        Activated?.Invoke(this, EventArgs.Empty);
        base.OnMouseLeftButtonDown(e);
    }

    protected virtual void RaiseChanged()
    {
        // The delegate is copied first so a handler unsubscribing between the check and the call
        // cannot leave it null.
        ChangedHandler? changed = Changed;
        if (changed != null)
        {
            changed(this, X, Y, Scale);
        }
    }

    protected virtual void RaiseChangeCompleted()
    {
        ChangeCompletedHandler? changeCompleted = ChangeCompleted;
        if (changeCompleted != null)
        {
            changeCompleted(this, X, Y, Scale);
        }
    }

    protected virtual void RaiseChangeStarted()
    {
        ChangeStartedHandler? changeStarted = ChangeStarted;
        if (changeStarted != null)
        {
            changeStarted(this);
        }
    }

    private static void OnPoseChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Runs for X, Y and Scale only when a value actually changes. A move drag sets X and Y
        // separately, so one mouse move can raise Changed twice, the first time with the new X and
        // the old Y.
        Gizmo2DControl control = (Gizmo2DControl)d;
        control.UpdateVisual();
        control.RaiseChanged();
    }

    private void AttachEvents(UIElement handle)
    {
        handle.MouseLeftButtonDown += Handle_MouseLeftButtonDown;
        handle.MouseMove += Handle_MouseMove;
        handle.MouseLeftButtonUp += Handle_MouseLeftButtonUp;
    }

    private void Handle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        double centerY;
        double centerX;
        _activeHandle = sender as UIElement;
        if (_activeHandle == null)
        {
            return;
        }

        // The screen position is kept for the scale delta, while the move path works in canvas
        // coordinates.
        Point screen = NativeMethods.GetCursorScreen();
        _dragStartScreen = screen;
        if (ReferenceEquals(_activeHandle, MoveHandle) && VisualTreeHelper.GetParent(this) is Canvas parentCanvas2)
        {
            Point mouseCanvas = e.GetPosition(parentCanvas2);
            // Example: left 80, top 60 and size 40x40 give center (100,80); a press at (110,75)
            // stores offset (10,-5).
            centerX = Canvas.GetLeft(this) + ActualWidth / 2.0;
            centerY = Canvas.GetTop(this) + ActualHeight / 2.0;
            _moveDragStartCenterCanvas = new Point(centerX, centerY);
            _mouseOffsetFromCenter = mouseCanvas - _moveDragStartCenterCanvas;
        }
        else if (ReferenceEquals(_activeHandle, ScaleHandle))
        {
            Point mouseInHandle = e.GetPosition(ScaleHandle);
            // Example: for a handle 20 wide, a press at x 4 gives -1 and a press at x 12 gives +1.
            _scaleDir = mouseInHandle.X < ScaleHandle.ActualWidth * 0.5 ? -1 : 1;
            _dragStartScale = Scale;
        }

        // Capture keeps move and button-up events on the handle even after the cursor leaves it.
        _activeHandle.CaptureMouse();
        // Quality goes high only when a handle drag starts and returns to balanced when it ends.
        B.Current.Quality = RendererQuality.Hq;
        RaiseChangeStarted();
        e.Handled = true;
    }

    private void Handle_MouseMove(object sender, MouseEventArgs e)
    {
        if (_activeHandle == null || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        Point screen = NativeMethods.GetCursorScreen();
        Vector screenDelta = screen - _dragStartScreen;
        if (ReferenceEquals(_activeHandle, MoveHandle) && VisualTreeHelper.GetParent(this) is Canvas parentCanvas)
        {
            Point mouseCanvas = e.GetPosition(parentCanvas);
            // Adding the stored offset keeps the original grab point under the cursor.
            Point newCenterCanvas = mouseCanvas + _mouseOffsetFromCenter;
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                // Shift halves the movement from the start center: start (100,80) with a
                // cursor-derived center of (140,80) gives (120,80).
                Vector deltaCanvas = newCenterCanvas - _moveDragStartCenterCanvas;
                deltaCanvas *= 0.5;
                newCenterCanvas = _moveDragStartCenterCanvas + deltaCanvas;
            }

            // Alt snaps after any halving, in canvas pixels: a step of 10 turns 123.4 into 120.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) && TranslateSnap > 0.0)
            {
                var step = TranslateSnap;
                newCenterCanvas.X = Math.Round(newCenterCanvas.X / step) * step;
                newCenterCanvas.Y = Math.Round(newCenterCanvas.Y / step) * step;
            }

            // Values are normalized to the canvas size and clamped. Setting X triggers
            // OnPoseChanged before Y is set.
            X = Math.Clamp((float)(newCenterCanvas.X / parentCanvas.ActualWidth), 0f, 1f);
            Y = Math.Clamp((float)(newCenterCanvas.Y / parentCanvas.ActualHeight), 0f, 1f);
        }
        else if (ReferenceEquals(_activeHandle, ScaleHandle))
        {
            // Only horizontal screen motion counts, signed by which half of the handle was
            // grabbed.
            var dragDistancePixels = screenDelta.X * _scaleDir;

            var step = ScaleStep;
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
            {
                // Alt makes scaling 60 times faster, so 0.005 becomes 0.3 per pixel.
                step *= 60.0;
            }

            // Example: start 1, direction +1, 40 px and step 0.005 give 1.2; the result never
            // drops below 0.01.
            var proposed = Math.Max(0.01f, _dragStartScale + (float)(dragDistancePixels * step));

            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                // Shift rounds to quarter steps, so 1.2 becomes 1.25; 0.1 rounds to 0 and is
                // raised back to 0.01.
                proposed = (float)(Math.Round(proposed / 0.25) * 0.25);
                if (proposed < 0.01f)
                {
                    proposed = 0.01f;
                }
            }

            Scale = proposed;
        }

        UpdateVisual();
        e.Handled = true;
    }

    private void Handle_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_activeHandle != null)
        {
            UIElement handle = _activeHandle;
            // _activeHandle is cleared before releasing capture. If the resulting LostMouseCapture
            // reaches OnLostMouseCapture, its null check then skips a second ChangeCompleted.
            _activeHandle = null;
            handle.ReleaseMouseCapture();
            B.Current.Quality = RendererQuality.Balanced;
            RaiseChangeCompleted();
        }

        e.Handled = true;
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        // Ends a drag whose capture was lost without passing through the button-up handler,
        // restoring Balanced quality and raising ChangeCompleted.
        if (_activeHandle != null)
        {
            _activeHandle = null;
            B.Current.Quality = RendererQuality.Balanced;
            RaiseChangeCompleted();
        }
    }

    internal void UpdateVisual()
    {
        // Without a Canvas parent there is no coordinate space to place the control in, so its
        // position is left unchanged.
        if (VisualTreeHelper.GetParent(this) is not Canvas parent)
        {
            return;
        }

        // When the canvas reports a size of 0, the size of the canvas's logical parent is used
        // instead.
        var parentWidth = parent.ActualWidth == 0.0 ? (parent.Parent as FrameworkElement)!.ActualWidth : parent.ActualWidth;
        var parentHeight = parent.ActualHeight == 0.0 ? (parent.Parent as FrameworkElement)!.ActualHeight : parent.ActualHeight;

        // Example: canvas 800x600, X 0.5, Y 0.25 and control 40x40 give left 380 and top 130.
        var centerX = X * parentWidth;
        var centerY = Y * parentHeight;
        Canvas.SetLeft(this, centerX - ActualWidth / 2.0);
        Canvas.SetTop(this, centerY - ActualHeight / 2.0);
    }

    public Pose GetPose() => new(X, Y, Scale);

    public void SetPose(Pose p)
    {
        // SetCurrentValue changes the values without replacing bindings on them. Each of the three
        // that actually differs runs OnPoseChanged and raises its own Changed.
        SetCurrentValue(XProperty, p.X);
        SetCurrentValue(YProperty, p.Y);
        SetCurrentValue(ScaleProperty, p.Scale);
    }

    public void SetPose(float x, float y, float scale)
    {
        SetPose(new Pose(x, y, scale));
    }

    public void Reset()
    {
        // These are the same values as the registered defaults: centered, scale 1.
        SetPose(new Pose(0.5f, 0.5f, 1f));
    }

    /// <summary>
    /// A value type with member-wise equality, so two poses with equal fields compare equal.
    /// </summary>
    public readonly record struct Pose(float X, float Y, float Scale);
}
