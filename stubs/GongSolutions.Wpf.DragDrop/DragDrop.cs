// Stand-in for gong-wpf-dragdrop (not served): drag and drop of items between items controls through attached properties.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GongSolutions.Wpf.DragDrop.Utilities;

namespace GongSolutions.Wpf.DragDrop
{
    /// <summary>Handles the drag-over and drop of items on a drop target.</summary>
    public interface IDropTarget
    {
        void DragOver(IDropInfo dropInfo);
        void Drop(IDropInfo dropInfo);
    }

    /// <summary>What is being dropped where.</summary>
    public interface IDropInfo
    {
        object Data { get; }
        object TargetItem { get; }
        int InsertIndex { get; }
        UIElement VisualTarget { get; }
        DragDropEffects Effects { get; set; }
        Type DropTargetAdorner { get; set; }
    }

    /// <summary>Adorner kinds a handler asks for while dragging over a target.</summary>
    public static class DropTargetAdorners
    {
        public static Type Highlight { get; } = typeof(HighlightAdorner);
        public static Type Insert { get; } = typeof(InsertAdorner);
        sealed class HighlightAdorner { }
        sealed class InsertAdorner { }
    }

    sealed class DropInfo : IDropInfo
    {
        public object Data { get; init; }
        public object TargetItem { get; init; }
        public int InsertIndex { get; init; }
        public UIElement VisualTarget { get; init; }
        public DragDropEffects Effects { get; set; }
        public Type DropTargetAdorner { get; set; }
    }

    public static class DragDrop
    {
        const string Format = "GongSolutions.Wpf.DragDrop";

