// Members the graph canvas calls on the engine's Node when one node replaces another.
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea;

internal static class NodeEditorMembersgraph
{
    extension(Node node)
    {
        /// <summary>
        /// Gives target's same-named ports this node's portal state and, on inputs, its incoming links
        /// (now ending on target's port), so the connections can be rebuilt on target.
        /// </summary>
        internal void CopyPortsTo(Node target)
        {
            foreach (Port port in node.Ports)
            {
                if (target.Ports.FirstOrDefault(x => x.Name == port.Name) is not { } to) continue;
                to.Parent = target;
                to.PortalState = port.PortalState;
                if (port.IsIn() && port.Connection?.Target != null) to.Connection = new Connection { Target = port.Connection.Target, Parent = to };
            }
        }
    }
}
