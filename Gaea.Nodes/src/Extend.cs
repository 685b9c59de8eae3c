/*
 * Extends the input heightmap over the range given by Value, passing its X and Y to
 * Adjustments.ClampToRange (the engine's Extend: values above Y go to 1, below X to 0) and
 * committing the result.
 */
#region Using Directives

using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.SyclFunctions;

#endregion

namespace DalsaTec.Gaea.Nodes;
/// <summary>
///     Extends the terrain data over the given range.
/// </summary>
[Family("Adjust")]
[Name("Extend")]
[ShortCode("xt")]
[Toolbox(NodeCategory.Adjust)]
[Classification(Classification.Process)]
public class Extend : Node
{
    private Float2 bRange = new(0, 1);

    /// <summary>
    ///     Initializes a new instance of the <see cref="Extend" /> class.
    /// </summary>
    public Extend()
    {
        Name = "Extend";
    }

    /// <summary>
    ///     Gets or sets the input range of data.
    /// </summary>
    [Group("Extend")]
    [Parameter(0, 1, 0, 1)]
    public Float2 Value
    {
        get => bRange;
        set => bRange = value;
    }


    /// <summary>
    /// Value.X and Value.Y go in as the two range ends; the default (0, 1) covers the whole
    /// parameter range.
    /// </summary>
    internal override void Build() =>
        Commit(Adjustments.ClampToRange(In.Copy(), Value.X, Value.Y));
}
