/*
 * A WPF user control that works as a draggable gizmo on a parent Canvas. It stores a pose (X, Y,
 * Z, Rotate, Scale) and three extra values (Base, Shape, Mask) as dependency properties, and every
 * change to them goes through OnPoseChanged, which moves the control and raises Changed. Seven
 * child handles share one set of mouse handlers. Mouse-down records the starting values, captures
 * the mouse and raises ChangeStarted. Mouse-move turns the cursor offset into new property values,
 * with Shift, Alt and Ctrl changing the step or snapping. Mouse-up or lost capture ends the drag
 * and raises ChangeCompleted.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using DalsaTec.Gaea.UI.Commands;

namespace DalsaTec.Gaea.UI.Viewport
{
    public partial class GizmoConstruction : UserControl
{
        /// <summary>
        /// Defaults to false. The opacity and shadow changes below run only when IsActive is
        /// assigned through the CLR property, not through SetValue or a binding.
        /// </summary>
        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
        "IsActive", typeof(bool), typeof(GizmoConstruction), new PropertyMetadata(false));
    
    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set
        {
            SetValue(IsActiveProperty, value);
            // An inactive gizmo is drawn at half opacity, and its shadow is shown only while
            // active.
            ColorIndicator.Opacity = value ? 1.0 : 0.5;
            if (value) shadow.FadeInAndShow();
            else shadow.Hide();
        }
    }
    
    /// <summary>
    /// Raised from OnMouseLeftButtonDown, before the base handling runs.
    /// </summary>
    public event EventHandler Activated;
    
    /// <summary>
    /// Receives the full pose plus Base, Shape and Mask, read at the moment the event is raised.
    /// </summary>
    public delegate void ChangedHandler(object sender, float X, float Y, float Z, float Rotate, float Scale, float Base, float Shape, float Mask);
    
    public event ChangedHandler Changed;
    
    public delegate void ChangeCompletedHandler(object sender, float X, float Y, float Z, float Rotate, float Scale, float Base, float Shape, float Mask);
    
    public event ChangeCompletedHandler ChangeCompleted;
    
    public delegate void ChangeStartedHandler(object sender);
    
    public event ChangeStartedHandler ChangeStarted;


    /// <summary>
    /// Copies the delegate into a local before the null check, so the check and the call use the
    /// same handler list. OnPoseChanged calls this once per property change, so a move drag that
    /// updates both X and Y raises Changed twice for one mouse move.
    /// </summary>
    protected virtual void RaiseChanged()
    {
        var changed = Changed;
        if (changed == null) return;

        changed(this, X, Y, Z, Rotate, Scale, Base, Shape, Mask);
    }
    
    /// <summary>
    /// Called from mouse-up and from lost capture, with the values as they stand when the drag
    /// ends.
    /// </summary>
    protected virtual void RaiseChangeCompleted()
    {
        var changeCompleted = ChangeCompleted;
        if (changeCompleted == null) return;

        changeCompleted(this, X, Y, Z, Rotate, Scale, Base, Shape, Mask);
    }
    
    /// <summary>
    /// Called once per drag, after the starting values are recorded and the mouse is captured.
    /// </summary>
    protected virtual void RaiseChangeStarted()
    {
        var changeStarted = ChangeStarted;
        if (changeStarted == null) return;
        
        changeStarted(this);
    }

    /// <summary>
    /// Multiplier per screen pixel for the height, base, shape and mask drags. With the default of
    /// 30, a 2-pixel upward height drag adds 60 to the start Z before snapping and clamping.
    /// </summary>
    private double _heightStepZ = 30;
    
    public double HeightStepPerPixel
    {
        get => _heightStepZ;
        set => _heightStepZ = value;
    }

    /// <summary>
    /// Degrees per screen pixel for rotate drags. At 0.15, moving the cursor 100 pixels up adds 15
    /// degrees, or 150 with Shift.
    /// </summary>
    private double _rotateStepDeg = 0.15;
    
    public double RotateStepPerPixel
    {
        get => _rotateStepDeg;
        set => _rotateStepDeg = value;
    }

    /// <summary>
    /// Base, Mask and Shape use the same OnPoseChanged callback as the pose values, so changing
    /// them also repositions the control and raises Changed.
    /// </summary>
    public static readonly DependencyProperty BaseProperty = DependencyProperty.Register(
        nameof(Base),
        typeof(float),
        typeof(GizmoConstruction),
        new FrameworkPropertyMetadata(
            0.0f,
            FrameworkPropertyMetadataOptions.AffectsRender,
            OnPoseChanged,
            Coercions.Coerce01));

    public static readonly DependencyProperty MaskProperty = DependencyProperty.Register(
        nameof(Mask),
        typeof(float),
        typeof(GizmoConstruction),
        new FrameworkPropertyMetadata(
            0.0f,
            FrameworkPropertyMetadataOptions.AffectsRender,
            OnPoseChanged,
            Coercions.Coerce01));

    public static readonly DependencyProperty ShapeProperty = DependencyProperty.Register(
        nameof(Shape),
        typeof(float),
        typeof(GizmoConstruction),
        new FrameworkPropertyMetadata(
            0.0f,
            FrameworkPropertyMetadataOptions.AffectsRender,
            OnPoseChanged,
            Coercions.CoerceMinus11));
    
    public float Base
    {
        get => (float)GetValue(BaseProperty);
        set => SetValue(BaseProperty, value);
    }
    
    public float Shape
    {
        get => (float)GetValue(ShapeProperty);
        set => SetValue(ShapeProperty, value);
    }
    
    public float Mask
    {
        get => (float)GetValue(MaskProperty);
        set => SetValue(MaskProperty, value);
    }
    
    /// <summary>
    /// X and Y are fractions of the parent Canvas's width and height. UpdateVisual turns them into
    /// pixel positions, and move drags divide back by the canvas size.
    /// </summary>
    public static readonly DependencyProperty XProperty = DependencyProperty.Register(
        nameof(X),
        typeof(float),
        typeof(GizmoConstruction),
        new FrameworkPropertyMetadata(
            0.0f,
            FrameworkPropertyMetadataOptions.AffectsRender,
            OnPoseChanged,
            Coercions.Coerce01));

    public static readonly DependencyProperty YProperty = DependencyProperty.Register(
        nameof(Y),
        typeof(float),
        typeof(GizmoConstruction),
        new FrameworkPropertyMetadata(
            0.0f,
            FrameworkPropertyMetadataOptions.AffectsRender,
            OnPoseChanged,
            Coercions.Coerce01));

    /// <summary>
    /// Defaults to 0, while Reset sets it to 1.
    /// </summary>
    public static readonly DependencyProperty ZProperty = DependencyProperty.Register(
        nameof(Z),
        typeof(float),
        typeof(GizmoConstruction),
        new FrameworkPropertyMetadata(
            0.0f,
            FrameworkPropertyMetadataOptions.AffectsRender,
            OnPoseChanged,
            Coercions.CoerceZ02));

    public static readonly DependencyProperty RotateProperty = DependencyProperty.Register(
        nameof(Rotate),
        typeof(float),
        typeof(GizmoConstruction),
        new FrameworkPropertyMetadata(
            0.0f,
            FrameworkPropertyMetadataOptions.AffectsRender,
            OnPoseChanged,
            Coercions.CoerceAngle));

    /// <summary>
    /// Defaults to 1, and drags keep it at or above 0.2.
    /// </summary>
    public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register(
        nameof(Scale),
        typeof(float),
        typeof(GizmoConstruction),
        new FrameworkPropertyMetadata(
            1.0f,
            FrameworkPropertyMetadataOptions.AffectsRender,
            OnPoseChanged,
            Coercions.CoerceMin001));

    /// <summary>
    /// CanRotate and CanScale are read only once, in the Loaded handler. Changing them afterwards
    /// does not change handle visibility.
    /// </summary>
    public static readonly DependencyProperty CanRotateProperty = DependencyProperty.Register(
        nameof(CanRotate),
        typeof(bool),
        typeof(GizmoConstruction),
        new PropertyMetadata(true));

    public static readonly DependencyProperty CanScaleProperty = DependencyProperty.Register(
        nameof(CanScale),
        typeof(bool),
        typeof(GizmoConstruction),
        new PropertyMetadata(true));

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

    public bool CanRotate
    {
        get => (bool)GetValue(CanRotateProperty);
        set => SetValue(CanRotateProperty, value);
    }

    public bool CanScale
    {
        get => (bool)GetValue(CanScaleProperty);
        set => SetValue(CanScaleProperty, value);
    }
    
    /// <summary>
    /// The default brush is created once when the property is registered, so every instance without
    /// its own Color shares that brush.
    /// </summary>
    public static readonly DependencyProperty ColorProperty = DependencyProperty.Register(nameof(Color), typeof(System.Windows.Media.Brush), typeof(GizmoConstruction), new PropertyMetadata(new SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 0, 255))));

    /// <summary>
    /// A value of 0 or less turns off Alt snapping of the move handle, because the move code snaps
    /// only when this is greater than 0.
    /// </summary>
    public static readonly DependencyProperty TranslateSnapProperty = DependencyProperty.Register(
        nameof(TranslateSnap),
        typeof(double),
        typeof(GizmoConstruction),
        new PropertyMetadata(0.0));

    /// <summary>
    /// The angle step that Ctrl snaps rotation to during a rotate drag.
    /// </summary>
    public static readonly DependencyProperty RotateSnapDegreesProperty = DependencyProperty.Register(
        nameof(RotateSnapDegrees),
        typeof(double),
        typeof(GizmoConstruction),
        new PropertyMetadata(15.0));

    /// <summary>
    /// Used in two ways by the scale drag: scale change per pixel of vertical movement, and the
    /// grid that Shift rounds to.
    /// </summary>
    public static readonly DependencyProperty ScaleStepProperty = DependencyProperty.Register(
        nameof(ScaleStep),
        typeof(double),
        typeof(GizmoConstruction),
        new PropertyMetadata(0.1));

    public System.Windows.Media.Brush Color
    {
        get => (System.Windows.Media.Brush)GetValue(ColorProperty);
        set => SetValue(ColorProperty, value);
    }

    /// <summary>
    /// Reads and writes the same ColorProperty as Color, so the two properties always hold the same
    /// brush.
    /// </summary>
    public System.Windows.Media.Brush Color2
    {
        get => (System.Windows.Media.Brush)GetValue(ColorProperty);
        set => SetValue(ColorProperty, value);
    }
    
    public double TranslateSnap
    {
        get => (double)GetValue(TranslateSnapProperty);
        set => SetValue(TranslateSnapProperty, value);
    }

    public double RotateSnapDegrees
    {
        get => (double)GetValue(RotateSnapDegreesProperty);
        set => SetValue(RotateSnapDegreesProperty, value);
    }

    public double ScaleStep
    {
        get => (double)GetValue(ScaleStepProperty);
        set => SetValue(ScaleStepProperty, value);
    }

    /// <summary>
    /// Non-null only while a drag is in progress. The move and up handlers use it both as the
    /// "dragging" flag and to choose which handle's behaviour to apply.
    /// </summary>
    private UIElement _activeHandle;
    /// <summary>
    /// Values captured at mouse-down. Each drag computes its new value from these plus the total
    /// cursor offset since the drag started, not from the previous move.
    /// </summary>
    private float _dragStartScale;
    private float _dragStartBase;
    private float _dragStartShape;
    private float _dragStartMask;
    private double _dragStartRotateDegrees;
    private double _rawRotateDegrees;
    private System.Windows.Point _dragStartScreen;
    private System.Windows.Point _moveDragStartCenterCanvas;
    private System.Windows.Vector _mouseOffsetFromCenter;
    private float _heightDragStartZ;
    private System.Windows.Point _heightDragStartScreen;
    /// <summary>
    /// Sign applied to vertical movement in scale drags. It is chosen at mouse-down from where on
    /// the scale handle the press landed.
    /// </summary>
    private int _scaleDir = 1;

    /// <summary>
    /// Wires the same three mouse handlers to each of the seven handles. The handlers tell the
    /// handles apart by comparing the sender with the named fields.
    /// </summary>
    public GizmoConstruction()
    {
        InitializeComponent();

        AttachEvents(MoveHandle);
        AttachEvents(RotateHandleBR);
        AttachEvents(ScaleHandle);
        AttachEvents(HeightHandleBR);
        AttachEvents(BaseHandle);
        AttachEvents(MaskHandle);
        AttachEvents(ShaperHandle);

        // Handle visibility is set up on Loaded. Rotate and scale handles follow IsActive when
        // allowed and are collapsed otherwise.
        Loaded += (_, _) =>
        {
            if (RotateHandleBR != null)
            {
                if (CanRotate)
                {
                    // BooleanToVisibilityConverter maps true to Visible and false to Collapsed, so
                    // the handle appears only while the gizmo is active.
                    var rotateBinding = new Binding(nameof(IsActive)) { Source = this, Converter = new BooleanToVisibilityConverter() };
                    RotateHandleBR.SetBinding(VisibilityProperty, rotateBinding);
                }
                else
                {
                    RotateHandleBR.Visibility = Visibility.Collapsed;
                }
            }
            if (ScaleHandle != null)
            {
                if (CanScale)
                {
                    var scaleBinding = new Binding(nameof(IsActive)) { Source = this, Converter = new BooleanToVisibilityConverter() };
                    ScaleHandle.SetBinding(VisibilityProperty, scaleBinding);
                    // The height handle's visibility depends on CanScale and on ScaleHandle being
                    // present, not on a setting of its own.
                    var heightBinding = new Binding(nameof(IsActive)) { Source = this, Converter = new BooleanToVisibilityConverter() };
                    HeightHandleBR.SetBinding(VisibilityProperty, heightBinding);
                }
                else
                {
                    ScaleHandle.Visibility = Visibility.Collapsed;
                    HeightHandleBR.Visibility = Visibility.Collapsed;
                }
            }
            // Positions the control once it is loaded, when the parent Canvas and
            // ActualWidth/ActualHeight are available.
            UpdateVisual();
        };

        // Repositions on resize, because UpdateVisual offsets by half of ActualWidth and
        // ActualHeight to keep the centre at X, Y.
        SizeChanged += (_, _) =>
        {
            UpdateVisual();
        };
    }

    protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        var eventHandler = Activated;
        if (eventHandler != null)
        {
            eventHandler(this, System.EventArgs.Empty);
        }
        base.OnMouseLeftButtonDown(e);
    }

    /// <summary>
    /// Shared property-changed callback for all eight pose values: first moves the control, then
    /// notifies listeners.
    /// </summary>
    private static void OnPoseChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        var self = (GizmoConstruction)d;
        self.UpdateVisual();
        self.RaiseChanged();
    }
    
    private void AttachEvents(UIElement handle)
    {
        handle.MouseLeftButtonDown += Handle_MouseLeftButtonDown;
        handle.MouseMove += Handle_MouseMove;
        handle.MouseLeftButtonUp += Handle_MouseLeftButtonUp;
    }
    
    /// <summary>
    /// Starts a drag. Only a sender that is a UIElement begins one.
    /// </summary>
    private void Handle_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _activeHandle = sender as UIElement;
        if (_activeHandle == null) return;

        var cursorScreen = NativeMethods.GetCursorScreen();
        _dragStartScreen = cursorScreen;

        // For the move handle, stores the control's centre in canvas coordinates and the pointer's
        // offset from it. Later moves subtract that offset, so the centre does not jump to the
        // cursor.
        if (_activeHandle == MoveHandle)
        {
            var panelCanvas = Parent as System.Windows.Controls.Canvas;
            if (panelCanvas != null)
            {
                var pointerInPanel = e.GetPosition(panelCanvas);
                double centerX = System.Windows.Controls.Canvas.GetLeft(this) + this.ActualWidth / 2;
                double centerY = System.Windows.Controls.Canvas.GetTop(this) + this.ActualHeight / 2;
                _moveDragStartCenterCanvas = new System.Windows.Point(centerX, centerY);
                _mouseOffsetFromCenter = pointerInPanel - _moveDragStartCenterCanvas;
            }
        }
        else if (_activeHandle == HeightHandleBR || _activeHandle == BaseHandle || _activeHandle == MaskHandle || _activeHandle == ShaperHandle)
        {
            // The height, base, mask and shape drags share one start point and record only the
            // value that their handle edits.
            _heightDragStartScreen = cursorScreen;
            if (_activeHandle == HeightHandleBR) _heightDragStartZ = Z;
            else if (_activeHandle == BaseHandle) _dragStartBase = Base;
            else if (_activeHandle == MaskHandle) _dragStartMask = Mask;
            else if (_activeHandle == ShaperHandle) _dragStartShape = Shape;
        }
        else if (_activeHandle == ScaleHandle)
        {
            // A press in the left 15% of the scale handle reverses the direction. For a handle 20
            // pixels wide, a press at x below 3 gives -1, so dragging down shrinks instead of
            // grows.
            var posA = e.GetPosition(ScaleHandle);
            _scaleDir = posA.X < ScaleHandle.RenderSize.Width * 0.15 ? -1 : 1;
            _dragStartScale = Scale;
        }
        else if (_activeHandle == RotateHandleBR)
        {
            // Both the start angle and the raw (unsnapped) angle begin at the current Rotate
            // value.
            _dragStartRotateDegrees = Rotate;
            _rawRotateDegrees = Rotate;
        }
        
        // Capturing the mouse keeps MouseMove and MouseLeftButtonUp arriving at the handle even
        // when the cursor leaves it.
        _activeHandle.CaptureMouse();
        // Grabbing a handle switches rendering to full quality. Mouse-up and capture loss set it
        // back to Preview.
        B.Current.Quality = Logic.RendererQuality.Full;
        RaiseChangeStarted();
        e.Handled = true;
    }
    
    /// <summary>
    /// Updates the edited value while the left button is held. Every drag is measured from the
    /// mouse-down state, so no error builds up between moves.
    /// </summary>
    private void Handle_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_activeHandle == null || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;

        var cursorScreen = NativeMethods.GetCursorScreen();
        // Screen-space offset from the drag start. Only the scale and rotate branches use it; the
        // others keep their own start point or use canvas coordinates.
        var delta = cursorScreen - _dragStartScreen;
        
        if (_activeHandle == MoveHandle)
        {
            if (Parent is System.Windows.Controls.Canvas c)
            {
                var curPosInPanel = e.GetPosition(c);
                var newCenter = curPosInPanel - _mouseOffsetFromCenter;

                // Shift keeps 15% of the movement since mouse-down. A 40-pixel drag moves the
                // centre 6 pixels.
                if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0)
                {
                    var delta2 = newCenter - _moveDragStartCenterCanvas;
                    newCenter = _moveDragStartCenterCanvas + delta2 * 0.15;
                }
                // Alt rounds the centre to the TranslateSnap grid in canvas pixels, after any
                // Shift scaling.
                if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Alt) != 0 && TranslateSnap > 0)
                {
                    var snap = TranslateSnap;
                    newCenter.X = System.Math.Round(newCenter.X / snap) * snap;
                    newCenter.Y = System.Math.Round(newCenter.Y / snap) * snap;
                }

                // Converts the centre back into fractions of the canvas size and clamps them to
                // 0..1. Assigning X and Y triggers OnPoseChanged, which repositions the control.
                X = System.Math.Clamp((float)(newCenter.X / c.ActualWidth), 0f, 1f);
                Y = System.Math.Clamp((float)(newCenter.Y / c.ActualHeight), 0f, 1f);
            }
        }
        else if (_activeHandle == HeightHandleBR)
        {
            // Screen Y grows downward, so negating it makes an upward drag raise Z. Shift
            // multiplies the change by 10, Alt rounds to multiples of 37.5, and the result is
            // clamped to 0..1.2.
            double mouseZDelta = -(cursorScreen.Y - _heightDragStartScreen.Y) * HeightStepPerPixel;
            if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0) mouseZDelta *= 10;
            float newZ = _heightDragStartZ + (float)mouseZDelta;
            if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Alt) != 0) newZ = (float)(System.Math.Round(newZ / 37.5) * 37.5);
            Z = System.Math.Clamp(newZ, 0f, 1.2f);
        }
        else if (_activeHandle == BaseHandle)
        {
            // Base follows the same steps on the horizontal axis. The negation makes a leftward
            // drag increase it, and the result is clamped to 0..1.
            double mouseZDelta = -(cursorScreen.X - _heightDragStartScreen.X) * HeightStepPerPixel;
            if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0) mouseZDelta *= 10;
            float newBase = _dragStartBase + (float)mouseZDelta;
            if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Alt) != 0) newBase = (float)(System.Math.Round(newBase / 37.5) * 37.5);
            Base = System.Math.Clamp(newBase, 0f, 1f);
        }
        else if (_activeHandle == ShaperHandle)
        {
            // Same horizontal pattern for Shape, clamped to -1..1 instead of 0..1.
            double mouseZDelta = -(cursorScreen.X - _heightDragStartScreen.X) * HeightStepPerPixel;
            if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0) mouseZDelta *= 10;
            float newShape = _dragStartShape + (float)mouseZDelta;
            if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Alt) != 0) newShape = (float)(System.Math.Round(newShape / 37.5) * 37.5);
            Shape = System.Math.Clamp(newShape, -1f, 1f);
        }
        else if (_activeHandle == MaskHandle)
        {
            // Same horizontal pattern for Mask, clamped to 0..1.
            double mouseZDelta = -(cursorScreen.X - _heightDragStartScreen.X) * HeightStepPerPixel;
            if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0) mouseZDelta *= 10;
            float newMask = _dragStartMask + (float)mouseZDelta;
            if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Alt) != 0) newMask = (float)(System.Math.Round(newMask / 37.5) * 37.5);
            Mask = System.Math.Clamp(newMask, 0f, 1f);
        }
        else if (_activeHandle == ScaleHandle)
        {
            // With _scaleDir = 1, dragging down grows the scale. Starting at 1 with ScaleStep 0.1,
            // a 5-pixel downward drag gives 1.5, or 6.0 with Alt.
            var dirDelta = (double)delta.Y * _scaleDir;
            var scaleDelta = ScaleStep;
            if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Alt) != 0) scaleDelta *= 10;

            var newScale = System.Math.Max(0.2f, _dragStartScale + (float)(dirDelta * scaleDelta));
            if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0)
            {
                // Shift rounds to a multiple of ScaleStep and then applies the 0.2 floor again,
                // because rounding can go below it.
                if (ScaleStep > 0) newScale = (float)(System.Math.Round(newScale / ScaleStep) * ScaleStep);
                if (newScale < 0.2f) newScale = 0.2f;
            }
            Scale = newScale;
        }
        else if (_activeHandle == RotateHandleBR)
        {
            // When TryWrapCursorVertically reports a wrap, the drag restarts from the returned
            // cursor position and the current raw angle. The jump in cursor position is then not
            // read as rotation.
            if (NativeMethods.TryWrapCursorVertically(ref cursorScreen))
            {
                _dragStartScreen = cursorScreen;
                _dragStartRotateDegrees = _rawRotateDegrees;
                e.Handled = true;
                return;
            }

            // An upward drag increases the angle, and Shift makes it ten times faster.
            double angDelta = -(cursorScreen.Y - _dragStartScreen.Y) * RotateStepPerPixel;
            if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0) angDelta *= 10;
            _rawRotateDegrees = _dragStartRotateDegrees + angDelta;

            // Keeps the raw angle in [0, 360): a raw value of -30 becomes -30 after %, and then
            // 330.
            _rawRotateDegrees %= 360;
            if (_rawRotateDegrees < 0) _rawRotateDegrees += 360;

            // Ctrl snapping changes only the value written to Rotate. _rawRotateDegrees stays
            // unsnapped, so the drag keeps tracking the cursor smoothly between snap steps.
            double candidate = _rawRotateDegrees;
            if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0)
                candidate = System.Math.Round(candidate / RotateSnapDegrees) * RotateSnapDegrees;

            Rotate = (float)candidate;
        }

        UpdateVisual();
        e.Handled = true;
    }
    
    /// <summary>
    /// _activeHandle is cleared before ReleaseMouseCapture. The LostMouseCapture event bubbles up
    /// to this control, and with the flag cleared OnLostMouseCapture does not raise ChangeCompleted
    /// a second time.
    /// </summary>
    private void Handle_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_activeHandle != null)
        {
            var handle = _activeHandle;
            _activeHandle = null;
            handle.ReleaseMouseCapture();
            B.Current.Quality = Logic.RendererQuality.Preview;
        }
        // Raised on every left-button release over a handle, even when no drag was active.
        RaiseChangeCompleted();
        e.Handled = true;
    }
    
    /// <summary>
    /// Ends a drag whose capture was lost without a mouse-up on the handle, resetting the quality
    /// and raising ChangeCompleted once.
    /// </summary>
    protected override void OnLostMouseCapture(System.Windows.Input.MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        if (_activeHandle != null)
        {
            B.Current.Quality = Logic.RendererQuality.Preview;
            _activeHandle = null;
            RaiseChangeCompleted(); 
        }
    }

    /// <summary>
    /// Places the control so its centre sits at X and Y times the canvas size. On an 800×600
    /// canvas, with X 0.5, Y 0.25 and a 40×40 control, Left becomes 380 and Top becomes 130.
    /// Nothing happens if the parent is not a Canvas.
    /// </summary>
    internal void UpdateVisual()
    {
        if (Parent is not System.Windows.Controls.Canvas panelCanvas) return;
        var panelWidth = panelCanvas.ActualWidth;
        var panelHeight = panelCanvas.ActualHeight;

        var centerCanvasX = X * panelWidth;
        var centerCanvasY = Y * panelHeight;

        System.Windows.Controls.Canvas.SetLeft(this, centerCanvasX - ActualWidth / 2);
        System.Windows.Controls.Canvas.SetTop(this, centerCanvasY - ActualHeight / 2);
    }
    
    /// <summary>
    /// The pose covers only X, Y, Z, Rotate and Scale, not Base, Shape or Mask.
    /// </summary>
    public Pose GetPose() => new Pose(X, Y, Z, Rotate, Scale);
    
    /// <summary>
    /// Each SetValue is a separate property change, so setting a pose can run OnPoseChanged, and
    /// raise Changed, up to five times.
    /// </summary>
    public void SetPose(Pose p)
    {
        SetValue(XProperty, p.X);
        SetValue(YProperty, p.Y);
        SetValue(ZProperty, p.Z);
        SetValue(RotateProperty, p.Rotate);
        SetValue(ScaleProperty, p.Scale);
    }
    
    public void SetPose(float x, float y, float z, float rotate, float scale)
    {
        SetPose(new Pose(x, y, z, rotate, scale));
    }
    
    public void Reset()
    {
        // Puts the gizmo at the canvas's top-left corner with Z 1, no rotation and scale 1.
        SetPose(new Pose(0f, 0f, 1f, 0f, 1f));
    }

    /// <summary>
    /// An immutable value snapshot of the five pose fields, used by GetPose, SetPose and Reset.
    /// </summary>
    public readonly record struct Pose(float X, float Y, float Z, float Rotate, float Scale);
}
}
