/*
 * Thresholds the input map at Level through Adjustments.Threshold and commits the map it returns.
 */
#region

using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

#endregion

namespace DalsaTec.Gaea.Nodes;

[Name("Threshold")]
[ShortCode("th")]
[Family("Adjust")]
[Toolbox(NodeCategory.Intermediate)]
[Classification(Classification.Advanced)]
public class Threshold : Node
{
    private float level = ConstantTable.Float(2);

    public Threshold()
    {
        Name = StringTable.Get(13709);
    }

    /// <summary>
    /// The Parameter attribute keeps Level in 0..1, and the field's starting value comes from a
    /// table.
    /// </summary>
    [Parameter(0.5, 0.0f, 1f)]
    public float Level
    {
        get => level;
        set => level = value;
    }

    internal override void Build()
    {
        var map = Adjustments.Threshold(PortData.GetMap(In), Level);
        Commit(map, ConstantTable.Int(1) != 0, ConstantTable.Int(1) != 0);
    }
}
