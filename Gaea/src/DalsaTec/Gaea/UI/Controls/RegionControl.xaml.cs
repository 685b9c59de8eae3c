/*
 * Shows one Region as a square on a parent canvas and converts between the region's fractional
 * Size and Location and pixel coordinates. Through it the user can recolor, rename, move, resize
 * and delete the region. On Loaded it lays itself out from the Region and wires up the rename
 * popup, dragging on the inner grid and four corner thumbs. Drag handlers work in pixels and write
 * normalized values back to the Region. Both axes and the size are divided by the parent's width.
 * Deletion and the end of a resize are raised as events for the owner. Region must be set before
 * Loaded, because SetupControl reads it.
 */
using Gaea.UI.Controls.Ookii;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.UI.Graph;
using DalsaTec.Gaea.UI.Graph.Elements;
using DalsaTec.Gaea.UI.Utilities;
using Serilog;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GeneralHelper = DalsaTec.Gaea.UI.Utilities.GeneralHelper;

namespace DalsaTec.Gaea.UI.Controls
{
    /// <summary>
    /// Interaction logic for RegionControl.xaml
    /// </summary>
    public partial class RegionControl : UserControl
    {
        /// <summary>
        /// The placement target and styling are set in RegionControl_Loaded, so the popup is not
        /// ready to show until the control has loaded.
        /// </summary>
        private readonly EditablePopup editablePopup = new(null);
        internal int ProportionateRegionsGridUnit = 23;
        private Region _region;

        public Region Region
        {
            get => _region;
            set
            {
                _region = value;
            }
        }

        /// <summary>
        /// Casts Parent to FrameworkElement, so reading this with no parent throws
        /// NullReferenceException, and a parent of another type throws InvalidCastException.
        /// </summary>
        internal double parentWidth
        {
            get
            {
                return ((FrameworkElement)Parent).ActualWidth;
            }
        }

        internal double parentHeight
        {
            get
            {
                return ((FrameworkElement)Parent).ActualHeight;
            }
        }

        public bool IsSelected
        {
            get => (bool)GetValue(IsSelectedProperty);
            set => SetValue(IsSelectedProperty, value);
        }

        /// <summary>
        /// Identifies the IsSelected dependency property.
        /// </summary>
        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register("IsSelected", typeof(bool), typeof(RegionControl), new PropertyMetadata(false));
        /// <summary>
        /// Snapshot taken in ResizeThumb_DragStarted and read by every later DragDelta, so each
        /// resize step is measured from the geometry at drag start rather than accumulated.
        /// </summary>
        private double _initialWidth;
        private double _initialHeight;
        private double _initialLeft;
        private double _initialTop;
        private Point _startDragPoint;
        private Thumb? _activeThumb;
        public delegate void RegionDeletionHandler(Region region);

        public delegate void ResizeEndedHandler(object sender);

        public event RegionDeletionHandler RegionDeletion;

        protected virtual void OnRegionDeletion(Region region)
        {
            RegionDeletion?.Invoke(region);
        }

        public event ResizeEndedHandler ResizeEnded;

        protected virtual void RaiseResizeEnded()
        {
            ResizeEnded?.Invoke(this);
        }

        /// <summary>
        /// Builds the color submenu as a two-column UniformGrid of 47-pixel square swatch items,
        /// each painted with its swatch brush.
        /// </summary>
        public RegionControl()
        {
            InitializeComponent();

            Loaded += RegionControl_Loaded;

            var miGrid = new UniformGrid();
            miGrid.Columns = 2;
            miGrid.Margin = new Thickness(0);

            var itemStyle = TryFindResource("SwatchMenuItemStyle") as Style;
            foreach (var swatch in ElementHelper.Swatches)
            {
                var item = new MenuItem();
                item.Style = itemStyle;
                item.Padding = new Thickness(10, 0, 10, 0);
                item.Margin = new Thickness(10, 10, 10, 10);
                item.MinWidth = 47;
                item.Width = 47;
                item.Height = 47;
                item.Background = ElementHelper.GetSwatch(swatch);
                // The swatch key stored here is read back with ToString in MiColorMenuItem_Click
                // to look the brush up again.
                item.Tag = swatch;
                miGrid.Children.Add(item);
                item.Click += MiColorMenuItem_Click;
            }

            // The whole grid becomes the single child item of miColor, which lets the swatches lay
            // out in columns inside the menu.
            miColor.Items.Add(miGrid);
        }

