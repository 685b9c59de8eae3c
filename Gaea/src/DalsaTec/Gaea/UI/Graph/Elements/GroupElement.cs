/*
 * Draws one group frame on the graph canvas and keeps it in step with its Group model, the graph
 * control, and the nodes and notes assigned to it. Pressing the mouse records the start position
 * and the set of children; each later UpdatePosition moves those children by the same offset,
 * re-registers the affected connections and recomputes the content bounds. Resize thumbs grow or
 * shrink the frame but never below those bounds. A context menu built in code handles rename,
 * lock, colour, icon and tab conversion. A deferred portal menu offers connections to the
 * children's ports. AddChildren and RemoveChildren keep Group.Elements and each member's and
 * connection's group ids consistent.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.UI.Controls;
using DalsaTec.Gaea.UI.Utilities;
using System.Windows.Input;
using System;
using System.Windows.Threading;
using System.Windows.Media;

namespace DalsaTec.Gaea.UI.Graph.Elements;

/// <summary>
/// Most user actions write to both the Group model and the matching dependency property, so the
/// saved model and the visible frame stay in agreement.
/// </summary>
public class GroupElement : Element
{
    /// <summary>
    /// Handler type for OnGroupCollapsed; the argument is the group that raised it.
    /// </summary>
    public delegate void GroupCollapsed(GroupElement groupElement);
    public delegate void GroupUnCollapsed(GroupElement groupElement);
    public delegate void SizeChangedHandler(GroupElement groupElement);

    #region DependencyProperties

    public static readonly DependencyProperty StateProperty = DependencyProperty.Register(nameof(State), typeof(GroupState), typeof(GroupElement), new PropertyMetadata(GroupState.None));
    public static readonly DependencyProperty GroupTitleProperty = DependencyProperty.Register(nameof(GroupTitle), typeof(string), typeof(GroupElement), new PropertyMetadata(null));
    /// <summary>
    /// The Width and Height declared below hide the inherited FrameworkElement members rather than
    /// override them, so code that holds this control as a FrameworkElement reads the layout size,
    /// not these values.
    /// </summary>
    public static readonly DependencyProperty WidthProperty = DependencyProperty.Register(nameof(Width), typeof(double), typeof(GroupElement), new PropertyMetadata(3.0));
    public static readonly DependencyProperty IsLockedProperty = DependencyProperty.Register(nameof(IsLocked), typeof(bool), typeof(GroupElement), new PropertyMetadata(false));
    public static readonly DependencyProperty HeightProperty = DependencyProperty.Register(nameof(Height), typeof(double), typeof(GroupElement), new PropertyMetadata(3.0));
    public static readonly DependencyProperty CollapsedProperty = DependencyProperty.Register(nameof(Collapsed), typeof(bool), typeof(GroupElement), new PropertyMetadata(false));
    public static readonly DependencyProperty IsSmallSizeProperty = DependencyProperty.Register(nameof(IsSmallSize), typeof(bool), typeof(GroupElement), new PropertyMetadata(false));
    public static readonly DependencyProperty InBoundsProperty = DependencyProperty.Register(nameof(InBounds), typeof(bool), typeof(GroupElement), new PropertyMetadata(false));
    public static readonly DependencyProperty OutBoundsProperty = DependencyProperty.Register(nameof(OutBounds), typeof(bool), typeof(GroupElement), new PropertyMetadata(false));
    
    #endregion

    /// <summary>
    /// The model this element shows and edits; Locked, Collapsed, Size, Position, Color, Icon and
    /// Index are written back to it.
    /// </summary>
    internal Group Group;
    /// <summary>
    /// The owning graph control, used for the node dictionary, notes, connections, selection and
    /// refresh calls.
    /// </summary>
    internal GraphControl Graph;

    public TextBlock TxbGroupTitle;
    public Thumb ResizeThumb, ResizeThumb_Left;
    public IconX TxbGroupIcon;
    public MenuItem MainMenuItem;

    public IconX TxbHeaderGroupIcon;

    internal MenuItem MiLock;
    internal MenuItem MiColor;
    internal MenuItem MiIcon;
    internal MenuItem MiGroupToTab;
    internal MenuItem MiRename;
    internal Border HitRect;

    public GroupState State
    {
        get { return (GroupState)GetValue(StateProperty); }
        set { SetValue(StateProperty, value); }
    }

    public string GroupTitle
    {
        get { return (string)GetValue(GroupTitleProperty); }
        set { SetValue(GroupTitleProperty, value); }
    }

    public bool IsLocked
    {
        get { return (bool)GetValue(IsLockedProperty); }
        set { SetValue(IsLockedProperty, value); }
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
        // Bindings, styles and animations call SetValue directly and skip this setter, so the
        // collapse events fire only on assignment through this property, and they fire on every
        // assignment even when the value is unchanged.
        set
        {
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

    /// <summary>
    /// Read-only alias of Collapsed that never raises the collapse events.
    /// </summary>
    public bool IsCollapsed
    {
        get { return Collapsed; }
    }

    public bool IsSmallSize
    {
        get { return (bool)GetValue(IsSmallSizeProperty); }
        set { SetValue(IsSmallSizeProperty, value); }
    }

    #region Is in out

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

    #endregion

    public string DisplayName
    {
        get { return displayName; }
        set { displayName = value; }
    }

    const string defaultColor = "Swatch-Gray";
    const string defaultGroupName = "Group";

    /// <summary>
    /// Snapshot of the nodes and notes to drag with the group, taken by GetMovables on mouse down;
    /// null until the first press, in which case UpdateChildrenPosition moves nothing.
    /// </summary>
    Element[] Movables;

    /// <summary>
    /// Group position at the last child move; the gap from Position to this value is the offset
    /// applied to every child.
    /// </summary>
    internal Float2 previousPosition;
    /// <summary>
    /// Size of the children's bounding box plus padding, the smallest size the resize thumbs allow;
    /// zero when no child is found.
    /// </summary>
    internal Float2 Bounds;

    /// <summary>
    /// Padding added to both dimensions of the content box so the frame does not fit its children
    /// exactly.
    /// </summary>
    internal double ElementsPadding = ElementHelper.snapSize * 6;

    /// <summary>
    /// Edges of the children's bounding box from the last GetGroupBounds call; they stay at
    /// float.MaxValue and float.MinValue when the group has no child on the graph.
    /// </summary>
    internal float left;
    internal float top;
    internal float right;
    internal float bottom;

    static GroupElement()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(GroupElement), new FrameworkPropertyMetadata(typeof(GroupElement)));
    }

    public override ElementType Type
    {
        get
        {
            return ElementType.Group;
        }
    }

    /// <summary>
    /// Locking is read straight from the model, so it reflects the state even if IsLocked has not
    /// been set yet.
    /// </summary>
    public override bool Locked
    {
        get
        {
            return Group.Lock;
        }
    }

    /// <summary>
    /// Position and children are captured before base handling starts the drag, so the first
    /// UpdatePosition of the drag moves the children by the drag offset alone.
    /// </summary>
    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {            
        previousPosition = Position;
        GetMovables();
        base.OnPreviewMouseLeftButtonDown(e);
    }

    /// <summary>
    /// Membership is read from each element's own Group field, not from Group.Elements, and only
    /// nodes and notes are collected.
    /// </summary>
    internal void GetMovables()
    {
        var result = new List<Element>();
        result.AddRange(Graph.Source.Values.Where(x => x.Group == Id));
        result.AddRange(Graph.Notes.Where(x => x.Group == Id));

        Movables = [.. result];
    }


    /// <summary>
    /// Order matters: the model gets the new position first, the children follow by the offset
    /// since previousPosition, then the bounds are measured from the moved children.
    /// </summary>
    public override void UpdatePosition()
    {
        Group.Position = Position;
        UpdateChildrenPosition();
        GetGroupBounds();
    }

    string displayName;
    /// <summary>
    /// The colour name is resolved to a swatch once here; later colour changes go through the
    /// swatch menu.
    /// </summary>
    internal GroupElement(string displayName, string color = defaultColor)
    {
        DisplayName = displayName;
        IsTabStop = true;
        SetSwatch(ElementHelper.GetSwatch(color));
    }

    #region group context

    /// <summary>
    /// Toggles the lock on the model and the IsLocked property together; unlike the lock menu item
    /// it leaves the child nodes' IsLockedInGroup flags as they are.
    /// </summary>
    internal void LockGroup()
    {
        if (Group.Lock)
        {
            Group.Lock = false;
            IsLocked = false;
        }
        else
        {
            Group.Lock = true;
            IsLocked = true;
        }
    }

    void GroupElement_Loaded(object sender, RoutedEventArgs e)
    {
        AddGroupMenu();
    }

    /// <summary>
    /// Copies the model title into DisplayName and shows it through the ticker helper on the title
    /// text block.
    /// </summary>
    internal void Refresh()
    {
        DisplayName = Group.Title;
        MakeTextBlockAppearTicker(TxbGroupTitle, DisplayName);
    }

    /// <summary>
    /// Selects the group first, then opens the group menu under the header menu item.
    /// </summary>
    private void MainMenuItem_Click(object sender, RoutedEventArgs e)
    {
        Select();
        ctxGroup.PlacementTarget = (MainMenuItem);
        ctxGroup.Placement = PlacementMode.Bottom;
        ctxGroup.IsOpen = true;
    }

    #endregion
    private void GroupElement_DragOver(object sender, DragEventArgs e)
    {
        State = GroupState.DragOver;
    }

    /// <summary>
    /// Syncs the check mark with the model each time the submenu opens, and disables the colour and
    /// icon items while the group is locked.
    /// </summary>
    private void MainMenuItem_SubmenuOpened(object sender, RoutedEventArgs e)
    {
        MiLock.IsChecked = Group.Lock;

        if (Group.Lock)
        {
            MiColor.IsEnabled = false;
            MiIcon.IsEnabled = false;
        }
        else
        {
            MiColor.IsEnabled = true;
            MiIcon.IsEnabled = true;
        }
    }

    /// <summary>
    /// Flags the group as small below a width of 80, e.g. 79 gives true and 80 gives false, then
    /// raises SizeChanged with this instance.
    /// </summary>
    internal void OnSizeChanged(GroupElement groupElement)
    {
        IsSmallSize = (Width < 80);
        SizeChangedHandler handler = SizeChanged;
        handler?.Invoke(this);
    }

    /// <summary>
    /// The two flags and the absolute deltas combine into a signed move: previous (100,50) and
    /// Position (80,70) give horizontalDelta 20 subtracted and verticalDelta 20 added, so each
    /// child moves by (-20,+20).
    /// </summary>
    internal void UpdateChildrenPosition()
    {
        var isHorizontalMove = false;
        var isVerticalMove = false;
        var d = Position;
        if (d.X > previousPosition.X)
        {
            isHorizontalMove = true;
        }
        d = Position;
        if (d.Y > previousPosition.Y)
        {
            isVerticalMove = true;
        }
        var horizontalDelta = 0f;
        d = Position;
        horizontalDelta = !isHorizontalMove ? previousPosition.X - d.X : d.X - previousPosition.X;
        var verticalDelta = 0f;
        d = Position;
        verticalDelta = !isVerticalMove ? previousPosition.Y - d.Y : d.Y - previousPosition.Y;

        if (Movables == null)
        {
            return;
        }

        // Each child gets its canvas position, model position and its own UpdatePosition, so
        // nested updates such as its connections run per child.
        foreach (var e in Movables)
        {
            var x = !isHorizontalMove ? e.Position.X - horizontalDelta : e.Position.X + horizontalDelta;
            var y = !isVerticalMove ? e.Position.Y - verticalDelta : e.Position.Y + verticalDelta;
            e.SetCanvasPosition(x, y);
            e.Position = new Float2(x, y);
            e.UpdatePosition();
        }

        // Resetting the reference point makes the next call apply only the movement made since
        // this one.
        previousPosition = Position;
        Graph.AffectedConnections.Clear(); // prevents possibly huge build up of affected connections
                                           
        var currentGroup = Group;
        // Picks every connection with either end on a member of this group; the null check on the
        // group makes the query empty instead of throwing.
        var rngGroupElements = from c in Graph.Connections
                               where currentGroup != null
                               && currentGroup.Elements.Any(x => x == c.Connection.From.Parent.Id || x == c.Connection.To.Parent.Id)
                               select c;
        foreach (var ce in rngGroupElements)
        {
            Graph.AffectedConnections.Add(ce);
        }
        Graph.AffectedGroupElement = this;
        // With one group selected, Refresh redraws only the affected items registered above; with
        // two or more selected groups, those items belong to several groups, so everything is
        // redrawn.
        if (Graph.SelectedItems.Count(x=>x is GroupElement) > 1)
        {
            Graph.RefreshAll(); // necessary to refresh all items if multiple groups are moved
            return;
        }
        Graph.Refresh(); // using this because all it needs to do is refresh the moved elements
    }

    /// <summary>
    /// Only a double click on the header hit area toggles collapse, and a locked group ignores it;
    /// the new state is mirrored into the model.
    /// </summary>
    private void GroupElement_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (!e.IsHitRect(HitRect))
        {
            return;
        }

        if (Group.Lock)
        {
            return;
        }

        Collapsed = (Collapsed == false);
        Group.Collapsed = Collapsed;
    }

    /// <summary>
    /// Recomputes the content bounds first so the clamps below use the children's current extent;
    /// the thumb's Tag must be the GroupElement being resized, or the drag is ignored.
    /// </summary>
    private void ResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
        if (Group.Lock)
        {
            return;
        }

        GetGroupBounds();

        if (sender is not Thumb thumb)
        {
            return;
        }

        if (thumb.Tag is not Control parentControl)
        {
            return;
        }
        if (parentControl is not GroupElement groupElement)
        {
            return;
        }

        double heightIncrease, widthIncrease;

        // Bottom thumb: the increase is the negated drag, capped by the room above MinHeight, e.g.
        // ActualHeight 200, MinHeight 180 and a drag of -30 shrink by min(30, 20) = 20, while a
        // drag of +10 grows by 10. The top thumb moves the canvas top by the same amount it
        // removes from the height, so the bottom edge stays put.
        var vAlignment = thumb.VerticalAlignment;
        if (vAlignment != VerticalAlignment.Top)
        {
            if (vAlignment == VerticalAlignment.Bottom)
            {
                heightIncrease = Math.Min(-e.VerticalChange, parentControl.ActualHeight - parentControl.MinHeight);
                groupElement.Height -= heightIncrease;
            }
        }
        else
        {
            heightIncrease = Math.Min(e.VerticalChange, parentControl.ActualHeight - parentControl.MinHeight);
            parentControl.SetValue(Canvas.TopProperty, (double)parentControl.GetValue(Canvas.TopProperty) + heightIncrease);
            groupElement.Height -= heightIncrease;
        }

        // A right thumb changes only the width. If the group's left edge lies to the left of the
        // leftmost child, Bounds.X grows by that gap, so the right edge still covers the contents.
        var hAlignment = thumb.HorizontalAlignment;

        if (hAlignment != HorizontalAlignment.Left)
        {
            if (hAlignment == HorizontalAlignment.Right)
            {
                widthIncrease = Math.Min(-e.HorizontalChange, parentControl.ActualWidth - parentControl.MinWidth);
                groupElement.Width -= widthIncrease;
                var currentLeft = (float)(double)parentControl.GetValue(Canvas.LeftProperty);
                if (currentLeft < left)
                {
                    var c = left - currentLeft;
                    Bounds.X += c;
                }
            }
        }
        else
        {
            // Left thumb: the left edge moves only while it stays left of the leftmost child. The
            // position is then reset and previousPosition made equal, so UpdatePosition moves the
            // children by zero and only updates the model and bounds.
            widthIncrease = Math.Min(e.HorizontalChange, parentControl.ActualWidth - parentControl.MinWidth);
            var calculatedLeftProp = (double)parentControl.GetValue(Canvas.LeftProperty) + widthIncrease;
            if (calculatedLeftProp < left)
            {
                parentControl.SetValue(Canvas.LeftProperty, calculatedLeftProp);
                groupElement.Width -= widthIncrease;
            }

            Position = new Float2((double)parentControl.GetValue(Canvas.LeftProperty), (double)parentControl.GetValue(Canvas.TopProperty));
            previousPosition = Position;
            UpdatePosition();
        }

        // Whatever the thumb did, the frame is never left smaller than the content box plus
        // padding.
        if (groupElement.Width < Bounds.X)
        {
            groupElement.Width = Bounds.X;
        }

        if (Height < Bounds.Y)
        {
            Height = Bounds.Y;
        }

        // The final size is stored in the model before SizeChanged is raised, so handlers read the
        // clamped size.
        Group.Size = new Float2((float)Width, (float)Height);
        OnSizeChanged(this);
        e.Handled = true;
    }

    /// <summary>
    /// Example: children at (0,0) of size 100x50 and at (200,100) of size 80x40 give left 0, top 0,
    /// right 280, bottom 140, so Bounds is 280 and 140 each plus ElementsPadding. Ids that resolve
    /// to no element are skipped; if none resolve, right stays below left and Bounds stays zero.
    /// </summary>
    internal void GetGroupBounds()
    {
        Bounds = new Float2();
        left = top = float.MaxValue;
        right = bottom = float.MinValue;

        if (Group.Elements != null && Group.Elements.Count > 0)
        {
            foreach (var child in Group.Elements)
            {
                var element = GetElementFromGraph(child);
                if (element != null)
                {
                    UpdateBounds(ref left, ref top, ref right, ref bottom, element);
                }
            }
            if (right >= left)
            {
                Bounds = new Float2(Math.Abs(right - left) + (float)ElementsPadding, Math.Abs(bottom - top) + (float)ElementsPadding);
            }
        }
    }

    /// <summary>
    /// Looks the id up among nodes first, then notes; returns null when it is in neither.
    /// </summary>
    Element GetElementFromGraph(int childId)
    {
        if (Graph.Source.TryGetValue(childId, out NodeElement node))
        {
            return node;
        }
        else
        {
            return Graph.Notes.FirstOrDefault(x => x.Id == childId);
        }
    }

    /// <summary>
    /// Widens the box edges passed by reference so that they also cover this element's rectangle
    /// from its position and rendered size.
    /// </summary>
    void UpdateBounds(ref float left, ref float top, ref float right, ref float bottom, Element element)
    {
        left = Math.Min(left, element.Position.X);
        top = Math.Min(top, element.Position.Y);
        right = Math.Max(right, (float)(element.Position.X + element.ActualWidth));
        bottom = Math.Max(bottom, (float)(element.Position.Y + element.ActualHeight));
    }

    /// <summary>
    /// Clears every other selection first, and saves the old SelectedItem as PreviousElement before
    /// it is replaced, leaving this group as the only selected item.
    /// </summary>
    internal void Select()
    {
        Graph.ClearAllSelection();
        State = GroupState.Selected;
        IsSelected = true;
        Graph.PreviousElement = Graph.SelectedItem;
        Graph.SelectedItem = this;
        Graph.SelectedItems.Clear();
        Graph.SelectedItems.Add(this);
    }

    internal void GoToLocation()
    {
        Graph.PanToElementLocation(this);
    }

    /// <summary>
    /// Only clears the flag; State and the graph's selection lists are left as they are.
    /// </summary>
    internal void UnSelect()
    {
        IsSelected = false;
    }

    /// <summary>
    /// Keeps the model index and the element's index equal.
    /// </summary>
    public override void SetGraphIndex(int graphIndex)
    {
        Group.Index = graphIndex;
        GraphIndex = graphIndex;
    }

    #region events       
    public event GroupCollapsed OnGroupCollapsed;

    public event GroupUnCollapsed OnGroupUnCollapsed;

    public event SizeChangedHandler SizeChanged;
    #endregion

    #region Context Menu
    private WrapPanel wpColorDummy;
    private WrapPanel wpIconDummy;

    internal ContextMenu ctxGroup = new();
    internal ContextMenu ctxPortals = new();

    /// <summary>
    /// Rebuilds the group menu from scratch on every call, replacing any earlier one, and attaches
    /// it only when MainMenuItem exists.
    /// </summary>
    public void AddGroupMenu()
    {
        ctxGroup = new();

        //mnuItemToTab
        MiGroupToTab = new MenuItem();
        MiGroupToTab.Header = Engine.en.msGroupConvertToTab;
        MiGroupToTab.ToolTip = (Engine.en.msGroupMoveContentsToTab);
        MiGroupToTab.Click += MiGroupToTab_Click;
        ctxGroup.Items.Add(MiGroupToTab);
        ctxGroup.Items.Add(new Separator());

        // rename
        MiRename = new MenuItem();
        MiRename.Header = Engine.en.msGroupsRenameGroup;
        MiRename.ToolTip = (Engine.en.msMenuRename);
        MiRename.Click += MiRename_Click;
        ctxGroup.Items.Add(MiRename);

        // Lock
        MiLock = new MenuItem();
        MiLock.Header = (Engine.en.msGroupLockChildNodes);
        MiLock.IsCheckable = true;
        MiLock.ToolTip = (Engine.en.msNodeLock);
        MiLock.Click += MiLock_Click;

        // ApplyTemplate runs before MainMenuItem is checked again at the end of this method, so a
        // group whose template has not been applied yet can still get its menu.
        if (MainMenuItem == null)
        {
            ApplyTemplate();
        }
        ctxGroup.Items.Add(MiLock);

        #region Color Group
        MiColor = new MenuItem();
        MiColor.Header = (Engine.en.msGroupColors);
        MiColor.Style = TryFindResource("ContextMenuItemIconic") as Style;

        // A disabled item used as a section label above the swatches.
        MenuItem swatchMenu = new MenuItem();
        swatchMenu.Header = (Engine.en.msGroupColors);
        swatchMenu.IsEnabled = false;
        ctxGroup.Items.Add(swatchMenu);

        wpColorDummy = new WrapPanel
        {
            Width = 200,
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(3),
        };

        MenuItem mnu2;

        var mnu1Style = TryFindResource("ContextMenuItemIconic") as Style;

        // One button per swatch name, painted with that swatch; the ToolTip holds the name, which
        // MiColorMenuItem_Click reads back.
        foreach (string swatch in ElementHelper.Swatches)
        {
            mnu2 = new MenuItem
            {
                Style = mnu1Style,
                Padding = new Thickness(10, 3, 10, 3),
                Margin = new Thickness(10, 10, 10, 10),
                Width = ElementHelper.snapSize * 6,
                MinWidth = ElementHelper.snapSize * 6,
                MinHeight = ElementHelper.snapSize * 6,
                Background = ElementHelper.GetSwatch(swatch),
                ToolTip = (swatch),
            };

            wpColorDummy.Children.Add(mnu2);
            mnu2.Click += MiColorMenuItem_Click;
        }
        ctxGroup.Items.Add(wpColorDummy);
        #endregion

        #region Icon group
        MenuItem mnuGpIcons = new MenuItem();
        mnuGpIcons.Header = (Engine.en.msGroupIcons);
        mnuGpIcons.IsEnabled = false;
        ctxGroup.Items.Add(mnuGpIcons);

        MiIcon = new MenuItem();
        MiIcon.Header = (Engine.en.msGroupIcons);
        MiIcon.Style = TryFindResource("ContextMenuItemIconic") as Style;

        wpIconDummy = new WrapPanel
        {
            Width = 200,
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(3),
        };

        var mnu2Style = TryFindResource("ContextMenuItemIconic") as Style;

        // One button per icon name showing the icon; as with the swatches, the ToolTip carries the
        // name that MiIconMenuItem_Click reads.
        foreach (var icon in ElementHelper.IconsList)
        {
            var miMnuIcon = new MenuItem
            {
                Style = mnu1Style,
                Height = 65,
                Padding = new Thickness(42, 3, 3, 3),
                Margin = new Thickness(3),
                HorizontalAlignment = HorizontalAlignment.Left,
                ToolTip = icon,
                Width = ElementHelper.snapSize * 8,
                MinWidth = ElementHelper.snapSize * 8,
                MinHeight = ElementHelper.snapSize * 8,
                Header = new IconX
                {
                    Icon = icon,
                    Style = mnu2Style
                },
            };
            miMnuIcon.Click += MiIconMenuItem_Click;
            wpIconDummy.Children.Add(miMnuIcon);
        }
        ctxGroup.Items.Add(wpIconDummy);
        #endregion         

        if (MainMenuItem != null)
        {
            MainMenuItem.ContextMenu = ctxGroup;
        }
    }

    private void MiRename_Click(object sender, RoutedEventArgs e)
    {
        Graph.RenameGroup();
    }

    private void MiGroupToTab_Click(object sender, RoutedEventArgs e)
    {
        Graph.OnConvertGroupToTab(this);
    }

    /// <summary>
    /// Stores the chosen icon name in the model and shows it on both the body icon and the header
    /// icon.
    /// </summary>
    private void MiIconMenuItem_Click(object sender, RoutedEventArgs e)
    {
        MenuItem menuItem = sender as MenuItem;
        if (menuItem == null || menuItem.ToolTip == null)
        {
            return;
        }

        var iconName = menuItem.ToolTip as string;
        Group.Icon = iconName;
        TxbHeaderGroupIcon.Icon = (TxbGroupIcon.Icon = iconName);
        GC.Collect();
    }

    /// <summary>
    /// Applies the swatch to the frame, then records the colour name in the model so it is saved.
    /// </summary>
    private void MiColorMenuItem_Click(object sender, RoutedEventArgs e)
    {
        MenuItem menuItem = sender as MenuItem;
        if (menuItem == null || menuItem.ToolTip == null)
        {
            return;
        }

        var headerText = menuItem.ToolTip as string;
        SetSwatch(ElementHelper.GetSwatch(headerText));
        GC.Collect();
        Group.Color = headerText;
    }

    /// <summary>
    /// Mirrors the menu item's check state into the model and IsLocked, then passes it to the child
    /// nodes.
    /// </summary>
    private void MiLock_Click(object sender, RoutedEventArgs e)
    {
        if (MiLock.IsChecked)
        {
            Group.Lock = true;
            IsLocked = true;
        }
        else
        {
            Group.Lock = false;
            IsLocked = false;
        }
        ChangeNodeLockedStatus(Group.Lock);
    }

    /// <summary>
    /// Only node children get IsLockedInGroup; notes and ids missing from Graph.Source are skipped.
    /// </summary>
    private void ChangeNodeLockedStatus(bool value)
    {
        foreach (var child in Group.Elements)
        {
            if (Graph.Source.TryGetValue(child, out NodeElement node))
            {
                node.IsLockedInGroup = value;
            }
        }
    }

    #endregion

    #region port shortcuts
    /// <summary>
    /// Runs at ContextIdle so the menu opens after pending input and layout work. The menu is
    /// rebuilt only when the dragged-from port is of table type; otherwise it opens empty. The
    /// dragged connection is removed in both cases.
    /// </summary>
    internal void ShowGroupPortalMenu()
    {
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
        {
            ctxPortals.Items.Clear();
            if(Graph.FromPort.Port.IsType(PortType.Table))
            {
                ctxPortals.Items.Add(new MenuItem() { Header = Engine.en.msPortalsAvailablePorts, IsEnabled = false });

                // Iterates over a copy of the member ids. A node is listed only if it has at least
                // one propagatable input port and one propagatable output port, and each such
                // output port becomes an item that carries the port in its Tag.
                foreach (int child in Group.Elements.ToArray())
                {
                    var node = Graph.Source.FirstOrDefault(x => x.Key == child).Value;
                    if (node != null)
                    {
                        var ports = node.InputPorts.Where(x => x.IsPropagatable);
                        if (ports.Any())
                        {
                            var ports1 = node.OutputPorts.Where(x => x.IsPropagatable);
                            if (ports1.Any())
                            {
                                foreach (var p in ports1)
                                {
                                    MenuItem ev = new();
                                    ev.Header = string.Format(Engine.en.msPortalsTemplate, node.Id, p.DisplayName);
                                    ev.Tag = p;
                                    ev.Click += MiPort_Click;
                                    ctxPortals.Items.Add(ev);
                                }
                            }
                        }
                    }
                }

                // The disabled header is the first item, so a count of one means no port matched,
                // and the list is replaced with a single disabled notice.
                if (ctxPortals.Items.Count == 1)
                {
                    ctxPortals.Items.Clear();
                    var noPortals = new MenuItem() { Header = Engine.en.msPortalsNoAvailablePortals, IsEnabled = false };
                    ctxPortals.Items.Add(noPortals);
                }
            }
            Graph.RemoveDraggedConnection();
            ctxPortals.IsOpen = true;
        }));
    }

    /// <summary>
    /// Connects the port where the drag started to the port stored in the clicked item's Tag. The
    /// Tag is cast directly, so any non-Port value throws, while null just returns. The source port
    /// is marked as a portal and its node rebuilt even if the target node is no longer on the
    /// graph.
    /// </summary>
    private void MiPort_Click(object sender, RoutedEventArgs e)
    {
        NodeElement fromNode, toNode;
        PortElement fromPort, toPort;

        fromNode = Graph.FromNode;
        fromPort = Graph.FromPort;

        MenuItem mi = sender as MenuItem;
        if (mi == null)
        {
            return;
        }

        var p = (Port)mi.Tag;
        if (p == null)
        {
            return;
        }

        toNode = Graph.Source.Values.FirstOrDefault(x => x.Id == p.Parent.Id);
        if (toNode != null)
        {
            toPort = toNode.GetPort(p.Side, p.Id);
            Graph.CreateConnection(fromNode, fromPort, toNode, toPort, false);
        }
        fromPort.SetPortalState(PortalState.PortalFrom);
        Graph.Refresh();
        fromNode.Construct();
    }

    /// <summary>
    /// Detaches the handlers this class attached to the portal, lock, icon and colour items; any
    /// exception is logged instead of being thrown.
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

            if (MiLock != null)
            {
                MiLock.Click -= MiLock_Click;
            }

            if (wpIconDummy != null)
            {
                foreach (UIElement child in wpIconDummy.Children)
                {
                    if (child is MenuItem item)
                    {
                        item.Click -= MiIconMenuItem_Click;
                    }
                }
            }

            if (wpColorDummy != null)
            {
                foreach (UIElement child in wpColorDummy.Children)
                {
                    if (child is MenuItem item)
                    {
                        item.Click -= MiColorMenuItem_Click;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            ErrorLog.SetError(Utilities.GeneralHelper.WriteToFile(ex));
        }
    }
    #endregion

    #region group add / remove children
    /// <summary>
    /// Accepts any sequence but enumerates it once into an array. Only nodes and notes join: each
    /// gets this group's id on the element and on its model, and its id is added to Group.Elements.
    /// </summary>
    internal void AddChildren(IEnumerable<Element> children)
    {
        var childrenEx = children as Element[];
        if (!(children is Element[]))
        {
            childrenEx = [.. children];
        }

        foreach (var child in from c in childrenEx.Where(x => x is NoteElement || x is NodeElement) select c)
        {
            child.Group = Id;
            if (child is NodeElement nodeElement)
            {
                nodeElement.Node.Group = Id;
            }
            else if (child is NoteElement noteElement)
            {
                noteElement.Note.Group = Id;
            }
            Group.Elements.Add(child.Id);
        }


        // Gathers every connection that touches an added node. Group marks the From end as inside
        // this group and Group2 the To end, e.g. a link from a member to an outside node gets only
        // Group set.
        var inGConns = new List<ConnectionElement>();
        foreach (var child in from c in childrenEx.Where(x => x is NodeElement) select c)
        {
            var ne = (NodeElement)child;
            inGConns.AddRange(Graph.Connections.Where(x => x.Connection.From.Parent.Id == ne.Id || x.Connection.To.Parent.Id == ne.Id));
        }

        foreach (var connElem in inGConns)
        {
            if (Group.Elements.Contains(connElem.Connection.From.Parent.Id))
            {
                connElem.Group = Id;
            }
            if (Group.Elements.Contains(connElem.Connection.To.Parent.Id))
            {
                connElem.Group2 = Id;
            }
        }

        GC.Collect();
    }

    /// <summary>
    /// Mirror of AddChildren: members leave with group id 0 and their ids are removed from
    /// Group.Elements.
    /// </summary>
    internal void RemoveChildren(IEnumerable<Element> children)
    {
        var childrenEx = children as Element[];
        if (!(children is Element[]))
        {
            childrenEx = [.. children];
        }

        foreach (var child in from c in childrenEx.Where(x => x is NoteElement || x is NodeElement) select c)
        {
            child.Group = 0;
            if (child is NodeElement nodeElement)
            {
                nodeElement.Node.Group = 0;
            }
            else if (child is NoteElement noteElement)
            {
                noteElement.Note.Group = 0;
            }
            Group.Elements.Remove(child.Id);
        }

        var inGConns = new List<ConnectionElement>();
        foreach (var child in from c in childrenEx.Where(x => x is NodeElement) select c)
        {
            var ne = (NodeElement)child;
            inGConns.AddRange(Graph.Connections.Where(x => x.Connection.From.Parent.Id == ne.Id || x.Connection.To.Parent.Id == ne.Id));
        }
        // An end id is cleared only when that node is no longer a member, so a link between a
        // removed node and a node still in the group keeps the field for the remaining end.
        foreach (var connElem in inGConns)
        {
            if (!Group.Elements.Contains(connElem.Connection.From.Parent.Id))
            {
                connElem.Group = 0;
            }
            if (!Group.Elements.Contains(connElem.Connection.To.Parent.Id))
            {
                connElem.Group2 = 0;
            }
        }

        GC.Collect();
    }
    #endregion
}
