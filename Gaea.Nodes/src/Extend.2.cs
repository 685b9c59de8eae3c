/*
 * Stretches input values by passing a copy of the input to Migrated.EQProcess with Value.X as the
 * lower bound and Value.Y as the upper bound, then commits the result.
 */
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes;

/// <summary>
/// Expand the range of values between the 0 - 1 range of the Heightmap.
/// </summary>
[Family(kFamilyAdjust)]
[Name("Extend")]
[ShortCode("xt")]
[Toolbox(NodeCategory.Adjust)]
[Classification(Classification.LOCAL)]
public class Extend : Node
{
    /// <summary>
    /// The default range of 0 to 1 covers the full normalized height range.
    /// </summary>
    private Float2 value = new(0, 1);

    public Extend()
    {
        Name = "Extend";
    }
    
    [Group("Extend")]
    [Parameter(0, 1, 0, 1)]
    public Float2 Value
    {
        get => value;
        set => this.value = value;
    }

    internal override void Build()
    {
        var output = Migrated.EQProcess(GetInputMap(kPortInput)!.Copy(), Value.X, Value.Y);
        Commit(output, true, false);
    }
}
