/*
 * Groups the two ends of a connection (source port and node, target node and port) into a readonly
 * struct whose fields are set only by its constructor. Its two computed properties look through
 * the node elements to their nodes' group ids and graph indices.
 */
using DalsaTec.Gaea.UI.Graph.Elements;

namespace DalsaTec.Gaea.UI.Graph.Helpers
{
    public readonly struct Pairing
    {
        private readonly PortElement _fromPort;
        private readonly NodeElement _fromNode;
        private readonly NodeElement _toNode;
        private readonly PortElement _toPort;

        public Pairing(in PortElement fromPort, in NodeElement fromNode, in NodeElement toNode,
            in PortElement toPort)
        {
            _fromPort = fromPort;
            _fromNode = fromNode;
            _toNode = toNode;
            _toPort = toPort;
        }

        public PortElement FromPort => _fromPort;

        public NodeElement FromNode => _fromNode;

        public NodeElement ToNode => _toNode;

        public PortElement ToPort => _toPort;

        /// <summary>
        /// True when either end's node has a GroupId above zero.
        /// </summary>
        public bool IsConnectedToGroup => ToNode.Node.GroupId > 0 || FromNode.Node.GroupId > 0;

        /// <summary>
        /// True when either end lies in the editor's current graph, so a connection that crosses
        /// graphs counts as in the current one from either side.
        /// </summary>
        public bool InCurrentGraph =>
            FromNode.Node.GraphIndex == GaeaExposure.Editor.CurrentGraphIndex ||
            ToNode.Node.GraphIndex == GaeaExposure.Editor.CurrentGraphIndex;
    }
}
