using System;
using System.Windows;


namespace DalsaTec.Gaea.UI.Graph.Elements
{
	/// <summary>
	/// The broad kind of a graph element: an object, a link between objects, a container, or a dot on a link.
	/// </summary>
	public enum ElementType
	{
		Object,
		Connection,
		Container,
		DotNode
	}

	public enum GroupState
	{
		Idle,
		Incoming,
		Outgoing,
	}

	public enum PortDirection
	{
		In,
		Out
	}

	public enum PortElementType
	{
		Normal,
		Collapsed,
	}
}
