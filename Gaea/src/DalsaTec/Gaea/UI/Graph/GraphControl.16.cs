/*
 * Helper members of the graph control that measure elements, walk WPF element trees, allocate ids
 * and map points between view and canvas coordinates. They also build port menu items, start
 * connection creation and toggle selected groups. GetViewportFrustum relies on ReturnPoint, which
 * inverts the control's current Transform.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using DalsaTec.Gaea.UI.Graph.Elements;
using Humanizer;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.UI.Common.Binding;
using DalsaTec.Gaea.UI.Common.Configuration;
using DalsaTec.Gaea.UI.Graph.Dialog;
using DalsaTec.Gaea.UI.Graph.Helpers;

namespace DalsaTec.Gaea.UI.Graph;

public sealed partial class GraphControl : Control
{
    public Rect GetBoundingBox(Element[] elements, double inflate = 0)
    {
        // An empty array makes the LINQ Min and Max calls throw, so callers must pass at least one
        // element.
        var minX = elements.Min(x => x.Position.X);
        // Right edge is the furthest position plus width of any single element. Example: at
        // X 0 width 300 and at X 500 width 100 give a right edge of 600.
        var maxX = elements.Max(x => x.Position.X + x.ActualWidth);

        var minY = elements.Min(x => x.Position.Y);
        var maxY = elements.Max(x => x.Position.Y + x.ActualHeight);

        var res = new Rect(minX, minY, maxX - minX, maxY - minY);
        // Inflate grows every side by the amount, so 10 turns a 600 wide box at X 0 into one 620
        // wide starting at X -10.
        res.Inflate(inflate, inflate);
        return res;
    }

    private static GroupElement? FindParentGroupElement(FrameworkElement? element)
    {
        // Traverse up the visual tree to find a group element
        while (element != null)
        {
            if (element is GroupElement groupElement)
            {
                return groupElement;
            }

            // Ends with null once a parent is not a FrameworkElement or the root is reached.
            element = VisualTreeHelper.GetParent(element) as FrameworkElement;
        }

        return null;
    }

    public Point CurrentMousePos()
    {
        return Mouse.GetPosition(GraphCanvas);
    }

    public int GetNextId()
    {
        // Nodes and groups share one id space, and DefaultIfEmpty gives 1 for an empty graph.
        // Example: node keys up to 7 and group ids up to 12 give 13. Gaps left by deleted items
        // are not reused.
        var lastNodeId = Source.Select(x => x.Key).DefaultIfEmpty(0).Max();
        var lastGroupId = Groups.Select(x => x.Id).DefaultIfEmpty(0).Max();

        var lastId = Math.Max(lastNodeId, lastGroupId);

        return lastId + 1;
    }

    public Element? FindCanvasChild(DependencyObject? depObj)
    {
        while (depObj != null)
        {
            if (depObj is Element element && GraphCanvas.Children.Contains(element))
            {
                break;
            }

            // Visual tree parents are used for Visual and Visual3D objects; other objects have no
            // visual parent, so the logical tree is used.
            depObj = depObj is Visual or Visual3D ? VisualTreeHelper.GetParent(depObj) : LogicalTreeHelper.GetParent(depObj);
        }

        // Null when no ancestor is a direct child of GraphCanvas.
        return depObj as Element;
    }

    public Point ReturnPoint(Point p)
    {
        var matrix = Transform.Value;
        // Inverting undoes pan and zoom. Example: scale 2 then offset 100 maps view point
        // (300,300) to canvas point (100,100).
        matrix.Invert();
        return matrix.Transform(p);
    }

    public Rect GetViewportFrustum()
    {
        var vTopLeft = ReturnPoint(this.TranslatePoint(new Point(0, 0), this));
        // Both viewport corners are mapped back, so the rect is the visible canvas area.
        var vBottomRight = ReturnPoint(this.TranslatePoint(new Point(Viewport.ActualWidth, Viewport.ActualHeight), this));

        return new Rect(vTopLeft, vBottomRight);
    }

    private static MenuItem AddSourceMenuItem(PortElement child, Brush green)
    {
        var newMenuItem = new MenuItem { Header = child.DisplayName };
        newMenuItem.Tag = child;

        if (PortData.IsOptional(child.Port))
        {
            // Optional source ports read as "(name)" and target ports as "name*", both in the
            // given brush.
            newMenuItem.SetValue(HeaderedItemsControl.HeaderStringFormatProperty, "({0})");
            newMenuItem.Foreground = green;
        }

        return newMenuItem;
    }

    private static MenuItem AddTargetMenuItem(PortElement child, Brush green)
    {
        var newMenuItem = new MenuItem { Header = child.DisplayName };
        newMenuItem.Tag = child;

        if (PortData.IsOptional(child.Port))
        {
            newMenuItem.SetValue(HeaderedItemsControl.HeaderStringFormatProperty, "{0}*");
            newMenuItem.Foreground = green;
        }

        return newMenuItem;
    }

    private void CreateConnectionFromRefsDialog()
    {
        var w = new CreateConnectionWindow()
        {
            graph = this,
        };

        // ShowDialog returns a nullable bool; only an explicit true creates the connection, and
        // cancel or close clears the pending references.
        if (w.ShowDialog() == true)
        {
            CreateConnection(true);
        }
        else
        {
            ClearConnectionReferences();
        }
    }

    private void CreateConnectionFromPending()
    {
        // Returns without resetting ConnectedNodeCount when nothing is selected, unlike
        // CreateConnectionQuick.
        if (SelectedItem == null)
        {
            return;
        }

        PanToElementLocation(SelectedItem as NodeElement);
        ConnectedNodeCount = 0;
    }

    private void CreateConnectionQuick()
    {
        PanToElementLocation(SelectedItem as NodeElement);
        ConnectedNodeCount = 0;
    }

    private void PanToNode()
    {
        PanToElementLocation(SelectedItem as NodeElement);
    }

    private void InvertPanels()
    {
        foreach (var group in Groups.Where(x => x.IsSelected))
        {
            // Each selected group is passed to GroupCollapsed when its group is collapsed and to
            // GroupUnCollapsed otherwise.
            if (group.Group.IsCollapsed)
            {
                GroupCollapsed(group);
            }
            else
            {
                GroupUnCollapsed(group);
            }
        }
    }
}
