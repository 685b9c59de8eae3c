/*
 * Base class for node modifiers that hold a name, owning node, flags and an ordering value;
 * subclasses override Process to transform a map, and the default returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalsaTec.Gaea.Engine.Fx;

[Serializable]
public class Modifier : IPropable
{
	private string name;

	private Node parent;

	private bool hasUI;

	private bool intrinsic;

	private int order;

	public string Name
	{
		get
		{
			return name;
		}
		set
		{
			name = value;
		}
	}

	public Node Parent
	{
		get
		{
			return parent;
		}
		set
		{
			parent = value;
		}
	}

	public bool HasUI
	{
		get
		{
			return hasUI;
		}
		set
		{
			hasUI = value;
		}
	}

	public bool Intrinsic
	{
		get
		{
			return intrinsic;
		}
		set
		{
			intrinsic = value;
		}
	}

	public int Order
	{
		get
		{
			return order;
		}
		set
		{
			order = value;
		}
	}

	internal virtual Map Process(Map map)
	{
		return null;
	}

	internal virtual void OnRemove()
	{
	}

	internal Node FindNearestHeightfield()
	{
		// The focused node, when it is in the node map, is used before any upstream search.
		if (NodeQueries.NodeMap.ContainsKey(ProjectSession.FocusedNodeId))
		{
			return NodeQueries.NodeMap[ProjectSession.FocusedNodeId];
		}
		List<Node> list = BuildOrchestrator.CollectUpstreamNodes(Parent);
		if (list.Contains(Parent))
		{
			// The owning node is dropped so it isn't returned as its own source; Remove takes only
			// its first occurrence.
			list.Remove(Parent);
		}
		// Nodes with one State value are judged by IsHeightfield and all others by one constant;
		// the last match in list order is returned, or null if none.
		return list.LastOrDefault((Node x) => (int)x.State != ResourceArrays.GetInt32(2) ? ResourceArrays.GetInt32(1) != 0 : x.IsHeightfield);
	}

	public Modifier()
	{
		hasUI = ResourceArrays.GetInt32(0) != 0;
	}
}
