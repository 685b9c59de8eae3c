/*
 * Reshapes the values of its first input toward a second map. In Height mode it carries the first
 * map's value range onto the second map's range; any other mode goes through the Value01 overload
 * that takes the target map.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Enums;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Ports;
using DalsaTec.Gaea.Engine.SyclFunctions;

#nullable disable

namespace DalsaTec.Gaea.Nodes;

[Family("Adjust")]
[Name("Match")]
[Toolbox(NodeCategory.Patterns)]
[Classification(Classification.Erosion)]
public class Match : Node
{
    private MatchType mode;

    public Match()
    {
        this.Name = string.Intern("Match");
        this.Ports.Add(new Port(string.Intern("From"), PortType.In));
    }

    
    [Parameter(Parameters.Enum, MatchType.Height, 0.0f, 1f)]
    public MatchType Mode
    {
        get => this.mode;
        set => this.mode = value;
    }

    internal override void Build()
    {
        Map source = this.In?.As<MountainMap>()?.Map.Copy();
        Map to = this.Ins[1]?.As<MountainMap>()?.Map.Copy();
        // Both inputs are required, and either one missing throws.
        if (source == null || to == null)
            throw ExHelper.RequiredNotConnected("From");
        if (this.Mode == MatchType.Height)
        {
            float min1;
            float max1;
            // The out overload reports each map's min and max. The source is then given its own
            // range followed by the target's, so it is carried onto the target's span.
            to.Value01(out min1, out max1);
            float min2;
            float max2;
            source.Value01(out min2, out max2);
            this.Commit(source.Value01(min2, max2, min1, max1), true, true);
        }
        else
            this.Commit(source.Value01(to, 79), true, true);
    }
}
