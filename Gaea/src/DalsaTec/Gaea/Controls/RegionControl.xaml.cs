/*
 * A WPF user control draws one Region as a square, movable and resizable box on its parent canvas,
 * and keeps the Region's proportional position and width in step with what the user does. On load
 * it sizes itself from the Region's fractions of the parent width. Mouse dragging on the inner
 * canvas moves it, and four corner thumbs resize it as a square. A popup renames it, a menu of
 * swatches recolors it, and a menu item raises RegionDeletion. Resizing and deletion are reported
 * through events, so the owner does the removal and any follow-up work.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Resources.Localization;
using Serilog;
using Point = System.Windows.Point;
using Thumb = System.Windows.Controls.Primitives.Thumb;
using Window = System.Windows.Window;

namespace DalsaTec.Gaea.Controls
{
    /// <summary>
    ///     Interaction logic for RegionControl.xaml
    /// </summary>
    public partial class RegionControl : UserControl
    {


        /// <summary>
        /// Both sizes cast Parent to FrameworkElement on every read, so the control must sit inside
        /// one. ActualWidth and ActualHeight are 0 until layout has run, which is why the layout
        /// methods return early on zero.
        /// </summary>
        internal double parentWidth => ((FrameworkElement)Parent).ActualWidth;
        internal double parentHeight => ((FrameworkElement)Parent).ActualHeight;

        /// <summary>
        /// This plain property has no change notification and must be set, through the second
        /// constructor or directly, before Loaded fires. Every handler reads it without a null
        /// check.
        /// </summary>
        public Region Region
        {
            get; set;
            
        }

        public bool IsSelected
        {
            get => (bool)GetValue(IsSelectedProperty);
            set => SetValue(IsSelectedProperty, value);
        }

        /// <summary>
        /// The registered default is false.
        /// </summary>
        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register(nameof(IsSelected), typeof(bool), typeof(RegionControl), new PropertyMetadata(false));

        private readonly EditablePopup editablePopup = new EditablePopup(null);

        /// <summary>
        /// This is the 512-unit step used to align sizes after loading and to snap the size when
        /// resizing with grid snap on.
        /// </summary>
        internal int ProportionateRegionsGridUnit = 512;

        /// <summary>
        /// Builds the color menu: each swatch becomes a 20×20 MenuItem in a two-row UniformGrid,
        /// with the swatch key kept in Tag for the click handler.
        /// </summary>
        public RegionControl()
        {
            InitializeComponent();
            Loaded += RegionControl_Loaded;

            // Color menus
            UniformGrid swatchGrid = new() { Rows = 2 };
            swatchGrid.Margin = new Thickness(0);
            Style vwStyle = FindResource("ColorSwatchMenu") as Style;

            foreach (var swatch in ElementHelper.Swatches)
            {
                MenuItem mi = new()
                {
                    Style = vwStyle,
                    Padding = new Thickness(2, 0, 2, 0),
                    Margin = new Thickness(2, 2, 2, 2),
                    MinWidth = 20,
                    Width = 20,
                    Height = 20,
                    Background = ElementHelper.GetSwatch(swatch),
                    Tag = swatch
                };
                swatchGrid.Children.Add(mi);
                mi.Click += MiColorMenuItem_Click;
            }
            miColor.Header = swatchGrid;
        }

        public RegionControl(Region region) : this()
        {
            Region = region;
        }

        /// <summary>
        /// Looks up the swatch again by the key stored in Tag, writes it to the Region, then
        /// repaints the border with the full color and the fill with the 0.35f variant.
        /// </summary>
        private void MiColorMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi)
            {
                // update the variable
                Region.Color = ElementHelper.GetSwatch(mi.Tag.ToString()).ToColor();


                BorderBrush = new SolidColorBrush(Region.Color.ToWPFColor());
                Background = new SolidColorBrush(Region.Color.ToWPFColor(0.35f));
            }
        }

        /// <summary>
        /// SetupControl runs first, so the Region must already be set. The popup, mouse and thumb
        /// handlers are attached here rather than in the constructor.
        /// </summary>
        private void RegionControl_Loaded(object sender, RoutedEventArgs e)
        {
            SetupControl();

            
            editablePopup.PlacementTarget = txtRegionName;
            editablePopup.Placement= PlacementMode.RelativePoint;
            editablePopup.HorizontalOffset = 0;
            editablePopup.VerticalOffset = 4;
            editablePopup.MinWidth = 96;
            editablePopup.TextBox.FontFamily = (FontFamily)FindResource("Font-Monospace");
            editablePopup.TextBox.FontSize = 16;
            editablePopup.EditSuccess += EditablePopup_EditSuccess;

            grid.MouseDown += Canvas_MouseDown;
            grid.MouseUp += Canvas_MouseUp;
            grid.MouseMove += Canvas_MouseMove;

            // All four corner thumbs share one set of handlers; GetResizeDirection tells them
            // apart.
            foreach (var thumb in new[] { resizeThumb, thumbTopLeft, thumbTopRight, thumbBottomLeft })
            {
                thumb!.DragStarted += ResizeThumb_DragStarted;
                thumb.DragDelta += ResizeThumb_DragDelta;
                thumb.DragCompleted += ResizeThumb_DragCompleted;
            }
        }


        /// <summary>
        /// This does nothing while the parent has no size yet, in which case the name, colors and
        /// layout stay unset.
        /// </summary>
        private void SetupControl()
        {
            if (parentWidth == 0 || parentHeight == 0)
                return;

            resizeThumb.DataContext = this;

            txtRegionName.Text = Region.Name;
            ToolTip = Region.Name;

            BorderBrush = new SolidColorBrush(Region.Color.ToWPFColor());
            Background = new SolidColorBrush(Region.Color.ToWPFColor(0.35f));

            ResizeRegionShape();
            UpdateLabels();
        }

        /// <summary>
        /// The width and height both come from ProportionateWidth times the parent width, so the
        /// shape is always square.
        /// </summary>
        internal  void ResizeRegionShape()
        {
            if (parentWidth == 0 || parentHeight == 0)
                return;


            Width = Region.ProportionateWidth * parentWidth;
            Height = Region.ProportionateWidth * parentWidth;

            // force pixel grid alignment
            Width = Math.Round(Width / ProportionateRegionsGridUnit, 5, MidpointRounding.ToZero) * ProportionateRegionsGridUnit;
            // Rounding the fraction of the grid unit to 5 decimals toward zero trims tiny float
            // error. For example, 0.25 × 1024 = 256 gives 256 / 512 = 0.5, which stays 256.
            Height = Math.Round(Height / ProportionateRegionsGridUnit, 5, MidpointRounding.ToZero) * ProportionateRegionsGridUnit;

            // set position
            double top = Region.ProportionatePosition.X * parentWidth;
            // Both coordinates are scaled by the parent width, to match how the drag handlers
            // store them.
            double left = Region.ProportionatePosition.Y * parentWidth;
            this.SetCanvasPosition(top, left);


        }

        internal void UpdateLabels()
        {
            txtData.Text = $"{Region.Size} ({Region.ProportionateWidth:0.00}) \n{Region.ProportionatePosition}";
        }

        /// <summary>
        /// Called when the popup commits text. Blank input or an unchanged name after trimming is
        /// ignored, so no duplicate check or message runs for it.
        /// </summary>
        private void EditablePopup_EditSuccess(object sender, string text)
        {
            string newName = text?.Trim();
            if (string.IsNullOrWhiteSpace(newName))
                return;

            if (newName == Region.Name)
                return;

            // The duplicate check ignores case and skips this region itself. With no terrain
            // loaded, nothing counts as a duplicate.
            bool nameExists = ProjectSession.Terrain?.Regions?.Any(x =>
                x != Region && x.Name.Equals(newName, StringComparison.OrdinalIgnoreCase)) ?? false;

            if (nameExists)
            {
                // The returned result is discarded, since the dialog only informs the user.
                _ = MboxService.MBox(this,
                    "A region with this name already exists. Please choose a different name.",
                    "Duplicate Name",
                    tdi: QTaskDialogIcon.Warning);

                // Re-open popup so user can correct
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    editablePopup.ShowPopup(newName);
                }));

                return;
            }

            Region.Name = newName;
            txtRegionName.Text = Region.Name;
            ToolTip = Region.Name;
        }

        private void MiEditName_OnClick(object sender, RoutedEventArgs e)
        {
            editablePopup.ShowPopup(Region.Name);
        }

        #region Dragging / Resizing




        /// <summary>
        /// The thumb being dragged and a snapshot of the geometry at drag start. DragDelta measures
        /// from this snapshot and the live mouse position, not from the per-event change values.
        /// </summary>
        private Thumb? _activeThumb;

        private double _initialWidth;
        private double _initialHeight;
        private double _initialLeft;
        private double _initialTop;
        private Point _startDragPoint;

        private void ResizeThumb_DragStarted(object sender, DragStartedEventArgs e)
        {
            if (sender is not Thumb thumb)
                return;

            _activeThumb = thumb;
            _initialWidth = Width;
            _initialHeight = Height;
            _initialLeft = Canvas.GetLeft(this);
            _initialTop = Canvas.GetTop(this);
            _startDragPoint = Mouse.GetPosition(Parent as IInputElement);
        }

        /// <summary>
        /// Each delta rebuilds the square from the fixed opposite corner. For the top-left thumb
        /// with left and top of 100 and a size of 200, the fixed corner is (300,300). A mouse at
        /// (50,120) gives a size of max(250,180) = 250 and a new left and top of 50.
        /// </summary>
        private void ResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (_activeThumb == null)
                return;

            var (dirX, dirY) = GetResizeDirection(_activeThumb);

            // Define the fixed corner
            double fixedX = dirX == -1 ? _initialLeft + _initialWidth : _initialLeft;
            double fixedY = dirY == -1 ? _initialTop + _initialHeight : _initialTop;

            // Mouse distance from the fixed corner
            var current = Mouse.GetPosition(Parent as IInputElement);
            // The larger of the two axis distances wins, which keeps the shape square.
            double deltaX = Math.Max(Math.Abs(current.X - fixedX), Math.Abs(current.Y - fixedY));


            // Compute new size (lock to square)
            double newSize = Math.Max(32, deltaX);

            double newLeft = (dirX == -1) ? fixedX - newSize : fixedX;
            double newTop = (dirY == -1) ? fixedY - newSize : fixedY;

            // If expanding up/left makes the control go outside the boundary, clamp it
            bool outOfBoundX = false;
            bool outOfBoundY = false;

            // An edge moving past 0 is pinned there. The size then becomes the distance to the
            // fixed corner: with fixedX 300 and a size of 350, left becomes 0 and the size 300.
            if (newLeft < 0)
            {
                outOfBoundX = true;
                // clamp left to zero
                newLeft = 0;
                // shrink size so the new width doesn't exceed original fixedX
                newSize = fixedX; // we can't expand beyond x=0, so best possible newSize is fixedX
            }
            if (newTop < 0)
            {
                outOfBoundY = true;
                // clamp top to zero
                newTop = 0;
                // shrink size so the new height doesn't exceed original fixedY
                newSize = Math.Min(newSize, fixedY);
            }

            // If user is also dragging towards negative X, we still clamp the size so we remain at 0
            if (outOfBoundX && dirX == -1)
            {
                newLeft = 0;
                newSize = fixedX; // can't exceed fixedX because that's how far we can go
            }
            if (outOfBoundY && dirY == -1)
            {
                newTop = 0;
                newSize = Math.Min(newSize, fixedY);
            }

            // Also clamp if we exceed right/bottom
            if (newLeft + newSize > parentWidth)
            {
                newSize = parentWidth - newLeft;
            }
            if (newTop + newSize > parentHeight)
            {
                newSize = parentHeight - newTop;
            }


            // Ensure minimum size
            newSize = Math.Max(32, newSize);

            if (O.Graph.SnapToGrid)
            {
                // ToZero truncates to a whole number of units, so a size of 700 becomes 512.
                newSize = Math.Round(newSize / ProportionateRegionsGridUnit, MidpointRounding.ToZero) * ProportionateRegionsGridUnit;
            }

            Width = Height = newSize;

            Canvas.SetLeft(this, newLeft);
            Canvas.SetTop(this, newTop);

            // The position is stored as fractions of the parent width: X is rounded to 5 decimals
            // toward zero, Y to 5 decimals with default rounding. The width fraction is not
            // rounded.
            Region.ProportionatePosition = new Float2(
                MathF.Round((float)(newLeft / parentWidth), 5, MidpointRounding.ToZero),
                MathF.Round((float)(newTop / parentWidth), 5));
            Region.ProportionateWidth = (float)(newSize / parentWidth);


            UpdateLabels();
        }


        private void ResizeThumb_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            // Resizing finished

            if (sender is not Thumb thumb)
                return;

            // The event is raised only when the thumb has a RegionControl ancestor in the visual
            // tree.
            var rControl = GraphControl.GetVisualParent<RegionControl>(thumb);
            if (rControl == null)
                return;
            UpdateLabels();
            this.RaiseResizeEnded();


        }

        /// <summary>
        /// A value of -1 marks an axis whose leading edge moves with the mouse. Any thumb not
        /// listed is treated as the bottom-right one.
        /// </summary>
        private (int dirX, int dirY) GetResizeDirection(Thumb thumb)
        {
            if (thumb == resizeThumb)
                return (1, 1); // Bottom-right (default)
            if (thumb == thumbTopLeft)
                return (-1, -1); // Top-left
            if (thumb == thumbTopRight)
                return (1, -1); // Top-right
            if (thumb == thumbBottomLeft)
                return (-1, 1); // Bottom-left
            return (1, 1);
        }

        /// <summary>
        /// Truncates to a multiple of SnapGridSize, enforces at least one grid step, then rounds to
        /// 2 decimals.
        /// </summary>
        internal static double Snap(double d)
        {
            // normalize to snap detent
            d = Math.Round(d / GraphControl.SnapGridSize, MidpointRounding.ToZero) * GraphControl.SnapGridSize;

            return Math.Round(Math.Max(d, GraphControl.SnapGridSize), 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Only No or Cancel stop the deletion; any other dialog result raises RegionDeletion. This
        /// control does not remove itself.
        /// </summary>
        private void MiDeleteRegion_OnClick(object sender, RoutedEventArgs e)
        {
            var result = MboxService.MBox(
                this,
                Messages.Region_DeleteRegion_Msg,
                Messages.Region_DeleteRegion_Title,
                MessageBoxButton.YesNo,
                QTaskDialogIcon.Warning);


            if (result.Result == QTaskDialogButtonResult.Cancel || result.Result == QTaskDialogButtonResult.No)
            {
                return;
            }

            // delete the region
            OnRegionDeletion(Region);
        }


        // decouple Region
        public delegate void RegionDeletionHandler(Region region);

        public event RegionDeletionHandler? RegionDeletion;

        protected virtual void OnRegionDeletion(Region region)
        {
            RegionDeletion?.Invoke(region);
        }

        public delegate void ResizeEndedHandler(object sender);

        public event ResizeEndedHandler? ResizeEnded;

        protected virtual void RaiseResizeEnded()
        {
            ResizeEnded?.Invoke(this);
        }
        #endregion

        #region Dragging



        /// <summary>
        /// The drag state: the flag is set on mouse down over the canvas, and the offset keeps the
        /// point where the box was grabbed so it does not jump to the cursor.
        /// </summary>
        private bool isDragging = false;
        private Point mouseOffset;

        /// <summary>
        /// The handler acts only when the sender is a Canvas. Capturing the mouse keeps move and up
        /// events coming when the cursor leaves the box.
        /// </summary>
        private void Canvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is Canvas)
            {
                isDragging = true;
                Point mousePosition = e.GetPosition(Parent as IInputElement);
                Point selectedPosition = new(Canvas.GetLeft(this), Canvas.GetTop(this));
                mouseOffset = new Point(mousePosition.X - selectedPosition.X, mousePosition.Y - selectedPosition.Y);
                CaptureMouse();
            }
        }

        private void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (isDragging)
            {
                Point mousePosition = e.GetPosition(Parent as IInputElement);

                // snap to grid
                double x = mousePosition.X - mouseOffset.X;
                double y = mousePosition.Y - mouseOffset.Y;

                {
                    // Both coordinates are truncated to multiples of SnapGridSize on every move,
                    // whatever the snap setting.
                    x = Math.Round(x / GraphControl.SnapGridSize, MidpointRounding.ToZero) * GraphControl.SnapGridSize;
                    y = Math.Round(y / GraphControl.SnapGridSize, MidpointRounding.ToZero) * GraphControl.SnapGridSize;
                }

                Point p = EnsureWithinBounds(this, x, y);
                x = p.X; y = p.Y;

                Canvas.SetLeft(this, x);
                Canvas.SetTop(this, y);
                Log.Debug($"CanvasMouseMove Canvas Left:{x}");
                Log.Debug($"CanvasMouseMove Canavs Top:{y}");
                    
                UpdateLabels();
            }
        }


        /// <summary>
        /// Each edge that leaves the container is pulled back in, with right and bottom checked
        /// after left and top. For an element wider than the container, the right-edge rule
        /// decides. The element's rendered size is used, not Width and Height.
        /// </summary>
        private Point EnsureWithinBounds(UIElement element, double newX, double newY)
        {

            // Get the bounds of the element and the container
            Rect elementRect = new Rect(newX, newY, element.RenderSize.Width, element.RenderSize.Height);
            Rect containerRect = new Rect(0, 0, parentWidth, parentHeight);

            Rect uiRect = new Rect(containerRect.Location, containerRect.Size);


            if (!uiRect.Contains(elementRect))
            {
                if (elementRect.Left < uiRect.Left)
                    newX = uiRect.Left;
                if (elementRect.Right > uiRect.Right)
                    newX = uiRect.Right - elementRect.Width;
                if (elementRect.Top < uiRect.Top)
                    newY = uiRect.Top;
                if (elementRect.Bottom > uiRect.Bottom)
                    newY = uiRect.Bottom - elementRect.Height;
            }

            return new Point(newX, newY);
        }

        private void Canvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (isDragging)
            {
                isDragging = false;
                ReleaseMouseCapture();

                // The variable named top holds the canvas left and left holds the canvas top. Both
                // are truncated to whole pixels before being divided by the parent width.
                int top = (int)Canvas.GetLeft(this);
                int left = (int)Canvas.GetTop(this);
                // snap element size and positions
                Region.ProportionatePosition = new Float2(
                    MathF.Round((float)(top / parentWidth), 2, MidpointRounding.ToZero),
                    MathF.Round((float)(left / parentWidth), 2, MidpointRounding.ToZero));

                ProjectSession.MarkModified();
                UpdateLabels();
            }
        }

        #endregion

        /// <summary>
        /// Focus only shows or hides the selection rectangle, separate from the label styling done
        /// by SelectRegion.
        /// </summary>
        internal void FocusRegion()
        {
            rectSelect.Visibility = Visibility.Visible;
        }

        internal void UnFocusRegion()
        {
            rectSelect.Visibility = Visibility.Hidden;
        }

        internal void SelectRegion()
        {
            txtRegionName.Background = new SolidColorBrush(Region.Color.ToWPFColor());
            txtRegionName.Foreground = (Brush)TryFindResource("Window-Dark");
            txtRegionName.FontWeight = FontWeights.Medium;
        }

        /// <summary>
        /// Only the background is reset; the foreground and font weight set by SelectRegion remain.
        /// </summary>
        internal void UnSelectRegion()
        {
            txtRegionName.Background = Brushes.Transparent;
        }
    }
}