        public RegionControl(Region region) : this()
        {
            Region = region;
        }

        /// <summary>
        /// Stores the chosen swatch on the Region as an engine color, then rebuilds both brushes
        /// with the same conversions SetupControl uses, so a recolor matches the initial look.
        /// </summary>
        private void MiColorMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem)
            {
                Region.Color = GeneralHelper.ToColor(ElementHelper.GetSwatch(menuItem.Tag.ToString()));
                Background = new SolidColorBrush(GeneralHelper.ToWPFColor(Region.Color, 255));
                BorderBrush = new SolidColorBrush(GeneralHelper.ToWPFColor(Region.Color, 90));
            }
        }

        private void RegionControl_Loaded(object sender, RoutedEventArgs e)
        {
            SetupControl();

            editablePopup.PlacementTarget = txtRegionName;
            editablePopup.Placement = PlacementMode.Bottom;
            editablePopup.HorizontalOffset = 0;
            editablePopup.VerticalOffset = 2;
            editablePopup.MinWidth = 150;
            editablePopup.TextBox.FontFamily = (FontFamily)TryFindResource("RobotoReg");
            editablePopup.TextBox.FontSize = 12;

            editablePopup.EditSuccess += EditablePopup_EditSuccess;
            // Canvas_MouseDown only starts a drag when the sender is a Canvas, so moving depends
            // on grid being a Canvas.
            grid.MouseDown += Canvas_MouseDown;
            grid.MouseUp += Canvas_MouseUp;
            grid.MouseMove += Canvas_MouseMove;

            // All four thumbs share one set of handlers; GetResizeDirection tells them apart by
            // reference.
            var allThumbs = new []
            {
                resizeThumb,
                thumbTopLeft,
                thumbTopRight,
                thumbBottomLeft
            };
            foreach (var thumb in allThumbs)
            {
                thumb.DragStarted += ResizeThumb_DragStarted;
                thumb.DragDelta += ResizeThumb_DragDelta;
                thumb.DragCompleted += ResizeThumb_DragCompleted;
            }
        }


        /// <summary>
        /// Returns before touching the name, colors or layout when the parent has not been measured
        /// yet, so a control loaded into a zero-sized parent shows nothing from the Region.
        /// </summary>
        private void SetupControl()
        {
            if (parentWidth == 0 || parentHeight == 0) return;
            resizeThumb.Tag = this;
            txtRegionName.Text = Region.Name;
            ToolTip = Region.Name;
            Background = new SolidColorBrush(GeneralHelper.ToWPFColor(Region.Color, 255));
            BorderBrush = new SolidColorBrush(GeneralHelper.ToWPFColor(Region.Color, 90));
            ResizeRegionShape();
            UpdateLabels();
        }

        /// <summary>
        /// The side length is Size times the parent width and is used for both dimensions, so the
        /// shape stays square. The quotient by the grid unit is then truncated to three decimals;
        /// with a unit of 20, a side of 101.23456 gives 5.061728, then 5.061, then 101.22.
        /// </summary>
        internal void ResizeRegionShape()
        {
            if (parentWidth == 0 || parentHeight == 0) return;
            Width = Region.Size * parentWidth;
            Height = Region.Size * parentWidth;
            Width = Math.Round(Width / RegionsControl.GridUnit, 3, MidpointRounding.ToZero) * RegionsControl.GridUnit;
            Height = Math.Round(Height / RegionsControl.GridUnit, 3, MidpointRounding.ToZero) * RegionsControl.GridUnit;

            double left;
            Float2 location;
            double top;
            location = Region.Location;
            // Y is scaled by the parent width as well, matching how Location is written back in
            // the drag handlers.
            left = location.X * parentWidth;
            location = Region.Location;
            top = location.Y * parentWidth;
            GeneralHelper.SetCanvasPosition(this, left, top);
        }

        internal void UpdateLabels()
        {
            // Label text is blend percent, size to two decimals, and the location's own string
            // form.
            txtData.Text = $"{Region.Blend}% : {Region.Size:0.00} : {Region.Location}";
        }

        /// <summary>
        /// Rejects blank names and unchanged names silently. Names matching another region in
        /// Region.Parent, ignoring case, are refused with a warning. In every rejected case the
        /// Region and the label keep their old name.
        /// </summary>
        private void EditablePopup_EditSuccess(object sender, string text)
        {
            var newName = text?.Trim();

            if (string.IsNullOrWhiteSpace(newName))
            {
                return;
            }

            if (newName == Region.Name)
                return;

            if (Region.Parent.Any(x => x != this.Region &&
                                       x.Name.Equals(newName, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show(
                    "A region with this name already exists.",
                    "Duplicate Name",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);


                // Reopens the popup with the rejected text at ContextIdle priority, after the
                // message box has closed and pending input has been processed.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    editablePopup.ShowPopup(newName);
                }), DispatcherPriority.ContextIdle);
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

        /// <summary>
        /// Ignores senders that are not thumbs and records which thumb is active, the starting size
        /// and position, and the pointer position in parent coordinates.
        /// </summary>
        private void ResizeThumb_DragStarted(object sender, DragStartedEventArgs e)
        {
            if (sender is not Thumb thumb) return;
            _activeThumb = thumb;
            _initialWidth = Width;
            _initialHeight = Height;
            _initialLeft = Canvas.GetLeft(this);
            _initialTop = Canvas.GetTop(this);
            _startDragPoint = Mouse.GetPosition(Parent as IInputElement);
        }

        /// <summary>
        /// Uses the absolute pointer position instead of the event's change values. The corner
        /// opposite the active thumb is the fixed anchor, and the side becomes the larger of the
        /// two pointer distances, at least 46. Example: top-left thumb with the start at left 100,
        /// top 100, width 80 gives an anchor of (180,180); a pointer at (150,130) gives dx 30 and
        /// dy 50, so the side is 50 at (130,130).
        /// </summary>
        private void ResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (_activeThumb is null) return;

            var (directionX, directionY) = GetResizeDirection(_activeThumb);

            double originalRight = _initialLeft + _initialWidth;
            double originalBottom = _initialTop + _initialHeight;

            double anchorY = directionY == -1 ? originalBottom : _initialTop;
            double anchorX = directionX == -1 ? originalRight : _initialLeft;

            Point mousePos = Mouse.GetPosition(Parent as IInputElement);
            double dx = Math.Abs(mousePos.X - anchorX);
            double dy = Math.Abs(mousePos.Y - anchorY);

            double newSize = Math.Max(46, Math.Max(dx, dy));

            double newX = directionX == -1 ? anchorX - newSize : anchorX;
            double newY = directionY == -1 ? anchorY - newSize : anchorY;

            bool wasNewXResized = false;
            bool wasNewYResized = false;

            // When the square would cross the left edge, its origin is pinned to 0 and the side
            // shrinks to the anchor distance, so the anchored edge stays put.
            if (newX < 0)
            {
                wasNewXResized = true;
                newX = 0;
                newSize = anchorX; //! do not modify this. 
            }

            if (newY < 0)
            {
                wasNewYResized = true;
                newY = 0;
                newSize = Math.Min(newSize, anchorY); //! do not modify this. 
            }

            // For thumbs that grow leftward or upward, a clamped axis again pins the origin to 0
            // and limits the side to the distance to the anchor.
            if (wasNewXResized && directionX == -1)
            {
                newX = 0;
                newSize = anchorX; //! do not modify this.
            }

            if (wasNewYResized && directionY == -1)
            {
                newY = 0;
                newSize = Math.Min(newSize, anchorY); //! do not modify this.
            }

            //! call newSize using Math.Max again to ensure that it doesn't go below 46 again if cursor reversed direction toward the opposite end of the grid. due to MAX constraint in RegionControl
            if (newX + newSize > parentWidth)
                newSize = parentWidth - newX;
            // The minimum of 46 is applied after these edge clamps, so when less than 46 pixels of
            // room remain, the square extends past the edge.
            if (newY + newSize > parentHeight)
                newSize = parentHeight - newY;
            newSize = Math.Max(46, newSize);

            // Holding Ctrl truncates the side to a whole number of grid units; with a unit of 20,
            // a side of 107 becomes 100.
            if (KeyboardHelper.IsCtrlPressed())
                newSize = Math.Round(newSize / RegionsControl.GridUnit, MidpointRounding.ToZero) * RegionsControl.GridUnit;

            Width = Height = newSize;

            Canvas.SetLeft(this, newX);
            Canvas.SetTop(this, newY);

            // X is truncated to three decimals, while Y is rounded to three decimals with the
            // default midpoint rule. Size is stored unrounded.
            Region.Location = new Float2(
                MathF.Round((float)(newX / parentWidth), 3, MidpointRounding.ToZero),
                MathF.Round((float)(newY / parentWidth), 3)
            );
            Region.Size = (float)(newSize / parentWidth);

            UpdateLabels();
        }

        /// <summary>
        /// Raises ResizeEnded only when the thumb sits inside a RegionControl's visual tree.
        /// </summary>
        private void ResizeThumb_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            if (sender is not Thumb thumb)
                return;

            if (GraphControl.GetVisualParent<RegionControl>(thumb) == null)
                return;

            UpdateLabels();
            RaiseResizeEnded();
        }

        /// <summary>
        /// A -1 means that edge moves toward smaller coordinates, so the opposite edge becomes the
        /// anchor in DragDelta. An unknown thumb falls back to bottom-right.
        /// </summary>
        private (int directionX, int directionY) GetResizeDirection(Thumb thumb)
        {
            if (thumb == resizeThumb) return (1, 1);       // Bottom-right
            if (thumb == thumbTopLeft) return (-1, -1);    // Top-left
            if (thumb == thumbTopRight) return (1, -1);    // Top-right
            if (thumb == thumbBottomLeft) return (-1, 1);  // Bottom-left
            return (1, 1);                                 // Default to bottom-right
        }

        /// <summary>
        /// Truncates to a grid multiple, enforces at least one grid unit, and rounds to two
        /// decimals. With a unit of 20, 47 gives 40 and 5 gives 20.
        /// </summary>
        internal static double Snap(double d)
        {
            d = Math.Round(d / RegionsControl.GridUnit, MidpointRounding.ToZero) * RegionsControl.GridUnit;
            return Math.Round(Math.Max(d, RegionsControl.GridUnit), 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Only a No answer cancels; any other dialog result raises RegionDeletion for the owner to
        /// remove the region.
        /// </summary>
        private void MiDeleteRegion_OnClick(object sender, RoutedEventArgs e)
        {
            if (MboxService.MBox(
                    this,
                    "Do you want to delete this region?",
                    "Delete Region",
                    MessageBoxButton.YesNo,
                    TaskDialogIcon.Warning
                ).ButtonType == TaskDialogButtonType.No) return;

            OnRegionDeletion(Region);
        }

        /// <summary>
        /// Drag-to-move state, shared by the three Canvas_* mouse handlers.
        /// </summary>
        private bool isDragging;
        private Point mouseOffset;


        /// <summary>
        /// Stores the pointer's offset from the control's top-left corner so the control does not
        /// jump under the pointer, then captures the mouse until MouseUp.
        /// </summary>
        private void Canvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is Canvas)
            {
                isDragging = true;
                var mousePos = e.GetPosition(Parent as IInputElement);
                var regionControlPos = new Point(Canvas.GetLeft(this), Canvas.GetTop(this));
                mouseOffset = new Point(mousePos.X - regionControlPos.X, mousePos.Y - regionControlPos.Y);
                CaptureMouse();
            }
        }

        /// <summary>
        /// Each move is truncated to the grid and bounds-checked. Only the canvas position changes
        /// here; Region.Location is not written until MouseUp, so the label still shows the old
        /// location while dragging.
        /// </summary>
        private void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (isDragging)
            {
                var currentMousePos = e.GetPosition(Parent as IInputElement);
                var newX = currentMousePos.X - mouseOffset.X;
                var newY = currentMousePos.Y - mouseOffset.Y;

                newX = Math.Round(newX / RegionsControl.GridUnit, MidpointRounding.ToZero) * RegionsControl.GridUnit;
                newY = Math.Round(newY / RegionsControl.GridUnit, MidpointRounding.ToZero) * RegionsControl.GridUnit;
                var clampedWithinBounds = EnsureWithinBounds(this, newX, newY);
                newX = clampedWithinBounds.X;
                newY = clampedWithinBounds.Y;

                Canvas.SetLeft(this, newX);
                Canvas.SetTop(this, newY);
                Log.Debug($"Region moved, new X: {newX}");
                Log.Debug($"Region moved, new Y: {newY}");
                UpdateLabels();
            }
        }

        /// <summary>
        /// Corrects the position only when the rectangle lies entirely outside the parent, and
        /// otherwise allows partial overlap. With a parent 500 wide and a width of 100, newX -150
        /// is outside and becomes 0, while newX -60 still overlaps and is kept.
        /// </summary>
        private Point EnsureWithinBounds(UIElement element, double newX, double newY)
        {
            Rect rect = new Rect(newX, newY, element.RenderSize.Width, element.RenderSize.Height);
            Rect parentRect = new Rect(0, 0, parentWidth, parentHeight);

            if (!rect.IntersectsWith(parentRect))
            {
                if (rect.Left < parentRect.Left)
                {
                    newX = parentRect.Left;
                }

                if (rect.Right > parentRect.Right)
                {
                    newX = parentRect.Right - rect.Width;
                }

                if (rect.Top < parentRect.Top)
                {
                    newY = parentRect.Top;
                }

                if (rect.Bottom > parentRect.Bottom)
                {
                    newY = parentRect.Bottom - rect.Height;
                }
            }

            return new Point(newX, newY);
        }

        /// <summary>
        /// Truncates the pixel position to whole pixels, then to two decimals of the parent width.
        /// A left of 123.7 with a width of 500 gives 123, then 0.246, then 0.24. It then marks the
        /// project modified.
        /// </summary>
        private void Canvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (isDragging)
            {
                isDragging = false;
                ReleaseMouseCapture();
                var newX = (int)Canvas.GetLeft(this);
                var newY = (int)Canvas.GetTop(this);
                Region.Location = new Float2(MathF.Round((float)(newX / parentWidth), 2, MidpointRounding.ToZero),
                    MathF.Round((float)(newY / parentWidth), 2, MidpointRounding.ToZero));
                ProjectState.IsModified = true;
                UpdateLabels();
            }
        }

        /// <summary>
        /// Only toggles the selection rectangle; the name styling is handled separately by
        /// SelectRegion and UnSelectRegion.
        /// </summary>
        internal void FocusRegion()
        {
            rectSelect.Visibility = Visibility.Visible;
        }

        internal void UnFocusRegion()
        {
            rectSelect.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Styles the name label with the region color as background, the window background as
        /// foreground, and bold weight.
        /// </summary>
        internal void SelectRegion()
        {
            txtRegionName.Background = new SolidColorBrush(GeneralHelper.ToWPFColor(Region.Color, 255));
            txtRegionName.Foreground = (Brush)FindResource("WindowBackgroundColor");
            txtRegionName.FontWeight = FontWeights.Bold;
        }

        /// <summary>
        /// Resets only the background, so the foreground and bold weight set by SelectRegion stay
        /// in place.
        /// </summary>
        internal void UnSelectRegion()
        {
            txtRegionName.Background = Brushes.Transparent;
        }
    }
}
