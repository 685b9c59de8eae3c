/*
 * Roughens each channel of its input by repeated fractal warping. Size and Roughness shape the
 * warp, and Seed varies it from pass to pass. Build copies every channel, warps each copy
 * Iterations times, commits the combined result as a mask render, then disposes the per-channel
 * maps.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes;

[New(NewNodeType.PublicRelease)]
[Family("Structure")]
[Name("Fuzz")]
[ShortCode("fz")]
[Toolbox(NodeCategory.Warping)]
[Classification(Classification.Production)]
public class Fuzz : Node
{
    private int iterations = 1;

    private float size = 0.5f;

    private float roughness = 0.5f;

    /// <summary>
    /// Randomized per instance; Build offsets it by channel and iteration index.
    /// </summary>
    private int seed = Global.GetRandomSeed();

    public Fuzz()
    {
        Name = "Fuzz";
    }

    [Parameter(1f, 1f, 50f)]
    public int Iterations
    {
        get
        {
            return iterations;
        }
        set
        {
            iterations = value;
        }
    }

    [Parameter(0.5f, 0.0f, 1f)]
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

    [Parameter(0.5f, 0.0f, 1f)]
    public float Roughness
    {
        get
        {
            return roughness;
        }
        set
        {
            roughness = value;
        }
    }

    [Parameter(Parameters.Seed)]
    public int Seed
    {
        get
        {
            return seed;
        }
        set
        {
            seed = value;
        }
    }

    internal override void Build()
    {
        Map imput = In.GetMap();
        // Each channel is duplicated so that warping never touches the input's data.
        var maps = new Map[imput.NumberOfChannels];
        for (int m = 0; m < imput.NumberOfChannels; m++)
        {
            maps[m] = imput[m].Data.Duplicate();
        }

        // If Iterations is 0, the unwarped copies are committed as they are.
        for (int i = 0; i < Iterations; i++)
        {
            for (int j = 0; j < imput.NumberOfChannels; j++)
            {
                // The old map is kept so it can be disposed once the warp has built its
                // replacement from a fresh duplicate.
                Map previous = maps[j];
                // Size and Roughness pass through MapMath curves before they offset the warp
                // arguments. The seed is Seed + j + i: for example, Seed 10 on pass 1, channel 2
                // gives 13. Pairs with the same sum, such as pass 0 channel 1 and pass 1 channel
                // 0, share a seed.
                maps[j] = Warps.FractalWarp(maps[j].Data.Duplicate(), 25f, 12.6f + MapMath.CurveSize(Size), applyFade: true, 0f,
                    WarpNoiseType.OpenSimplex2, 0.5f, 4, 14.7f + 3.8f * MapMath.CurveRoughness(Roughness), skipTerracingNodes: false, 1,
                    IterativeWarpMode.Incremental, EdgeBehaviour.Off, Seed + j + i);
                previous.Dispose();
            }
        }

        RenderAsMask();
        Commit(new Map(maps), render: true, draft: true);
        // The per-channel maps are disposed after Commit has received the combined map.
        Map[] array = maps;
        for (int k = 0; k < array.Length; k++)
        {
            array[k].Dispose();
        }
    }
}
