using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes
{
    /// <summary>
    /// Allows for the gating of maps to be passed down the chain.
    /// </summary>
    [Name("Gate")]
    [Family("Routing")]
    [Toolbox(NodeCategory.RoutingGeneratorsProcessors)]
    [Classification(Classification.Predictable)]
    [ShortCode("g8")]
    [RequiresBaking]
    public class Gate : Node
    {
        /// <summary>
        /// Passes its input through unchanged. RequiresBaking marks the node as needing its output
        /// baked.
        /// </summary>
        public Gate()
        {
            Name = "Gate";
        }

        internal override void Build()
        {
            // A copy is committed, so the upstream map is not shared with the downstream nodes.
            Commit(In.Input.Copy(), true, true);
        }
    }
}
