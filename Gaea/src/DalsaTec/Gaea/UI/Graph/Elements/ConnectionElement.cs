/*
 * Draws the line for one graph connection and keeps it in step with where its two ports sit.
 * RefreshPoints works out StartPoint and EndPoint from the Pairing's nodes and ports. Redraw then
 * builds one frozen geometry from those points and the current ConnectionType, and gives it to
 * both the visible PART_LINE path and the PART_HIT path. OnApplyTemplate looks up the template
 * parts, copies port and data-type details from the Pairing, and draws once. Callers should run
 * RefreshPoints before Redraw whenever a node moves, because Redraw only reads the stored points.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Xml.Serialization;
using Microsoft.Xaml.Behaviors.Media;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Primitives;
using DalsaTec.Gaea.UI.Graph.Helpers;
using Path = System.Windows.Shapes.Path;

namespace DalsaTec.Gaea.UI.Graph.Elements;

/// <summary>
/// ConnectionElement represents the UI for the Connection class, which represents the connection between
/// two nodes in a graph. Connections are where data flows in Gaea.
/// </summary>
public class ConnectionElement : Element
{
    private Connection _connection;
    public Helpers.Pairing Pairing;
    public GraphControl Graph;
    /// <summary>
    /// Lets Redraw force ConnectionType to Circuit only once, the first time it runs with a
    /// Connection set; later changes to ConnectionType are kept.
    /// </summary>
    private bool _isConnectionInitilized = false;
    private Path _path = new();
    private Path _hitPath = new();
    /// <summary>
    /// A scratch buffer reused by every Circuit redraw and cleared at its start. Its capacity of 4
    /// matches the largest point list it is given.
    /// </summary>
    private readonly List<Point> _tmpPoints = new(4);
    public Grid Grid;
    private Point _startPoint;
    private Point _endPoint;
    private int _group2;
    private bool _isCollapsedInGroup;
    private bool _isGroupEnter;
    private bool _isGroupExit;
    private PortElement _portElement;
    /// <summary>
    /// The horizontal offset RefreshPoints adds to the start X and subtracts from the end X.
    /// </summary>
    public int PortGap = 105;

    public override ElementType Type => ElementType.Connection;

    public Connection Connection
    {
        get => _connection;
        set => _connection = value;
    }

    public bool IsConnectionInitialized
    {
        get => _isConnectionInitilized;
        set => _isConnectionInitilized = value;
    }

    public Path Path
    {
        get => _path;
        set => _path = value;
    }

    public Path HitPath
    {
        get => _hitPath;
        set => _hitPath = value;
    }

    public Point StartPoint
    {
        get => _startPoint;
        set => _startPoint = value;
    }

    public Point EndPoint
    {
        get => _endPoint;
        set => _endPoint = value;
    }

    public int Group2
    {
        get => this._group2;
        set => this._group2 = value;
    }

    public bool CollapsedInGroup
    {
        get => _isCollapsedInGroup;
        set => _isCollapsedInGroup = value;
    }

    public bool GroupEnter
    {
        get => this._isGroupEnter;
        set => this._isGroupEnter = value;
    }

    public bool GroupExit
    {
        get => this._isGroupExit;
        set => this._isGroupExit = value;
    }

    public PortElement PortElement
    {
        get => this._portElement;
        set => this._portElement = value;
    }

    /// <summary>
    /// Starts as Simple and stays so until the first Redraw that has a Connection switches it to
    /// Circuit.
    /// </summary>
    public static readonly DependencyProperty ConnectionTypeProperty = DependencyProperty.Register(
        "ConnectionType", typeof(ConnectionType), typeof(ConnectionElement), new PropertyMetadata(ConnectionType.Simple));

    public ConnectionType ConnectionType
    {
        get => (ConnectionType)GetValue(ConnectionTypeProperty);
        set => SetValue(ConnectionTypeProperty, value);
    }

    /// <summary>
    /// Only the Circuit branch of Redraw writes this: true for the short proximity segment, false
    /// otherwise.
    /// </summary>
    public static readonly DependencyProperty IsProximityOnProperty = DependencyProperty.Register(
        "IsProximityOn", typeof(bool), typeof(ConnectionElement), new PropertyMetadata(false));

    public bool IsProximityOn
    {
        get => (bool)GetValue(IsProximityOnProperty);
        set => SetValue(IsProximityOnProperty, value);
    }

    static ConnectionElement()
    {
        // Points the default style key at this type, so the theme style for ConnectionElement
        // supplies the template with the PART_ names read below.
        FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(ConnectionElement), new FrameworkPropertyMetadata(typeof(ConnectionElement)));
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        // The template must contain PART_HIT, PART_LINE and PART_GRID, because the casts and the
        // Path use below depend on them.
        HitPath = (Path)Template.FindName("PART_HIT", this);
        Path = (Path)Template.FindName("PART_LINE", this);
        Grid = (Grid)Template.FindName("PART_GRID", this);

        // DataType and PortElement are only set when the Pairing has both a source node and a
        // target port.
        if (Pairing.FromNode != null)
        {
            if (Pairing.ToPort != null)
            {
                PortElement = Pairing.ToPort;
                DataType = Pairing.FromNode.GetOutputType();
            }
        }
        Path.StrokeStartLineCap = PenLineCap.Round;
        Redraw();
    }

    public void Clear()
    {
        Path.Data = null;
    }

    /// <summary>
    /// The Circuit branch reads Graph and Pairing.ToNode, so both must be set before it runs.
    /// </summary>
    public void Redraw()
    {
        if (IsConnectionInitialized == false)
        {
            if (Connection != null)
            {
                IsConnectionInitialized = true;
                ConnectionType = ConnectionType.Circuit;
            }
        }

        if (Connection == null)
        {
            return;
        }

        double x1 = StartPoint.X;
        double y1 = StartPoint.Y;
        double x2 = EndPoint.X;
        double y2 = EndPoint.Y;

        Point p1 = new(x1, y1);
        Point p2 = new(x2, y2);

        // The elbow route leaves the start and enters the end through 59 px horizontal stubs.
        Point p3 = new(x1 + 59, y1);
        Point p4 = new(x2 - 59, y2);

        StreamGeometry geometry = new StreamGeometry();
        geometry.FillRule = FillRule.EvenOdd;

        using (StreamGeometryContext ctx = geometry.Open())
        {
            switch (ConnectionType)
            {
                case ConnectionType.Simple:
                    ctx.BeginFigure(p1, true, false);
                    ctx.LineTo(p2, true, false);
                    break;

                case ConnectionType.Bezier:
                {
                    ctx.BeginFigure(p1, true, false);

                    // Control points sit 11 px to the right of the start and 11 px to the left of
                    // the end, so the curve leaves and arrives horizontally.
                    var cp1 = new Point(x1 + 11, y1);
                    var cp2 = new Point(x2 - 11, y2);

                    ctx.BezierTo(cp1, cp2, p2, true, true);
                    break;
                }
                case ConnectionType.Circuit:
                default:
                {
                    _tmpPoints.Clear();

                    if (this.Graph.IsZoomedOut)
                    {
                        _tmpPoints.Add(p1);
                        _tmpPoints.Add(p2);
                        IsProximityOn = false;
                    }
                    else if (Pairing.ToNode.Node.Operation != Operation.Combine &&
                             Pairing.ToNode.Node.Operation != Operation.Assemble &&
                             x2 < x1 + 45 && y2 < y1 + 45 && y2 > y1 - 45)
                    {
                        _tmpPoints.Add(new Point(x1 + 16, y1));
                        _tmpPoints.Add(new Point(x2 - 16, y2));
                        IsProximityOn = true;
                    }
                    else
                    {
                        // Elbow example: start (0,0) and end (300,100) give the points (0,0),
                        // (59,0), (241,100), (300,100).
                        _tmpPoints.Add(p1);
                        _tmpPoints.Add(p3);
                        _tmpPoints.Add(p4);
                        _tmpPoints.Add(p2);
                        IsProximityOn = false;
                    }

                    ctx.BeginFigure(p1, true, false);

                    if (_tmpPoints.Count > 0)
                    {
                        ctx.PolyLineTo(_tmpPoints, true, true);
                    }
                    break;
                }
            }
        }

        // Freezing makes the geometry read-only, so one instance can back both Path and HitPath.
        geometry.Freeze();
        Path.Data = geometry;
        HitPath.Data = geometry;

        var thickness = new Thickness(-x1, -y1, -x2, -y2);
        // The margin is only reassigned when the endpoints have changed.
        if (Path.Margin != thickness)
        {
            Path.Margin = thickness;
            HitPath.Margin = thickness;
        }
    }

    public Rect GetBoundingBox(double pixels = 0, double factor = 0)
    {
        // Path.Data must already hold a geometry, for example one set by Redraw, not the null left
        // by Clear. The null pen gives the bounds of the geometry alone, and Inflate grows each
        // side by the given number of pixels.
        var rect = Path.Data.GetRenderBounds(null);
        rect.Inflate(pixels, pixels);
        return rect;
    }

    public void RefreshPoints()
    {
        // Maps the port-local point (3,3) into node coordinates. Example: node at (100,50), mapped
        // point (200,20), a 20×20 port and PortGap 105 give a start of (100+200+2+105, 50+20+2) =
        // (407,72).
        Point srl = Pairing.FromPort.TransformToVisual(Pairing.FromNode).Transform(new Point(3, 3));
        StartPoint = new Point(
            Pairing.FromNode.Position.X + srl.X + Pairing.FromPort.Width / 10 + PortGap,
            Pairing.FromNode.Position.Y + srl.Y + Pairing.FromPort.Height / 10);
        

        Point erl = Pairing.ToPort.TransformToVisual(Pairing.ToNode).Transform(new Point(3, 3));
        EndPoint = new Point(Pairing.ToNode.Position.X + erl.X - PortGap + Pairing.ToPort.Width / 10,
            Pairing.ToNode.Position.Y + erl.Y + Pairing.ToPort.Height / 10);
    }

    public override void SetGraphIndex(int graphIndex)
    {
        GraphIndex = graphIndex;
    }
}
