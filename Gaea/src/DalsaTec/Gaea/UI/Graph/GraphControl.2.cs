/*
 * Arranges graph nodes on the canvas and turns port drags into connections, as one part of the
 * partial GraphControl. LayoutGraph chooses between recursive placement (LayoutAllNodes,
 * LayoutNode) and MetaGrid from the selection count and the NewAutolayout option, then refreshes
 * the view. LayoutNode and LayoutAllNodes share the verticalHeight field as the lowest Y placed so
 * far. A drag begins in the started handler and ends in the completed handler; between them
 * FromNode, FromPort, GraphState and a mouse-move subscription carry state. CreateConnection puts
 * the endpoints into output-to-input order in the FromNode/FromPort/ToNode/ToPort fields before
 * CreateConnectionElement reads them.
 */
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Operators;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DalsaTec.Gaea.Logic;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.UI.Controls.Extended;
using DalsaTec.Gaea.UI.Graph.Elements;
using DalsaTec.Gaea.UI.Graph.Elements.Menus;
using DalsaTec.Gaea.UI.Graph.Elements.Nodes;
using DalsaTec.Gaea.UI.Graph.Elements.Nodes.Operator;
using DalsaTec.Gaea.UI.Graph.Elements.NodeUI.Operator;
using DalsaTec.Gaea.UI.Graph.Helpers;
using DalsaTec.Gaea.UI.Logic;
using DalsaTec.Gaea.UI.Logic.Framework.History;
using DalsaTec.Gaea.UI.Logic.History;
using DalsaTec.Gaea.UI.Logic.ObjectExplorer;
using DalsaTec.Gaea.UI.Panels;
using DalsaTec.Gaea.UI.Utilities;
using DalsaTec.Gaea.UI.Windows;
using DalsaTec.Gaea.UI.Windows.Dialogs;
using static DalsaTec.Gaea.UI.Utilities.Constants;
using ConnectionElement = DalsaTec.Gaea.UI.Graph.Elements.ConnectionElement;
using GroupElement = DalsaTec.Gaea.UI.Graph.Elements.GroupElement;

namespace DalsaTec.Gaea.UI.Graph
{
	public sealed partial class GraphControl : Control
	{
		internal void LayoutGraph()
		{
			// Five or more selected lays out each selected node; exactly one lays out from that
			// node; every other count (zero, two, three or four) lays out the whole graph.
			switch (SelectedItems.Count)
			{
				case >= 5:
					Engine.Log(ActionsForLayout);
					foreach (NodeElement ne in SelectedItems.Where(x => x is NodeElement))
						LayoutNode(ne, true);
					break;
				case 1:
					NodeElement singleNode = SelectedItems.FirstOrDefault() as NodeElement;
					// A single selected item that is not a node ends the layout, but RefreshAll
					// still runs after the switch.
					if (singleNode == null) break;
					Engine.Log(ActionsForLayoutSelected + singleNode.Node.Name);
					if (!User.Options.NewAutolayout)
						LayoutNode(singleNode);
					else
						new MetaGrid().StartLayout(singleNode.Node);
					break;
				default:
					if (!User.Options.NewAutolayout)
						LayoutAllNodes();
					else
						new MetaGrid().StartLayout(Source.Select(x=>x.Value.Node).MinBy(x => x.Position.X));
					break;
			}

			RefreshAll();
		}

