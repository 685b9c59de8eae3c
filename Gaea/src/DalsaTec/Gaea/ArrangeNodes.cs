/*
 * Lays out a node graph on a grid of fixed-size blocks and then moves the node elements on the
 * canvas to match. StartLayout puts the root node in cell (1,1). LayoutChildren then recursively
 * places each output's consumers one column to the right, stacked downward. ReorientPrimes places
 * nodes with no connected inputs one column left of their consumer, and ApplyLayout turns cells
 * into canvas positions. Blocks marks occupied cells and OrganizedNodes maps node ids to cells;
 * both are shared state filled in that order.
 */
using System.Linq;
using System.Windows;
using static DalsaTec.Gaea.WPF;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea;

internal enum BlockDirection
{
	Horizontal,
	Vertical,
}

internal class MetaGrid
{
	/// <summary>
	/// Size of the second (Y, row) dimension of Blocks; X runs to 1999 and Y to 999, and a step
	/// past either edge throws IndexOutOfRangeException.
	/// </summary>
	internal const int W = 1000;

	internal bool[,] Blocks { get; set; }

	/// <summary>
	/// Node id to grid cell; filled through Assign, whose Dictionary.Add throws ArgumentException
	/// if the same id is placed twice.
	/// </summary>
	internal Dictionary<int, Int2> OrganizedNodes = [];
	internal float BlockWidth { get; set; } = 288;

	internal float BlockHeight { get; set; } = 196;

	internal Float2 StartPoint { get; set; } = new Float2(0f, 0f);

	internal float VerticalGap { get; set; } = 64f;

	internal float HorizontalGap { get; set; } = 256f;


	public MetaGrid()
	{
		Blocks = new bool[2000, W];
	}

	internal void Assign(int id, Int2 position)
	{
		// An id of 0 only occupies the cell and is never recorded for ApplyLayout.
		if (id != 0)
		{
			OrganizedNodes.Add(id, position);
		}

		AssignBlock(position);
	}

	internal void AssignBlock(Int2 position)
	{
		Blocks[position.X, position.Y] = true;
	}

	/// <summary>
	/// Returns current itself when that cell is free, otherwise walks one cell at a time in the
	/// given direction to the first free one.
	/// </summary>
	internal Int2 GetNextSlot(Int2 current, BlockDirection direction)
	{
		Int2 next = new(current.X, current.Y);
		int guard = 0;

		while (Blocks[next.X, next.Y])
		{
			next = GetImmediateNextSlot(next, direction);
			if (++guard > 1000000)
			{
				throw new InvalidOperationException("No free slots available.");
			}
		}

		return next;
	}

	internal Int2 GetImmediateNextSlot(Int2 current, BlockDirection direction)
	{
		switch (direction)
		{
			case BlockDirection.Horizontal:
				return new Int2(current.X + 1, current.Y);
			case BlockDirection.Vertical:
				return new Int2(current.X, current.Y + 1);
			default:
				// For an undefined direction the position never changes, so GetNextSlot would spin
				// until its guard throws.
				return current;
		}
	}

	/// <summary>Half of a block size: the offset from a block's edge to its centre.</summary>
	private static float Half(float size) => size / 2f;

	internal int GetChildColumn(Int2 position)
	{
		return (position.X + 1);
	}

	internal Int2 GetFirstChildPosition(Int2 pos)
	{
		int childColumn = GetChildColumn(pos);
		// Example: parent at (1,1) gives column 2, and the first free row at or below row 1 in
		// that column.
		int y = GetNextSlot(new Int2(childColumn, pos.Y), BlockDirection.Vertical).Y;
		return new Int2(childColumn, y);
	}

