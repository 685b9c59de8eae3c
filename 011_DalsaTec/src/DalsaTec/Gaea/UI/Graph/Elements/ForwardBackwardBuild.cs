using System;
using System.Windows;


namespace DalsaTec.Gaea.UI.Graph.Elements
{
	/// <summary>
	/// The broad kind of a graph element: an object, a link between objects, or a container.
	/// </summary>
	public enum ElementType
	{
		Object,
		Connection,
		Container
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
