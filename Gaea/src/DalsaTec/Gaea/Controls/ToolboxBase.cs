/*
 * Lists registered nodes by category for toolbox panels, orders and styles them by usage, and lets
 * the user click or drag a node onto a graph. Subclasses build controls from GetVisibleNodes, wire
 * them with AttachNodeDragHandlers and style them with ApplyUsageVisuals. A mouse-down records a
 * start point, and a later mouse-move starts a drag only once the system drag distance is passed.
 * The context-menu helpers save user options and raise a static event that every toolbox instance
 * shares, so they can all rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DalsaTec.Gaea.Engine.Fx;
using static NodeRegistry;

namespace DalsaTec.Gaea.Controls;

public class ToolboxBase : UserControl
{
    private readonly ToolboxNodePlacementService _nodePlacementService = new();
    private Point _dragStartPoint;
    private bool _isDragCandidate;
    /// <summary>
    /// Mean usage across all metadata, computed on the first highlighted call and then reused by
    /// this instance.
    /// </summary>
    private double? _averageUsage;

    protected IReadOnlyList<NodeCategory> Categories => AllCategories;

    internal GraphControl Graph { get; set; }
    internal bool IsDragging { get; set; }
    internal static event EventHandler SharedOptionsChanged;

    /// <summary>
    /// Enum values are read once, so Categories never reallocates.
    /// </summary>
    private static readonly NodeCategory[] AllCategories = Enum.GetValues<NodeCategory>();

    protected IEnumerable<KeyValuePair<string, NodeMetadata>> GetVisibleNodes(NodeCategory category, string family = null)
    {
        IEnumerable<KeyValuePair<string, NodeMetadata>> nodes = Metadata
            .Where(x => !x.Value.IsHidden)
            .Where(x => IsInCategory(x.Value, category));

        if (!string.IsNullOrWhiteSpace(family))
        {
            nodes = nodes.Where(x => x.Value.Family == family);
        }

        // With pinning off, nodes sort alphabetically by key. With it on, higher usage comes first
        // and key breaks ties: Blur(3), Add(1), Clip(3) orders as Blur, Clip, Add.
        if (!User.Options.Toolbox.PinHighUse)
        {
            return nodes.OrderBy(x => x.Key);
        }

        return nodes
            .OrderByDescending(x => x.Value.Usage)
            .ThenBy(x => x.Key);
    }

    protected bool IsCategoryVisible(NodeCategory category)
    {
        // In creative mode the Data category is hidden even when it has visible nodes.
        if (Features.CreativeMode && category == NodeCategory.Data)
        {
            return false;
        }

        return GetVisibleNodes(category).Any();
    }

    protected void ApplyUsageVisuals(Control control, NodeMetadata metadata, double lowOpacity)
    {
        if (!User.Options.Toolbox.HighlightHighUse)
        {
            return;
        }

        var average = _averageUsage ?? Metadata.Average(x => x.Value.Usage);
        _averageUsage = average;

        // Usage strictly below the mean fades the control. Equal or higher usage makes buttons
        // semibold: with mean 4, usage 3 is faded and usage 4 is bold.
        if (metadata.Usage < average)
        {
            control.Opacity = lowOpacity;
            return;
        }

        if (control is Button button)
        {
            button.FontWeight = FontWeights.SemiBold;
        }
    }

    protected static bool ContainsItem(MenuItem menuItem, string searchText)
    {
        // Only direct children are checked, by exact header text.
        foreach (var item in menuItem.Items)
        {
            if (item is MenuItem subMenu && subMenu.Header?.ToString() == searchText)
            {
                return true;
            }
        }

        return false;
    }

    protected void CreateNodeOnCanvas(string key)
    {
        // While Graph is unset, clicks create nothing.
        if (string.IsNullOrWhiteSpace(key) || Graph == null)
        {
            return;
        }

        _nodePlacementService.CreateNodeOnCanvas(this, Graph, key);
    }

    protected void AttachNodeDragHandlers(Control control)
    {
        control.PreviewMouseDown += Member_PreviewMouseDown;
        control.PreviewMouseMove += Member_PreviewMouseMove;
    }

    private void Member_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        // Both points use the same root-relative coordinates, so the threshold check ignores which
        // child control raised the event.
        _dragStartPoint = e.GetPosition(null);
        _isDragCandidate = true;
    }

    private void Member_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDragCandidate || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        var position = e.GetPosition(null);
        if (!HasMovedPastDragThreshold(position))
        {
            return;
        }

        // Cleared before the key lookup, so one press yields at most one drag attempt even when
        // the lookup fails.
        _isDragCandidate = false;

        var key = GetNodeKeyFromDragSource(sender);
        if (string.IsNullOrWhiteSpace(key) || !Metadata.TryGetValue(key, out var metadata))
        {
            return;
        }

        IsDragging = true;
        // The drag payload is the metadata Name, not the registry key. DoDragDrop returns only
        // when the drag ends, so the drag rectangle is removed afterwards.
        DragDrop.DoDragDrop((DependencyObject)sender, metadata.Name, DragDropEffects.Move);
        Graph?.RemoveDragRect();
    }

    private bool HasMovedPastDragThreshold(Point point)
    {
        // Movement past the threshold on either axis alone starts the drag.
        return Math.Abs(point.X - _dragStartPoint.X) >= SystemParameters.MinimumHorizontalDragDistance
               || Math.Abs(point.Y - _dragStartPoint.Y) >= SystemParameters.MinimumVerticalDragDistance;
    }

    private static string GetNodeKeyFromDragSource(object sender)
    {
        // Tag is preferred over the visible text, so a control's label can differ from its node
        // key.
        return sender switch
        {
            MenuItem menuItem => menuItem.Tag?.ToString() ?? menuItem.Header?.ToString(),
            Button button => button.Tag?.ToString() ?? button.Content?.ToString(),
            _ => null,
        };
    }

    protected static void AddDisabledContextHeader(ContextMenu contextMenu, string header)
    {
        contextMenu.Items.Add(new MenuItem { Header = header, IsEnabled = false });
    }

    protected void AddBooleanOptionContextItem(ContextMenu contextMenu, string header, bool currentValue, Action<bool> setter, Action rebuild)
    {
        var item = new MenuItem
        {
            Header = header,
            IsCheckable = true,
            IsChecked = currentValue,
        };

        item.Click += (_, _) =>
        {
            // For a checkable item, IsChecked has already toggled when Click fires, so the setter
            // receives the new value before saving and rebuilding.
            setter(item.IsChecked);
            User.SaveOptions();
            rebuild();
        };

        contextMenu.Items.Add(item);
    }

    protected void AddHighUseContextItems(ContextMenu contextMenu)
    {
        AddDisabledContextHeader(contextMenu, "High Use Items");
        AddBooleanOptionContextItem(contextMenu, "Pin To Top", User.Options.Toolbox.PinHighUse, value =>
        {
            User.Options.Toolbox.PinHighUse = value;
        }, NotifySharedOptionsChanged);

        AddBooleanOptionContextItem(contextMenu, "Highlight", User.Options.Toolbox.HighlightHighUse, value =>
        {
            User.Options.Toolbox.HighlightHighUse = value;
        }, NotifySharedOptionsChanged);
    }

    private static void NotifySharedOptionsChanged()
    {
        SharedOptionsChanged?.Invoke(null, EventArgs.Empty);
    }

    private static bool IsInCategory(NodeMetadata metadata, NodeCategory category)
    {
        // The two enums are matched by member name text, so a toolbox value belongs to the
        // category with the same name.
        return metadata.Toolbox.ToString() == category.ToString();
    }
}
