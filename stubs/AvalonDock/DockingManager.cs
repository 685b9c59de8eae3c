// Stand-in for AvalonDock (not served): the docking manager shows its layout as nested grids with splitters and tabbed panes.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using AvalonDock.Controls;
using AvalonDock.Layout;

namespace AvalonDock
{
    public class ContentFloatedEventArgs : EventArgs
    {
        public ContentFloatedEventArgs(LayoutContent content) { Content = content; }
        public LayoutContent Content { get; }
    }

    public class ContentDockedEventArgs : EventArgs
    {
        public ContentDockedEventArgs(LayoutContent content) { Content = content; }
        public LayoutContent Content { get; }
    }

    public class DockingManager : Control
    {
        readonly ContentPresenter host = new();
        readonly List<TabItem> tabs = new();
        LayoutRoot layout;
        Themes.Theme theme;

        public DockingManager()
        {
            AddVisualChild(host);
            Layout = new LayoutRoot();
        }

        public event EventHandler<ContentFloatedEventArgs> ContentFloated;
        public event EventHandler<ContentDockedEventArgs> ContentDocked;
        public event EventHandler LayoutChanged;

        public LayoutRoot Layout
        {
            get => layout;
            set
            {
                if (layout != null) { layout.Updated -= Layout_Updated; layout.Manager = null; }
                layout = value ?? new LayoutRoot();
                layout.Manager = this;
                layout.Updated += Layout_Updated;
                Rebuild();
            }
        }

        /// <summary>The theme's resource dictionary is merged into the manager's resources.</summary>
        public Themes.Theme Theme
        {
            get => theme;
            set
            {
                if (theme?.Dictionary != null) Resources.MergedDictionaries.Remove(theme.Dictionary);
                theme = value;
                if (theme != null) Resources.MergedDictionaries.Add(theme.Dictionary ??= new ResourceDictionary { Source = theme.GetResourceUri() });
            }
        }

        void Layout_Updated(object sender, EventArgs e)
        {
            Rebuild();
            LayoutChanged?.Invoke(this, EventArgs.Empty);
        }

        protected override int VisualChildrenCount => 1;
        protected override Visual GetVisualChild(int index) => host;
        protected override Size MeasureOverride(Size constraint) { host.Measure(constraint); return host.DesiredSize; }
        protected override Size ArrangeOverride(Size arrangeBounds) { host.Arrange(new Rect(arrangeBounds)); return arrangeBounds; }

        /// <summary>Builds the visual tree again from the layout, handing each content over to its new tab.</summary>
        void Rebuild()
        {
            foreach (var tab in tabs) if (tab.Content is LayoutAnchorableControl c) c.Content = null;
            tabs.Clear();
            host.Content = layout.RootPanel == null ? null : Build(layout.RootPanel);
        }

        UIElement Build(ILayoutElement element)
        {
            switch (element)
            {
                case LayoutAnchorablePane pane:
                    var tabControl = new TabControl { TabStripPlacement = Dock.Bottom };
                    foreach (var anchorable in pane.Children)
                    {
                        var tab = new TabItem
                        {
                            Header = anchorable.Title,
                            Content = new LayoutAnchorableControl { Model = anchorable, Content = anchorable.Content },
                            IsSelected = anchorable.IsSelected
                        };
                        tab.GotFocus += (_, _) => anchorable.IsActive = true;
                        Selector.AddSelectedHandler(tab, (_, _) => anchorable.IsSelected = true);
                        tabs.Add(tab);
                        tabControl.Items.Add(tab);
                    }
                    if (tabControl.SelectedIndex < 0 && tabControl.Items.Count > 0) tabControl.SelectedIndex = 0;
                    return tabControl;
                case LayoutPanel panel:
                    return Split(panel.Orientation, panel.Children.Cast<ILayoutElement>().ToList());
                case LayoutAnchorablePaneGroup group:
                    return Split(group.Orientation, group.Children.Cast<ILayoutElement>().ToList());
                default:
                    return new Grid();
            }
        }

        static GridLength Size(ILayoutElement e, Orientation o) => e switch
        {
            LayoutPanel p => o == Orientation.Horizontal ? p.DockWidth : p.DockHeight,
            LayoutAnchorablePaneGroup g => o == Orientation.Horizontal ? g.DockWidth : g.DockHeight,
            LayoutAnchorablePane a => o == Orientation.Horizontal ? a.DockWidth : a.DockHeight,
            _ => new GridLength(1, GridUnitType.Star)
        };

        /// <summary>A grid with the children side by side (or stacked) and splitters between them.</summary>
        Grid Split(Orientation orientation, List<ILayoutElement> children)
        {
            var grid = new Grid();
            bool horizontal = orientation == Orientation.Horizontal;
            for (int i = 0; i < children.Count; i++)
            {
                if (i > 0)
                {
                    var splitter = new GridSplitter
                    {
                        ResizeBehavior = GridResizeBehavior.PreviousAndNext,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        VerticalAlignment = VerticalAlignment.Stretch
                    };
                    Add(grid, splitter, new GridLength(4), horizontal);
                }
                Add(grid, Build(children[i]), Size(children[i], orientation), horizontal);
            }
            return grid;
        }

        static void Add(Grid grid, UIElement child, GridLength size, bool horizontal)
        {
            if (horizontal)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = size });
                Grid.SetColumn(child, grid.ColumnDefinitions.Count - 1);
            }
            else
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = size });
                Grid.SetRow(child, grid.RowDefinitions.Count - 1);
            }
            grid.Children.Add(child);
        }

        /// <summary>Moves an anchorable into a window of its own; closing the window docks it back into its pane.</summary>
        internal void Float(LayoutAnchorable anchorable)
        {
            if (anchorable.IsFloating || !anchorable.CanFloat) return;
            var pane = anchorable.Parent as LayoutAnchorablePane;
            pane?.Children.Remove(anchorable);
            anchorable.Root = layout;
            var window = new Window
            {
                Title = anchorable.Title,
                Owner = Window.GetWindow(this),
                Content = new LayoutAnchorableControl { Model = anchorable, Content = anchorable.Content },
                Width = 600,
                Height = 400
            };
            anchorable.IsFloating = true;
            window.Closed += (_, _) =>
            {
                ((LayoutAnchorableControl)window.Content).Content = null;
                anchorable.IsFloating = false;
                var target = pane != null && pane.Root == layout ? pane : layout.Descendents().OfType<LayoutAnchorablePane>().FirstOrDefault();
                if (target == null) layout.RootPanel.Children.Add(target = new LayoutAnchorablePane());
                target.Children.Add(anchorable);
                ContentDocked?.Invoke(this, new ContentDockedEventArgs(anchorable));
            };
            window.Show();
            ContentFloated?.Invoke(this, new ContentFloatedEventArgs(anchorable));
        }
    }
}

namespace AvalonDock.Controls
{
    /// <summary>Hosts one anchorable's content inside its pane.</summary>
    public class LayoutAnchorableControl : ContentControl
    {
        public LayoutAnchorable Model { get; set; }
    }
}

namespace AvalonDock.Themes
{
    /// <summary>A docking theme: a resource dictionary found at GetResourceUri().</summary>
    public abstract class Theme : DependencyObject
    {
        public abstract Uri GetResourceUri();
        internal ResourceDictionary Dictionary { get; set; }
    }
}
