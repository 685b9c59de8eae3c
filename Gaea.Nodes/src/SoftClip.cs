/*
 * Softly clips the input map by passing it, with the node settings, to SoftClipCore.Apply, and
 * commits the map Apply returns. The constructor adds one extra Map port.
 */
#region

using System;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

#endregion

namespace DalsaTec.Gaea.Nodes;

[Family("Profile")]
[Name("SoftClip")]
[ShortCode("sc")]
[Toolbox(NodeCategory.Intermediate)]
[Classification(Classification.Advanced)]
public class SoftClip : Node
{
    ClipMode clipMode;
    float threshold = ConstantTable.Float(2);
    float softness = ConstantTable.Float(93);
    float clipping = ConstantTable.Float(5);

    public SoftClip()
    {
        Name = StringTable.Get(10347);
        Ports.Add(new(StringTable.Get(13777), PortType.Map));
    }

    [Parameter(Parameters.Enum, ClipMode.AboveThreshold, 0f, 1f)]
    public ClipMode ClipMode
    {
        get => clipMode;
        set => clipMode = value;
    }

    [Parameter(0.5f, 0f, 1f)]
    public float Threshold
    {
        get => threshold;
        set => threshold = value;
    }

    [Parameter(0.1f, 0f, 1f)]
    public float Softness
    {
        get => softness;
        set => softness = value;
    }

    [Parameter(1f, 0f, 1f)]
    public float Clipping
    {
        get => clipping;
        set => clipping = value;
    }

    internal override void Build()
    {
        // The render context's horizontal resolution is passed as an argument. ClipMode is reduced
        // to a bool that is true only when its integer value equals the table constant.
        var map = SoftClipCore.Apply(PortData.GetMap(In), base.context.Resolution.X, (int)ClipMode == ConstantTable.Int(0), Threshold, Softness, Clipping);

        Commit(map, ConstantTable.Int(1) != 0, ConstantTable.Int(1) != 0);
    }
}
