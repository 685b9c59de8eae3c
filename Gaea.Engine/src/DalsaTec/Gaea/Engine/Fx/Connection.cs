using System;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Engine.Fx
{
    /// <summary>
    /// Represents a connection between nodes in the system.
    /// </summary>
    [Serializable]
    public class Connection
    {
        /// <summary>
        /// Gets or sets the target port of the connection.
        /// </summary>
        public Port Target { get; set; }

        /// <summary>
        /// Gets or sets the parent port of the connection.
        /// </summary>
        public Port Parent { get; set; }

        /// <summary>
        /// Gets or sets the positions of the dots the editor places on the connection.
        /// </summary>
        public List<Float2> Dots { get; set; }

        /// <summary>
        /// Gets the grandparent node of the connection.
        /// </summary>
        public Node GrandParent => Parent.Parent;

        /// <summary>
        /// Gets the target node of the connection.
        /// </summary>
        /// <returns>The target node.</returns>
        public Node TargetNode() => Target.Parent;

        /// <summary>
        /// Gets the ID of the target node.
        /// </summary>
        /// <returns>The ID of the target node.</returns>
        public int TargetNodeId() => Target.Parent.Id;

        /// <summary>
        /// Gets the ID of the parent node.
        /// </summary>
        /// <returns>The ID of the parent node.</returns>
        public int ParentId() => Parent.Parent.Id;
    }
}
