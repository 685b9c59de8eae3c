/*
 * Lays out a graph of nodes on a coarse grid of cells, starting from one root node, and then moves
 * the node elements on the canvas to match. StartLayout puts the root in cell (1,1).
 * LayoutChildren then places the nodes fed by each output port in the next column, one row below
 * another, and recurses into them. ReorientPrimes then places nodes that have no exposed ports
 * next to the topmost node they connect to. Blocks records which cells are taken, and
 * OrganizedNodes maps each node id to its cell. ApplyLayout turns those cells into canvas
 * positions, so it must run last.
 */
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Models;
using DalsaTec.Gaea.UI.Graph;
using DalsaTec.Gaea.UI.Graph.Elements;
using DalsaTec.Gaea.UI.Utilities;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace DalsaTec.Gaea.Logic
{
    internal class MetaGrid
    {
        internal const int W = 1000;
        /// <summary>
        /// Occupancy grid indexed [column, row]; the constructor sizes it to 100 by 111 cells.
        /// </summary>
        internal bool[,] Blocks { get; set; } = default!;
        internal float BlockWidth { get; set; } = 50.0f;
        internal float BlockHeight { get; set; } = 51.0f;
        internal Float2 StartPoint { get; set; } = new(2, 2);
        internal float VerticalGap { get; set; } = 52.0f;
        internal float HorizontalGap { get; set; } = 26.0f;
        /// <summary>
        /// Cell assigned to each node id; ApplyLayout reads this after placement is finished.
        /// </summary>
        internal Dictionary<int, Int2> OrganizedNodes = [];
        public MetaGrid()
        {
            Blocks = new bool[W / 10, W / 9];
        }

        /// <summary>
        /// Marks the cell as taken and records the id. Id 0 only takes the cell. Dictionary.Add
        /// throws if the id already has a cell.
        /// </summary>
        internal void Assign(int id,Int2 position)
        {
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
        /// Returns current itself if that cell is free; otherwise steps one cell at a time in the
        /// direction until it finds a free one, and gives up with an exception after 1000 steps.
        /// </summary>
        internal Int2 GetNextSlot(Int2 current, BlockDirection direction)
        {
            Int2 next = new(current.X, current.Y);
            int c = 0;

            while (Blocks[next.X, next.Y])
            {
                next = GetImmediateNextSlot(next, direction);

                c++;
                if (c > 999)
                {
                    throw new System.InvalidOperationException("Could not monkey around in GetNextSlot");
                }
            }
            return next;
        }
        internal Int2 GetImmediateNextSlot(Int2 current, BlockDirection direction)
        {
            if (direction == BlockDirection.Horizontal)
            {
                return new(current.X + 1, current.Y);
            }
            if (direction == BlockDirection.Vertical)
            {
                return new(current.X, current.Y + 1);
            }
            // Any other direction gives back the same cell, so GetNextSlot would only stop through
            // its step limit.
            return current;
        }

        internal int GetChildColumn(Int2 position)
        {
            return position.X + 1;
        }

        /// <summary>
        /// Gives the first free cell in the column right of pos, scanning down from pos's row; the
        /// returned Y is a row, not a column.
        /// </summary>
        internal Int2 GetFirstChildPosition(Int2 pos)
        {
            int c = GetChildColumn(pos);
            var firstSlotBelowParent = GetNextSlot(new(c, pos.Y), BlockDirection.Vertical);
            var columnOfFirstSlotBelow = firstSlotBelowParent.Y;
            return new(c, columnOfFirstSlotBelow);
        }
        internal void ApplyLayout()
        {
            foreach (var slot in OrganizedNodes)
            {
                var node = Graph.Source.FindNode(slot.Key);
                var nodeAsElement = O.Graph.Source.FindNodeElement(node.GetId());
                // Example: an element 200 wide gives 20 here, so in column 2 with 50-wide blocks
                // the left edge goes to 2*50 + (50-20) = 130 before StartPoint is added.
                var width = (nodeAsElement.GetActualWidth() / 10);
                var horizontal = ((slot.Value.X * BlockWidth) ) + (System.Math.Round(BlockWidth) - width);
                var vertical = (double)(slot.Value.Y * BlockHeight);
                var pos = new Float2(horizontal, vertical);
                pos += StartPoint;
                nodeAsElement.Position = pos;
                nodeAsElement.UpdatePosition();
                nodeAsElement.SetCanvasPosition(nodeAsElement.Position);
            }
        }

        internal void StartLayout(Node node)
        {
            // Shifting the origin back by one block means cell (1,1) maps to the root's own
            // position: y stays the same and x moves by 50 minus a tenth of its width.
            StartPoint = node.GetPosition() - new Float2(BlockWidth, BlockHeight);
            Assign(node.GetId(), new(1, 1));
            // Children are placed before ReorientPrimes because it needs the cells of the nodes it
            // attaches to.
            LayoutChildren(node, OrganizedNodes[node.GetId()]);
            ReorientPrimes(node);
            ApplyLayout();
        }

        private void ReorientPrimes(Node node)
        {
            var nodes = NodesRepository.CachedNodes();

            // Nodes whose ports are all unexposed, apart from the root.
            var unconnected = nodes.Where(x => x.Ports().All(p => p.IsExposed() == false) && x.GetId() != node.GetId());
            foreach (var u in unconnected)
            {
                var port = u.Output();
                var incomingUnconnected = nodes.Where(n =>
                    n.Ports().Any(p => p.GetConnection()?.Left() == port));
                // Of the nodes that connect to u's output, the one highest on the canvas (smallest
                // Y) decides where u goes.
                var incomingPrimary = incomingUnconnected.OrderBy(x => x.GetPosition().Y).FirstOrDefault();
                // u is only moved if that node already has a cell; otherwise it keeps whatever
                // cell it had, or none.
                if (incomingPrimary != null && OrganizedNodes.ContainsKey(incomingPrimary.GetId()))
                {
                    var nodeSlot = OrganizedNodes[incomingPrimary.GetId()] + new Int2(1, 0);
                    var unconnectedNewPosition = GetNextSlot(nodeSlot, BlockDirection.Vertical);
                    Assign(u.GetId(), unconnectedNewPosition);
                }
            }
        }

        internal void LayoutChildren(Node node, Int2 parentPos)
        {
            List<Node> nodesWithDependents = [];
            // Row offset shared by all output ports, so every child of this node gets its own row
            // below the previous one.
            int pandemic = 0;
            //Start one space to the right of the parent node
            var firstslot = GetFirstChildPosition(parentPos);
            // The column starts at the first free column right of the parent and moves right to
            // the farthest column already used by a node reached through the parent's ports.
            int nextColumnForGrandchildren = firstslot.X;
            var portsExposedOnParent = node.Ports();
            for (int i = 0; i < portsExposedOnParent.Length; i++)
            {
                var child = portsExposedOnParent[i].Node();
                if (child != null && OrganizedNodes.ContainsKey(child.GetId()))
                {
                    nextColumnForGrandchildren = System.Math.Max(nextColumnForGrandchildren, OrganizedNodes[child.GetId()].X);
                }
            }
            firstslot = new(nextColumnForGrandchildren, firstslot.Y);
            var ports = node.Outputs();
            for (int i = 0; i < ports.Length; i++)
            {
                var port = ports[i];
                var unconnected = NodesRepository.CachedNodes().Where(n =>
                    n.Input().GetConnection()?.Source() == port);
                var primaryUnconnected = unconnected.ToArray();
                nodesWithDependents.AddRange(primaryUnconnected);
                if (primaryUnconnected.Any())
                {
                    foreach (var u in primaryUnconnected)
                    {
                        Assign(u.GetId(), new(firstslot.X, firstslot.Y + pandemic));
                        pandemic++;
                    }
                }
            }

            // Recurses only after all siblings have cells, so the grandchildren's column search
            // sees the siblings' blocks.
            foreach (var p in nodesWithDependents)
            {
                LayoutChildren(p, OrganizedNodes[p.GetId()]);
            }
        }
    }
}
