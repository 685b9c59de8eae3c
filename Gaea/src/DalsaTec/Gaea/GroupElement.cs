/*
 * A WPF control that draws a group box on the graph canvas and keeps the Group model, its member
 * nodes and notes, and their connections in step with it. In group mode it shifts its members
 * along with itself by the drag offset, keeps its size at least as large as the members' extent,
 * and handles resizing, collapsing, locking and a portal menu for links dropped on it. In stack
 * mode the Group's Children list is the left-to-right order: nodes are laid out in one row, wired
 * output to input in that order, and an outside entry port and exit port are reattached to the
 * first and last node whenever the order changes. Most stack edits save the current endpoints,
 * relayout through RefreshNodeStack, then either patch or rebuild the chain of connections.
 */
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Thickness = System.Windows.Thickness;

namespace DalsaTec.Gaea
{
    /// <summary>
    /// The Group model is what gets saved: its Children list holds membership and, for stacks, the
    /// row order. Each node and note also carries the group Id in its own Group field, and some
    /// methods read membership from there instead.
    /// </summary>
    public class GroupElement : Element
    {
        /// <summary>
        /// Changing Mode runs OnModeChanged, which calls ApplyMode on the instance; the constructor
        /// sets Mode, so this fires during construction only when the requested mode differs from
        /// the Group default.
        /// </summary>
        public static readonly DependencyProperty ModeProperty = DependencyProperty.Register("Mode", typeof(GroupMode), typeof(GroupElement), new PropertyMetadata(GroupMode.Group, OnModeChanged));
        public static readonly DependencyProperty StateProperty = DependencyProperty.Register("State", typeof(GroupState), typeof(GroupElement), new PropertyMetadata(GroupState.Idle));
        public override ElementType Type => ElementType.Container;
        public GroupMode Mode { get { return (GroupMode)GetValue(ModeProperty); } set { SetValue(ModeProperty, value); } }
        /// <summary>
        /// Static callback required by the PropertyMetadata; it forwards to the instance only when
        /// the sender is a GroupElement.
        /// </summary>
        private static void OnModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is GroupElement groupElement)
                groupElement.ApplyMode();
        }
        public GroupState State { get { return (GroupState)GetValue(StateProperty); } set { SetValue(StateProperty, value); } }

        /// <summary>
        /// Model object this element shows; OnApplyTemplate assigns it again from DataContext,
        /// which the constructor sets to the same group.
        /// </summary>
        internal Group Group;
        internal GraphControl Graph;
        /// <summary>
        /// Port on a node outside the stack whose connection feeds the first stack node.
        /// UpdateStackEntryPoint sets it from a connection into a Promoted port, it is cleared when
        /// the stack empties, and ApplyStackChanges reuses it to reconnect the entry after the
        /// order changes.
        /// </summary>
        internal PortElement FromPortElement;
        /// <summary>
        /// Port outside the stack that receives the last stack node's output, found by
        /// UpdateStackEntryPoint; ApplyStackChanges wires the new last node to it.
        /// </summary>
        internal PortElement ToPortElement;
        /// <summary>
        /// Cached first and last stack nodes from the previous layout. ApplyStackChanges compares
        /// them with the new order to tell whether the head or tail changed, and AddChildren treats
        /// both being set as meaning a stack already exists.
        /// </summary>
        internal NodeElement LeftMostNodeInStack;
        internal NodeElement RightMostNodeInStack;
        public TextBlock TxbGroupTitle;
        /// <summary>
        /// Vertical drop guide created lazily on the graph canvas rather than inside this control,
        /// so CleanUp has to remove it from GraphCanvas.Children.
        /// </summary>
        private Border _stackInsertionMarker;
        /// <summary>
        /// The marker is 4 wide and drawn centred on its x, so it spans 2 to either side; the gap
        /// keeps that x 4 away from the neighbouring node edge.
        /// </summary>
        private const double StackInsertionMarkerWidth = 4;
        private const double StackInsertionMarkerGap = 4;
        public Thumb ResizeThumb;
        public Thumb ResizeThumb_Left;

        public QIcon TxbGroupIcon;
        public QIcon TxbHeaderGroupIcon;
        public QIcon PART_BigIcon;

        /// <summary>
        /// Header borders; a double click on an expanded group toggles collapse only when its
        /// original source is one of these two.
        /// </summary>
        internal Border HitRect;
        internal Border HitRectRight;
        internal QButton PART_AddNode;
        /// <summary>
        /// Fallbacks written into the model on first template load when Name or Description is
        /// null.
        /// </summary>
        private const string defaultGroupName = "Group";
        private const string defaultGroupDescription = "Group Description";

        //property fields
        public static readonly DependencyProperty GroupTitleProperty = DependencyProperty.Register("GroupTitle", typeof(string), typeof(GroupElement), new PropertyMetadata(null));
        /// <summary>
        /// Within this class Width and Height read and write the WidthProperty and HeightProperty
        /// registered here, not a base-class property; MinWidth and MinHeight are the base ones.
        /// </summary>
        public static readonly DependencyProperty WidthProperty = DependencyProperty.Register("Width", typeof(double), typeof(GroupElement), new PropertyMetadata((double)0));
        public static readonly DependencyProperty IsLockedProperty = DependencyProperty.Register("IsLocked", typeof(bool), typeof(GroupElement), new PropertyMetadata((bool)false));
        public static readonly DependencyProperty HeightProperty = DependencyProperty.Register("Height", typeof(double), typeof(GroupElement), new PropertyMetadata((double)0));
        /// <summary>
        /// Collapsed is also written directly with SetValue in OnApplyTemplate, which restores the
        /// saved value without raising the collapse events that the Collapsed setter raises.
        /// </summary>
        public static readonly DependencyProperty CollapsedProperty = DependencyProperty.Register("Collapsed", typeof(bool), typeof(GroupElement), new PropertyMetadata((bool)false));
        public static readonly DependencyProperty IsSmallSizeProperty = DependencyProperty.Register("IsSmallSize", typeof(bool), typeof(GroupElement), new PropertyMetadata((bool)false));
        public static readonly DependencyProperty InBoundsProperty = DependencyProperty.Register("InBounds", typeof(bool), typeof(GroupElement), new PropertyMetadata((bool)false));
        public static readonly DependencyProperty OutBoundsProperty = DependencyProperty.Register("OutBounds", typeof(bool), typeof(GroupElement), new PropertyMetadata((bool)false));
        public static readonly DependencyProperty NodeStackPaddingProperty = DependencyProperty.Register("NodeStackPadding", typeof(NodeStackPadding), typeof(GroupElement), new PropertyMetadata(NodeStackPadding.Normal));

        public string GroupTitle
        {
            get { return (string)GetValue(GroupTitleProperty); }
            set { SetValue(GroupTitleProperty, value); }
        }

        /// <summary>
        /// Mirrors Group.IsLocked. AddChildren, RemoveChildren and the stack edits check this
        /// property, while resizing and double-click collapse check the model's flag.
        /// </summary>
        public bool IsLocked
        {
            get { return (bool)GetValue(IsLockedProperty); }
            set
            {
                SetValue(IsLockedProperty, value);
            }
        }

        public double Width
        {
            get { return (double)GetValue(WidthProperty); }
            set { SetValue(WidthProperty, value); }
        }
        public double Height
        {
            get { return (double)GetValue(HeightProperty); }
            set { SetValue(HeightProperty, value); }
        }

        public bool Collapsed
        {
            get { return (bool)GetValue(CollapsedProperty); }
            set
            {
                // The value is stored before the events fire so handlers see it; the events fire
                // on every set, even when the value is unchanged.
                SetValue(CollapsedProperty, value);
                if (value)
                {
                    OnGroupCollapsed?.Invoke(this);
                }
                else
                {
                    OnGroupUnCollapsed?.Invoke(this);
                }
            }
        }

        public bool IsCollapsed => Collapsed;

        public bool IsSmallSize
        {
            get { return (bool)GetValue(IsSmallSizeProperty); }
            set { SetValue(IsSmallSizeProperty, value); }
        }

        public bool InBounds
        {
            get { return (bool)GetValue(InBoundsProperty); }
            set { SetValue(InBoundsProperty, value); }
        }

        public bool OutBounds
        {
            get { return (bool)GetValue(OutBoundsProperty); }
            set { SetValue(OutBoundsProperty, value); }
        }

        public NodeStackPadding NodeStackPadding
        {
            get { return (NodeStackPadding)GetValue(NodeStackPaddingProperty); }
            set { SetValue(NodeStackPaddingProperty, value); }
        }

        internal Boolean IsStackMode => Mode == GroupMode.Stack;
        internal bool IsGroupMode => Mode == GroupMode.Group;

        /// <summary>True when this is a stack that holds the node.</summary>
        internal bool IsInStack(NodeElement ne) => IsStackMode && Group.Children.Contains(ne.Id);
        /// <summary>
        /// Compact padding is 15 left and 4 top, Normal is 20 and 40. RefreshNodeStack forces
        /// Compact before laying out, so stack layouts use 15 and 4, while RefreshStackHeight uses
        /// whatever is current.
        /// </summary>
        internal double StackLeftPadding => this.NodeStackPadding == NodeStackPadding.Compact ? 15 : 20;
        internal double StackTopPadding => this.NodeStackPadding == NodeStackPadding.Compact ? 4 : 40;
        /// <summary>
        /// One menu is reused for every portal prompt; its items are cleared and rebuilt each time
        /// it is shown.
        /// </summary>
        internal ContextMenu ctxPortals = new ContextMenu();

        /// <summary>
        /// Snapshot of the nodes and notes whose Group field equals this Id, taken when a drag
        /// starts; UpdateChildrenPosition shifts each of them by the group's movement.
        /// </summary>
        private Element[] Movables;
        /// <summary>
        /// Group position at the last shift of the members; the difference to Position is the
        /// offset applied to Movables, and it is reset after each shift so offsets are not applied
        /// twice.
        /// </summary>
        private Float2 previousPosition;
        /// <summary>
        /// Width and height of the members' extent plus ElementsPadding, computed by
        /// GetGroupBounds; resizing never makes the box smaller than this.
        /// </summary>
        internal Float2 Bounds;
        /// <summary>
        /// Extent of the members' rectangles in canvas coordinates; with no children all four
        /// collapse to the group's own Position.
        /// </summary>
        internal float left;
        internal float top;
        internal float right;
        internal float bottom;
        internal double ElementsPadding = 20;
        /// <summary>
        /// Horizontal gap between neighbouring nodes in a stack row.
        /// </summary>
        private const double StackSpacing = 3;

        public string DisplayName { get; set; }

        static GroupElement()
        {
            //tell WPF to look up generic.xaml the Group's styling infromation
            DefaultStyleKeyProperty.OverrideMetadata(typeof(GroupElement), new FrameworkPropertyMetadata(typeof(GroupElement)));
        }

        /// <summary>
        /// Saves the group's position and its members at mouse press, so the drag that follows
        /// moves exactly these elements by the offset from this point. Membership here comes from
        /// each node's and note's Group field, not from Group.Children.
        /// </summary>
        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            previousPosition = Position;

            //collect all elements for group
            var all = new List<Element>(50);

            all.AddRange(from n in Graph.Source.Values where n.Group == Id select n);

            all.AddRange(from n in Graph.Notes where n.Group == Id select n);
            Movables = all.ToArray();

            base.OnPreviewMouseLeftButtonDown(e);
        }

        /// <summary>
        /// Called when the group moves. If no mouse press has filled Movables, it collects them now
        /// and takes the model's saved position as the start, so the offset is measured from there.
        /// After shifting the members it writes the new Position back to the model and recomputes
        /// the members' extent.
        /// </summary>
        public override void UpdatePosition()
        {
            if (Movables == null)
            {
                previousPosition = Group.Position;
                Movables = (from n in Graph.Source.Values where n.Group == Id select n)
                         .Concat<Element>(from n in Graph.Notes where n.Group == Id select n)
                         .ToArray();
            }

            UpdateChildrenPosition();

            Group.Position = Position;
            GetGroupBounds();
        }

        /// <summary>
        /// Setting Mode here runs OnModeChanged only when mode differs from the Group default. The
        /// minimum size is applied after Mode so a stack gets the lower minimum height.
        /// </summary>
        internal GroupElement(Group group, Float2 position = default(Float2), Float2 size = default(Float2), GroupMode mode = GroupMode.Group)
        {
            AllowDrop = true;

            Id = group.Id;
            DisplayName = group.Name;
            Group = group;
            DataContext = group;
            Position = position;

            Graph = O.Graph;
            Mode = mode;
            SetBackgroundColor();
            EnsureMinimumSize();
        }

        /// <summary>
        /// Group.Color is cast to MarkBrushes, so it has to hold a value of that enum for the brush
        /// lookup.
        /// </summary>
        private void SetBackgroundColor()
        {
            Background = WPF.GetBrush((MarkBrushes)Group.Color);
        }

        /// <summary>
        /// Stacks are a single row of nodes, so their minimum height is 50 instead of 100; both
        /// modes keep a minimum width of 100.
        /// </summary>
        private void EnsureMinimumSize()
        {
            MinWidth = 100;
            MinHeight = IsStackMode ? 50 : 100;
        }

        /// <summary>
        /// Toggles the lock, writing the same value to the model and to IsLocked so template
        /// bindings and the model agree, then marks the project modified and tells listeners
        /// IsLocked changed.
        /// </summary>
        internal void LockGroup()
        {
            if (Group.IsLocked)
            {
                Group.IsLocked = IsLocked = false;
            }
            else
            {
                Group.IsLocked = IsLocked = true;
            }

            ProjectSession.MarkModified();
            RaiseGroupPropertiesChanged("IsLocked");
        }

        /// <summary>
        /// The model name is set first and DisplayName copied from it; listeners receive Name so
        /// they can refresh their labels.
        /// </summary>
        internal void RenameGroup(string name)
        {
            Group.Name = name;
            DisplayName = Group.Name;

            //need to update the elements display name after changing it
            RaiseGroupPropertiesChanged("Name");
        }

        /// <summary>
        /// Entering stack mode only hides any drop guide still showing; stack layout and wiring run
        /// through ApplyStackChanges and RefreshNodeStack.
        /// </summary>
        internal void ApplyMode()
        {
            if (IsStackMode)
            {
                HideStackInsertionMarker();
            }
        }

        /// <summary>
        /// Runs once the control is loaded: finds the outside entry and exit ports from the current
        /// connections, then caches the first and last stack node so later changes can be compared
        /// against them. For a group that is not a stack both node references end up null, because
        /// GetOrderedStackNodes returns an empty list.
        /// </summary>
        private void GroupElement_Loaded(object sender, RoutedEventArgs e)
        {
            ApplyMode();
            UpdateStackEntryPoint();
            LeftMostNodeInStack = GetLeftMostNode();
            RightMostNodeInStack = GetRightMostNode();
            EnsureMinimumSize();
        }

        /// <summary>
        /// Copies model state onto the element after the model changed. The collapsed state is
        /// taken from the model only while the group is unlocked, so a locked group keeps its
        /// current view. Setting Collapsed here raises the collapse or uncollapse event.
        /// </summary>
        internal void Refresh()
        {
            DisplayName = Group.Name;
            TxbGroupTitle?.Text = DisplayName;
            IsLocked = Group.IsLocked;

            if (!IsLocked)
            {
                Collapsed = Group.IsCollapsed;
            }

            SetBackgroundColor();

            // The icon name comes from the enum value's description; the large variant uses the
            // same name with -big appended.
            var icon = GraphControl.GetEnumDescription(Group.GroupIcon);

            TxbGroupIcon?.Icon = icon;
            TxbHeaderGroupIcon?.Icon = icon;
            PART_BigIcon?.Icon = icon + "-big";
        }

        /// <summary>
        /// Looks up the named template parts and wires their events. Each part is optional: a
        /// missing part stays null and its wiring is skipped. Group is read again from DataContext
        /// and may be null, which is why the steps below check it.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            try
            {
                Group = DataContext as Group;

                TxbGroupTitle = Template.FindName("PART_GroupTitle", this) as TextBlock;
                HitRect = Template.FindName("PART_Header", this) as Border;
                HitRectRight = Template.FindName("PART_Header_Right", this) as Border;
                PART_AddNode = Template.FindName("PART_AddNode", this) as QButton;
                ResizeThumb = Template.FindName("PART_Thumb", this) as Thumb;
                ResizeThumb_Left = Template.FindName("PART_Thumb_Left", this) as Thumb;
                TxbGroupIcon = Template.FindName("PART_GroupIcon", this) as QIcon;
                TxbHeaderGroupIcon = Template.FindName("PART_HeaderGroupIcon", this) as QIcon;
                PART_BigIcon = Template.FindName("PART_BigIcon", this) as QIcon;
                ApplyMode();

                //check for first time load
                if (Group is not null)
                {
                    // First load of a new group: a null name and description get defaults, and
                    // these are written into the model itself.
                    Group.Name ??= defaultGroupName;
                    Group.Description ??= defaultGroupDescription;

                    DisplayName = Group.Name;
                    SetBackgroundColor();
                    var icon = GraphControl.GetEnumDescription(Group.GroupIcon);

                    TxbGroupIcon?.Icon = icon;
                    TxbHeaderGroupIcon?.Icon = icon;
                    PART_BigIcon?.Icon = icon + "-big";
                }

                // Both thumbs share one handler, which tells the edges apart by the thumb's
                // alignment; the left thumb is forced to Left alignment so the handler moves the
                // left edge for it.
                if (ResizeThumb is not null)
                    ResizeThumb.DragDelta += ResizeThumb_DragDelta;

                if (ResizeThumb_Left is not null)
                {
                    ResizeThumb_Left.HorizontalAlignment = HorizontalAlignment.Left;
                    ResizeThumb_Left.DragDelta += ResizeThumb_DragDelta;
                }

                MouseDoubleClick += GroupElement_MouseDoubleClick;

                if (TxbGroupTitle is not null)
                {
                    TxbGroupTitle.Text = DisplayName;
                    TxbGroupTitle.ToolTip = DisplayName;
                }

                //restore collapsed setting
                SetValue(CollapsedProperty, Group?.IsCollapsed ?? false);
                //incase it is false(new group) make sure we reset group
                if (Group is not null)
                    Group.IsCollapsed = Collapsed;

                //determine group bounds
                GetGroupBounds();

                // Stack endpoints and the first and last node are worked out later, in
                // GroupElement_Loaded.
                Loaded += GroupElement_Loaded;

                if (PART_AddNode is not null)
                {
                    PART_AddNode.Click += PART_AddNode_Click;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sets IsSmallSize when Width is under 75, so 74 gives true and 75 gives false, then
        /// raises SizeChanged.
        /// </summary>
        internal void OnSizeChanged(GroupElement groupElement)
        {
            IsSmallSize = Width < 75;

            SizeChanged?.Invoke(this);
        }

        /// <summary>
        /// Moves every member by the group's offset since previousPosition. The offset is split
        /// into a sign flag and a size per axis: a move from (100,100) to (90,120) gives x 10 with
        /// isPositiveX false and y 20 with isPositiveY true, so each member moves by (-10,+20).
        /// Each member's canvas position, Position and its own UpdatePosition are all updated.
        /// </summary>
        internal void UpdateChildrenPosition()
        {
            //test what change has happened for position change
            bool isPositiveX = Position.X > previousPosition.X;
            bool isPositiveY = Position.Y > previousPosition.Y;

            //determine change in either direction
            var x = isPositiveX ? Position.X - previousPosition.X : previousPosition.X - Position.X;
            var y = isPositiveY ? Position.Y - previousPosition.Y : previousPosition.Y - Position.Y;

            if (Movables == null)
                return;

            foreach (var element in Movables)
            {
                //calc new pos
                var posX = isPositiveX ? element.Position.X + x : element.Position.X - x;
                var posY = isPositiveY ? element.Position.Y + y : element.Position.Y - y;

                WPF.SetCanvasPosition(element, posX, posY);

                element.Position = new Float2(posX, posY);
                element.UpdatePosition();
            }

            // Resetting the reference point makes the next call apply only the new movement.
            previousPosition = Position;

            // Connections with either end on a child of this group are collected so the graph can
            // redraw those while dragging; the list is rebuilt on every move.
            Graph.AffectedConnections.Clear();
            var group = DataContext as Group;

            //establish affected connections to adjust them on the fly
            foreach (var ce in Graph.Connections)
            {
                if(group is not null && group.Children.Any(x => x == ce.Connection.Target.Parent.Id || x == ce.Connection.Parent.Parent.Id))
                {
                    Graph.AffectedConnections.Add(ce);
                }
            }
            // With several groups selected, each one clears AffectedConnections and sets
            // AffectedGroupElement to itself, so only a full redraw covers all of them.
            Graph.AffectedGroupElement = this;
            //only do a full redraw when multiple groups are selected...
            if (Graph.Selection.All.Count(x => x is GroupElement) > 1)
            {
                Graph.RefreshAll();
            }
            else
            {
                Graph.Refresh();
            }
        }

        /// <summary>
        /// Toggles collapse on double click. While expanded, only clicks whose original source is
        /// one of the two header borders count; while collapsed, a double click anywhere on the
        /// group counts. Locked groups ignore it, and the new state is written to the model before
        /// listeners get IsCollapsed.
        /// </summary>
        private void GroupElement_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (!IsCollapsed)
            {
                //if the group is not collapsed and the user did not click on the collapsed header
                if(!(Equals(e.OriginalSource, HitRect) || Equals(e.OriginalSource, HitRectRight)))
                {
                    //abort since the double click was not on the header or collapsed view
                    return;
                }
            }

            if (Group.IsLocked)
            {
                return;
            }

            Collapsed = !Collapsed;
            Group.IsCollapsed = Collapsed;
            RaiseGroupPropertiesChanged("IsCollapsed");
        }

        /// <summary>
        /// Resizes the group from a thumb drag. Locked groups and stacks are skipped, since a
        /// stack's size comes from its node row. The members' extent is recomputed first so the
        /// clamps at the end use current bounds.
        /// </summary>
        private void ResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (Group.IsLocked)
            {
                return;
            }

            if (IsStackMode)
            {
                return;
            }

            GetGroupBounds();

            // The thumb's DataContext has to be a GroupElement; anything else leaves the size
            // untouched.
            if (sender is Thumb thumb && thumb.DataContext is Control designerItem)
            {
                if (designerItem is not GroupElement groupElement)
                {
                    return;
                }
                double deltaVertical, deltaHorizontal, top;
                switch (thumb.VerticalAlignment)
                {
                    // Dragging the top edge moves the top and shrinks the height by the same
                    // amount. The delta is capped at ActualHeight minus MinHeight, and a change
                    // that would take Height under MinHeight is dropped. Example: Height 200,
                    // MinHeight 100 and a drag of 30 downward moves the top 30 down and leaves
                    // Height 170.
                    case VerticalAlignment.Top:

                        deltaVertical = Math.Min(e.VerticalChange, designerItem.ActualHeight - designerItem.MinHeight);
                        top = Canvas.GetTop(designerItem) + deltaVertical;

                        if (groupElement.Height - deltaVertical < groupElement.MinHeight)
                        {
                            break;
                        }

                        Canvas.SetTop(designerItem, top);
                        groupElement.Height -= deltaVertical;
                        break;
                    // Dragging the bottom edge changes only the height; the sign is flipped so
                    // dragging down grows the box. Example: Height 120, MinHeight 100 and a drag
                    // of 50 upward gives a delta of min(50, 20) = 20 and Height 100; a drag of 30
                    // downward gives -30 and Height 150.
                    case VerticalAlignment.Bottom:
                        deltaVertical = Math.Min(-e.VerticalChange, groupElement.Height - groupElement.MinHeight);


                        groupElement.Height -= deltaVertical;
                        break;
                }

                switch (thumb.HorizontalAlignment)
                {
                    // The left edge moves only while the group has no children or the new edge
                    // stays left of the leftmost child, and only if the width stays at or above
                    // MinWidth.
                    case HorizontalAlignment.Left:
                        //calculate delta
                        deltaHorizontal = Math.Min(e.HorizontalChange, designerItem.ActualWidth - designerItem.MinWidth);

                        double left = Canvas.GetLeft(designerItem) + deltaHorizontal;
                        // Example: leftmost child at x 130 and left edge at 100; dragging 20 to
                        // the right gives 120, which is allowed, while dragging 40 gives 140,
                        // which is refused.
                        if (Group.Children.Count == 0 || left < this.left)
                        {
                            //is this going to violate our minimum width?
                            if (groupElement.Width - deltaHorizontal >= groupElement.MinWidth)
                            {
                                Canvas.SetLeft(designerItem, left);
                                groupElement.Width -= deltaHorizontal;
                            }
                        }

                        //update position of node and its connections
                        Position = new Float2(Canvas.GetLeft(designerItem), Canvas.GetTop(designerItem));
                        // previousPosition is set equal to the new Position before UpdatePosition,
                        // so UpdateChildrenPosition sees a zero offset and the members stay put
                        // while the edge moves; UpdatePosition still saves the position and
                        // refreshes the bounds.
                        previousPosition = Position;
                        UpdatePosition();
                        break;
                    // Dragging the right edge changes only the width, with the same sign flip and
                    // MinWidth cap as the bottom edge.
                    case HorizontalAlignment.Right:
                        //calculate delta
                        deltaHorizontal = Math.Min(-e.HorizontalChange, groupElement.Width - groupElement.MinWidth);
                        groupElement.Width -= deltaHorizontal;

                        // If the group's left edge lies left of the leftmost child, the gap is
                        // added to the minimum width so the box still reaches past the members'
                        // right side. Example: left edge 100, leftmost child 130 and Bounds.X 200
                        // give Bounds.X 230.
                        float diff = (float)Canvas.GetLeft(designerItem);
                        if (diff < this.left)
                        {
                            float ex = (this.left - diff);
                            Bounds.X += ex;
                        }

                        break;
                }
                // Neither dimension may end below the members' extent plus padding, whichever edge
                // was dragged.
                if (groupElement.Width < Bounds.X)
                {
                    groupElement.Width = Bounds.X;
                }

                if (Height < Bounds.Y)
                {
                    Height = Bounds.Y;
                }

                // The final size is written to the model, then IsSmallSize and SizeChanged
                // listeners are updated; the event is marked handled so the drag is not processed
                // further up the tree.
                Group.Size = new Float2((float)Width, (float)Height);

                OnSizeChanged(this);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Computes the rectangle around the members from their Position and
        /// ActualWidth/ActualHeight; ids that match no node or note are skipped. Example: a child
        /// at (10,20) sized 100x50 and one at (200,30) sized 80x40 give left 10, top 20, right 280,
        /// bottom 70, and Bounds (290,70) with the padding of 20.
        /// </summary>
        internal void GetGroupBounds()
        {
            Bounds = new Float2();
            // These start values let the first child's edges win every Min and Max.
            left = float.MaxValue;
            top = float.MaxValue;
            right = float.MinValue;
            bottom = float.MinValue;

            if (Group.Children == null || Group.Children.Count == 0)
            {
                left = Position.X;
                top = Position.Y;
                right = left;
                bottom = top;
                Bounds = new Float2(); //No children, so Bounds is zero width/height
                return;
            }

            foreach (var child in Group.Children)
            {
                Element childElement = GetElementFromGraph(child);
                if (childElement != null)
                {
                    UpdateBounds(ref left, ref top, ref right, ref bottom, childElement);
                }
            }

            Bounds = new Float2(Math.Abs(right - left) + ElementsPadding, Math.Abs(bottom - top) + ElementsPadding);
        }

        /// <summary>
        /// Nodes are looked up by key first; notes are searched one by one by Id, and null comes
        /// back when neither matches.
        /// </summary>
        private Element GetElementFromGraph(int childId)
        {
            // Check if it's a NodeElement
            if (Graph.Source.TryGetValue(childId, out NodeElement node))
            {
                return node;
            }

            // Check if it's a NoteElement
            return Graph.Notes.FirstOrDefault(x => x.Id == childId);
        }

        /// <summary>
        /// Widens the running extent to include one element: left and top take its origin, right
        /// and bottom its far edges.
        /// </summary>
        private void UpdateBounds(ref float left, ref float top, ref float right,
                                  ref float bottom, Element element)
        {
            left = Math.Min(left, element.Position.X);
            top = Math.Min(top, element.Position.Y);
            right = MathF.Max(right, (float)(element.Position.X + element.ActualWidth));
            bottom = MathF.Max(bottom, (float)(element.Position.Y + element.ActualHeight));
        }

        /// <summary>
        /// Makes this the only selected element. The current selection is recorded as the previous
        /// one before the selection list is cleared, then this group is added and gets keyboard
        /// focus.
        /// </summary>
        internal void Select()
        {
            Graph.ClearAllSelection();
            IsSelected = true;
            Graph.PreviousElement = Graph.Selection.Current;
            Graph.Selection.Clear();
            Graph.Selection.Add(this);
            Focus();
        }

        internal void GoToLocation()
        {
            Graph.PanToElementLocation(this);
        }

        internal void UnSelect()
        {
            IsSelected = false;
        }

        /// <summary>
        /// Keeps the model's index and the element's index equal.
        /// </summary>
        public override void SetGraphIndex(int graphIndex)
        {
            Group.GraphIndex = graphIndex;
            GraphIndex = graphIndex;
        }

        /// <summary>
        /// Raised with the name of the changed model property; this class sends IsLocked, Name and
        /// IsCollapsed.
        /// </summary>
        public event GroupPropertiesChangedHandler GroupPropertiesChanged;
        public delegate void GroupPropertiesChangedHandler(GroupElement groupElement, string propertyName);
        internal void RaiseGroupPropertiesChanged(string propertyName)
        {
            GroupPropertiesChanged?.Invoke(this, propertyName);
        }

        public event GroupCollapsed OnGroupCollapsed;
        public delegate void GroupCollapsed(GroupElement groupElement);

        public event GroupUnCollapsed OnGroupUnCollapsed;
        public delegate void GroupUnCollapsed(GroupElement groupElement);

        public event SizeChangedHandler SizeChanged;
        public delegate void SizeChangedHandler(GroupElement groupElement);


        /// <summary>
        /// Sets IsLockedInGroup on every child that is a node in Graph.Source; notes are not
        /// affected.
        /// </summary>
        private void ChangeNodeLockedStatus(bool value)
        {
            //loop through children 
            foreach (var nodeId in Group.Children)
            {
                if (Graph.Source.TryGetValue(nodeId, out var childNode))
                {
                    childNode.IsLockedInGroup = value;
                }
            }
        }

        /// <summary>
        /// Builds and opens the portal menu after a link is dropped on the group, queued on the
        /// dispatcher at Render priority rather than run at once. When the dragged link started on
        /// an In port, the menu lists every publishing output of every child node, each item
        /// carrying its port in DataContext for MiPort_Click; otherwise the menu opens with no
        /// items.
        /// </summary>
        internal void ShowGroupPortalMenu()
        {
            //show context menu for group
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                ctxPortals.Items.Clear();

                //only show portals if the where moving a link
                if (Graph.FromPort.Port.Type.HasFlag(PortType.In))
                {
                    // The first item is a disabled header, so a count of exactly one afterwards
                    // means no port was added.
                    ctxPortals.Items.Add(new MenuItem() { Header = "Published portals.", IsEnabled = false });

                    //build out portal menu items
                    foreach (var child in Group.Children)
                    {
                        //test if any of the group nodes are publishing
                        var node = O.Nodes.FirstOrDefault(x => x.Value.Id == child).Value;
                        if (node is not null)
                        {
                            if (node.Outs.Any(x => x.IsPublishing))
                            {
                                foreach (var port in node.Outs.Where(x => x.IsPublishing))
                                {
                                    var menuItem = new MenuItem() { Header = node.Name + " : " + port.Name, DataContext = port };
                                    menuItem.Click += MiPort_Click;
                                    ctxPortals.Items.Add(menuItem);
                                }
                            }
                        }
                    }

                    //if nothing is publishing let the user know
                    if (ctxPortals.Items.Count == 1)
                    {
                        ctxPortals.Items.Clear();
                        ctxPortals.Items.Add(new MenuItem() { Header = "No published portals.", IsEnabled = false });
                    }

                }

                //Clean up connection
                O.Graph.RemoveDraggedConnection();
                // The menu opens only after the dragged connection has been removed, whichever
                // branch ran.
                ctxPortals.IsOpen = true;
            }));
        }

        /// <summary>
        /// Completes the dropped link to the chosen published port: connects the dragged link's
        /// start node and port to the matching port on the chosen node, marks the start port as a
        /// portal exit and reconstructs its node. Items without a Port in DataContext are ignored;
        /// the portal state is set even when no node with the port's parent id is found.
        /// </summary>
        private void MiPort_Click(object sender, RoutedEventArgs e)
        {
            var fromPort = Graph.FromPort;
            var fromNode = Graph.FromNode;
            var menu = sender as MenuItem;
            if (menu is null)
                return;

            var port = menu.DataContext as Port;
            if (port is null)
                return;

            var node = Graph.Source.Values.FirstOrDefault(x => x.Id == port.Parent.Id);
            if (node is not null)
            {
                var pe = node.GetPort(port.Name);
                Graph.CreateConnection(fromNode, fromPort, node, pe);
            }

            //set port to portal and reconstruct node
            fromPort.SetPortalState(PortalState.Exit);
            Graph.Refresh();
            fromNode.Construct();
        }

        /// <summary>
        /// Detaches the menu item handlers and removes the insertion marker from the graph canvas.
        /// Errors are logged by message instead of being thrown.
        /// </summary>
        public void CleanUp()
        {
            try
            {
                foreach (var item in ctxPortals.Items)
                {
                    if (item is MenuItem mi)
                    {
                        mi.Click -= MiPort_Click;
                    }
                }
                
                // Clean up stack insertion marker
                if (_stackInsertionMarker is not null)
                {
                    Graph.GraphCanvas.Children.Remove(_stackInsertionMarker);
                    _stackInsertionMarker = null;
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Adds nodes and notes to the group. Groups and connection elements are filtered out by
        /// exact type. Each element and its model get this Id and the id is appended to
        /// Group.Children, which in a stack also puts it at the end of the row. Locked groups
        /// ignore the call.
        /// </summary>
        internal void AddChildren(params IEnumerable<Element> children)
        {
            if (IsLocked)
            {
                return;
            }

            // For a stack this runs before the new ids are added, so FromPortElement and
            // ToPortElement describe the existing stack's outside entry and exit.
            if (IsStackMode)
            {
                UpdateStackEntryPoint();
            }

            var childrenArray = children as Element[] ?? children.ToArray();
            var elementsToAdd = childrenArray;

            foreach (var element in elementsToAdd.Where(x => x.GetType() != typeof(GroupElement) && x.GetType() != typeof(ConnectionElement)))
            {
                element.Group = Id;
                //update the node/note group affiliation
                if (element is NodeElement ne)
                {
                    ne.Node.Group = Id;
                }
                else if (element is NoteElement nop)
                {
                    nop.Note.Group = Id;
                }
                //update group affiliation
                Group.Children.Add(element.Id);
            }
            // Connections touching an added node are tagged: Group when the Target side node is a
            // child, Group2 when the Parent side node is a child. A connection between two
            // children gets both.
            var affectedConnections = new List<ConnectionElement>(50);
            foreach (var node in elementsToAdd.Where(x => x.GetType() == typeof(NodeElement)))
            {
                var ne = (NodeElement)node;
                //find connections and include them
                affectedConnections.AddRange(Graph.Connections.Where(x => x.Connection.Parent.Parent.Id == ne.Id || x.Connection.Target.Parent.Id == ne.Id).ToList());
            }

            foreach (var conn in affectedConnections)
            {
                //find the corresponding child elements for the connections and change them accordingly
                for (int i = 0; i < Group.Children.Count; i++)
                {
                    if (Group.Children[i] == conn.Connection.Target.Parent.Id)
                    {
                        conn.Group = Id;
                        break;
                    }
                }
                for (int i = 0; i < Group.Children.Count; i++)
                {
                    if (Group.Children[i] == conn.Connection.Parent.Parent.Id)
                    {
                        conn.Group2 = Id;
                        break;
                    }
                }
            }
            // In a stack the added nodes are flagged as members. Both cached end nodes being set
            // means a stack already exists and its connections are patched in place; otherwise the
            // endpoints are looked up again with the new nodes in Children and the chain is
            // rebuilt from scratch. The last added node is selected afterwards.
            if (IsStackMode)
            {
                NodeElement[] nodesToStack = elementsToAdd.OfType<NodeElement>().ToArray();
                foreach (NodeElement n in nodesToStack)
                {
                    n.IsInStack = true;
                }

                if (nodesToStack.Length > 0)
                {
                    bool preserveConnections = LeftMostNodeInStack is not null &&
                                               RightMostNodeInStack is not null;

                    if (!preserveConnections)
                    {
                        // First time this stack is created, stale references are cleared
                        // and the stack is built around the selected chain.
                        UpdateStackEntryPoint();
                    }

                    // Existing stack moves preserve node-to-node connections.
                    ApplyStackChanges(preserveConnections);
                    nodesToStack.Last().Select();
                }
            }
            else
            {
                // For a plain group this clears FromPortElement and ToPortElement, because
                // GetOrderedStackNodes returns no nodes outside stack mode.
                UpdateStackEntryPoint();
            }

            ProjectSession.MarkModified();
        }


        /// <summary>
        /// Removes elements from the group, resetting their and their models' Group to 0 and
        /// dropping their ids; only GroupElement is filtered out. Connections touching a removed
        /// node lose Group or Group2 for whichever end is no longer a child, so a link to a node
        /// that stays keeps that side. Locked groups ignore the call.
        /// </summary>
        internal void RemoveChildren(params IEnumerable<Element> children)
        {
            if (IsLocked)
            {
                return;
            }

            var childrenArray = children as Element[] ?? children.ToArray();
            var elementsToRemove = childrenArray;

            foreach (var element in elementsToRemove.Where(x => x.GetType() != typeof(GroupElement)))
            {
                element.Group = 0;
                //update the node/note group affiliation

                if (element is NodeElement ne)
                {
                    ne.Node.Group = 0;
                }
                else if (element is NoteElement nop)
                {
                    nop.Note.Group = 0;
                }

                Group.Children.Remove(element.Id);
            }
            var affectedConnections = new List<ConnectionElement>(50);

            foreach (var node in elementsToRemove.Where(x => x.GetType() == typeof(NodeElement)))
            {
                //find connections and include them
                var ne = (NodeElement)node;

                affectedConnections.AddRange(Graph.Connections
                                             .Where(x => x.Connection.Parent.Parent.Id == ne.Id || x.Connection.Target.Parent.Id == ne.Id)
                                             .ToList());
            }
            foreach (var conn in affectedConnections)
            {
                //find the corresponding child elements for the connections and change them accordingly
                if (!Group.Children.Contains(conn.Connection.Target.Parent.Id))
                {
                    conn.Group = 0;
                }

                if (!Group.Children.Contains(conn.Connection.Parent.Parent.Id))
                {
                    conn.Group2 = 0;
                }
            }

            // A stack relays out its remaining row; connections are not rewired here.
            if (IsStackMode)
            {
                RefreshNodeStack();
            }

            UpdateStackEntryPoint();

            ProjectSession.MarkModified();
        }

        public override bool Locked => Group.IsLocked;

        /// <summary>
        /// Resizes a stack to its tallest member plus top and bottom padding, after forcing a
        /// layout pass on each node so ActualHeight is current. Plain groups and collapsed or empty
        /// stacks are left alone. With Compact padding and a tallest node of 80 the height is 88;
        /// with no node taller than 64 it is 72.
        /// </summary>
        internal void RefreshStackHeight()
        {
            if (!IsStackMode || Collapsed || Group.Children.Count == 0)
            {
                return;
            }

            var orderedNodes = GetOrderedStackNodes();
            foreach (var node in orderedNodes)
            {
                node.UpdateLayout();
            }

            Height = GetMaxNodeHeight() + (StackTopPadding * 2);
            Group.Size = new Float2((float)Width, (float)Height);
            InvalidateMeasure();
            InvalidateArrange();
        }

        internal SearchBase? SearchX => O.Graph.ReusableSearchX;
        /// <summary>
        /// Static, so only one group element at a time owns the search selection; ShowNodeSearch
        /// detaches the previous owner's handler before attaching its own.
        /// </summary>
        private static GroupElement _nodeSearchOwner;

        private void PART_AddNode_Click(object sender, RoutedEventArgs e)
        {
            ShowNodeSearch();
        }

        /// <summary>
        /// Opens the node search for this group. Removing the previous owner's handler first means
        /// a selection reaches only the group that opened the search last.
        /// </summary>
        internal void ShowNodeSearch()
        {
            if (_nodeSearchOwner is not null)
                SearchX.ItemSelected -= _nodeSearchOwner.SearchX_ItemSelected;
            _nodeSearchOwner = this;
            SearchX.ItemSelected += SearchX_ItemSelected;
            SearchX.SearchNodes();
        }

        /// <summary>
        /// Handles a search pick. The handler removes itself, so it fires once per ShowNodeSearch.
        /// It creates one node per picked item, adds them all to this group, then links the
        /// resulting last stack node onward; with no items nothing is added.
        /// </summary>
        private void SearchX_ItemSelected(FoundItem[] items)
        {
            SearchX.ItemSelected -= SearchX_ItemSelected;
            // With no stack nodes there is no old last node and no upstream links to carry over.
            NodeElement lastNode = GetOrderedStackNodes().LastOrDefault();
            // The ids collected next are the Parent side nodes of connections whose Target node is
            // the current last stack node, with duplicates removed; the new last node is later
            // connected to each of them.
            var oldLast = lastNode?.Node;

            // Capture upstream connections so multi-port nodes can fan in
            // after the new stack node is inserted.
            int[] upstreamConnections = oldLast is null ? Array.Empty<int>() : O.Graph.Connections.Where(x => x.Connection?.TargetNodeId() == oldLast.Id)
                                                    .Select(y => y.Connection.ParentId()).Distinct().ToArray();

            var nodesToStack = new List<NodeElement>();
            foreach (var item in items)
            {
                // Create the node and add it next to the current last node before
                // the stack bounds are resized.
                Node cloned = O.Graph.CreateNodeInstance(O.Graph.GetNodeFromFoundItem(item), item)
                    .AddNode();
                var ne = O.Graph.AddNode(cloned);
                nodesToStack.Add(ne);
            }

            if(nodesToStack.Count == 0)
            {
                return;
            }

            // AddChildren appends the ids and relays out and rewires the stack; the loop below
            // then links the new last node to each collected node that lacks such a link.
            AddChildren(nodesToStack);
            // If the ordered list is empty, as in a plain group, the last created node is used.
            var newLast = GetOrderedStackNodes().LastOrDefault() ?? nodesToStack.Last();
            var newLastNode = newLast.Node;

            // Preserve existing fan-in connections onto the new terminal stack node.
            foreach (int upstreamConnection in upstreamConnections)
            {
                if(!O.Graph.Source.TryGetValue(upstreamConnection, out var oldNode))
                {
                    continue;
                }

                // Only output 0 and input 0 are used: the new last node's first output goes to
                // each collected node's first input, skipped when either port is missing or the
                // link already exists.
                PortElement fromPort = newLast.OutPort(0);
                PortElement toPort = oldNode.InPort(0);
                if(fromPort is not null && toPort is not null && !HasStackConnection(fromPort, toPort))
                {
                    O.Graph.CreateConnection(newLast, fromPort, oldNode, toPort);
                }
            }

            B.SafelyBuildNode(newLastNode, true);
        }

        /// <summary>
        /// Returns the stack's nodes in Group.Children order, skipping ids with no node in
        /// Graph.Source such as notes. Outside stack mode, or with no Children list, it returns an
        /// empty list, which turns UpdateStackEntryPoint and the end-node lookups into no-ops for
        /// plain groups.
        /// </summary>
        internal List<NodeElement> GetOrderedStackNodes()
        {
            if (!IsStackMode || Group?.Children == null)
            {
                return new List<NodeElement>();
            }

            return Group.Children
                .Select(id => Graph.Source.GetValueOrDefault(id))
                .Where(node => node is not null)
                // Stack order is represented by the group's persisted child order.
                .ToList();
        }

        /// <summary>
        /// Moves a node to newIndex in Group.Children and reapplies the stack, keeping existing
        /// node-to-node links where they still fit. The index is clamped to the list: with 3
        /// children an index of 5 becomes 2 and -1 becomes 0. Returns true when the node is already
        /// there, false for a plain or locked group, a null node or a node not in the list.
        /// </summary>
        internal Boolean MoveStackNode(NodeElement node, int newIndex)
        {
            if (!IsStackMode || IsLocked || node is null)
            {
                return false;
            }

            int oldIndex = Group.Children.IndexOf(node.Id);
            if (oldIndex < 0)
            {
                return false;
            }

            newIndex = Math.Clamp(newIndex, 0, Group.Children.Count - 1);
            if (oldIndex == newIndex)
            {
                return true;
            }

            Group.Children.RemoveAt(oldIndex);
            Group.Children.Insert(newIndex, node.Id);
            ApplyStackChanges(true);
            return true;
        }

        /// <summary>
        /// Moves one place toward the head; the first node or an unknown node gives false.
        /// </summary>
        internal Boolean MoveNodeUp(NodeElement node)
        {
            int index = Group.Children.IndexOf(node.Id);
            if (index <= 0)
            {
                return false;
            }

            return MoveStackNode(node, index - 1);
        }

        /// <summary>
        /// Moves one place toward the tail; the last node or an unknown node gives false.
        /// </summary>
        internal Boolean MoveNodeDown(NodeElement node)
        {
            int index = Group.Children.IndexOf(node.Id);
            if (index < 0 || index >= Group.Children.Count - 1)
            {
                return false;
            }

            return MoveStackNode(node, index + 1);
        }

        /// <summary>
        /// Index-based overload: resolves the id at oldIndex to a node and defers to the node
        /// overload, returning false for an index outside the list or an id with no node.
        /// </summary>
        internal Boolean MoveStackNode(int oldIndex, int newIndex)
        {
            if (!IsStackMode || IsLocked)
            {
                return false;
            }

            if (oldIndex < 0 || oldIndex >= Group.Children.Count)
            {
                return false;
            }

            int nodeId = Group.Children[oldIndex];
            if (!Graph.Source.TryGetValue(nodeId, out NodeElement? node))
            {
                return false;
            }

            return MoveStackNode(node, newIndex);
        }

        /// <summary>
        /// Inserts an outside node at insertIndex, clamped to 0..Count so Count appends at the
        /// tail. The node is rescaled to the compact stack size and laid out before insertion so
        /// the row measures it at that size. Plain or locked groups and null nodes return false.
        /// </summary>
        internal Boolean InsertNodeIntoStack(NodeElement node, int insertIndex)
        {
            if (!IsStackMode || IsLocked || node is null)
            {
                return false;
            }

            // A node can only be inserted into one stack at a time.
            if (Group.Children.Contains(node.Id))
            {
                return false;
            }

            insertIndex = Math.Clamp(insertIndex, 0, Group.Children.Count);
            node.Group = Id;
            node.Node.Group = Id;

            // Keep node on same size scale as current stack
            node.ApplyScale(NodeSize.SmallCompact);
            node.UpdateLayout();

            node.IsInStack = true;

            Group.Children.Insert(insertIndex, node.Id);
            ApplyStackChanges(true);
            // Raised after rewiring, so listeners see the node in its final place.
            node.RaiseMoveCompleted();
            return true;
        }

        /// <summary>
        /// Takes a node out of the stack: its connections are deleted first, then the row is laid
        /// out and rebuilt from scratch, so the former neighbours are linked together and the saved
        /// entry and exit reattach to the new ends. A node that was not dragged out is placed 20
        /// above the group's top-left corner; a dragged node keeps its position. Plain or locked
        /// groups and non-members return false.
        /// </summary>
        internal Boolean RemoveNodeFromStack(NodeElement node, Boolean isDragged = false)
        {
            if (!IsStackMode || IsLocked || node is null)
            {
                return false;
            }

            if (!Group.Children.Contains(node.Id))
            {
                return false;
            }

            // Only the connections linked to this node should be removed before
            // the remaining chain is reconnected.
            RemoveNodeConnections(node);

            // The id leaves Children before relayout so the row closes up behind it.
            Group.Children.Remove(node.Id);
            node.Group = 0;
            node.Node.Group = 0;
            node.IsInStack = false;

            ApplyStackChanges();

            if (!isDragged)
            {
                node.Position = new Float2(Position.X, Position.Y - 20);
            }

            node.UpdatePosition();
            node.UpdateHitbox();
            // By now the id is gone from Children, so this call resets the node's group fields
            // again and relays out the row once more.
            RemoveChildren(new[] { node });
            return true;
        }

        /// <summary>
        /// Deletes every connection with the node on either end; the matches are copied to an array
        /// first so deletions do not affect the enumeration.
        /// </summary>
        private void RemoveNodeConnections(NodeElement node)
        {
            ConnectionElement[] connectionsToRemove = Graph.Connections
                .Where(connection => connection.Connection.Parent.Parent.Id == node.Id ||
                                     connection.Connection.Target.Parent.Id == node.Id)
                .ToArray();

            foreach (ConnectionElement connection in connectionsToRemove)
            {
                Graph.DeleteConnection(connection);
            }
        }

        /// <summary>
        /// Rebuilds the stack's connections from scratch; reorder paths use the private overload
        /// with preserveConnections set.
        /// </summary>
        internal void ApplyStackChanges()
        {
            ApplyStackChanges(preserveConnections: false);
        }

        /// <summary>
        /// Shared step after any change to a stack's membership or order. The current endpoints are
        /// saved first, because RefreshNodeStack overwrites the cached first and last nodes. After
        /// relayout and a canvas layout pass, connections are either patched or deleted and
        /// recreated, then redrawn, and the project is marked modified.
        /// </summary>
        private void ApplyStackChanges(Boolean preserveConnections)
        {
            PortElement previousEntryPort = FromPortElement;
            PortElement previousExitPort = ToPortElement;
            NodeElement previousFirstNode = LeftMostNodeInStack;
            NodeElement? previousLastNode = RightMostNodeInStack;

            // The exit port is taken from the old last node's connection to a node outside the
            // stack; with no such connection previousExitPort becomes null and no exit link is
            // made.
            if (preserveConnections && previousLastNode is not null)
            {
                // Node-to-node connections should survive smooth-drag reordering,
                // but the outside terminal exit connection should stay attached
                // to the persisted last-stack-node reference.
                HashSet<int> stackNodeIds = GetOrderedStackNodes().Select(n => n.Id).ToHashSet();

                ConnectionElement? staleExit = Graph.Connections
                    .FirstOrDefault(c => c.Connection?.Target != null &&
                                         c.Connection.Parent != null &&
                                         c.Pairing.FromNode.Id == previousLastNode.Id &&
                                         !stackNodeIds.Contains(c.Pairing.ToNode.Id));

                previousExitPort = staleExit?.Pairing.ToPort;
            }

            RefreshNodeStack();
            // Layout runs on the whole canvas so the positions and sizes set by RefreshNodeStack
            // are measured before connections are created.
            Graph.GraphCanvas.UpdateLayout();

            if (preserveConnections)
            {
                UpdateReorderedStackConnections(
                    previousEntryPort,
                    previousExitPort,
                    previousFirstNode,
                    previousLastNode);
            }
            else
            {
                RebuildStackConnections(
                    previousEntryPort,
                    previousExitPort,
                    previousFirstNode,
                    previousLastNode);
            }

            Graph.RedrawConnections();
            ProjectSession.MarkModified();
        }

        /// <summary>
        /// Tallest ActualHeight among all graph nodes whose Group equals this Id, never less than
        /// 64. It scans Graph.Source rather than Group.Children, so membership is read from the
        /// nodes' own Group field.
        /// </summary>
        internal float GetMaxNodeHeight()
        {
            float max = 64;

            foreach (NodeElement node in O.Graph.Source.Values)
            {
                if (node.Group == this.Id && node.ActualHeight > max)
                {
                    max = (float)node.ActualHeight;
                }
            }

            return max;
        }

        /// <summary>
        /// Recalculates the stack group size and lays nodes out left-to-right.
        /// Node connections are intentionally handled by ApplyStackChanges /
        /// RebuildStackConnections so insertion and deletion can properly duplicate
        /// and remove endpoint connections.
        /// </summary>
        internal void RefreshNodeStack()
        {
            if (!IsStackMode)
            {
                return;
            }

            // Stacks always use Compact padding, 15 left and 4 top. An empty stack falls back to
            // its minimum size and forgets its end nodes.
            NodeStackPadding = NodeStackPadding.Compact;
            List<NodeElement> nodes = GetOrderedStackNodes();
            // Start with no size if we have no order (no nodes)
            if (nodes.Count == 0)
            {
                Width = MinWidth;
                Height = MinHeight;
                Group.Size = new Float2((float)Width, (float)Height);
                LeftMostNodeInStack = null;
                RightMostNodeInStack = null;
                HideStackInsertionMarker();
                Graph.Refresh();
                return;
            }

            // Start at the horizontal and vertical start of the stack (includes some padding)
            double x = Position.X + StackLeftPadding;
            double y = Position.Y + StackTopPadding;

            double maxHeight = 0;
            // Example: Position.X 100 and two nodes 80 and 60 wide give x 115, then 198, then 261,
            // each step adding the width plus the spacing of 3.
            x = SpaceNodeInStack(nodes, x, y, ref maxHeight);

            // Continuing that example, Width is 261 - 100 + 15 = 176; Height is the tallest node
            // plus 4 above and below, e.g. 58 for a row 50 high.
            Width = (x - Position.X) + StackLeftPadding;
            Height = maxHeight + (StackTopPadding * 2);
            // 20 padding included for some reason
            double modifautor = this.NodeStackPadding == NodeStackPadding.Normal ? 20 : 0;
            // Because padding was set to Compact above, the extra term adds 0 here, so the model
            // size equals the element size.
            Group.Size = new Float2((double)(float)Width, (float)Height + modifautor);
            // The cached ends now follow the new order; ApplyStackChanges saved the old ones
            // before calling this.
            LeftMostNodeInStack = nodes.First();
            RightMostNodeInStack = nodes.Last();
            GetGroupBounds();
            HideStackInsertionMarker();
            Graph.Refresh();
        }

        /// <summary>
        /// Places each node at x along one row at height y, forcing the compact scale and a layout
        /// pass so the measured size matches what is drawn. Returns the x after the last node plus
        /// one spacing, and raises maxHeight to the tallest node.
        /// </summary>
        internal double SpaceNodeInStack(List<NodeElement> nodes, double x, double y, ref double maxHeight)
        {
            foreach (NodeElement node in nodes)
            {
                node.ApplyScale(NodeSize.SmallCompact);
                node.UpdateLayout();
                node.IsInStack = true;

                // Node headers/ports can lag layout, so fall back to Width/Height
                // only when ActualWidth/ActualHeight are not available yet.
                double actualWidth = node.ActualWidth;
                if (actualWidth <= 0 || double.IsNaN(actualWidth))
                {
                    actualWidth = node.Width;
                }

                double actualHeight = node.ActualHeight;
                if (actualHeight <= 0 || double.IsNaN(actualHeight))
                {
                    actualHeight = node.Height;
                }

                WPF.SetCanvasPosition(node, x, y);
                node.Position = new Float2((float)x, (float)y);
                node.UpdatePosition();
                node.UpdateHitbox();

                // StackSpacing creates the network graph style gap between node headers.
                x += actualWidth + StackSpacing;
                maxHeight = Math.Max(maxHeight, actualHeight);
            }
            return x;
        }

        /// <summary>
        /// Patches connections after a reorder or an append instead of deleting everything. It
        /// lists the links required between neighbours, deletes internal links no longer required,
        /// deletes the old entry or exit link if the head or tail changed, then creates only what
        /// is missing. Example: A,B,C reordered to B,A,C needs B to A and A to C, so A to B and B
        /// to C are deleted, entry to A becomes entry to B, and C keeps its exit link.
        /// </summary>
        private void UpdateReorderedStackConnections(
            PortElement entryPort,
            PortElement exitPort,
            NodeElement previousFirstNode,
            NodeElement previousLastNode)
        {
            List<NodeElement> nodes = GetOrderedStackNodes();

            // An empty stack has nothing to patch, so it falls through to the full rebuild, which
            // clears the cached endpoints.
            if (nodes.Count == 0)
            {
                RebuildStackConnections(entryPort, exitPort, previousFirstNode, previousLastNode);
                return;
            }

            HashSet<int> nodeIds = nodes.Select(n => n.Id).ToHashSet();

            var required = new List<(PortElement Out, PortElement In)>();

            for (int i = 0; i < nodes.Count - 1; i++)
            {
                PortElement output = nodes[i].Ports.FirstOrDefault(p => p.Port.Type.HasFlag(PortType.Out));
                PortElement input = nodes[i + 1].Ports.FirstOrDefault(p => p.Port.Type.HasFlag(PortType.In));

                if (output is not null && input is not null)
                {
                    required.Add((output, input));
                }
            }

            NodeElement firstNode = nodes.First();
            NodeElement lastNode = nodes.Last();

            PortElement firstInput = firstNode.Ports.FirstOrDefault(p => p.Port.Type.HasFlag(PortType.In));
            PortElement lastOutput = lastNode.Ports.FirstOrDefault(p => p.Port.Type.HasFlag(PortType.Out));

            // Only links with both ends inside the stack are candidates here; links to outside
            // nodes are handled by the entry and exit checks below.
            List<ConnectionElement> connectionsToRemove = Graph.Connections
                .Where(c => nodeIds.Contains(c.Pairing.FromNode.Id) &&
                            nodeIds.Contains(c.Pairing.ToNode.Id) &&
                            !required.Any(p => MatchesStackConnection(c, p.Out, p.In)))
                .ToList();

            if (entryPort is not null &&
                previousFirstNode is not null &&
                previousFirstNode.Id != firstNode.Id)
            {
                PortElement oldInput = previousFirstNode.Ports
                    .FirstOrDefault(p => p.Port.Type.HasFlag(PortType.In));

                if (oldInput is not null)
                {
                    connectionsToRemove.AddRange(
                        Graph.Connections.Where(c => MatchesStackConnection(c, entryPort, oldInput)));
                }
            }

            if (exitPort is not null &&
                previousLastNode is not null &&
                previousLastNode.Id != lastNode.Id)
            {
                PortElement oldOutput = previousLastNode.Ports
                    .FirstOrDefault(p => p.Port.Type.HasFlag(PortType.Out));

                if (oldOutput is not null)
                {
                    connectionsToRemove.AddRange(
                        Graph.Connections.Where(c => MatchesStackConnection(c, oldOutput, exitPort)));
                }
            }

            foreach (ConnectionElement connection in connectionsToRemove.Distinct().ToArray())
            {
                Graph.DeleteConnection(connection);
            }

            // Links are created only where missing, so a second pass with the same order creates
            // nothing new.
            if (entryPort is not null && firstInput is not null && !HasStackConnection(entryPort, firstInput))
            {
                ConnectEntryToFirstNode(entryPort, firstNode);
            }

            foreach ((PortElement output, PortElement input) in required)
            {
                if (!HasStackConnection(output, input))
                {
                    Graph.CreateConnection(output.ParentNode, output, input.ParentNode, input);
                }
            }

            if (exitPort is not null && lastOutput is not null && !HasStackConnection(lastOutput, exitPort))
            {
                ConnectLastNodeToExit(exitPort, lastNode);
            }

            // The caches are set before UpdateStackEntryPoint, which rereads the entry and exit
            // ports from the connections just made.
            LeftMostNodeInStack = firstNode;
            RightMostNodeInStack = lastNode;
            UpdateStackEntryPoint();

            NodeElement firstAfter = GetOrderedStackNodes().First();

            // When the head of the stack changes, the new first node has its outputs invalidated and
            // is built again so it picks up its new upstream input.
            if (previousFirstNode is not null && previousFirstNode.Id != firstAfter.Id)
            {
                firstAfter.Node.InvalidateNode();
                firstAfter.Node.SafelyBuildNode();
            }
        }

        /// <summary>
        /// True when the connection runs from the from port to the to port. In the connections
        /// matched here the output side is stored as Target and the input side as Parent, so from
        /// is compared with Target and to with Parent, by node id and port name.
        /// </summary>
        private static Boolean MatchesStackConnection(ConnectionElement connection, PortElement from, PortElement to)
        {
            return connection.Connection?.Target is not null &&
                   connection.Connection.Parent is not null &&
                   connection.Connection.TargetNodeId() == from.ParentNode.Id &&
                   connection.Connection.ParentId() == to.ParentNode.Id &&
                   connection.Connection.Target.Name == from.Port.Name &&
                   connection.Connection.Parent.Name == to.Port.Name;
        }

        /// <summary>
        /// Used to avoid creating a link that already exists.
        /// </summary>
        private Boolean HasStackConnection(PortElement from, PortElement to)
        {
            return Graph.Connections.Any(c => MatchesStackConnection(c, from, to));
        }

        /// <summary>
        /// Full rebuild: deletes the stack's internal links and the old entry and exit links, then
        /// reconnects entry, neighbours left to right, and exit for the current order. With no
        /// nodes left it clears all cached endpoints instead.
        /// </summary>
        private void RebuildStackConnections(
            PortElement entryPort,
            PortElement exitPort,
            NodeElement previousFirstNode,
            NodeElement previousLastNode)
        {
            List<NodeElement> nodes = GetOrderedStackNodes();

            // Remove every stale entry/backbone/exit connection before the new
            // left-to-right snapshot is reconnected.
            RemoveExistingStackConnections(nodes, previousFirstNode, previousLastNode);

            // No stack children left, so the persisted endpoint references are stale.
            if (nodes.Count == 0)
            {
                LeftMostNodeInStack = null;
                RightMostNodeInStack = null;
                FromPortElement = null;
                ToPortElement = null;
                return;
            }

            ConnectEntryToFirstNode(entryPort, nodes.First());
            ConnectStackNodesLeftToRight(nodes);
            ConnectLastNodeToExit(exitPort, nodes.Last());

            LeftMostNodeInStack = nodes.First();
            RightMostNodeInStack = nodes.Last();
            UpdateStackEntryPoint();
        }

        /// <summary>
        /// Deletes links whose two ends are both among the current nodes or the previous first or
        /// last node, which also covers links to a node that just left the stack. It then deletes
        /// the connection on the previous first node's In port and the first connection leaving the
        /// previous last node, so old entry and exit links do not stay behind.
        /// </summary>
        private void RemoveExistingStackConnections(
            List<NodeElement> nodes,
            NodeElement previousFirstNode,
            NodeElement previousLastNode)
        {
            HashSet<int> nodeIds = nodes.Select(n => n.Id).ToHashSet();

            if (previousFirstNode is not null)
            {
                nodeIds.Add(previousFirstNode.Id);
            }

            if (previousLastNode is not null)
            {
                nodeIds.Add(previousLastNode.Id);
            }

            ConnectionElement[] connectionsToRemove = Graph.Connections
                .Where(connection => nodeIds.Contains(connection.Connection.Parent.Parent.Id) &&
                                     nodeIds.Contains(connection.Connection.Target.Parent.Id))
                .ToArray();

            foreach (ConnectionElement connection in connectionsToRemove)
            {
                Graph.DeleteConnection(connection);
            }

            PortElement previousFirstInput = previousFirstNode?.GetPort("In");
            if (previousFirstInput is not null && previousFirstInput.IsConnected)
            {
                ConnectionElement entryConnection = Graph.Connections
                    .FirstOrDefault(x => x.Connection == previousFirstInput.Port.Connection);

                if (entryConnection is not null)
                {
                    Graph.DeleteConnection(entryConnection);
                }
            }

            PortElement previousLastOutput = previousLastNode?.GetPort("Out");
            if (previousLastOutput is not null)
            {
                ConnectionElement exitConnection = Graph.Connections.FirstOrDefault(
                    x => x.Connection.TargetNodeId() == previousLastOutput.ParentNode.Id);

                if (exitConnection is not null)
                {
                    Graph.DeleteConnection(exitConnection);
                }
            }
        }

        /// <summary>
        /// Links the entry port to the first node's first input and tags the link as entering this
        /// group: Group 0, Group2 this Id, GroupEnter set. No link is made when either argument is
        /// null or the node has no input.
        /// </summary>
        private void ConnectEntryToFirstNode(
            PortElement entryPort,
            NodeElement firstNode)
        {
            if (entryPort is null || firstNode is null)
            {
                return;
            }

            PortElement inputPort = firstNode.Ports.FirstOrDefault(port => port.Port.Type.HasFlag(PortType.In));
            if (inputPort is null)
            {
                return;
            }

            Graph.CreateConnection(entryPort.ParentNode, entryPort, firstNode, inputPort);

            // The link just made is found by node ids, taking the first connection from the entry
            // port's node into the first node.
            ConnectionElement entryConnection = Graph.Connections.FirstOrDefault(x =>
                x.Connection.GrandParent.Id == inputPort.ParentNode.Id &&
                x.Connection.TargetNode().Id == entryPort.ParentNode.Id);

            if (entryConnection is not null)
            {
                entryConnection.Group = 0;
                entryConnection.Group2 = Id;
                entryConnection.GroupEnter = true;
                entryConnection.GroupExit = false;
            }
        }

        /// <summary>
        /// Connects each node's first output to the next node's first input; a pair missing either
        /// port is skipped, leaving a gap in the chain.
        /// </summary>
        private void ConnectStackNodesLeftToRight(List<NodeElement> nodes)
        {
            for (int i = 0; i < nodes.Count - 1; i++)
            {
                NodeElement fromNode = nodes[i];
                NodeElement toNode = nodes[i + 1];
                PortElement outputPort = fromNode.Ports.FirstOrDefault(port => port.Port.Type.HasFlag(PortType.Out));
                PortElement inputPort = toNode.Ports.FirstOrDefault(port => port.Port.Type.HasFlag(PortType.In));

                if (outputPort is not null && inputPort is not null)
                {
                    Graph.CreateConnection(fromNode, outputPort, toNode, inputPort);
                }
            }
        }

        /// <summary>
        /// Links the last node's first output to the exit port and tags it as leaving this group.
        /// GroupEnter is also set when the receiving node belongs to another group, whose Id goes
        /// into Group2.
        /// </summary>
        private void ConnectLastNodeToExit(
            PortElement exitPort,
            NodeElement lastNode)
        {
            if (exitPort is null || lastNode is null)
            {
                return;
            }

            PortElement outputPort = lastNode.Ports.FirstOrDefault(port => port.Port.Type.HasFlag(PortType.Out));
            if (outputPort is null)
            {
                return;
            }

            Graph.CreateConnection(lastNode, outputPort, exitPort.ParentNode, exitPort);

            ConnectionElement exitConnection = Graph.Connections.FirstOrDefault(x => MatchesStackConnection(x, outputPort, exitPort));

            if (exitConnection is not null)
            {
                exitConnection.Group = Id;
                exitConnection.Group2 = exitPort.ParentNode.Group;
                exitConnection.GroupExit = true;
                exitConnection.GroupEnter = exitConnection.Group2 != 0;
            }
        }

        /// <summary>
        /// Finds the outside ports the stack hangs between. The entry is the first connection whose
        /// Parent node is the first stack node and whose Parent port is Promoted; FromPortElement
        /// is the port named like its Target on the Target node. The exit is the first connection
        /// whose Target node is the last stack node; ToPortElement is the port named like its
        /// Parent on the Parent node. Either stays null when no connection or node is found.
        /// </summary>
        internal void UpdateStackEntryPoint()
        {
            FromPortElement = null;
            ToPortElement = null;

            List<NodeElement> nodes = GetOrderedStackNodes();
            if (nodes.Count == 0)
            {
                return;
            }

            NodeElement firstNode = nodes.First();
            NodeElement lastNode = nodes.Last();

            // The first child should have an entry connection
            ConnectionElement
                entryConnection = Graph.Connections
                    .FirstOrDefault(x => x.Connection.ParentId() == firstNode.Id && x.Connection.Parent.Type.HasFlag(PortType.Promoted));

            if (entryConnection is not null)
            {
                int targetNodeId = entryConnection.Connection.TargetNodeId();
                string fromPortName = entryConnection.Connection.Target.Name;

                if (Graph.Source.TryGetValue(targetNodeId, out NodeElement targetNode))
                {
                    FromPortElement = targetNode.Ports.FirstOrDefault(x => x.Port.Name == fromPortName);
                }
            }

            ConnectionElement exitConnection = Graph.Connections.FirstOrDefault(x => x.Connection.TargetNodeId() == lastNode.Id);
            if (exitConnection is not null)
            {
                int parentNodeId = exitConnection.Connection.ParentId();
                string toPortName = exitConnection.Connection.Parent.Name;

                if (Graph.Source.TryGetValue(parentNodeId, out NodeElement parentNode))
                {
                    ToPortElement = parentNode.Ports.FirstOrDefault(x => x.Port.Name == toPortName);
                }
            }
        }

        internal NodeElement GetLeftMostNode()
        {
            return GetOrderedStackNodes().FirstOrDefault();
        }

        internal NodeElement GetRightMostNode()
        {
            return GetOrderedStackNodes().LastOrDefault();
        }

        /// <summary>
        /// Width used for marker placement: ActualWidth once laid out, else a positive non-NaN
        /// Width, else MinWidth.
        /// </summary>
        private static double GetStackNodeWidth(NodeElement node)
        {
            if (node.ActualWidth > 0)
            {
                return node.ActualWidth;
            }

            if (!double.IsNaN(node.Width) && node.Width > 0)
            {
                return node.Width;
            }

            return node.MinWidth;
        }

        /// <summary>
        /// Same fallback order as the width: ActualHeight, then a positive non-NaN Height, then
        /// MinHeight.
        /// </summary>
        private static double GetStackNodeHeight(NodeElement node)
        {
            if (node.ActualHeight > 0)
            {
                return node.ActualHeight;
            }

            if (!double.IsNaN(node.Height) && node.Height > 0)
            {
                return node.Height;
            }

            return node.MinHeight;
        }

        /// <summary>
        /// Maps a drop point to an index by screen position rather than by Children order: nodes
        /// are sorted by X and the index of the first node whose midpoint lies right of the point
        /// is returned, or Count when none does. Example: nodes at 0 (width 80) and 83 (width 60)
        /// have midpoints 40 and 113, so x 90 gives 1 and x 150 gives 2.
        /// </summary>
        internal int GetStackInsertIndex(Point position)
        {
            List<NodeElement> orderedNodes = Group.Children
                .Select(id => Graph.Source.GetValueOrDefault(id))
                .Where(node => node is not null)
                .OrderBy(node => node.Position.X)
                .ToList();

            for (int i = 0; i < orderedNodes.Count; i++)
            {
                NodeElement node = orderedNodes[i];

                double width = node.ActualWidth > 0 ? node.ActualWidth : node.Width;

                double midpoint = node.Position.X + (width / 2);

                if (position.X < midpoint)
                {
                    return i;
                }
            }

            return orderedNodes.Count;
        }

        /// <summary>
        /// Stack members resolved from Children in list order; unlike GetOrderedStackNodes it does
        /// not check the mode.
        /// </summary>
        private List<NodeElement> GetStackChildrenNodeElements()
        {
            return Group.Children
                .Select(id => Graph.Source.GetValueOrDefault(id))
                .Where(node => node is not null)
                .ToList();
        }

        /// <summary>
        /// Creates the marker once and adds it to the graph canvas above other content; it ignores
        /// hit testing so it cannot take the mouse or a drop away from the node beneath. It starts
        /// collapsed.
        /// </summary>
        private void EnsureStackInsertionMarker()
        {
            if (_stackInsertionMarker is not null)
            {
                return;
            }

            _stackInsertionMarker = new Border
            {
                Width = StackInsertionMarkerWidth,
                CornerRadius = new CornerRadius(2),
                Background = FindResource("Yellow4") as SolidColorBrush,
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed
            };

            Canvas.SetZIndex(_stackInsertionMarker, 10000);
            Graph.GraphCanvas.Children.Add(_stackInsertionMarker);
        }

        /// <summary>
        /// Shows a vertical drop guide beside the stack nodes during
        /// node reorder or group insert operations.
        /// </summary>
        internal void ShowStackInsertionMarker(int insertIndex, NodeElement draggedNode, global::StackInsertionMarkerType type = global::StackInsertionMarkerType.Rearrange)
        {
            // Places the guide for insertIndex among the other members sorted by X, leaving out
            // the dragged node itself. Insert uses the Green4 brush and Rearrange uses Yellow4.
            // Its top matches the highest-placed member and its height the tallest member.
            if (!IsStackMode || draggedNode is null)
            {
                return;
            }

            EnsureStackInsertionMarker();
            _stackInsertionMarker.Background = FindResource(type ==
                                                            global::StackInsertionMarkerType.Insert
                                                                ? "Green4"
                                                                : "Yellow4") as SolidColorBrush;

            List<NodeElement> orderedNodes = Group.Children
                .Select(id => Graph.Source.GetValueOrDefault(id))
                .Where(node => node is not null && !ReferenceEquals(node, draggedNode))
                .OrderBy(node => node.Position.X)
                .ToList();

            double x;
            double y;
            double height;

            // With no other members the guide goes at a fixed offset from the group's corner, as
            // tall as the dragged node.
            if (orderedNodes.Count == 0)
            {
                x = Position.X + 20;   // roughly where first child starts
                y = Position.Y + 40;   // aligned to node row area
                height = GetStackNodeHeight(draggedNode);
            }
            else
            {
                insertIndex = Math.Clamp(insertIndex, 0, orderedNodes.Count);

                y = orderedNodes.Min(node => node.Position.Y);
                height = orderedNodes.Max(node => GetStackNodeHeight(node));

                // Index 0 puts the guide just left of the first node, Count just right of the
                // last, and anything else just left of the node at that index, each 4 away from
                // the node edge.
                if (insertIndex == 0)
                {
                    x = orderedNodes.First().Position.X - StackInsertionMarkerGap;
                }
                else if (insertIndex == orderedNodes.Count)
                {
                    NodeElement lastNode = orderedNodes.Last();
                    x = lastNode.Position.X + GetStackNodeWidth(lastNode) + StackInsertionMarkerGap;
                }
                else
                {
                    x = orderedNodes[insertIndex].Position.X - StackInsertionMarkerGap;
                }
            }

            _stackInsertionMarker.Height = height;
            // Subtracting half the width centres the 4-wide guide on x.
            Canvas.SetLeft(_stackInsertionMarker, x - (StackInsertionMarkerWidth / 2));
            Canvas.SetTop(_stackInsertionMarker, y);
            _stackInsertionMarker.Visibility = Visibility.Visible;
        }

        internal void HideStackInsertionMarker()
        {
            if (_stackInsertionMarker is null)
            {
                return;
            } 

            _stackInsertionMarker.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Dissolves the stack back into free nodes: clears stack flags and group ids, lays the
        /// nodes out in a row at normal scale, removes their portal ports, moves the outside
        /// receiver to the right, shows connections between restored nodes, then empties Children
        /// and every cached endpoint. Plain groups and empty stacks are left alone.
        /// </summary>
        internal void RestoreStackNodes()
        {
            if (!IsStackMode)
            {
                return;
            }

            List<NodeElement> restoredNodes = GetStackChildrenNodeElements();
            if (restoredNodes.Count == 0)
            {
                return;
            }

            double x = Position.X + 20;
            double y = Position.Y + 40;
            // Scale and layout are reset in a separate first pass so the widths read in the second
            // pass are the unstacked sizes.
            foreach (NodeElement node in restoredNodes)
            {
                node.IsInStack = false;
                node.DetermineScale();
                node.UpdateLayout();
                node.Group = 0;
                node.Node.Group = 0;
            }

            foreach (NodeElement node in restoredNodes)
            {
                double actualWidth = node.ActualWidth;

                if (actualWidth <= 0 || double.IsNaN(actualWidth))
                {
                    actualWidth = node.Width;
                }

                WPF.SetCanvasPosition(node, x, y);
                node.Position = new Float2((float)x, (float)y);
                node.UpdatePosition();
                node.UpdateHitbox();

                // Each node starts 20 after the previous one's right edge.
                x += actualWidth + 20;

                foreach (PortElement port in node.Ports
                    .Where(c => c.Port.PortalState == PortalState.Entry || c.Port.PortalState == PortalState.Exit)
                    .ToArray())
                {
                    O.Graph.RemovePortal(port);
                }
            }

            // The exit port's node moves to 20 past the end of the row, keeping its own Y.
            if (ToPortElement is not null)
            {
                NodeElement rightAnchor = ToPortElement.ParentNode;
                double anchorX = x + 20;

                Float2 anchorPosition = new Float2(
                    (float)anchorX,
                    rightAnchor.Position.Y);

                WPF.SetCanvasPosition(rightAnchor, anchorPosition);
                rightAnchor.Position = anchorPosition;
                rightAnchor.UpdatePosition();
                rightAnchor.UpdateHitbox();
            }

            // Spread restored nodes apart
            SpaceNodesHorizontally(restoredNodes, 100);

            // If the last node has an exit connection,
            // move the right anchor node to the new location
            ConnectionElement exitConnection = O.Graph.Connections.FirstOrDefault(c => c.Connection.TargetNode() == RightMostNodeInStack.Node);
            // RightMostNodeInStack still refers to the last stack node here, since the cached ends
            // are cleared only at the end; the node on the input side of its outgoing connection
            // is moved to 300 right of it.
            NodeElement rightAnk = (exitConnection != null) ? ElementHelper.NodeElement(exitConnection.Connection.GrandParent) : null;
            rightAnk?.UpdatePosition(new Float2(RightMostNodeInStack.Position.X + 300, rightAnk.Position.Y), true);

            // Make all connections visible again
            for (int i = 0; i < Graph.Connections.Count; i++)
            {
                ConnectionElement connection = Graph.Connections[i];

                // Only connections with both ends among the restored nodes are made visible; links
                // to outside nodes keep their current visibility.
                if (!restoredNodes.Contains(connection.Pairing.FromNode) ||
                    !restoredNodes.Contains(connection.Pairing.ToNode))
                {
                    continue;
                }

                connection.Visibility = Visibility.Visible;
            }

            // Only update the right-side receiver if it is part of a stack.
            if (rightAnk is not null)
            {
                // If that receiver sits in a stack, that stack's group is relaid out because one
                // of its nodes moved.
                if (rightAnk.IsInStack)
                {
                    GroupElement rightAnchorGroup = O.Graph.Groups.FirstOrDefault(x => x.Id == rightAnk.Group);
                    if (rightAnchorGroup is not null)
                    {
                        rightAnchorGroup.UpdateLayout();
                        rightAnchorGroup.RefreshNodeStack();
                    }

                }
            }

            // Children is emptied last, after every step above has read the former members and end
            // references.
            Group.Children.Clear();
            LeftMostNodeInStack = null;
            RightMostNodeInStack = null;
            FromPortElement = null;
            ToPortElement = null;
            HideStackInsertionMarker();
            Graph.RedrawConnections();
        }

        /// <summary>
        /// Spreads nodes apart by adding i times the spacing to each one's X in left-to-right
        /// order, so every gap grows by the spacing. Example with spacing 100: nodes at 0, 100 and
        /// 200 end at 0, 200 and 400. Both the element and its model get the new position.
        /// </summary>
        public void SpaceNodesHorizontally(IEnumerable<NodeElement> nodes, float horizontalSpacing)
        {
            var ordered = nodes.OrderBy(x => x.Position.X).ToList();

            for (int i = 0; i < ordered.Count; i++)
            {
                NodeElement node = ordered[i];

                float xOffset = horizontalSpacing * i;

                var newPosition = new Float2(node.Position.X + xOffset, node.Position.Y);

                node.Node.Position = newPosition;

                node.Position = newPosition;
                node.UpdatePosition();
                WPF.SetCanvasPosition(node, newPosition);
            }
        }
    }
}