		internal void LayoutNode(NodeElement ne, bool selectedOnly = false)
		{
			// Children are the nodes on the input side of any connection whose output node is ne.
			List<NodeElement> neChildren = Source.Values
				.Where(x => Connections
					.Any(zc => zc.Connection.Output.Node?.Id == ne.Node.Id
							 && zc.Connection.Input.Node.Id == x.Node.Id))
				.ToList();
			// depth is the child's 1-based index and sets its vertical offset; it is not
			// incremented for a child skipped by the continue below.
			int depth = 1;
			foreach (NodeElement neChild in neChildren)
			{
				// The default X is one ConnectionXMin gap past ne's right edge.
				float x = (float)(ne.Position.X + ne.ActualWidth + Dimensions.ConnectionXMin);

				// Check to see if there are other out ports on the child node and see if there is greater x length
				Connection connection = neChild.Node.GetPorts()
					.FirstOrDefault(x => x.Type.HasFlag(PortType.Out))?.Connection;
				if (connection != null)
				{
					NodeElement children = Source[connection.Input.Node.Id];

					Float2 childrenPosition = connection.Input.Node.Position;

					// When the node fed by the child's first out port lies at or right of x, x
					// moves one gap past that node's right edge.
					if (x <= childrenPosition.X)
						x = (float)(childrenPosition.X + children.ActualWidth + Dimensions.ConnectionXMin);
				}

				// Check nodes that were recently added (by finding their connection).
				// If that connection source node X is greater than current child node, change the child node's X
				float y = (float)(ne.Position.Y + (depth == 1 ? Dimensions.ConnectionYHalfPadding : ne.ActualHeight) +
								  (depth == 1 ? Dimensions.ConnectionYPadding : Dimensions.ConnectionYPadding * depth));
				if (verticalHeight < y)
					verticalHeight = y;

				ConnectionElement ce = Connections
					.FirstOrDefault(x => x.Connection.Input.Node.Id == neChild.Id);
				if (ce != null)
				{
					// A connection with no output node skips this child entirely: it is neither
					// moved nor recursed into.
					if (ce.Connection.Output.Node == null)
						continue;

					NodeElement source = Source[ce.Connection.Output.Node.Id];
					// A feeding node left of the child is pushed one gap right of the child's
					// current X, and its stored and canvas positions are both updated.
					if (source.Position.X < neChild.Position.X)
					{
						source.Position = new Float2(neChild.Position.X + source.ActualWidth + Dimensions.ConnectionXMin, source.Position.Y);
						source.Node.SetPosition(source.Position);
						GeneralHelper.SetCanvasPosition(source, source.Position);

						if (verticalHeight < source.Position.Y)
							verticalHeight = source.Position.Y;
					}
				}

				neChild.Position = new Float2(x, y);
				neChild.Node.SetPosition(neChild.Position);
				GeneralHelper.SetCanvasPosition(neChild, neChild.Position);
				// With selectedOnly, recursion reaches only selected children; the recursive call
				// uses the default false, so below that level every descendant is laid out.
				if (!selectedOnly || SelectedItems.Contains(neChild))
					LayoutNode(neChild);
				depth++;
			}
		}

		internal void LayoutAllNodes()
		{
			if (!Source.Any())
				return;

			Engine.Log(ActionsForLayoutAllNew);
			// Resets the shared lowest-Y marker; the check in the loop below compares against this
			// same value.
			verticalHeight = Dimensions.ConnectionYStep * 2;

			List<NodeElement> nodes = new();

			// Collects nodes whose ports all have a null Connection.
			foreach (NodeElement ne in Source.Values)
			{
				var isOrphan = true;
				Port[] ps = ne.Node.GetPorts();
				for (int i = 0; i < ps.Length; i++)
					if (ps[i].Connection != null)
					{
						isOrphan = false;
						break;
					}
				if (isOrphan)
					nodes.Add(ne);
			}

			if (nodes.Count == 0)
				return;

			float x = nodes.First().Position.X;
			foreach (NodeElement ne in nodes)
			{
				// A node is only moved once verticalHeight has changed from its reset value; it
				// then goes below verticalHeight at the X of the first collected node.
				if (verticalHeight != Dimensions.ConnectionYStep * 2)
					ne.Position = new Float2(x, verticalHeight + ne.ActualHeight + Dimensions.ConnectionYPadding);
				ne.Node.SetPosition(ne.Position);
				GeneralHelper.SetCanvasPosition(ne, ne.Position);
				LayoutNode(ne);
			}
		}

		#region CONNECTION DRAG

