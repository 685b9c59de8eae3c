// Stand-in for AvalonDock (not served): the layout model (root, panels, panes, anchorables) the docking manager shows.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;

namespace AvalonDock.Layout
{
    public interface ILayoutElement
    {
        ILayoutContainer Parent { get; }
        LayoutRoot Root { get; }
    }

    public interface ILayoutContainer : ILayoutElement
    {
        IEnumerable<ILayoutElement> Children { get; }
        void RemoveChild(ILayoutElement element);
    }

    public interface ILayoutPanelElement : ILayoutElement { }
    public interface ILayoutAnchorablePane : ILayoutPanelElement { }

    public abstract class LayoutElement : ILayoutElement
    {
        public ILayoutContainer Parent { get; internal set; }
        LayoutRoot root;

        public LayoutRoot Root
        {
            get
            {
                ILayoutElement e = this;
                while (e.Parent != null) e = e.Parent;
                return e as LayoutRoot ?? root;
            }
            internal set => root = value;
        }

        /// <summary>Tells the root (and so the docking manager) that the layout changed.</summary>
        protected internal void RaiseChanged() => Root?.OnUpdated();
    }

    /// <summary>A layout element holding children of type T.</summary>
    public abstract class LayoutGroup<T> : LayoutElement, ILayoutContainer where T : class, ILayoutElement
    {
        protected LayoutGroup()
        {
            Children.CollectionChanged += (_, e) =>
            {
                if (e.OldItems != null) foreach (LayoutElement c in e.OldItems) if (c.Parent == this) c.Parent = null;
                if (e.NewItems != null)
                    foreach (T c in e.NewItems)
                    {
                        var el = (LayoutElement)(object)c;
                        if (el.Parent != null && el.Parent != this) el.Parent.RemoveChild(c);
                        el.Parent = this;
                    }
                RaiseChanged();
            };
        }

        public ObservableCollection<T> Children { get; } = new();
        IEnumerable<ILayoutElement> ILayoutContainer.Children => Children;
        public int ChildrenCount => Children.Count;
        public void RemoveChild(ILayoutElement element) => Children.Remove((T)element);
        public Orientation Orientation { get; set; }
        public GridLength DockWidth { get; set; } = new(1, GridUnitType.Star);
        public GridLength DockHeight { get; set; } = new(1, GridUnitType.Star);
    }

    public class LayoutPanel : LayoutGroup<ILayoutPanelElement>, ILayoutPanelElement
    {
        public LayoutPanel() { }
        public LayoutPanel(ILayoutPanelElement firstChild) { Children.Add(firstChild); }
    }

    public class LayoutAnchorablePaneGroup : LayoutGroup<ILayoutAnchorablePane>, ILayoutAnchorablePane
    {
        public LayoutAnchorablePaneGroup() { }
        public LayoutAnchorablePaneGroup(LayoutAnchorablePane firstChild) { Children.Add(firstChild); }
    }

    public class LayoutAnchorablePane : LayoutGroup<LayoutAnchorable>, ILayoutAnchorablePane
    {
        public LayoutAnchorablePane() { }
        public LayoutAnchorablePane(LayoutAnchorable anchorable) { Children.Add(anchorable); }
        public string Name { get; set; }
        public int SelectedContentIndex
        {
            get => Children.ToList().FindIndex(c => c.IsSelected);
            set { for (int i = 0; i < Children.Count; i++) Children[i].IsSelected = i == value; }
        }
    }

    /// <summary>A piece of content shown in a pane.</summary>
    public abstract class LayoutContent : LayoutElement
    {
        object content;
        string title;
        bool isSelected, isActive;
        public object Content { get => content; set { content = value; RaiseChanged(); } }
        public string ContentId { get; set; }
        public string Title { get => title; set { title = value; RaiseChanged(); } }
        public bool IsSelected { get => isSelected; set { isSelected = value; } }
        public bool IsActive
        {
            get => isActive;
            set { isActive = value; if (value) IsSelected = true; }
        }
        public bool CanClose { get; set; } = true;
        public bool CanFloat { get; set; } = true;
        public bool IsFloating { get; internal set; }
        public double FloatingHeight { get; set; }

        /// <summary>Takes the content out of the layout.</summary>
        public void Close()
        {
            Parent?.RemoveChild(this);
            Root?.Hidden.Remove(this as LayoutAnchorable);
        }
    }

    public class LayoutAnchorable : LayoutContent
    {
        ILayoutContainer previousContainer;

        public bool CanHide { get; set; } = true;
        public bool CanAutoHide { get; set; } = true;
        public bool CanDockAsTabbedDocument { get; set; } = true;
        public bool IsHidden => Parent == null && Root != null && Root.Hidden.Contains(this);
        public bool IsVisible => Parent != null && !IsHidden;

        /// <summary>Moves the anchorable to the root's hidden list, remembering its pane.</summary>
        public void Hide()
        {
            var root = Root;
            if (Parent == null || root == null) return;
            previousContainer = Parent;
            Parent.RemoveChild(this);
            Root = root;
            root.Hidden.Add(this);
            root.OnUpdated();
        }

        /// <summary>Brings a hidden anchorable back into its pane (or the first pane of the layout).</summary>
        public void Show()
        {
            var root = Root;
            if (root == null || !root.Hidden.Remove(this)) return;
            var pane = previousContainer as LayoutAnchorablePane;
            if (pane == null || pane.Root != root) pane = root.Descendents().OfType<LayoutAnchorablePane>().FirstOrDefault();
            if (pane == null) { pane = new LayoutAnchorablePane(); root.RootPanel.Children.Add(pane); }
            pane.Children.Add(this);
            IsSelected = true;
        }

        /// <summary>Shows the content in a window of its own.</summary>
        public void Float() => Root?.Manager?.Float(this);
    }

    /// <summary>The top of a layout: one root panel and the hidden anchorables.</summary>
    public class LayoutRoot : LayoutElement, ILayoutContainer
    {
        LayoutPanel rootPanel;

        public LayoutRoot()
        {
            RootPanel = new LayoutPanel();
            Hidden.CollectionChanged += (_, e) =>
            {
                if (e.NewItems != null) foreach (LayoutAnchorable a in e.NewItems) a.Root = this;
            };
        }

        public LayoutPanel RootPanel
        {
            get => rootPanel;
            set { rootPanel = value; if (value != null) value.Parent = this; OnUpdated(); }
        }

        public ObservableCollection<LayoutAnchorable> Hidden { get; } = new();
        public IEnumerable<ILayoutElement> Children { get { if (RootPanel != null) yield return RootPanel; } }
        public void RemoveChild(ILayoutElement element) { if (element == RootPanel) RootPanel = null; }
        public DockingManager Manager { get; internal set; }
        public event EventHandler Updated;
        internal void OnUpdated() => Updated?.Invoke(this, EventArgs.Empty);
    }

    public static class Extensions
    {
        /// <summary>Every element below this one, depth first.</summary>
        public static IEnumerable<ILayoutElement> Descendents(this ILayoutElement element)
        {
            if (element is not ILayoutContainer container) yield break;
            foreach (var child in container.Children.ToList())
            {
                yield return child;
                foreach (var d in child.Descendents()) yield return d;
            }
        }
    }
}
