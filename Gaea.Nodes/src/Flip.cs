/*
 * Mirrors the input map along the axis chosen by Type. Build reads the input, passes it through
 * FlipProcess and commits the result.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Core;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes;

[Name(nameof(Flip))]
[Family("Adjust")]
[Toolbox(NodeCategory.Advanced)]
[ShortCode("fp")]
[Classification(Classification.Abstract)]
[Icon("x-flip")]
public class Flip : Node
{
    /// <summary>
    /// Neither this field nor the constructor sets a value, so Type starts at FlipType's default
    /// member.
    /// </summary>
    private FlipType mType;
    /// <summary>Real-world name representation of this node.</summary>
    public Flip()
    {
        Name = nameof(Flip);
    }

    /// <summary>Horizontal/Vertical</summary>
    [Parameter(Parameters.StripePick)]
    public FlipType Type
    {
        get => mType;
        set => mType = value;
    }

    /// <summary>Build/Rebuild when modifying parameters, inputs, or eOutput rules.</summary>
    internal override void Build()
    {
        var map = In.ReadMap();

        // process

        map = map.FlipProcess(Type);

        Commit(map);
    }
}
