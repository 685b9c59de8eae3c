/*
 * Passes its single input through as a copy, carrying over the source's render intent and color
 * flag so the output displays like the input; a missing input is an error rather than an empty
 * result.
 */
namespace DalsaTec.Gaea.Nodes;

/// <summary>
/// Used internally to indicate where chokepoints are needed.
/// </summary>
[Name("Chokepoint")]
[Family("Routing")]
[Toolbox(NodeCategory.Routing)]
[Classification(Classification.Utility | Classification.Internal)]
[Icon("x-chokepoint2")]
[ShortCode("cp")]
public class Chokepoint : Node
{
    /// <summary>
    /// Initializes a new instance of the <see cref="Chokepoint" /> class.
    /// </summary>
    public Chokepoint()
    {
        Name = "Chokepoint";
    }

    /// <summary>
    /// Builds this instance.
    /// </summary>
    internal override void Build()
    {
        // Both an unconnected port and a null map end up in the error below.
        var map = In?.Get()?.Copy();
        if (map is null)
        {
            throw ExHelper.RequiredNotConnected(nameof(In));
        }
        Out.RenderIntent = map.Info.RenderIntent;
        if (map.IsColor)
        {
            RenderAsColor(true);
        }
        Commit(map);
    }
}
