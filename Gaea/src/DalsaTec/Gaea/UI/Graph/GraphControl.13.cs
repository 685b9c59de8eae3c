/*
 * Drives the graph viewport's zoom and pan: wheel zoom around the cursor, fitting a rectangle, the
 * selection or all nodes to the screen, centring on a point or element, and edge auto-panning.
 * Most paths change ViewportLocation and ViewportZoom and then call ApplyTransform to push them to
 * the canvas. PanToElementLocation instead animates the translate and scale transforms.
 * SetGraphLocationAndZoom copies the viewport into the active graph tab and switches node
 * simplification when zoom crosses 15.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.UI.Graph.Elements;
using DalsaTec.Gaea.UI.Utilities;

namespace DalsaTec.Gaea.UI.Graph;

public sealed partial class GraphControl : Control
{
#region Rendering Optimizations

    private void ApplyRenderingOptimizations()
    {
        if (EnableRenderingContainersOptimizations && GraphCanvas.Children.Count >= OptimizeRenderingMinimumContainers)
        {
            // Example: MinViewportZoom 0.1 and ViewportZoom 0.45 give zr = 0.5. If MinViewportZoom
            // is 1, zr becomes infinite and the cache is dropped.
            var zr = ViewportZoom / (1f - MinViewportZoom);
            // The bitmap cache is kept only while zr is at or below the threshold. A NaN ratio
            // also drops the cache.
            var zoomout = !(zr <= OptimizeRenderingZoomOutPercent);
            // The cache renders at 1/ViewportZoom, for example at scale 2 when the zoom is 0.5.
            GraphCanvas.CacheMode = zoomout ? null : new BitmapCache(1f / ViewportZoom);
        }
        else
        {
            GraphCanvas.CacheMode = null;
        }
    }

#endregion

#region Event Handlers

    public event RoutedEventHandler ViewportUpdated
    {
        add => AddHandler(ViewportUpdatedEvent, value);
        remove => RemoveHandler(ViewportUpdatedEvent, value);
    }

    internal void OnViewportUpdated() => RaiseEvent(new RoutedEventArgs(ViewportUpdatedEvent, this));

    private void Graph_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        var zoomChange = 1.35;
        // A negative delta zooms out by 1/1.35, about 0.741, so one notch out undoes one notch in.
        zoomChange = e.Delta < 0 ? 1f / zoomChange : zoomChange;
        ZoomAtPosition(zoomChange, e.GetPosition(Viewport));
        e.Handled = true;
        // Every connection is queued as affected before Refresh, because a zoom change moves all
        // of them on screen.
        AffectedConnections.Clear();
        AffectedConnections.AddRange(Connections);
        Refresh();
    }

#endregion

#region Object Manipulation

    public void ZoomAtPosition(double zoom, Point location)
    {
        // A step that would fall below MinViewportZoom or rise above MaxViewportZoom is ignored
        // entirely rather than clamped, leaving both zoom and location unchanged.
        if (ViewportZoom * zoom < MinViewportZoom) return;
        if (ViewportZoom * zoom > MaxViewportZoom) return;

        var oldZoom = ViewportZoom;
        ViewportZoom *= zoom;

        // A change under 0.01 still stores the new zoom and reapplies the transform, but it does
        // not shift the location.
        if (Math.Abs(oldZoom - ViewportZoom) > 0.01)
        {
            // The ratio is taken again from the value actually stored in ViewportZoom.
            zoom = ViewportZoom / oldZoom;

            var zoomPoint = new Vector(location.X, location.Y) - new Vector(ViewportLocation.X, ViewportLocation.Y);
            var viewDelta = (zoomPoint * zoom) - zoomPoint;

            // The net shift is zoomPoint*(1-1/zoom). For example, location (0,0), point (100,0)
            // and zoom 2 move the location to (50,0), so the point under the cursor stays put.
            ViewportLocation += viewDelta / zoom;
        }
        ApplyTransform();
    }

#endregion

#region View Manipulation

    public void BringIntoView(Point point)
    {
        // Centres the point in the unscaled ViewportSize. For example, point (500,300) with size
        // 800x600 gives location (100,0).
        var loc = (Point)((Vector)point - (Vector)ViewportSize / 2f);
        ViewportLocation = loc;
        ApplyTransform();
    }

    /// <summary>
    /// Does nothing when area is null or when the inflated area has no positive width and height.
    /// </summary>
    public void FitRect(Rect? area = null)
    {
        if (area != null)
        {
            var a = area.Value;
            a.Inflate(FitToScreenExtentMargin, FitToScreenExtentMargin);

            if (a.Width > 0 && a.Height > 0)
            {
                // Falls back to the canvas's measured size when the viewport has not been sized
                // yet.
                if (ViewportSize.Width == 0 || ViewportSize.Height == 0)
                    ViewportSize = new Size(GraphCanvas.ActualWidth, GraphCanvas.ActualHeight);

                var point = new Point(a.X + a.Width / 2f, a.Y + a.Height / 2f);
                var xRatio = ViewportSize.Width / a.Width;
                var yRatio = ViewportSize.Height / a.Height;
                // The smaller ratio makes both sides fit. A 800x600 viewport and a 400x100 area
                // give ratios 2 and 6, so the zoom is 2. ZoomAtPosition multiplies the current
                // zoom by this and skips any step out of range.
                var zoom = Math.Min(xRatio, yRatio);
                ZoomAtPosition(zoom, point);
                BringIntoView(point);
                ApplyTransform();
            }
        }
    }

    internal void SetGraphLocationAndZoom()
    {
        // sync to current tab state
        var graph = AppCore.Tabs.Active.FirstOrDefault(x => x is GraphTab);
        if (graph != null)
        {
            graph.ZoomLevel = ViewportZoom;
            graph.Location = ViewportLocation.ToFloat2();
        }

        // Dispatcher processing stays suspended until the method returns, so the per-node Simplify
        // calls finish without queued work running between them.
        using var _ = Dispatcher.DisableProcessing();
        if (IsSimplified)
        {
            // At exactly 15 neither branch fires, so the current simplification state is kept.
            if (ViewportZoom > 15)
            {
                foreach (var node in Source.Values)
                {
                    node.IsSimplified = false;
                    node.Simplify(false);
                }

                IsSimplified = false;
            }
        }
        else
        {
            if (ViewportZoom < 15)
            {
                foreach (var node in Source.Values)
                {
                    node.IsSimplified = true;
                    node.Simplify(true);
                }

                IsSimplified = true;
            }
        }
    }

    private void HandleAutoPanning(Point point = new())
    {
        // A default (0,0) argument means the screen mouse position is read instead, so a real
        // position of (0,0) is treated the same way.
        var mousePos = point == new Point() ? this.GetMousePositionOnScreen() : point;
        double edgeDist, speed, cx, cy;

        edgeDist = AutoPanEdgeDistance;
        // Example: AutoPanSpeed 20 and tick rate 0.5 give 10, which becomes 2.5 at zoom 2. Panning
        // therefore slows as the view zooms in.
        speed = Math.Min(AutoPanSpeed, AutoPanSpeed * AutoPanningTickRate) / (ViewportZoom * 2);
        cx = ViewportLocation.X;
        cy = ViewportLocation.Y;

        if (mousePos.X <= edgeDist)
            cx -= speed;
        else if (mousePos.X >= ActualWidth - edgeDist)
            cx += speed;
        if (mousePos.Y <= edgeDist)
            cy -= speed;
        else if (mousePos.Y >= ActualHeight - edgeDist)
            cy += speed;

        // Keeps the viewport inside [0, CanvasExtents] on both axes.
        if (cx < 0) cx = 0;
        if (cy < 0) cy = 0;
        if (cx + ActualWidth > CanvasExtents)
            cx = CanvasExtents - ActualWidth;
        if (cy + ActualHeight > CanvasExtents)
            cy = CanvasExtents - ActualHeight;

        point = ViewportLocation;
        // An unchanged location skips ApplyTransform.
        if (point.X == cx && point.Y == cy) return;

        ViewportLocation = new Point(cx, cy);
        ApplyTransform();
    }

    public void PanToLocation(Float2 location, bool ignoreCurrentLocation = false)
    {
        var rect = GetViewportFrustum();
        // Centres the location using the frustum size rather than ViewportSize.
        var point = new Point(location.x - rect.Width / 2f, location.y - rect.Height / 2f);

        ViewportLocation = point;
        ApplyTransform();
    }

    public void PanToElementLocation(Element element)
    {
        // The element's graph tab is selected first, so the pan applies to the graph that holds
        // it.
        O.GraphArea.SelectGraphTab(element.GraphIndex);

        var rect = GetViewportFrustum();
        var point = element.Position;

        ViewportLocation = new Point(point.x + element.ActualWidth / 2f - rect.Width / 2f, point.y + element.ActualHeight / 2f - rect.Height / 2f);
        // Zoom is capped at 1, so this can zoom out but never in.
        ViewportZoom = Math.Min(ViewportZoom, 1);

        // Translation is in screen units. Location (200,100) at zoom 0.5 gives a target of
        // (-100,-50).
        dx.To = -ViewportLocation.X * ViewportZoom;
        dy.To = -ViewportLocation.Y * ViewportZoom;
        sx.To = ViewportZoom;
        sy.To = ViewportZoom;

        TranslateTransform.BeginAnimation(TranslateTransform.XProperty, dx);
        TranslateTransform.BeginAnimation(TranslateTransform.YProperty, dy);
        ScaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, sx);
        ScaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, sy);
    }

    public bool IsSimplified
    {
        // Records which state SetGraphLocationAndZoom last applied to the nodes.
        get => gfc;
        set => gfc = value;
    }

    private void Sx_Completed(object sender, EventArgs e) => ApplyTransform();

    public void Zoom100()
    {
        var w = GraphCanvas.ActualWidth;
        var h = GraphCanvas.ActualHeight;

        foreach (UIElement element in GraphCanvas.Children)
        {
            if (element is not Element ele) continue;

            // w and h end at 20 left of and above the nearest element position past the current
            // location, or they stay at the canvas size.
            if (ele.Position.x > ViewportLocation.X && ele.Position.x < w)
                w = ele.Position.x - 20;
            if (ele.Position.y > ViewportLocation.Y && ele.Position.y < h)
                h = ele.Position.y - 20;
        }

        // The location and zoom set by ZoomExtents are overwritten straight after by zoom 1 and
        // (w,h).
        ZoomExtents();

        ViewportZoom = 1;
        ViewportLocation = new Point(w, h);

        ApplyTransform();
    }

    public void ZoomSelection()
    {
        var selection = SelectedItems.Where(x => x.Type == Element.ElementType.Node).ToArray();
        if (selection.Length != 0)
        {
            // Only top-left corners are used. A single node gives a zero-size rect, which the
            // inflate turns into 50x50 before FitRect adds its own margin.
            var minx = selection.Min(Canvas.GetLeft);
            var miny = selection.Min(Canvas.GetTop);
            var maxx = selection.Max(Canvas.GetLeft);
            var maxy = selection.Max(Canvas.GetTop);
            var area = new Rect(new Point(minx, miny), new Point(maxx, maxy));
            area.Inflate(25, 25);
            FitRect(area);
        }
    }

    private void ShowPortalSearch(string text = "")
    {
        SearchX.SearchTextBox.Text = text;
        SearchX.SearchPortals(InitialMousePos);
        // Clears the connected-node count each time the portal search opens at InitialMousePos.
        ConnectedNodeCount = 0;
    }
#endregion
    
#region Commands

    public void ZoomExtents()
    {
        if (Elements.Count <= 0) return;

        // Comments, backdrops, add-node and viewer elements do not count toward the extents.
        var viable = Elements.Where(x => x is not CommentElement
                                  && x is not BackDropElement
                                  && x is not AddNodeElement
                                  && x is not ViewerElement).ToList();
        if (viable.Count == 0) return;

        var minX = viable.Min(Canvas.GetLeft);
        var minY = viable.Min(Canvas.GetTop);
        var maxX = viable.Max(Canvas.GetLeft);
        var maxY = viable.Max(Canvas.GetTop);
        
        var area = new Rect(new Point(minX, minY), new Point(maxX, maxY));
        if (area.IsEmpty) return;
        area.Inflate(25, 25);
        FitRect(area);
    }
    
    internal void ShowNodeSearch(string text = "")
    {
        // Opens only while the mouse is over the canvas. It resets the connect state so the search
        // starts fresh.
        if (GraphCanvas.IsMouseOver == false) return;
        
        SearchX.SearchTextBox.Text = text;
        MousePos = GraphCanvas.GetMousePositionOnScreen();
        SearchX.SearchNodes(MousePos);
        ConnectNodes = false;
        ConnectedNodeCount = 0;
    }

#endregion

}
