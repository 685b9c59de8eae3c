/*
 * Builds a volcano cone from a radial gradient centred at (X, Y), given as fractions of the map
 * width, with its radius set by the eased Scale and its peak by Height. A triangle profile whose
 * first setting is Mouth shapes the gradient, which is then normalized and offset by Bulk. In
 * Eroded mode the cone is fractal-warped, blended with the unwarped cone and run through
 * Erosions.PE; in any other mode the offset cone is used as it is. Seed drives both the warp and
 * the erosion.
 */
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

[Name(nameof(Volcano))]
[RequiresBaking]
[Family("Primitive")]
[ShortCode("vo")]
[Toolbox(NodeCategory.Substance)]
[Classification(Classification.Internal)]
[Wip]
public class Volcano : Node
{
    private float scale = nv.ebr(5);
    private float height = nv.ebr(5);
    private float mouth = nv.ebr(107);
    private float bulk = nv.ebr(130);
    private HillSurface surface = HillSurface.Eroded;
    private float x = nv.ebr(2);
    private float y = nv.ebr(2);
    private int seed = Global.GetRandomSeed();

    public Volcano()
    {
        Name = ns.ebj(8256);
    }

    [Parameter(1, 0.0001f, 4f)]
    public float Scale
    {
        get => scale;
        set => scale = value;
    }

    [Parameter(1, 0.0001f, 1f)]
    public float Height
    {
        get => height;
        set => height = value;
    }

    [Parameter(.15f, 0, 1)]
    public float Mouth
    {
        get => mouth;
        set => mouth = value;
    }

    [Parameter(-.2, -1, 1)]
    public float Bulk
    {
        get => bulk;
        set => bulk = value;
    }

    [Parameter(Parameters.Surface, HillSurface.Eroded, 0, 1)]
    public HillSurface Surface
    {
        get => surface;
        set => surface = value;
    }

    [Parameter(.5f, 0, 1)]
    public float X
    {
        get => x;
        set => x = value;
    }

    [Parameter(.5f, 0, 1)]
    public float Y
    {
        get => y;
        set => y = value;
    }

    [Parameter(Parameters.Seed)]
    public int Seed
    {
        get => seed;
        set => seed = value;
    }

    internal override void Build()
    {
        // Only the X resolution is used, so the centre and radius scale with width; at 1024 with X
        // = 0.5 the centre is at pixel 512.
        var res = context.Resolution.X;
        
        var radialGradient = Gradients.RadialGradient(res, res * X, res * Y, res * MapTools.Ease(Scale), Height);
        
        var n1 = Profiles.Triangle(radialGradient, null, 
            ProfileShape.Create(Mouth, nv.ebr(82), nv.ebr(72)), false);

        // Bulk is added after normalizing, so it lifts or lowers the whole cone by that amount;
        // the parameter allows values from -1 to 1.
        var n2 = n1.Normalize().Add(Bulk);

        Map resultMap;
        if (Surface == HillSurface.Eroded)
        {
            var fw = Warps.FractalWarp(n2, nv.ebr(93), nv.ebr(2), true, nv.ebr(0), WarpNoiseType.Billow, nv.ebr(2), nv.ebp(13), nv.ebr(2), false, 1,
                            IterativeWarpMode.Serial, EdgeBehaviour.Wrap, Seed, null, nv.ebr(0), nv.ebr(88), nv.ebr(106));
            var merged1 = MapMath.Blend(n2, fw);
            // Only the first map that PE returns is kept.
            var pe = Erosions.PE(merged1, null, nv.ebr(81), nv.ebr(76), nv.ebr(0), nv.ebr(87), nv.ebr(5), 
                nv.ebr(79), nv.ebr(2), nv.ebr(80), nv.ebr(0), nv.ebr(81), nv.ebr(82), nv.ebr(72), nv.ebr(19), Seed, nv.ebr(0), nv.ebr(0), false).First().Copy();

            resultMap = pe;
        }
        else
        {
            resultMap = n2;
        }
        // The input multiply comes after erosion, so the input scales the final shape and does not
        // feed into the erosion.
        if (In.IsConnected)
        {
            var inData = In.GetData();
            resultMap *= inData;
        }
        Commit(resultMap, true, true);
    }
}