        public static readonly DependencyProperty IsDragSourceProperty = DependencyProperty.RegisterAttached(
            "IsDragSource", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDragSourceChanged));
        public static readonly DependencyProperty IsDropTargetProperty = DependencyProperty.RegisterAttached(
            "IsDropTarget", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDropTargetChanged));
        public static readonly DependencyProperty DropHandlerProperty = DependencyProperty.RegisterAttached(
            "DropHandler", typeof(IDropTarget), typeof(DragDrop));
        public static readonly DependencyProperty ItemsPanelOrientationProperty = DependencyProperty.RegisterAttached(
            "ItemsPanelOrientation", typeof(Orientation?), typeof(DragDrop));
        public static readonly DependencyProperty MinimumHorizontalDragDistanceProperty = DependencyProperty.RegisterAttached(
            "MinimumHorizontalDragDistance", typeof(double), typeof(DragDrop), new PropertyMetadata(SystemParameters.MinimumHorizontalDragDistance));
        public static readonly DependencyProperty MinimumVerticalDragDistanceProperty = DependencyProperty.RegisterAttached(
            "MinimumVerticalDragDistance", typeof(double), typeof(DragDrop), new PropertyMetadata(SystemParameters.MinimumVerticalDragDistance));

        public static bool GetIsDragSource(UIElement e) => (bool)e.GetValue(IsDragSourceProperty);
        public static void SetIsDragSource(UIElement e, bool value) => e.SetValue(IsDragSourceProperty, value);
        public static bool GetIsDropTarget(UIElement e) => (bool)e.GetValue(IsDropTargetProperty);
        public static void SetIsDropTarget(UIElement e, bool value) => e.SetValue(IsDropTargetProperty, value);
        public static IDropTarget GetDropHandler(UIElement e) => (IDropTarget)e.GetValue(DropHandlerProperty);
        public static void SetDropHandler(UIElement e, IDropTarget value) => e.SetValue(DropHandlerProperty, value);
        public static Orientation? GetItemsPanelOrientation(UIElement e) => (Orientation?)e.GetValue(ItemsPanelOrientationProperty);
        public static void SetItemsPanelOrientation(UIElement e, Orientation? value) => e.SetValue(ItemsPanelOrientationProperty, value);
        public static double GetMinimumHorizontalDragDistance(UIElement e) => (double)e.GetValue(MinimumHorizontalDragDistanceProperty);
        public static void SetMinimumHorizontalDragDistance(UIElement e, double value) => e.SetValue(MinimumHorizontalDragDistanceProperty, value);
        public static double GetMinimumVerticalDragDistance(UIElement e) => (double)e.GetValue(MinimumVerticalDragDistanceProperty);
        public static void SetMinimumVerticalDragDistance(UIElement e, double value) => e.SetValue(MinimumVerticalDragDistanceProperty, value);

        // Where the left button went down on a drag source, and the item under it.
        static Point dragStart;
        static object dragItem;

        static void OnIsDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not UIElement element) return;
            element.PreviewMouseLeftButtonDown -= SourceMouseDown;
            element.PreviewMouseMove -= SourceMouseMove;
            if ((bool)e.NewValue)
            {
                element.PreviewMouseLeftButtonDown += SourceMouseDown;
                element.PreviewMouseMove += SourceMouseMove;
            }
        }

        static void OnIsDropTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not UIElement element) return;
            element.PreviewDragOver -= TargetDragOver;
            element.PreviewDrop -= TargetDrop;
            element.AllowDrop = (bool)e.NewValue;
            if ((bool)e.NewValue)
            {
                element.PreviewDragOver += TargetDragOver;
                element.PreviewDrop += TargetDrop;
            }
        }

        static void SourceMouseDown(object sender, MouseButtonEventArgs e)
        {
            var element = (UIElement)sender;
            dragStart = e.GetPosition(element);
            dragItem = ItemAt(element, e.OriginalSource as DependencyObject, out _);
        }

        static void SourceMouseMove(object sender, MouseEventArgs e)
        {
            var element = (UIElement)sender;
            if (dragItem == null || e.LeftButton != MouseButtonState.Pressed) return;
            Vector moved = e.GetPosition(element) - dragStart;
            if (Math.Abs(moved.X) < GetMinimumHorizontalDragDistance(element) && Math.Abs(moved.Y) < GetMinimumVerticalDragDistance(element)) return;
            object item = dragItem;
            dragItem = null;
            System.Windows.DragDrop.DoDragDrop(element, new DataObject(Format, item), DragDropEffects.Copy | DragDropEffects.Move);
        }

        static DropInfo Info(object sender, DragEventArgs e)
        {
            var element = (UIElement)sender;
            object target = ItemAt(element, e.OriginalSource as DependencyObject, out int index);
            return new DropInfo
            {
                Data = e.Data.GetDataPresent(Format) ? e.Data.GetData(Format) : e.Data,
                TargetItem = target,
                InsertIndex = index,
                VisualTarget = element,
                Effects = DragDropEffects.None
            };
        }

        static void TargetDragOver(object sender, DragEventArgs e)
        {
            var handler = GetDropHandler((UIElement)sender);
            if (handler == null) return;
            var info = Info(sender, e);
            handler.DragOver(info);
            e.Effects = info.Effects;
            e.Handled = true;
        }

        static void TargetDrop(object sender, DragEventArgs e)
        {
            var handler = GetDropHandler((UIElement)sender);
            if (handler == null) return;
            var info = Info(sender, e);
            handler.DragOver(info);
            if (info.Effects != DragDropEffects.None) handler.Drop(info);
            e.Effects = info.Effects;
            e.Handled = true;
        }

        /// <summary>The item whose container holds <paramref name="source"/>, and its index; null and -1 outside the items.</summary>
        static object ItemAt(UIElement element, DependencyObject source, out int index)
        {
            index = -1;
            if (element is not ItemsControl items || source == null) return null;
            var container = items.ContainerFromElement(source);
            if (container == null) return null;
            index = items.ItemContainerGenerator.IndexFromContainer(container);
            object item = items.ItemContainerGenerator.ItemFromContainer(container);
            return item == DependencyProperty.UnsetValue ? container : item;
        }
    }
}

namespace GongSolutions.Wpf.DragDrop.Utilities
{
    public static class VisualTreeExtensions
    {
        /// <summary>The nearest ancestor of type T in the visual tree, or null.</summary>
        public static T GetVisualAncestor<T>(this DependencyObject d) where T : DependencyObject
        {
            for (d = d == null ? null : VisualTreeHelper.GetParent(d); d != null; d = VisualTreeHelper.GetParent(d))
                if (d is T t) return t;
            return null;
        }
    }
}
