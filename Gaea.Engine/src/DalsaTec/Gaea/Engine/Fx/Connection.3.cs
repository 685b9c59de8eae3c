/*
 * Links a Parent port to a Target port; the node and id helpers read through each port's Parent
 * node.
 */
namespace DalsaTec.Gaea.Engine.Fx;

[Serializable]
public class Connection
{
    public Port Target { get; set; }

    public Port Parent { get; set; }

    /// <summary>
    /// Throws NullReferenceException when Parent is null, as the helpers do for their port.
    /// </summary>
    public Node GrandParent => Parent.Parent;

    public Node TargetNode()
    {
        return Target.Parent;
    }

    public int TargetNodeId()
    {
        return Target.Parent.Id;
    }

    public int ParentId()
    {
        return Parent.Parent.Id;
    }
}