		private void NodeElement_OnConnectionManipulationStarted(PortElement p, Point startPoint, NodeElement nodeElement)
		{
			// Drags are ignored while in click-click mode.
			if (IsClickClick)
				return;

			FromNode = nodeElement;
			FromPort = p;

			GraphState = GraphStateType.Connecting;

			Point mp = default;
			// Removes any existing preview line so it is not left on the canvas twice.
			if (GraphCanvas.Children.Contains(ConnectionLine))
				GraphCanvas.Children.Remove(ConnectionLine);
			foreach (NodeElement ne in GraphCanvas.Children.OfType<NodeElement>())
				if (ne.Id == nodeElement.Id)
				{
					// Out ports anchor partway across the port's width (ActualWidth /
					// ConnectionPortOutMargin); in ports anchor at the node's left edge.
					mp.X = !p.IsOut() ? ne.Position.X : ne.Position.X + p.ActualWidth / Dimensions.ConnectionPortOutMargin;
					mp.Y = ne.Position.Y;
				}

			ManipulationStartPosition = new Point(mp.X + startPoint.X, mp.Y + startPoint.Y + p.ActualHeight / Dimensions.ConnectionPortOutMargin);

			IsManipulating = true;
			// Unsubscribed at the start of the completed handler.
			GraphCanvas.MouseMove += MouseMove_Connecting;
		}

		private void NodeElement_OnConnectionManipulationCompleted(PortElement p, Point endPoint, NodeElement nodeElement)
		{
			bool connectionBuilt = false;
			// Unsubscribing before the click-click check means the handler is removed on every
			// completion.
			GraphCanvas.MouseMove -= MouseMove_Connecting;

			if (IsClickClick)
				return;

			if (GraphState == GraphStateType.Connecting)
			{
				ToNode = nodeElement;
				ToPort = p;

				if (ToPort.Type == PortType.In)
				{
					// Returning here skips RemoveDraggedConnection.
					if (FromPort == null || FromNode == null)
						return;

					if (FromPort.Type == PortType.In)
					{
						connectionBuilt = true;
						// In-to-in drags onto a different node offer the collapsed out-out menu
						// instead of connecting.
						if (FromNode != ToNode)
							ShowCollapsedOutOutMenu();
					}
					else if (ToPort.IsOut())
					{
						ShowPortsMenu(ToNode, true);
						GraphState = GraphStateType.None;

						connectionBuilt = true;
					}
					else if (ToPort.IsIn())
					{
						ShowPortsMenu(ToNode, true);
						GraphState = GraphStateType.None;

						connectionBuilt = true;
					}
				}
				else
				{
					if (FromPort == null || FromNode == null)
						return;

					if (FromPort.Type == PortType.In)
					{
						if (FromPort.IsIn() && ToPort.IsOut())
						{
							// Retargets to the node's in port at index 1 before connecting.
							FromPort = FromNode.InPort(1);
							CreateConnection(false);
							connectionBuilt = true;
						}
						else if (FromPort.IsOut() && ToPort.IsIn())
						{
							FromPort = FromNode.OutPort(1);
							CreateConnection(false);
							connectionBuilt = true;
						}
					}
				}

				// Any case not handled above falls back to the generic connection path.
				if (!connectionBuilt)
					CreateConnection(true);

				RemoveDraggedConnection();
			}
		}

		#endregion CONNECTION DRAG

		#region CONNECTION MANAGEMENT

		/// <summary>
		/// Uses the default out port of the source and in port of the target.
		/// </summary>
		public void CreateConnection(NodeElement fromNode, NodeElement toNode, bool userInitiated = false) =>
			CreateConnection(fromNode, fromNode.OutPort(), toNode, toNode.InPort(), userInitiated);

