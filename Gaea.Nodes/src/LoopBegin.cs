/*
 * Before passing its main input through, rebuilds the nodes feeding the Loop port. A Combine
 * source has each of its input sources rebuilt, Var nodes are reset to their default value instead
 * of built, and any other source is built directly.
 */
namespace DalsaTec.Gaea.Nodes;

/// <summary>
/// A placeholder node for future development.
/// </summary>
[Name("LoopBegin")]
[Family("Routing")]
[Toolbox(NodeCategory.Routing)]
[Classification(Classification.Utility | Classification.Internal)]
[Icon("x-loopbegin")]
[ShortCode("lb")]
public class LoopBegin : Node
{
    /// <summary>
    /// Initializes a new instance of the <see cref="LoopBegin" /> class.
    /// </summary>
    public LoopBegin()
    {
        Name = "LoopBegin";
        // This port is Ins[1], the one Build walks back from.
        Ports.Add(new Port("Loop", PortType.In));
    }

    /// <summary>
    /// Gets or sets the information1 parameter.
    /// </summary>
    [Parameter]
    [Description("This node is under construction and will be available in a near-future build.")]
    public byte Information1
    {
        // Build never reads this value; it only carries the description text.
        get;
        set;
    }

    /// <summary>
    /// Builds this instance.
    /// </summary>
    internal override void Build()
    {
        var node = Ins[1].FindSource()?.Node;
        if (node is not null)
        {
            if (node is Combine comb)
            {
                // Only one level below a Combine is visited, and inputs with no source node are
                // skipped.
                foreach (var node_ in comb.Ins.Select(s => s.FindSource()?.Node))
                {
                    if (node_ is not null)
                    {
                        if (node_ is Var var)
                        {
                            var.SetToDefaultValue();
                        }
                        else
                        {
                            _ = node_.IsProcessed;
                            node_.Build();
                        }
                    }
                }
            }
            else if (node is Var variable)
            {
                variable.SetToDefaultValue();
            }
            else
            {
                _ = node.IsProcessed;
                node.Build();
            }
        }
        // The output is a copy of the main input; the loop sources are run only for their side
        // effects.
        Commit(In.Get().Copy());
    }
}
