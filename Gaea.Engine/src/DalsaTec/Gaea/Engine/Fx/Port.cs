/*
 * Describes one connection point of a graph node: its name and display label, a flags value that
 * can mark it as input, output, primary, required or post-processing, an optional link to another
 * port, and its portal role. A port with the In flag holds its own Connection, so it counts as
 * connected when that link reaches a port that has a parent node. Any other port counts as
 * connected when some input of a node in GraphNodes targets it. ConnectionRecord stores a link by
 * node ids and port names, and checks both ids against GraphNodes.NodesById.
 */
using System;
using System.ComponentModel;
using System.Linq;
using static DalsaTec.Gaea.Engine.Fx.PortalState;
using static DalsaTec.Gaea.Engine.Fx.PortType;
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine.Utilities;

namespace DalsaTec.Gaea.Engine.Fx
{
	//--------------------------------------------------------------------

	[Serializable]
	public class Port
	{
		/// <summary>
		/// The map connected to the port (null if none): nodes write a port where they take its input map.
		/// </summary>
		public static implicit operator Map(Port port) => port?.GetMap();

		/// <summary>
		/// Port's name
		/// </summary>
		private string _name;

		/// <summary>
		/// Port's name for Linker
		/// </summary>
		private string _displayName;

		/// <summary>
		/// Use for "Textures" parameter
		/// </summary>
		private string _accumulator;

		/// <summary>
		/// Port type <see cref="PortType"/>
		/// </summary>
		private PortType _type;

		/// <summary>
		/// Port's index (for node's ordering)
		/// </summary>
		private int _order;

		/// <summary>
		/// Port's connection
		/// </summary>
		private Connection _connection;

		/// <summary>
		/// Port records for UI hack
		/// </summary>
		private ConnectionRecord _record;

		/// <summary>
		/// True if this port is exporting
		/// </summary>
		private bool _isExporting;

		/// <summary>
		/// The node that this port belongs to
		/// </summary>
		private Node _parent;

		/// <summary>
		/// Use <see cref="RenderIntent"/>
		/// </summary>
		private RenderIntent _renderIntent;
		/// <summary>
		/// Starts as None, so IsPortal, IsPublishing and IsConsuming are all false until a state is
		/// assigned.
		/// </summary>
		private PortalState _portalState = None;

		//--------------------------------------------------------------------

