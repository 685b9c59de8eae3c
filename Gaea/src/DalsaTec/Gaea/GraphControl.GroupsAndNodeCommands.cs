/*
 * Handles group frames and node-level commands on the graph canvas. AddGroup creates a
 * GroupElement and sizes it around the selected non-connection elements, or places it at the
 * mouse. It then tags every connection with the group ids of its end nodes and applies the stored
 * collapsed state. Collapsing and expanding look up each child id first in Source and then in
 * Notes, flag connections by which ends lie inside the group, and queue a redraw on the
 * dispatcher. The align, distribute and node commands act on the current selection and call
 * U.Add(U.GraphModified(...)) before changing anything.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DalsaTec.Gaea.Commands;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Controls.Interactions;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.Resources.Localization;
using Serilog;
using Windows.Win32;


using Node = DalsaTec.Gaea.Engine.Fx.Node;
using Point = System.Windows.Point;


namespace DalsaTec.Gaea;

public sealed partial class GraphControl : Control
{
	#region Nodes

	public GroupElement AddGroup(Group group, Float2 position = default, Float2 size = default, GroupMode mode = GroupMode.Group)
	{

		var g = new GroupElement(group, position, size, mode);

		// Both minimums are 270 in Group mode and 100 otherwise; they also become the default
		// width and height when nothing non-connection is selected.
		GroupMinWidth  = mode == GroupMode.Group ? 270 : 100;
		GroupMinHeight = mode == GroupMode.Group ? 270 : 100;

		// Auto-placement happens only when both arguments are default; otherwise the given
		// position and size are used exactly as passed.
		if (position == default && size == default)
		{
			Element[] elms = null;
			if (Selection.All?.Count >= 1)
			{
				elms = Selection.All.Where(x => x is not ConnectionElement).ToArray();
			}

			double leftPad = 20;
			double topPad  = 40;

			// Example: a selection box at (100,200) of 300x150 gives position (80,160), width 350
			// because 300 is not below 270, and height 270 because 150 is below the minimum.
			if (elms is { Length: >= 1 })
			{
				var elementsRect = GetBoundingBox(elms);
				g.Position = new Float2((float)(elementsRect.X - leftPad), (float)(elementsRect.Y - topPad));
				double w = elementsRect.Width;
				double h = elementsRect.Height;


				g.Width  = w < GroupMinWidth ? GroupMinWidth : (w + 50);
				g.Height = h < GroupMinHeight ? GroupMinHeight : (h + 70);
			}
			else
			{
				var pos = ReturnPoint(Mouse.GetPosition(this));
				g.Position = new Float2((float)pos.X, (float)pos.Y);
				g.Width    = GroupMinWidth;
				g.Height   = GroupMinHeight;
				// When only connections are selected, the group goes 100 units below the first
				// connection's start point instead of at the mouse.
				if (Selection.All.Count > 0 && Selection.All.All(x => x is ConnectionElement))
				{
					g.Position = new Float2((float)((ConnectionElement)Selection.All[0]).StartPoint.X, (float)((ConnectionElement)Selection.All[0]).StartPoint.Y + 100);
				}
			}
		}
		else
		{
			g.Position = position;
			g.Width    = size.X;
			g.Height   = size.Y;
		}

		// The Canvas attached properties must match Position, or the element is drawn at the
		// canvas origin.
		g.SetValue(Canvas.LeftProperty, (double)g.Position.X);
		g.SetValue(Canvas.TopProperty, (double)g.Position.Y);
		g.OnGroupCollapsed   += GroupElement_OnGroupCollapsed;
		g.OnGroupUnCollapsed += GroupElement_OnGroupUnCollapsed;
		g.SizeChanged        += GroupElement_OnSizeChanged;

		Groups.Add(g);
		g.SetGraphIndex(G.GraphTabIndex);
		AddToGraph(g);
		Selection.Clear(false);
		ClearAllSelection();
		g.IsSelected = true;
		OnSourceUpdated();
		// Writes the final layout back to the model group so it matches the element.
		g.Group.Position = g.Position;
		g.Group.Size     = new Float2((float)g.Width, (float)g.Height);

		// Every group on the current tab is rescanned, not only the new one. Group is keyed on the
		// node owning the target port and Group2 on the node owning the source port, and a later
		// group overwrites an earlier match.
		foreach (var groupElement in Groups.Where(x => x.Group.GraphIndex == G.GraphTabIndex))
		{
			if (groupElement.DataContext is not Group group1)
			{
				continue;
			}

			foreach (var ce in Connections)
			{
				if(group1.Children.Any(i => i == ce.Connection.Target.Parent.Id))
				{
					ce.Group = groupElement.Id;
				}
				if (group1.Children.Any(i => i == ce.Connection.Parent.Parent.Id))
				{
					ce.Group2 = groupElement.Id;
				}
			}
		}

		// Applying the stored state here hides or shows the children to match a group that was
		// loaded as collapsed.
		if (group.IsCollapsed)
		{
			GroupCollapsed(g);
		}
		else
		{
			GroupUnCollapsed(g);
		}

		return g;
	}

	private void GroupElement_OnSizeChanged(GroupElement groupElement)
	{

	}

	private void GroupElement_OnGroupCollapsed(GroupElement groupElement)
	{
		GroupCollapsed(groupElement);
	}

	private void GroupCollapsed(GroupElement groupElement)
	{
		HideGroupItems(groupElement);
		// RefreshAll is queued at Render priority, so it runs after the visibility changes made
		// above rather than inside this call.
		Dispatcher.BeginInvoke(DispatcherPriority.Render, RefreshAll);
	}

	private void HideGroupItems(GroupElement groupElement)
	{
		if (groupElement.DataContext is not Group group)
		{
			return;
		}

		// Ids found in neither Source nor Notes are skipped silently.
		foreach (var child in group.Children)
		{
			NodeElement node = null;
			if(Source.TryGetValue(child, out var n))
			{
				node = n;
			}
			if (node != null)
			{
				node.Collapse();
			}
			else
			{
				var note = Notes.FirstOrDefault(x => x.Id == child);
				note?.Collapse();
			}
		}

		// Connections with both ends inside are hidden, those with one end inside get GroupExit or
		// GroupEnter, and those with both ends outside are left untouched.
		foreach (var ce in Connections)
		{
			if (group.Children.Contains(ce.Connection.Target.Parent.Id) && group.Children.Contains(ce.Connection.Parent.Parent.Id))
			{
				ce.CollapsedInGroup = true;
				AffectedConnections.Add(ce);
				ce.GroupEnter = false;
			}

			if (group.Children.Contains(ce.Connection.Target.Parent.Id) && !group.Children.Contains(ce.Connection.Parent.Parent.Id))
			{
				ce.GroupExit  = true;
				ce.GroupEnter = false;
				AffectedConnections.Add(ce);
			}

			if (!group.Children.Contains(ce.Connection.Target.Parent.Id) && group.Children.Contains(ce.Connection.Parent.Parent.Id))
			{
				ce.GroupEnter = true;
				ce.GroupExit  = false;
				AffectedConnections.Add(ce);
			}

			// This is set inside the loop, so it stays unchanged when Connections is empty.
			AffectedGroupElement = groupElement;
		}

		groupElement.ApplyMode();
	}

	private void GroupElement_OnGroupUnCollapsed(GroupElement groupElement)
	{
		GroupUnCollapsed(groupElement);
		if (groupElement.IsStackMode)
		{
			// UpdateLayout forces a measure pass so RefreshNodeStack sees the sizes of the nodes
			// that were just made visible.
			groupElement.UpdateLayout();
			groupElement.RefreshNodeStack();
		}
	}

	private void GroupUnCollapsed(GroupElement groupElement)
	{
		ShowGroupItems(groupElement);
		// The cast gives the method group a concrete delegate type for the BeginInvoke overload.
		Dispatcher.BeginInvoke(DispatcherPriority.Render, (System.Action)RedrawConnections);
	}
	
	private void ShowGroupItems(GroupElement groupElement)
	{
		if (groupElement.DataContext is not Group group)
		{
			return;
		}

		if (groupElement.IsStackMode)
		{
			groupElement.HideStackInsertionMarker();
		}

		foreach (var child in group.Children)
		{
			NodeElement node = null;
			if (Source.TryGetValue(child, out var n))
			{
				node = n;
			}
			if (node != null)
			{
				node.Visible();
			}
			else
			{
				var note = Notes.FirstOrDefault(x => x.Id == child);
				if (note == null)
				{
					continue;
				}

				note.Visible();
			}
		}

		// Because of the second check, a connection with both ends inside ends with GroupEnter
		// true and GroupExit false.
		foreach (var ce in Connections)
		{
			if (group.Children.Contains(ce.Connection.Target.Parent.Id) && group.Children.Contains(ce.Connection.Parent.Parent.Id))
			{
				ce.CollapsedInGroup = false;
				AffectedConnections.Add(ce);
				ce.GroupExit  = false;
				ce.GroupEnter = false;
			}

			if (group.Children.Contains(ce.Connection.Target.Parent.Id))
			{
				ce.GroupEnter = true;
			}
		}

		OnSourceUpdated();
	}


	/// <summary>
	/// Scans only groups whose model is not collapsed and keeps the last match without breaking, so
	/// an element listed in two groups resolves to the later one. Returns null when no group
	/// contains it.
	/// </summary>
	internal GroupElement GetElementGroup(Element Element)
	{
		GroupElement retGroup = null;

		foreach (var group in Groups.Where(x => !x.Group.IsCollapsed))
		{
			if (group.Group.Children.Contains(Element.Id))
			{
				retGroup = group;
			}
		}

		return retGroup;
	}

	/// <summary>
	/// Unlike GetElementGroup, this filters on the element's IsCollapsed and returns on the first
	/// match.
	/// </summary>
	private bool IsPartOfAnyGroup(Node node)
	{
		foreach (var group in Groups.Where(x => !x.IsCollapsed))
		{
			if (group.Group.Children.Contains(node.Id))
			{
				return true;
			}
		}

		return false;
	}

	public event ConvertGroupToTabHandler ConvertGroupToTab;
	public delegate void ConvertGroupToTabHandler(GroupElement groupelement);

	internal void OnConvertGroupToTab(GroupElement groupelement)
	{
		ConvertGroupToTab?.Invoke(groupelement);
	}
	#endregion Non-Override

	/// <summary>
	/// Non-node elements are ignored. Nodes are sorted by X, shrunk to Mini and laid out so that
	/// ActualWidth reflects the new scale, then packed edge to edge in a row that starts at the
	/// leftmost X and sits at the smallest Y. Example: nodes at X 10 (width 120) and X 50 (width
	/// 80) end at X 10 and 130.
	/// </summary>
	internal void PrepareStackNodes(Element[] elements)
	{
		var nodes = elements.OfType<NodeElement>()
							.OrderBy(x => x.Position.X)
							.ToArray();

		if (nodes.Length == 0)
		{
			return;
		}

		foreach (var node in nodes)
		{
			node.ApplyScale(NodeSize.Mini);
			node.UpdateLayout();
		}

		double currentX = nodes[0].Position.X;
		var baseX = nodes.Min(n => n.Position.Y);

		foreach (var node in nodes)
		{
			var width = node.ActualWidth;
			// Falls back to Width when the node has not been measured yet.
			if (width <= 0) width = node.Width;

			WPF.SetCanvasPosition(node, currentX, baseX);
			node.Position = new Float2((float)currentX, (float)baseX);
			node.UpdatePosition();

			currentX += width;
		}
	}
	
	/// <summary>
	/// With fewer than two nodes, nothing changes and no U entry is added.
	/// </summary>
	public void AlignLeft()
	{
		var nodes = Selection.Nodes;

		if (nodes.Count < 2)
		{
			return;
		}

		U.Add(U.GraphModified("Selected nodes aligned left"));

		var minX = nodes.Min(n => n.Position.X);

		foreach (var node in nodes)
		{
			node.Move(new Float2((float)minX, node.Position.Y));
		}

		RedrawConnections();
	}

	public void AlignRight()
	{
		var nodes = Selection.Nodes;

		if (nodes.Count < 2)
		{
			return;
		}

		U.Add(U.GraphModified("Selected nodes aligned right"));

		// Aligns right edges. Example: X 0 width 100 and X 50 width 80 give an edge of 130, so the
		// nodes move to X 30 and 50.
		var maxXRight = nodes.Max(n => n.Position.X + n.ActualWidth);

		foreach (var node in nodes)
		{
			var newX = maxXRight - node.ActualWidth;
			node.Move(new Float2((float)newX, node.Position.Y));
		}

		RedrawConnections();
	}

	public void AlignTop()
	{
		var nodes = Selection.Nodes;

		if (nodes.Count < 2)
		{
			return;
		}

		U.Add(U.GraphModified("Selected nodes aligned top"));

		var minY = nodes.Min(n => n.Position.Y);

		foreach (var node in nodes)
		{
			node.Move(new Float2(node.Position.X, (float)minY));
		}

		RedrawConnections();
	}

	public void AlignBottom()
	{
		var nodes = Selection.Nodes;

		if (nodes.Count < 2)
		{
			return;
		}

		U.Add(U.GraphModified("Selected nodes aligned bottom"));

		var maxYBottom = nodes.Max(n => n.Position.Y + n.ActualHeight);

		foreach (var node in nodes)
		{
			var newY = maxYBottom - node.ActualHeight;
			node.Move(new Float2(node.Position.X, (float)newY));
		}

		RedrawConnections();
	}

	public void AlignCenterHorizontal()
	{
		var nodes = Selection.Nodes;

		if (nodes.Count < 2)
		{
			return;
		}

		U.Add(U.GraphModified("Selected nodes aligned horizontally center"));

		// Uses the average of the centres, not the midpoint of the overall extent. Example:
		// centres at 50 and 150 give 100, so a 100-wide node moves to X 50.
		var avgCenterX = nodes.Average(n => n.Position.X + (n.ActualWidth / 2));

		foreach (var node in nodes)
		{
			var newX = avgCenterX - (node.ActualWidth / 2);
			node.Move(new Float2((float)newX, node.Position.Y));
		}

		RedrawConnections();
	}


	public void AlignMiddleVertical()
	{
		var nodes = Selection.Nodes;

		if (nodes.Count < 2)
		{
			return;
		}

		U.Add(U.GraphModified("Selected nodes aligned vertically middle"));

		var avgCenterY = nodes.Average(n => n.Position.Y + (n.ActualHeight / 2));

		foreach (var node in nodes)
		{
			var newY = avgCenterY - (node.ActualHeight / 2);
			node.Move(new Float2(node.Position.X, (float)newY));
		}

		RedrawConnections();
	}

	/// <summary>
	/// The first node's left edge and the last node's right edge stay fixed, and the gaps between
	/// nodes are made equal. Example: X 0 w100, X 150 w50, X 400 w100 gives a gap of (500-0-250)/2
	/// = 125, so the nodes sit at 0, 225 and 400. A negative gap makes the nodes overlap evenly.
	/// </summary>
	public void DistributeHorizontal()
	{
		var nodes = Selection.Nodes.OrderBy(n => n.Position.X).ToList();
		if (nodes.Count < 3)
		{
			return;
		}

		U.Add(U.GraphModified("Selected nodes distributed horizontally"));

		var leftmostPosition  = nodes.First().Position.X;
		var rightmostPosition = nodes.Last().Position.X + nodes.Last().ActualWidth;
		var totalWidth        = nodes.Sum(n => n.ActualWidth);
		var spaceBetween      = (rightmostPosition - leftmostPosition - totalWidth) / (nodes.Count - 1);

		double currentX = leftmostPosition;
		foreach (var node in nodes)
		{
			node.Move(new Float2((float)currentX, node.Position.Y));
			currentX += node.ActualWidth + spaceBetween;
		}

		RedrawConnections();
	}

	/// <summary>
	/// Spaces the top Y values evenly and ignores heights; the first and last nodes do not move.
	/// Example: Y 0, 30 and 300 moves the middle node to 150.
	/// </summary>
	public void DistributeVertical()
	{
		var nodes = Selection.Nodes.OrderBy(n => n.Position.Y).ToList();
		if (nodes.Count < 3)
		{
			return;
		}

		U.Add(U.GraphModified("Selected nodes distributed vertically"));

		var firstNode = nodes.First();
		var lastNode  = nodes.Last();

		double firstNodeY = firstNode.Position.Y;
		double lastNodeY  = lastNode.Position.Y;

		// When the span is under one unit the method returns, but the U entry has already been
		// added.
		if (Math.Abs(lastNodeY - firstNodeY) < 1)
		{
			return;
		}

		var totalNodes = nodes.Count - 1;
		var spaceBetween = (lastNodeY - firstNodeY) / totalNodes;

		for (var i = 1; i < nodes.Count - 1; i++)
		{
			var node    = nodes[i];
			var newY = firstNodeY + (spaceBetween * i);
			node.Move(new Float2(node.Position.X, (float)newY));
		}

		RedrawConnections();
	}

	internal void DuplicateNode()
	{
		try
		{
			// All() is true on an empty selection, so an empty selection also returns here.
			if (Selection.All.All(x => x is ConnectionElement))
			{
				return;
			}

			U.Add(U.GraphModified(Statuses.Undo_NodeDuplicated));
			Mouse.OverrideCursor = Cursors.Wait;

			CopyNodes();
			PasteNodes(true);

			// Clears the copy and paste state so that duplicating leaves nothing behind for a
			// later paste.
			CopiedNodes.Clear();
			SourceNodes.Clear();
			Ids.Clear();
			IsPasteActive = false;

			var nodes = O.Graph.Selection.Nodes.ToList();
			// Offsets the nodes selected after the paste by 20 and 50.
			PushNodes(nodes, 20f, 50f);

			OnSourceUpdated();
		}
		catch (Exception ex)
		{
			Log.Error(ex.Message, ex);
		}
		finally
		{
			// Restores the cursor even when copying or pasting throws.
			Mouse.OverrideCursor = null;
		}
	}

	/// <summary>
	/// Copies node settings onto an existing target and returns it. Ports are matched by name;
	/// target ports with no source counterpart are kept.
	/// </summary>
	internal Node CopyNode(Node source, Node target)
	{
		target.Position       = source.Position;
		target.GraphIndex     = source.GraphIndex;
		target.Group          = source.Group;
		target.Name           = source.Name;
		target.IgnoreUnderlay = source.IgnoreUnderlay;
		target.IsExpanded     = source.IsExpanded;
		target.NodeSize       = source.NodeSize;
		target.RenderIntentOverride = source.RenderIntentOverride;

		target.OverrideResolution = source.OverrideResolution;
		target.CustomColor        = source.CustomColor;

		// A matching target port is updated in place by CopyPort; a missing one is added.
		foreach (var port in source.Ports)
		{
			var targetPort = target.Ports.FirstOrDefault(x => x.Name == port.Name);
			if (targetPort != null)
			{
				targetPort.Parent = target;
				CopyPort(port, targetPort);
			}
			else
			{
				var newPort = new Port(port.Name);
				CopyPort(port, newPort);
				newPort.Parent = target;
				target.Ports.Add(newPort);
			}
		}
		return target;
	}

	/// <summary>
	/// The port's Parent is not copied here; each caller sets it.
	/// </summary>
	internal Port        CopyPort(Port source, Port target)
	{
		if (source.Connection != null)
		{
			target.Connection = CopyConnection(source.Connection);
		}

		target.PortalState = source.PortalState;
		target.Name        = source.Name;
		target.Type        = source.Type;
		return target;
	}
	/// <summary>
	/// Both ends are copied with the single-argument CopyPort, which keeps the original Parent
	/// reference and does not copy the end's own Connection, so copying stops after one level.
	/// </summary>
	internal Connection CopyConnection(Connection con) => new() { Parent = con.Parent == null ? null : CopyPort(con.Parent), Target = con.Target == null ? null : CopyPort(con.Target) };
	internal Port       CopyPort(Port port) => new(port.Name) { Parent = port.Parent, PortalState = port.PortalState, Type = port.Type };

	internal void DeleteNode()
	{
		ExecuteDelete();
	}

	/// <summary>
	/// Toggles the current node's id in the bookmark list, adding a U entry first, and then
	/// refreshes the bookmark menu.
	/// </summary>
	internal void BookmarkNode()
	{
		if (Selection.Current is NodeElement nodeElement)
		{
			if (ProjectSession.CurrentTerrainState.NodeBookmarks.Contains(nodeElement.Id))
			{
				U.Add(U.GraphModified("Node " + nodeElement.Node.Name + " removed from bookmark"));
				ProjectSession.CurrentTerrainState.NodeBookmarks.Remove(nodeElement.Id);
			}
			else
			{
				U.Add(U.GraphModified("Node " + nodeElement.Node.Name + " added to bookmark"));
				ProjectSession.CurrentTerrainState.NodeBookmarks.Add(nodeElement.Id);
			}
			O.Shell.UpdateBookmarkMenu();
		}
	}


	internal void InsertChokepoint()
	{
		if (Selection.Current is NodeElement nodeElement)
		{
			ShowOutPortsMenu(nodeElement);
		}
	}


	/// <summary>Renders the node the previews show again (its maps as they are).</summary>
	internal void Preview()
	{
		if (O.ActiveNode is { } node) B.Render(node);
	}

	/// <summary>Builds the node the previews show again; the build renders it when done.</summary>
	internal void PreviewFull()
	{
		if (O.ActiveNode is { } node) _ = B.SafelyBuildNodeAsync(node);
	}

	internal void IgnoreUnderlay()
	{
		if (Selection.Current is NodeElement nodeElement)
		{
			nodeElement.Node.IgnoreUnderlay = !nodeElement.Node.IgnoreUnderlay;
			_miIgnoreUnderlay.IsChecked     = nodeElement.Node.IgnoreUnderlay;
			// Preview acts on O.ActiveNode, which is not necessarily the node toggled here.
			this.Preview();
		}
	}

	internal void BypassNode()
	{
		// ToArray takes a snapshot of the selection. The displayed state is read back from
		// StateOverride after the toggle, and PreviewFull and OnSourceUpdated run once per node.
		foreach (var node in Selection.Nodes.ToArray())
		{
			node.Node.ToggleNodeBypass();
			if (node.Node.StateOverride == StateOverride.Bypassed)
			{
				node.NodeState = NodeState.Bypassed;
			}
			else
			{
				node.NodeState = NodeState.Normal;
			}
			PreviewFull();
			OnSourceUpdated();
		}
	}

	internal async void ResetNode()
	{
		var nodes = Selection.Nodes.ToArray();
		// An empty selection still adds an entry, with the plural message.
		U.Add(U.GraphModified(nodes.Length == 1 ? nodes[0].Node.Name + Statuses.Undo_ANodeWasReset : Statuses.Undo_NodesWereReset));
		for (var i = 0; i < nodes.Length; i++)
		{
			var node = nodes[i];
			// The exact type comparison means subclasses of Macro take the node.Reset path.
			if (node.Node.GetType() == typeof(Macro))
			{
				// The macro rebuild is awaited before moving on to the next node.
				await ResetMacro(node);
			}
			else
			{
				node.Reset();
			}
			OnNodeReset();
			PreviewFull();
		}
	}

	internal async Task ResetMacro(NodeElement ne)
	{
		// Only macros with a non-null Asset are reset: their variables return to their defaults
		// before the awaited B.SafelyBuildNodeAsync call.
		if (ne.Node is Nodes.Macro { Asset: not null } macro)
		{
			foreach (var kvp in macro.Variables)
			{
				kvp.Value.Value = kvp.Value.Default;
			}
			await B.SafelyBuildNodeAsync(ne.Node);
		}
	}


	internal void MutateNode()
	{
		// Refuses to run while B.IsWaiting is true or the engine has started, and reports this
		// through the status instead.
		if (B.IsWaiting || State.Engine == EngineState.Started)
		{
			O.UpdateStatus(Statuses.Status_DidNotRefresh_ExistingBuild);
			return;
		}

		var nodes = Selection.Nodes.ToArray();
		U.Add(U.GraphModified(nodes.Length == 1 ? string.Format(Statuses.Undo_NodeMutated, nodes[0].Node.Name) : Statuses.Undo_NodesMutated));
		for (var i = 0; i < nodes.Length; i++)
		{
			var node = nodes[i];
			node.Node.GenerateNewSeed();
			OnNodeMutate();
			// The call is not awaited, so with several nodes each call starts before the previous
			// one completes.
			B.SafelyBuildNodeAsync(node.Node);
			PreviewFull();
		}
	}
	internal void RefreshNode()
	{
		if (B.IsWaiting || State.Engine == EngineState.Started)
		{
			O.UpdateStatus(Statuses.Status_DidNotRefresh_ExistingBuild);
			return;
		}

		// Uses the same guard as MutateNode but adds no U entry, and reports one status message
		// per node.
		var nodes = Selection.Nodes.ToArray();
		foreach (var node in nodes)
		{
			B.SafelyBuildNodeAsync(node.Node);
			O.UpdateStatus(string.Format(Statuses.Status_NodeRefreshed, node.DisplayName));
		}
	}

}
