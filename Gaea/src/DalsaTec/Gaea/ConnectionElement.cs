/*
 * A WPF control that draws one link between a port on one node and a port on another.
 * RefreshPoints works out StartPoint and EndPoint from the paired nodes' positions and the ports'
 * offsets inside them. Redraw turns those two points into a frozen StreamGeometry, shaped
 * according to ConnectionType, and gives that same geometry to both the visible path and the hit
 * path. OnApplyTemplate swaps the default Path and HitPath objects for the template parts. The
 * stroke brush comes from a colour index stored on the target port's record. Bounds and hit tests
 * are taken from the flattened geometry, not from the control's layout box.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using DalsaTec.Gaea.Engine.Fx;
using Path = System.Windows.Shapes.Path;
using DalsaTec.Gaea.UI;

namespace DalsaTec.Gaea;

public class ConnectionElement : Element
{
	public Path Path { get; set; } = new Path();
	public Path HitPath { get; set; } = new Path();

	public Pairing Pairing;

	/// <summary>
	/// Scratch list that is cleared and refilled on each circuit redraw. Its capacity of 4 matches
	/// the largest case, the four-point elbow.
	/// </summary>
	readonly List<System.Windows.Point> _tmpPoints = new(4);

	public  GraphControl Graph;

	public System.Windows.Controls.Grid Grid;

	/// <summary>
	/// Pixels added past each port's centre: StartPoint moves right by this amount and EndPoint
	/// moves left by it.
	/// </summary>
	public int PortGap = 10;

	public static readonly DependencyProperty IsCustomizedProperty =
		DependencyProperty.Register(nameof(IsCustomized), typeof(bool), typeof(ConnectionElement),
			new PropertyMetadata(false));

	public static readonly DependencyProperty ConnectionTypeProperty =
		DependencyProperty.Register(nameof(ConnectionType), typeof(ConnectionType), typeof(ConnectionElement),
			new PropertyMetadata(ConnectionType.Simple));

	public static readonly DependencyProperty IsProximityOnProperty =
		DependencyProperty.Register(nameof(IsProximityOn), typeof(bool), typeof(ConnectionElement),
			new PropertyMetadata(false));

	public static readonly DependencyProperty IsSnappingHoverProperty =
		DependencyProperty.Register(nameof(IsSnappingHover), typeof(bool), typeof(ConnectionElement),
			new PropertyMetadata(false));

	public override ElementType Type => ElementType.Connection;

	/// <summary>
	/// Lets an implicit theme style keyed by this type supply the template that holds the PART_
	/// elements.
	/// </summary>
	static ConnectionElement()
	{
		DefaultStyleKeyProperty.OverrideMetadata(typeof(ConnectionElement),
			new FrameworkPropertyMetadata(typeof(ConnectionElement)));
	}

	public Connection Connection { get; set; }

	// The positions of the dots placed on the link, by dot id, and the flag DotNode sets for each once placed.
	public List<Float2> Dots { get; } = [];
	public List<bool> DotNodeState { get; } = [];

	/// <summary>
	/// Set the first time Redraw sees a non-null Connection. The one-time switch to Circuit
	/// therefore happens once only, and later changes to ConnectionType are kept.
	/// </summary>
	public bool IsConnectionInitialized { get; set; }

	public System.Windows.Point StartPoint { get; set; }
	public System.Windows.Point EndPoint { get; set; }
	public int Group2 { get; set; }
	public bool CollapsedInGroup { get; set; }
	public bool GroupEnter { get; set; }
	public bool GroupExit { get; set; }

	public bool IsCustomized { get => (bool)GetValue(IsCustomizedProperty); set => SetValue(IsCustomizedProperty, value); }
	public ConnectionType ConnectionType { get => (ConnectionType)GetValue(ConnectionTypeProperty); set => SetValue(ConnectionTypeProperty, value); }
	public bool IsProximityOn { get => (bool)GetValue(IsProximityOnProperty); set => SetValue(IsProximityOnProperty, value); }
	public bool IsSnappingHover { get => (bool)GetValue(IsSnappingHoverProperty); set => SetValue(IsSnappingHoverProperty, value); }

	public PortElement PortElement { get; set; }

	public override void OnApplyTemplate()
	{
		base.OnApplyTemplate();
		Path = Template.FindName("PART_Path", this) as Path;
		Grid = Template.FindName("PART_Grid", this) as Grid;
		HitPath = Template.FindName("PART_HitPath", this) as Path;

		// PortElement is only filled when the pairing has both a source node and a target port.
		if (Pairing.FromNode is not null && Pairing.ToPort is not null)
		{
			PortElement = Pairing.ToPort;
		}

		AssignBrush();
		Path.StrokeDashCap = PenLineCap.Round;
		Redraw();
	}

	/// <summary>
	/// Stores index i on the target port's record and reapplies the brush. An index of 0 restores
	/// the source node's colour, and any other i selects MarkBrushes entry i-1. Nothing changes
	/// when the pairing is incomplete or the record is null.
	/// </summary>
	public void SetColor(int i = 0)
	{
		if (Pairing.FromNode is not null && Pairing.ToPort is not null)
		{
			var record = Pairing.ToPort.Port.Record;
			if (record is null) return;
			record.Color = i;
			AssignBrush();
		}
	}

	public void AssignBrush()
	{
		if (Pairing.FromNode is not null && Pairing.ToPort is not null)
		{
			// With a null record the first test is false and so is the else-if, so the brush stays
			// as it was. Example: Color 3 selects MarkBrushes value 2 and marks the link as
			// customized.
			if (Pairing.ToPort.Port.Record?.Color == 0)
			{
                Background = Pairing.FromNode.BorderBrush;
				IsCustomized = false;
			}
			else if (Pairing.ToPort.Port.Record is not null)
			{
				int? i = Pairing.ToPort.Port.Record?.Color;
				Background = (Brush)WPF.GetBrush((MarkBrushes)(i.Value - 1));
				IsCustomized = true;
			}
		}
	}

	/// <summary>
	/// Only the visible path is emptied. Because GetBoundingBox and HitTest read Path.Data, after
	/// this call they report an empty rect and no hit.
	/// </summary>
	public void Clear()
	{
		Path.Data = null;
	}

	public void Redraw()
	{
		if (!IsConnectionInitialized && Connection is not null)
		{
			IsConnectionInitialized = true;
			ConnectionType = ConnectionType.Circuit;
		}

		if (Connection is null) return;

		var x1 = StartPoint.X;
		var y1 = StartPoint.Y;
		var x2 = EndPoint.X;
		var y2 = EndPoint.Y;

		var start = new System.Windows.Point(x1, y1);
		var end = new System.Windows.Point(x2, y2);
		// 24-pixel horizontal stubs that leave the start and enter the end, forming the elbows of
		// the circuit shape.
		var sq1 = new System.Windows.Point(x1 + 24, y1);
		var sq2 = new System.Windows.Point(x2 - 24, y2);

		var geometry = new StreamGeometry();
		geometry.FillRule = FillRule.EvenOdd;

		using (StreamGeometryContext context = geometry.Open())
		{
			switch (ConnectionType)
			{
				case ConnectionType.Simple:
				{
					context.BeginFigure(start, isFilled: true, isClosed: false);
					context.LineTo(end, isStroked: true, isSmoothJoin: false);
					break;
				}

				case ConnectionType.Bezier:
				{
                    context.BeginFigure(start, isFilled: true, isClosed: false);
					// Control points 30 pixels out along the horizontal, so the curve leaves and
					// enters its ports flat.
					var c1 = new System.Windows.Point(x1 + 30, y1);
					var c2 = new System.Windows.Point(x2 - 30, y2);
					context.BezierTo(c1, c2, end, isStroked: true, isSmoothJoin: true);
					break;
				}

				case ConnectionType.Circuit:
				default:
				{
					_tmpPoints.Clear();

					// Three circuit cases. When zoomed out, the link is a straight line. When the
					// target node is Normal or Micro size, lies less than 60 px to the right of
					// the start, and is within ±60 px vertically, the ends are pulled in 8 px and
					// IsProximityOn is set. Example: (100,50)→(130,70) gives (108,50),(122,70).
					// Every other case uses the four-point elbow.
					if (Graph.IsZoomedOut)
					{
						_tmpPoints.Add(start);
						_tmpPoints.Add(end);
						IsProximityOn = false;
					}
					else if (Pairing.ToNode.Node.NodeSize is NodeSize.Normal or NodeSize.Micro && x2 < x1 + 60 && y2 < y1 + 60 && y2 > y1 - 60)
					{
						_tmpPoints.Add(new System.Windows.Point(x1 + 8, y1));
						_tmpPoints.Add(new System.Windows.Point(x2 - 8, y2));
						IsProximityOn = true;
					}
					else
					{
						_tmpPoints.Add(start);
						_tmpPoints.Add(sq1);
						_tmpPoints.Add(sq2);
						_tmpPoints.Add(end);
						IsProximityOn = false;
					}

					// The figure always starts at the start point. In the proximity case, the
					// first polyline point lies 8 px to its right.
					context.BeginFigure(start, isFilled: true, isClosed: false);

					if (_tmpPoints.Count > 0)
						context.PolyLineTo(_tmpPoints, isStroked: true, isSmoothJoin: true);
					break;
				}
			}
		}

		// Freezing makes the geometry immutable, so the one instance can be shared by Path and
		// HitPath.
		geometry.Freeze();

		Path.Data = geometry;
		HitPath.Data = geometry;

		var margin = new Thickness(-x1, -y1, -x2, -y2);
		// The margin is only assigned when it differs, so WPF is not asked to redo layout when the
		// endpoints have not moved.
		if (!margin.Equals(Path.Margin))
		{
			Path.Margin = margin;
			HitPath.Margin = margin;
		}
	}

	/// <summary>
	/// pixels grows each side by a fixed amount, and factor grows each side by a fraction of the
	/// current size. Example: 100×40 bounds with factor 0.1 grows by 10 and 4 on each side, giving
	/// 120×48.
	/// </summary>
	public override System.Windows.Rect GetBoundingBox(double pixels = 0, double factor = 0)
	{
		if (Path?.Data is null) return System.Windows.Rect.Empty;

		var bounds = Path.Data.GetFlattenedPathGeometry().Bounds;
		if (pixels != 0) bounds.Inflate(pixels, pixels);
		if (factor != 0) bounds.Inflate(bounds.Width * factor, bounds.Height * factor);
		return bounds;
	}

	public void RefreshPoints()
	{
		// Each port's origin relative to its own node, plus the node's Position and half the
		// port's size, gives the port's centre. Example: node at (200,100), port offset (150,40),
		// port 12×12, gap 10 gives a start of (366,146).
		var fromPos = this.Pairing.FromPort.TransformToVisual(this.Pairing.FromNode).Transform(new System.Windows.Point(0, 0));
		var toPos = this.Pairing.ToPort.TransformToVisual(this.Pairing.ToNode).Transform(new System.Windows.Point(0, 0));
		this.StartPoint = new System.Windows.Point(this.Pairing.FromNode.Position.X + fromPos.X + (this.Pairing.FromPort.ActualWidth / 2) + PortGap, this.Pairing.FromNode.Position.Y + fromPos.Y + (this.Pairing.FromPort.ActualHeight / 2));
		this.EndPoint = new System.Windows.Point(this.Pairing.ToNode.Position.X + toPos.X - PortGap + (this.Pairing.ToPort.ActualWidth / 2), this.Pairing.ToNode.Position.Y + toPos.Y + (this.Pairing.ToPort.ActualHeight / 2));

		// When the source node sits in a stack and the target is in another group, the start moves
		// to the middle of the source node's right edge. The size check skips nodes that have not
		// been laid out yet.
		if (this.Pairing.FromNode.IsInStack && this.Pairing.FromNode.Group != this.Pairing.ToNode.Group && this.Pairing.FromNode.ActualWidth > 0 && this.Pairing.FromNode.ActualHeight > 0)
		{
			this.StartPoint = new System.Windows.Point(this.Pairing.FromNode.Position.X + this.Pairing.FromNode.ActualWidth, this.Pairing.FromNode.Position.Y + (this.Pairing.FromNode.ActualHeight / 2));
		}
	}

	public override void SetGraphIndex(int graphIndex) => GraphIndex = graphIndex;

	public override bool HitTest(System.Windows.Point p)
	{
		if (Path?.Data is null) return false;
		// Tests against the stroke drawn with O.pen, with an absolute tolerance of 1, so clicks
		// inside a curve's hull but away from the line do not count.
		return Path.Data.StrokeContains(O.pen, p, 1, ToleranceType.Absolute);
	}

	public override bool HitTest(System.Windows.Rect r)
	{
		if (Path?.Data is null) return false;
		// Unlike the base class, which needs full containment, any overlap between the rectangle
		// and the link's bounds counts as a hit.
		return Path.Data.GetFlattenedPathGeometry().Bounds.IntersectsWith(r);
	}

	public override void UpdateHitbox()
	{
		// Uses the bare geometry bounds, without the 10-pixel padding that the base class adds.
		if (Path?.Data is null) { Hitbox = System.Windows.Rect.Empty; return; }
		Hitbox = Path.Data.GetFlattenedPathGeometry().Bounds;
	}
}
