using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;

namespace Gaea.Layers
{
    /// <summary>
    /// Example of a user-defined primitive layer.
    /// </summary>
    public class TestX : LayerBase
    {
        /// <summary>
        /// Equivalent to constructor, fires after child class is created.
        /// </summary>
        public TestX()
        {
            // A plugin layer sets Name and NodeType here. The built-in primitives also end DC with
            // Ports.U(true) and base.DC().
            Name     = "TestX";
            NodeType = NodeClass.Primitive;
        }

        /// <summary>
        /// Autogenerate parameters for this node type in the first section of this function
        /// </summary>
        public override void DC()
        {
            A.MLM.C.Invoke(this);
        }


        /// <summary>
        /// The main execution call for terrain based layers.
        /// </summary>
        /// <param name="process">The current process information</param>
        /// <param name="inputs">The incoming data</param>
        /// <param name="secondary">The heightfield information from a secondary source</param>
        /// <returns>False if operation was aborted due to safe mode being enabled</returns>
        public override bool YC(A.FZA process, ref Heightfield[] inputs, ref Heightfield secondary)
        {
            // Layers that build their own output finish by calling RM with the "Output" port and a
            // new Heightfield, then return true.
            return A.PLM.C.Invoke(this, process, ref inputs, ref secondary);
        }
    }
}
