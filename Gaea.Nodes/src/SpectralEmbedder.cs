/*
 * Blends two connected heightfields by handing them, together with a third map from Ins[2] and the
 * three shaping parameters, to SpectralEmbedding.Embed and committing the single map it returns.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;

using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.SyclFunctions;

namespace DalsaTec.Gaea.Nodes;

[New(NewNodeType.Process)]
[Name("SpectralEmbedder")]
[Family("Routing")]
[Toolbox(NodeCategory.ControlFlow)]
[Keywords("")]
[ShortCode("")]
[Classification(Classification.Needs3D)]
[Icon("")]
[Hidden]
public class SpectralEmbedder : Node
{
    public int PortCount { get; set; } = 3;
    [Parameter(0.1, 0f, 1f), Curve(4)] public float TransitionWidth { get; set; } = 0.1f;
    [Parameter(0f, 0f, 1f)] public float TargetThreshold { get; set; } = 0.0f;
    [Parameter(0f, 0f, 1f)] public float TransitionShape { get; set; } = 0.0f;
    public SpectralEmbedder()
    {
        Name = "SpectralEmbedder";
        Ports.Add(new Port(this, "Source") { Type = PortType.Low });
        Ports.Add(new Port(this, "Target") { Type = PortType.Low });
    }

    /// <summary>
    /// Returns without committing anything when the first input or Ins[1] is unconnected, but a
    /// connected port that yields no data is reported as a validation error.
    /// </summary>
    internal override void Build()
    {
        if (!In.IsConnected || !Ins[1].IsConnected)
        {
            return;
        }

        Map map1 = In.GetData();
        Map map2 = Ins[1].GetData();
        Map map3 = Ins[2].GetData();
        if (map1 == null || map2 == null)
            throw new NodeValidationException();
        SpectralEmbedding.Parameters pars = new SpectralEmbedding.Parameters
        {
            TransitionWidth = TransitionWidth,
            TransitionShape = TransitionShape,
            TargetThreshold = TargetThreshold
        };
        (Map, Map, Map) tuple = (map1, map2, map3);
        // Embed returns the blended map through its out parameter, and it becomes the node's main
        // output with both commit flags false.
        SpectralEmbedding.Embed(pars, tuple, out Map map4);
        Commit(map4, false, false);
    }
}
