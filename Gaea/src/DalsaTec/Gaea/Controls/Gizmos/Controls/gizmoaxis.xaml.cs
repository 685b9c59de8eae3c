/*
 * A draggable guide that spans the full width of its parent Canvas and sits at a height set by Y,
 * a 0 to 1 fraction of the canvas height. Pressing the drag surface snapshots Y and the cursor,
 * captures the mouse and raises Activated and ChangeStarted. Each move recomputes Y from the total
 * cursor offset and raises Changed, and release or capture loss raises ChangeCompleted once.
 * SetPose moves the guide from outside without raising Changed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DalsaTec.Gaea.Controls.Gizmos.Controls
{
    public partial class GizmoAxis : UserControl
    {
        /// <summary>
        /// Carries the guide's Y after the edit.
        /// </summary>
        public delegate void ChangedHandler( object sender, float value );

        public event EventHandler Activated;
        public event ChangedHandler Changed;
        public event ChangedHandler ChangeCompleted;
        public event EventHandler ChangeStarted;

        /// <summary>
        /// Defaults to 0.5, the vertical middle; Coerce01 clamps stored values into 0 to 1, and
        /// each change repositions the control.
        /// </summary>
        public static readonly DependencyProperty YProperty = DependencyProperty.Register(
            nameof( Y ),
            typeof( float ),
            typeof( GizmoAxis ),
            new FrameworkPropertyMetadata( 0.5f, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnYChanged, Coercions.Coerce01 ) );

        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
            nameof( IsActive ),
            typeof( bool ),
            typeof( GizmoAxis ),
            new FrameworkPropertyMetadata( false, OnActiveChanged ) );

        public static readonly DependencyProperty ColorProperty = DependencyProperty.Register(
            nameof( Color ),
            typeof( Brush ),
            typeof( GizmoAxis ),
            new FrameworkPropertyMetadata( new SolidColorBrush( System.Windows.Media.Color.FromRgb( 188, 0, 255 ) ) ) );

        public float Y
        {
            get => (float)GetValue( YProperty );
            set => SetValue( YProperty, value );
        }

        public bool IsActive
        {
            get => (bool)GetValue( IsActiveProperty );
            set => SetValue( IsActiveProperty, value );
        }

        public Brush Color
        {
            get => (Brush)GetValue( ColorProperty );
            set => SetValue( ColorProperty, value );
        }

        /// <summary>
        /// True only between a mouse-down on a canvas-hosted guide and CompleteDrag; the two start
        /// values below are taken at that mouse-down, so moves compute an absolute offset instead
        /// of accumulating small steps.
        /// </summary>
        bool _dragging;
        float _startY;

        System.Windows.Point _startScreen;

        public GizmoAxis()
        {
            InitializeComponent();

            DragSurface.MouseLeftButtonDown += OnMouseDown;
            DragSurface.MouseMove += OnMouseMove;
            DragSurface.MouseLeftButtonUp += OnMouseUp;

            Loaded += ( _, _ ) => UpdateVisual();
        }

        /// <summary>Sync from the node. Does not raise Changed.</summary>
        public void SetPose( float y )
        {
            // SetCurrentValue leaves any binding in place. The explicit UpdateVisual still
            // repositions the guide when Y is unchanged and no change callback fires, for example
            // after the canvas is resized.
            SetCurrentValue( YProperty, y );
            UpdateVisual();
        }

        internal void UpdateVisual()
        {
            // Without a Canvas parent there is nothing to size or place against.
            if ( Parent is not Canvas canvas )
                return;

            Width = canvas.ActualWidth;

            Canvas.SetLeft( this, 0 );
            // Centres the control on the Y line: with a canvas height of 400, Y 0.25 and a control
            // height of 10, Top is 100 - 5 = 95.
            Canvas.SetTop( this, Y * canvas.ActualHeight - ( ActualHeight * 0.5 ) );
        }

        static void OnYChanged( DependencyObject d, DependencyPropertyChangedEventArgs e )
        {
            ( (GizmoAxis)d ).UpdateVisual();
        }

        static void OnActiveChanged( DependencyObject d, DependencyPropertyChangedEventArgs e )
        {
            var ctrl = (GizmoAxis)d;

            // An inactive guide is dimmed and ignores hit testing, so it cannot start a drag.
            ctrl.Opacity = ctrl.IsActive ? 1.0 : 0.55;
            ctrl.IsHitTestVisible = ctrl.IsActive;
        }

        void OnMouseDown( object sender, MouseButtonEventArgs e )
        {
            if ( Parent is not Canvas )
                return;

            _dragging = true;
            _startY = Y;
            _startScreen = NativeMethods.GetCursorScreen();

            Activated?.Invoke( this, EventArgs.Empty );
            ChangeStarted?.Invoke( this, EventArgs.Empty );
            // Capture keeps move and up events coming to the surface after the pointer leaves it.
            DragSurface.CaptureMouse();

            e.Handled = true;
        }

        void OnMouseMove( object sender, MouseEventArgs e )
        {
            // The height check avoids dividing by zero in the mapping below.
            if ( !_dragging || e.LeftButton != MouseButtonState.Pressed || Parent is not Canvas canvas || canvas.ActualHeight <= 0 )
                return;

            var cursor = NativeMethods.GetCursorScreen();
            // The full canvas height maps to a Y range of 1. Starting at 0.5 with dy 100 on a
            // 400-high canvas gives 0.75; with Alt, dy drops to 25 for 0.5625; with Shift, that
            // rounds to 0.56.
            double dy = cursor.Y - _startScreen.Y;

            if ( Keyboard.Modifiers.HasFlag( ModifierKeys.Alt ) )
                dy *= 0.25;

            float value = _startY + (float)( dy / canvas.ActualHeight );

            if ( Keyboard.Modifiers.HasFlag( ModifierKeys.Shift ) )
                value = (float)( Math.Round( value / 0.01 ) * 0.01 );

            Y = Math.Clamp( value, 0f, 1f );
            // Y is read back after the set, so Changed receives the coerced value.
            Changed?.Invoke( this, Y );

            e.Handled = true;
        }

        void OnMouseUp( object sender, MouseButtonEventArgs e )
        {
            CompleteDrag();
            e.Handled = true;
        }

        /// <summary>
        /// Ends the drag even when capture is lost without a button release.
        /// </summary>
        protected override void OnLostMouseCapture( MouseEventArgs e )
        {
            base.OnLostMouseCapture( e );
            CompleteDrag();
        }

        void CompleteDrag()
        {
            if ( !_dragging )
                return;

            // Cleared before the capture is released, because the release raises LostMouseCapture,
            // which re-enters CompleteDrag; the guard then returns, so ChangeCompleted fires once.
            _dragging = false;

            if ( DragSurface.IsMouseCaptured )
                DragSurface.ReleaseMouseCapture();

            ChangeCompleted?.Invoke( this, Y );
        }
    }
}
