/*
 * Tree entries for the project outline: an abstract base item with dependency properties that item
 * templates can bind to (icons, lock and save markers, filter match, brush and custom color), plus
 * one item type for node groups and one for graph tabs. Each derived item subscribes to a static
 * NodeGraphHub event in its constructor and removes it in DisposeEvents, which the base calls on
 * the first Unloaded. Clicks in the tree drive the graph by selecting, moving to or switching
 * tabs. Hub events drive the tree back by selecting the matching item.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DalsaTec.Gaea.Engine.Fx;
using Port = DalsaTec.Gaea.Engine.Fx.Port;

namespace DalsaTec.Gaea.Controls
{
    internal abstract class TreeViewItemX : TreeViewItem
    {
        public static readonly DependencyProperty SaveIconProperty =
            DependencyProperty.Register(nameof(SaveIcon), typeof(bool), typeof(TreeViewItemX), new PropertyMetadata(false));

        public static readonly DependencyProperty ItemTypeProperty =
            DependencyProperty.Register(
                nameof(ItemType),
                typeof(TreeViewItemXType),
                typeof(TreeViewItemX),
                new PropertyMetadata(TreeViewItemXType.Item));


        public static readonly DependencyProperty LockIconProperty =
            DependencyProperty.Register(nameof(LockIcon), typeof(bool), typeof(TreeViewItemX), new PropertyMetadata(false));


        public static readonly DependencyProperty UnderlayIconProperty =
            DependencyProperty.Register(nameof(UnderlayIcon), typeof(bool), typeof(TreeViewItemX), new PropertyMetadata(false));

        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register(nameof(Icon), typeof(string), typeof(TreeViewItemX), new PropertyMetadata(null));


        /// <summary>
        /// Defaults to true, so an item counts as matching until something clears it.
        /// </summary>
        public static readonly DependencyProperty MatchesCriteriaProperty =
            DependencyProperty.Register(nameof(MatchesCriteria), typeof(bool), typeof(TreeViewItemX), new PropertyMetadata(true));

        public static readonly DependencyProperty ElementBrushProperty =
            DependencyProperty.Register(nameof(ElementBrush), typeof(Brush), typeof(TreeViewItemX), new PropertyMetadata(null));

        public static readonly DependencyProperty CustomColorProperty =
            DependencyProperty.Register(nameof(CustomColor), typeof(int), typeof(TreeViewItemX), new PropertyMetadata(0));

        /// <summary>
        /// Items start expanded. In TVIGraph this raises OnExpanded before GraphTab is set, so
        /// SetExpandedState returns without writing session data.
        /// </summary>
        protected TreeViewItemX()
        {
            IsExpanded = true;
            Unloaded += OnUnloaded;
        }

        public int CustomColor
        {
            get => (int)GetValue(CustomColorProperty);
            set => SetValue(CustomColorProperty, value);
        }

        public bool SaveIcon
        {
            get => (bool)GetValue(SaveIconProperty);
            set => SetValue(SaveIconProperty, value);
        }

        public TreeViewItemXType ItemType
        {
            get => (TreeViewItemXType)GetValue(ItemTypeProperty);
            set => SetValue(ItemTypeProperty, value);
        }

        public bool LockIcon
        {
            get => (bool)GetValue(LockIconProperty);
            set => SetValue(LockIconProperty, value);
        }

        public bool UnderlayIcon
        {
            get => (bool)GetValue(UnderlayIconProperty);
            set => SetValue(UnderlayIconProperty, value);
        }

        public string Icon
        {
            get => (string)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public bool MatchesCriteria
        {
            get => (bool)GetValue(MatchesCriteriaProperty);
            set => SetValue(MatchesCriteriaProperty, value);
        }

        public Brush ElementBrush
        {
            get => (Brush)GetValue(ElementBrushProperty);
            set => SetValue(ElementBrushProperty, value);
        }

        /// <summary>
        /// Plain CLR properties with no change notification, so bindings to them are not updated
        /// when they change.
        /// </summary>
        public Element Element { get; set; }
        public int Id { get; set; }

        protected virtual void DisposeEvents() { }

        /// <summary>
        /// Opens the menu at the mouse pointer; a null menu is ignored.
        /// </summary>
        protected static void OpenContextMenu(ContextMenu contextMenu)
        {
            if (contextMenu == null) return;
            contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            contextMenu.IsOpen = true;
        }

        /// <summary>
        /// Unsubscribes static NodeGraphHub handlers so items removed from the tree are not kept alive
        /// or updated.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            DisposeEvents();
            Unloaded -= OnUnloaded;
        }
        /// <summary>
        /// Walks up the visual tree from the clicked element and returns true only when it passes a
        /// ToggleButton named "Expander", so clicks on the expand arrow keep the default expand and
        /// collapse handling.
        /// </summary>
        protected static bool IsExpanderClick(MouseButtonEventArgs e)
        {
            DependencyObject element = e.OriginalSource as DependencyObject;
            while (element != null)
            {
                if (element is System.Windows.Controls.Primitives.ToggleButton tb &&
                    tb.Name == "Expander")
                    return true;

                element = System.Windows.Media.VisualTreeHelper.GetParent(element);
            }
            return false;
        }
    }


    /// <summary>
    /// Represents a tree view item for a group of FX nodes.
    /// </summary>
    internal sealed class TVIGroup : TreeViewItemX
    {
        /// <summary>
        /// Replaces the Item default of ItemType; the GroupSelected subscription stays until the
        /// first Unloaded.
        /// </summary>
        public TVIGroup()
        {
            ItemType = TreeViewItemXType.Group;
            NodeGraphHub.GroupSelected += OnGroupSelected;
        }

        public GroupElement Group => Element as GroupElement;

        protected override void DisposeEvents()
        {
            NodeGraphHub.GroupSelected -= OnGroupSelected;
        }

        /// <summary>
        /// Selects this item only when the raised group has the same Id as the group this item
        /// shows.
        /// </summary>
        private void OnGroupSelected(Group sender)
        {
            if (sender?.Id != Group?.Group?.Id) return;
            IsSelected = true;
            WPF.ExpandParents(this);
        }

        /// <summary>
        /// A double click on the expander goes straight to the default handling. Anywhere else it
        /// moves the view to the group and raises G.ElementSelected with its GraphIndex first.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
        {
            if (IsExpanderClick(e))
            {
                base.OnMouseDoubleClick(e);
                return;
            }
            Group.GoToLocation();
            G.ElementSelected?.Invoke(Group.GraphIndex);
            base.OnMouseDoubleClick(e);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (IsExpanderClick(e))
            {
                base.OnMouseLeftButtonUp(e);
                return;
            }

            // Marking the event handled keeps the enclosing tree items from processing it again as
            // it bubbles up.
            Group?.Select();
            e.Handled = true;
        }

        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
        {
            // Selects both the group in the graph and this tree item; no menu is opened here.
            if (Group == null) return;
            Group.Select();
            IsSelected = true;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Represents a tree view item for a graph tab.
    /// </summary>
    internal sealed class TVIGraph : TreeViewItemX
    {
        public TVIGraph()
        {
            ItemType = TreeViewItemXType.Graph;
            NodeGraphHub.GraphTabChanged += OnGraphSelected;
        }

        public GraphTab GraphTab { get; set; }
        public ListBoxItem GraphTabItem { get; set; }

        /// <summary>
        /// One key per tab index, for example index 2 gives "Graph_2_Expanded".
        /// </summary>
        private string ExpandedStateKey => $"Graph_{GraphTab?.Index}_Expanded";

        protected override void DisposeEvents()
        {
            NodeGraphHub.GraphTabChanged -= OnGraphSelected;
        }

        private void OnGraphSelected(GraphTab sender)
        {
            if (sender?.Index == GraphTab?.Index) IsSelected = true;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            // Switches the graph area to this tab, then lets the base handling run.
            if (GraphTab != null) O.GraphArea.SelectGraphTab(GraphTab.Index);
            base.OnMouseLeftButtonUp(e);
        }

        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
        {
            // Reuses the context menu of the tab's list item; nothing happens when either the item
            // or its menu is missing.
            if (GraphTabItem?.ContextMenu == null) return;
            OpenContextMenu(GraphTabItem.ContextMenu);
            e.Handled = true;
        }

        protected override void OnExpanded(RoutedEventArgs e)
        {
            base.OnExpanded(e);
            SetExpandedState(true);
        }

        protected override void OnCollapsed(RoutedEventArgs e)
        {
            base.OnCollapsed(e);
            SetExpandedState(false);
        }

        /// <summary>
        /// Without a GraphTab there is no key to store under, so nothing is written.
        /// </summary>
        private void SetExpandedState(bool isExpanded)
        {
            if (GraphTab == null) return;
            // Saves the expanded state in the session's data under this tab's key.
            ProjectSession.SessionData[ExpandedStateKey] = isExpanded;
        }
    }
}