		/// <summary>
		/// Constructor
		/// </summary>
		Port() {
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="name">name</param>
		public Port(string name)
		{
			Name = name;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="name">name</param>
		/// <param name="type">type</param>
		public Port(string name, PortType type)
		{
			Name = name;
			Type = type;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="name">name</param>
		public Port(Node parent, string name)
		{
			Parent = parent;
			Name = name;
		}

		/// <summary>
		/// Serialized name
		/// </summary>
		public string Name
		{
			get => _name;
            set => _name = value;
        }

		/// <summary>
		/// Name used for linker
		/// </summary>
		public string DisplayName
		{
			// Falls back to Name while no display name has been set, so ToString also returns Name
			// in that case.
			get => _displayName ?? Name;
            set => _displayName = value;
        }

		/// <summary>
		/// Texture name
		/// </summary>
		public string Accumulator
		{
			get => _accumulator;
            set => _accumulator = value;
        }

		/// <summary>
		/// Direction and order flags
		/// </summary>
		public PortType Type
		{
			get => _type;
            set => _type = value;
        }

		/// <summary>
		/// Order of the port for specific operations. Not Serialized to ignore dependencies on compatibility.
		/// </summary>
		[JsonIgnore]
		public int Order
		{
			// Not serialized, so a port loaded from JSON has order 0 until it is set again.
			get => _order;
            set => _order = value;
        }

		/// <summary>
		/// Returns true if this port must be connected for this node to work
		/// </summary>
		[JsonIgnore]
		public bool IsRequired
		{
			// Type is a flags value, so this is true whenever the Required bit is set, whatever
			// other bits are combined with it.
			get => Type.HasFlag(PortType.Required);
        }

		/// <summary>
		/// Returns true if this output port is tied to an input thats required
		/// </summary>
		[JsonIgnore]
		public bool WillPostProcess
		{
			get => Type.HasFlag(PostProcess);
        }

		/// <summary>
		/// Points at nodes with inputs of this link to this
		/// </summary>
		[JsonIgnore]
		public Connection Connection
		{
			get => _connection;
			set => _connection = value;
        }

		/// <summary>
		/// Used by editor to allow things like excess rerouting
		/// </summary>
		public ConnectionRecord Record
		{
			get => _record;
            set => _record = value;
        }

		/// <summary>
		/// Returns true if this port is actually connected to something
		/// self: is there a target
		/// input: does something point to this port as their output
		/// output: does the output have a connection
		/// </summary>
		[JsonIgnore]
		public bool IsConnected {
			get {
				// An input owns its link: it is connected only when the link points at a port that
				// already belongs to a node, so a link to a port without a parent counts as
				// unconnected.
				if (Type.HasFlag(PortType.In)) {
					return Connection?.Target?.Parent != null;
				}

				// Every other port, outputs included, is connected if any input of any node in
				// GraphNodes.Nodes has a Connection whose Target is this exact instance; reference
				// equality means an equal-looking copy does not count, and the cost grows with the
				// total number of inputs in the graph.
				return GraphNodes.All.Any(x => x.Ins.Any(y => ReferenceEquals(y.Connection?.Target, this)));
            }
        }

		/// <summary>
		/// True if this port is exporting
		/// </summary>
		public bool IsExporting
		{
			get => _isExporting;
            set => _isExporting = value;
        }

		//--------------------------------------------------------------------

		/// <summary>
		/// Returns true if port is a type of <see cref="PortType.Primary"/>
		/// </summary>
		/// <returns>true</returns>
		public bool IsPrimary()		=> Type.HasFlag(Primary);

		/// <summary>
		/// Returns true if port is an output port
		/// </summary>
		/// <returns>true</returns>
		public bool IsOut()			=> Type.HasFlag(Out);

		/// <summary>
		/// Returns true if port is an input port
		/// </summary>
		/// <returns>true</returns>
		public bool IsIn()			=> Type.HasFlag(PortType.In);

		//--------------------------------------------------------------------

		/// <summary>
		/// The node that this port belongs to
		/// </summary>
		public Node Parent
		{
			get => _parent;
            set => _parent = value;
        }

		/// <summary>
		/// Flag to track if this port is a portal port or not
		/// </summary>
		[DefaultValue(None)]
		public PortalState PortalState
		{
			get => _portalState;
            set => _portalState = value;
        }
		
		/// <summary>
		/// Flag to track if this port is portal port or not
		/// </summary>
		[JsonIgnore]
		internal bool IsPortal {
			// True for every state other than None, so both Publishing and Consuming ports are
			// portals.
			get => PortalState == None ? false : true;
        }
		
		/// <summary>
		/// Flag to track if this port is a portal and publishing or not
		/// </summary>
		[JsonIgnore]
		internal bool IsPublishing {
			get => PortalState == Publishing;
        }
		
		/// <summary>
		/// Flag to track if this port is a portal and consuming or not
		/// </summary>
		[JsonIgnore]
		internal bool IsConsuming {
			get => PortalState == Consuming;
        }

		/// <summary>
		/// Render intent of this port
		/// </summary>
		internal RenderIntent RenderIntent
		{
			get => _renderIntent;
            set => _renderIntent = value;
        }

		/// <summary>
		/// To string overload
		/// </summary>
		/// <returns>Display name</returns>
		public override string ToString()
		{
			return DisplayName;
		}

		/// <summary>
		/// Control whether to serialize connection or not
		/// </summary>
		/// <returns>The Connection should be serialized</returns>
		public bool ShouldSerializeConnection()
		{
			// Uses the same test that IsConnected applies to inputs: a link counts only when its
			// target port has a parent node.
			return Connection?.Target?.Parent != null;
		}
	}

	//--------------------------------------------------------------------

	[Serializable]
	public class ConnectionRecord
	{
		public ConnectionRecord() {
        }

		/// <summary>
		/// f and t are used as node ids (IsValid looks them up in GraphNodes.NodesById), and fp and
		/// tp are the port names at each end.
		/// </summary>
		public ConnectionRecord(int f, int t, string fp, string tp) {
			From = f;
			To = t;
			FromPort = fp;
			ToPort = tp;
        }

		private int _from;

		private int _to;

		private string _fromPort;

		private string _toPort;

		private int _color;

		private string _note;
		public int From
		{
			get => _from;
            set => _from = value;
        }

		public int To
		{
			get => _to;
            set => _to = value;
        }

		public string FromPort
		{
			get => _fromPort;
            set => _fromPort = value;
        }

		public string ToPort
		{
			get => _toPort;
            set => _toPort = value;
        }

		public int Color
		{
			get => _color;
            set => _color = value;
        }

		public string Note
		{
			get => _note;
            set => _note = value;
        }

		/// <summary>
		/// True only when both ends still resolve to nodes by id; FromPort and ToPort are not
		/// checked.
		/// </summary>
		public bool IsValid => GraphNodes.NodesById.ContainsKey(From) && GraphNodes.NodesById.ContainsKey(To);
    }

	//--------------------------------------------------------------------

}
