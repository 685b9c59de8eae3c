using Newtonsoft.Json;
using DalsaTec.Gaea.Engine.Utilities;
using Serilog;
using System;
using System.Linq;

namespace DalsaTec.Gaea.Engine.Fx
{
    /// <summary>
    /// An object representing a data port on a node
    /// </summary>
    [Serializable]
    public class Port
    {
        /// <summary>
        /// Parameterless constructor kept private so only serializers can build a port without a
        /// name.
        /// </summary>
        private Port()
        {

        }

        public Port(string name)
        {
            Name = name;
        }

        public Port(string name, PortType type)
        {
            Name = name;
            Type = type;
        }

        /// <summary>
        /// Binds the port to its node at construction; the other constructors leave Parent unset
        /// until assigned.
        /// </summary>
        public Port(Node parent, string name)
        {
            Parent = parent;
            Name = name;
        }

        /// <summary>
        /// Name of the port
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Special name to show in the UI
        /// </summary>
        public string DisplayName
        {
            // Falls back to Name whenever no display name was set, so assigning null restores the
            // default.
            get => _displayName ?? Name;
            set => _displayName = value;
        }
        private string? _displayName;

        /// <summary>
        /// The type of accumulation allowed on this port
        /// </summary>
        public string? Accumulator { get; set; }

        /// <summary>
        /// Type of port
        /// </summary>
        public PortType Type { get; set; }

        /// <summary>
        /// Order for ordering output
        /// </summary>
        [JsonIgnore]
        public int Order { get; set; }

        [JsonIgnore] public bool IsRequired => Type.HasFlag(PortType.Required);
        [JsonIgnore] public bool WillPostProcess => Type.HasFlag(PortType.PostProcess);

        [JsonIgnore] public Connection? Connection { get; set; }
        public ConnectionRecord? Record { get; set; }

        /// <summary>
        /// Gets whether or not the port is connected
        /// </summary>
        [JsonIgnore]
        public bool IsConnected
        {
            get
            {
                // An input port knows its own link, so it counts as connected only when the linked
                // target has a parent node.
                if (Type.HasFlag(PortType.In))
                    return Connection?.Target?.Parent != null;

                // An output port stores no link of its own; it scans every input port of every
                // node in NodeQueries.NodeArray for one targeting this port, so the cost grows
                // with graph size.
                return NodeQueries.NodeArray.Any(x => x.InputPorts.Any(y => y.Connection?.Target == this));
            }
        }

        /// <summary>
        /// Gets ors sets whether this port is currently being used to export to a macro
        /// </summary>
        public bool IsExporting
        {
            get => _isExporting;
            set => _isExporting = value;
        }
        private bool _isExporting;

        public bool IsPrimary() => Type.HasFlag(PortType.Primary);
        public bool IsOut() => Type.HasFlag(PortType.Out);
        public bool IsIn() => Type.HasFlag(PortType.In);

        /// <summary>
        /// Parent node
        /// </summary>
        public Node Parent { get; set; }

        /// <summary>
        /// The current state of the port if used in a subgraph/macro portal
        /// </summary>
        [System.ComponentModel.DefaultValue(PortalState.None)]
        public PortalState PortalState { get; set; } = PortalState.None;

        /// <summary>
        /// Gets whether the port is a subgraph/macro portal
        /// </summary>
        [JsonIgnore] internal bool IsPortal => PortalState != PortalState.None;

        /// <summary>
        /// Gets whether the port is a subgraph/macro portal and is publishing
        /// </summary>
        [JsonIgnore] internal bool IsPublishing => PortalState == PortalState.Publish;

        /// <summary>
        /// Gets whether the port is a subgraph/macro portal and is consuming
        /// </summary>
        [JsonIgnore] internal bool IsConsuming => PortalState == PortalState.Consume;

        /// <summary>
        /// The type of RenderIntent to be associated
        /// </summary>
        internal RenderIntent RenderIntent { get; set; }

        public override string ToString()
        {
            return DisplayName;
        }

        /// <summary>
        /// Json.NET calls this by naming convention, so a link is written only when its target is
        /// attached to a node.
        /// </summary>
        public bool ShouldSerializeConnection()
        {
            return Connection?.Target?.Parent != null;
        }
    }

    /// <summary>
    /// A store containing information on node link
    /// </summary>
    [Serializable]
    public class ConnectionRecord
    {
        public ConnectionRecord()
        {

        }
        /// <summary>
        /// Parameters map in order to From, To, FromPort and ToPort; Color stays 0, the port color.
        /// </summary>
        public ConnectionRecord(int f, int t, string fp, string tp)
        {
            From = f;
            To = t;
            FromPort = fp;
            ToPort = tp;
        }

        /// <summary>
        /// Index of the input node in the node list
        /// </summary>
        public int From { get; set; }

        /// <summary>
        /// Index of the output node in the node list
        /// </summary>
        public int To { get; set; }

        /// <summary>
        /// Source port
        /// </summary>
        public string FromPort { get; set; }

        /// <summary>
        /// Destination port
        /// </summary>
        public string ToPort { get; set; }

        /// <summary>
        /// An integer value storing a color for cables
        /// The default (0) matches the port color
        /// </summary>
        public int Color { get; set; }

        /// <summary>
        /// Note indicating the purpose of this connection
        /// </summary>
        public string? Note { get; set; }

        /// <summary>
        /// Valid only while both node indices are still keys in NodeQueries.NodeMap; a removed node
        /// invalidates every record pointing at it.
        /// </summary>
        public bool IsValid => NodeQueries.NodeMap.ContainsKey(From) && NodeQueries.NodeMap.ContainsKey(To);
    }
}
