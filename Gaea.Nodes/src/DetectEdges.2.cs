/*
 * Builds an edge mask: the input's profile curvature is normalized, then averaged with a mean
 * aperture filter whose size scales with resolution.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;
using Serilog;

namespace DalsaTec.Gaea.Nodes;

[New(NewNodeType.Filter)]
[Family("Structure")]
[Name("DetectEdges")]
[ShortCode("dte")]
[Toolbox(NodeCategory.PortsAndMasks)]
[Classification(Classification.Fast)]
public class DetectEdges : Node
{
    private float size = 0.05f;

    [Parameter(0.05f, 0f, 1f)]
    public float Size
    {
        get
        {
            return size;
        }
        set
        {
            size = value;
        }
    }

    public DetectEdges()
    {
        base.Name = "Detect Edges";
    }

    internal override void Build()
    {
        RenderAsMask(true);
        // The aperture size is resolution times Size: a resolution of 1024 and Size 0.05 give
        // 51.2, and Size 0 gives 0.
        Map map = ApertureMorphology.Apply(SurfaceMasks.GetCurvature(base.In.GetMap(), 0f, 5f, 5f, CurvatureType.Profile).Normalize(), context.Resolution.X * Size, ApertureKernel.Kernel5, ApertureMode.Mean, 5, true, 0f, 151f);
        Commit(map, true, true);
    }
}
