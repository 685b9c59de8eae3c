using DalsaTec.Gaea.Engine.Fx;
using System.Windows.Controls;

namespace DalsaTec.Gaea.Controls.Gizmos
{
    /// <summary>
    /// Base layer: Init, GetPoseFromNode and Update do nothing here, and subclasses supply the
    /// behaviour.
    /// </summary>
    public class ViewportLayer : Canvas
    {
        public Node Node { get; set; }

        /// <summary>
        /// Whether gizmo changes trigger a build of the node.
        /// </summary>
        public bool BuildNode { get; set; } = true;

        /// <summary>
        /// Only the layer itself sets this, once Init has built its controls.
        /// </summary>
        public bool HasInitialized { get; protected set; }

        public virtual void Init() { }

        public virtual void GetPoseFromNode() { }

        public virtual void Update() { }
    }
}