	internal void ApplyLayout()
	{
		foreach (var item in OrganizedNodes)
		{
			Node node = O.Nodes[item.Key];
			NodeElement ele = O.Graph.Source[node.Id];

			double halfWidth = ele.ActualWidth / 2;

			float blockHalf = Half(BlockWidth);
			// Centres the element horizontally in its block: with a width of 200, diff = 144 - 100
			// = 44. Y has no such offset, so elements are top-aligned in their row.
			float diff = blockHalf - (float)halfWidth;

			Float2 pos = new(item.Value.X * BlockWidth + diff, (item.Value.Y * BlockHeight));
			pos += StartPoint;

			ele.Position = pos;
			ele.UpdatePosition();
			Gaea.WPF.SetCanvasPosition(ele, ele.Position);
		}
	}

	internal void StartLayout(Node node)
	{
		// Subtracting one block makes the root's cell (1,1) map back to its current position: X =
		// 288 + diff - 288 + node X, so only the centring offset moves it.
		StartPoint = node.Position - new Float2(BlockWidth, BlockHeight);
		Assign(node.Id, new Int2(1, 1));
		LayoutChildren(node, OrganizedNodes[node.Id]);
		// Runs after LayoutChildren so that consumers are already in OrganizedNodes when unfed
		// nodes look them up.
		ReorientPrimes(node);
		ApplyLayout();
	}

	private void ReorientPrimes(Node node)
	{
		// All is true for an empty Ins, so nodes without inputs count as unfed too.
		var unfedNodes = O.Nodes.Values.Where((x) => x.Ins.All((p) => !p.IsConnected) && x.Id != node.Id);
		foreach (Node unfedNode in unfedNodes)
		{
			var output = unfedNode.Out;
			// Of all nodes fed by this output, the one highest on the canvas (smallest Y) decides
			// the placement.
			Node consumer = (from x in O.Nodes.Values
						  where x.Ins.Any((p) => p.Connection?.Target == output)
						  orderby x.Position.Y
						  select x).FirstOrDefault();

			if (consumer != null && OrganizedNodes.ContainsKey(consumer.Id))
			{
				// One column left of the consumer, then down to the first free row there.
				Int2 current = OrganizedNodes[consumer.Id] - new Int2(1, 0);
				Int2 nextSlot = GetNextSlot(current, BlockDirection.Vertical);
				Assign(unfedNode.Id, nextSlot);
			}
		}
	}
	internal void LayoutChildren(Node node, Int2 parentPos)
	{
		List<Node> childNodes = [];
		// Shared across all outputs, so consumers of different outputs stack in consecutive rows.
		int row = 0;
		Int2 firstChildPosition = GetFirstChildPosition(parentPos);
		int x = firstChildPosition.X;

		// Raises the start column to that of any already-placed node feeding the inputs (the
		// connection's upstream node), so children never start left of it.
		foreach (Port port in node.Ins)
		{
			// Uses the upstream node of the connection, or port.Parent when the port has no
			// connected target.
			var n = port.Connection?.Target?.Parent ?? port.Parent;
			if(n is not null && OrganizedNodes.ContainsKey(n.Id))
			{
				x = Math.Max(x, OrganizedNodes[n.Id].X);
			}
		}

		firstChildPosition = new Int2(x, firstChildPosition.Y);
		Port[] outs = node.Outs;
		for (int i = 0; i < outs.Length; i++)
		{
			Port port = outs[i];
			// Only each candidate's In port is matched against this output.
			Node[] consumers = [.. (from n in O.Nodes.Values
							 where n.In.Connection != null && n.In.Connection.Target == port
							 select n)];
			childNodes.AddRange(consumers);
			if (consumers.Any()) 
			{
				foreach (var consumer in consumers)
				{
					Assign(consumer.Id, new Int2(firstChildPosition.X, firstChildPosition.Y + row));
					row++;
				}			
			}
		}

		foreach (Node child in childNodes)
		{
			// Recurses once every child of this node has a cell, so siblings claim their rows
			// before any grandchildren are placed.
			LayoutChildren(child, OrganizedNodes[child.Id]);
		}
	}
}
