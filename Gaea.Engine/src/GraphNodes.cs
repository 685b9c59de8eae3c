using System.Reflection;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// The current terrain's nodes, under the names the build and cache code uses (the same data as NodeQueries).
/// </summary>
internal static class GraphNodes
{
    internal static Dictionary<int, Node> Nodes => NodeQueries.NodeMap;
    internal static Dictionary<int, Node> NodesById => NodeQueries.NodeMap;
    internal static Dictionary<int, Node> ById => NodeQueries.NodeMap;
    internal static Dictionary<int, Node> hby => NodeQueries.NodeMap;
    internal static Node[] All => NodeQueries.NodeArray;
    internal static Node[] AllNodesInTheUniverse => NodeQueries.NodeArray;
    internal static Node[] hbz => NodeQueries.NodeArray;
    internal static Node[] hcb => NodeQueries.NodeArray;
    internal static Dictionary<int, Group> Groups => ProjectSession.Terrain.Groups;
}

/// <summary>
/// Lookups on one node: its ports, the maps its inputs receive and its reflected parameters.
/// </summary>
internal static class NodeOps
{
    internal static Port GetPort(Node node, string name) => node.Ports.FirstOrDefault(p => p.Name == name);

    /// <summary>The map arriving at an input port from the node connected to it, or null.</summary>
    internal static Map GetResult(Port port) => port?.GetConnectedMap();

    internal static List<Node> GetInputNodes(Node node) => NodeExtensions.GetInputNodes(node);

    /// <summary>
    /// Called when a node's build fails. A node reads its inputs from the session cache through its ports
    /// (GetConnectedMap) and keeps no reference to them, so there is nothing of the node's to drop.
    /// </summary>
    internal static void ReleaseInputs(Node node)
    {
    }

    internal static PropertyInfo[] GetProperties(Node node) => node.GetType().GetProperties();

    internal static PropertyInfo[] GetParameters(Node node) =>
        GetProperties(node).Where(p => p.GetCustomAttribute<ParameterAttribute>() != null).ToArray();

    internal static Attribute GetAttribute(PropertyInfo property, Type type) => property.GetCustomAttribute(type);

    internal static object GetPropertyValue(object target, string name) => target.GetType().GetProperty(name)?.GetValue(target);
}
