/*
 * Event data naming a node by integer id and, optionally, one of its ports; both values stay
 * settable after construction, and the parameterless form leaves the id at 0 and the port null.
 */
using System;

namespace DalsaTec.Gaea.Engine.Fx
{
	/// <summary>
	/// Event args for caches
	/// </summary>
	public class CacheEventArgs : EventArgs
	{
		private int nodeId;
		private string portName;

		/// <summary>
		/// The integer node id
		/// </summary>
		public int NodeId
		{
			get
			{
				return nodeId;
			}
			set
			{
				nodeId = value;
			}
		}

		/// <summary>
		/// The port name
		/// </summary>
		public string PortName
		{
			get
			{
				return portName;
			}
			set
			{
				portName = value;
			}
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public CacheEventArgs()
		{
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="nodeId">The node id</param>
		public CacheEventArgs(int nodeId)
		{
			NodeId = nodeId;
			// The node-only constructor sets the port name to null explicitly.
			PortName = null;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="nodeId">The node id</param>
		/// <param name="portName">The port name</param>
		public CacheEventArgs(int nodeId, string portName)
		{
			NodeId = nodeId;
			PortName = portName;
		}
	}
}