		public void CreateConnection(NodeElement fromNode, PortElement fromPort, NodeElement toNode, PortElement toPort, bool userInitiated = false)
		{
			if ((fromPort == null) || (toPort == null))
				return;

			// Sets the From/To fields so that To is always the side whose port has the In flag;
			// the checks below read those fields, not the parameters.
			ReverseConnection(fromNode, fromPort, toNode, toPort);

			if (!User.Options.AllowCleanLoops)
				if (FromNode.Node.GetConnectionNode().CreatesCleanLoop(ToNode.Id))
					return;

			if (!IsConnectionValid())
				return;

			// Two out ports are merged by CombineOutPorts, called with the target side first,
			// instead of being connected.
			if (FromPort.IsOut() && ToPort.IsOut())
			{
				CombineOutPorts(ToNode, ToPort, FromNode, FromPort, userInitiated);
				return;
			}
			CreateConnectionElement(userInitiated);
		}

		private void ReverseConnection(NodeElement fromNode, PortElement fromPort, NodeElement toNode, PortElement toPort)
		{
			if (!toPort.Port.Type.HasFlag(PortType.In))
			{
				FromNode = toNode;
				FromPort = toPort;
				ToPort = fromPort;
				ToNode = fromNode;
			}
			else
			{
				FromNode = fromNode;
				ToNode = toNode;
				FromPort = fromPort;
				ToPort = toPort;
			}
		}
		private void CreateConnectionElement(bool userInitiated)
		{
			if(userInitiated)
				Engine.Log($"Connection: {FromNode.Node.Name} > {FromPort.Name} to {ToNode.Node.Name} > {ToPort.Name}");

			ConnectionElement ceNew = new ConnectionElement(){Graph = this};
			ceNew.SetGraphIndex(ZIndexes.Connection);

			Connection connection = new Connection(FromNode.Node, ToNode.Node, FromPort.Port, ToPort.Port);
			// Existing connections that clash with the new one are cleared before the ports are
			// flagged as connected.
			RemoveExistingConnections(connection);

			FromPort.IsConnected = true;
			ToPort.IsConnected = true;

			Pairing pairing = new Pairing(FromPort, FromNode, ToNode, ToPort);

			ToPort.IsConnectingHover = false;
			FromPort.IsConnectingHover = false;

			ceNew.Pairing = pairing;
			ceNew.Connection = connection;

			Connections.Add(ceNew);
			AddToGraph(ceNew);
			AffectedConnections.Add(ceNew);

			// Group2 records the group holding the output node and Group the group holding the
			// input node; either stays unset when no group contains that node.
			GroupElement? outGroup = Groups.FirstOrDefault(x => x.Group.Find(connection.Output.Node.Id));

            if (outGroup != null)
				ceNew.Group2 = outGroup.Id;

			GroupElement? ceGroup = Groups.FirstOrDefault(x => x.Group.Find(connection.Input.Node.Id));
			if (ceGroup != null)
				ceNew.Group = ceGroup.Id;

			ConveyRenderIntent();

			OnSourceUpdated();

			Log.ConnectionAction(FromNode.Node.Name, FromPort.Port.Name, ToNode.Node.Name);
			// The detailed action log is skipped while events are disabled.
			if (!O.AreEventsDisabled)
				Log.OtherAction(FromNode.Node, FromPort.Port, ToNode.Node, ToPort.Port);
		}

		private void ConveyRenderIntent()
		{
			// Output -> Input
			if (ToPort.IsPrimary() && ToNode.Node.Definition.RenderIntent != RenderIntent.Preview)
			{
				if (ToNode.Node.OutputPort.RenderIntent == RenderIntent.Preview)
					return;

				// Tiling on the source node or source port forces Tiling; otherwise the source
				// node's intent is copied.
				if (FromNode.Node.RenderIntent == RenderIntent.Tiling) ToNode.Node.RenderIntent = RenderIntent.Tiling;
				else if (FromPort.Port.RenderIntent == RenderIntent.Tiling) ToNode.Node.RenderIntent = RenderIntent.Tiling;
				else
					ToNode.Node.RenderIntent = FromNode.Node.RenderIntent;
			}
		}

		#endregion
	}
}
