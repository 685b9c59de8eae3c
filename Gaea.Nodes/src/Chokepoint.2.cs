/*
 * Passes its input through unchanged: Build takes the normalized input, copies it and commits the
 * copy as this routing node's only output.
 */
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

[Name("Chokepoint"), Family("Routing"), Toolbox(NodeCategory.Routing), Classification(Classification.Simulation)]
[Icon("x-chokepoint2"), ShortCode("cp")]
public class Chokepoint : Node
{
    public Chokepoint()
    {
        Name = "Chokepoint";
    }

    internal override void Build()
    {
        var input = In.GetNormalized().Copy();
        Commit(input);
    }
}
