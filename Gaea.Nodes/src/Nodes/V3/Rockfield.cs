/*
 * Builds a field of rocks from three 3D cellular passes whose cell sizes use Size.Curved(), its
 * square and its fourth power. The passes' first outputs are merged with Max and clipped so that
 * only peaks remain, then warped twice, eroded when Size is large, normalized and scaled by
 * Height. When CreateHashmap is set, the passes' second outputs go through the same warps and
 * become a quantized map on an extra Hashmap port; otherwise that port gets an empty map. The rock
 * layer is added onto the input when an input map exists.
 */
using JetBrains.Annotations;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;
using DalsaTec.Gaea.Nodes.Modifiers;

// ReSharper disable InconsistentNaming

namespace DalsaTec.Gaea.Nodes.Nodes.V3;

[New(NewNodeType.NewSince3_2),Name("Rockfield"), ShortCode("rcf"), Classification(Classification.Surface), Toolbox(NodeCategory.Surface), Family("Surface")]
public class Rockfield : Node
{
    private float size = 0.5f;
    private float gap = 0.5f;
    private float height = 0.5f;
    private bool createHashmap;
    private int seed = Global.GetRandomSeed();

    public Rockfield()
    {
        Name = Lang.Node_Rck;
        // This extra port is the one that Build later fills by its name.
        Ports.Add(new Port(Lang.Resources_Hashmap, PortType.Hashmap));
    }

    [Parameter(0.5f, 0, 1)]
    public float Size
    {
        get => size;
        set => size = value;
    }

    [Parameter(0.5f, 0, 1)]
    public float Gap
    {
        get => gap;
        set => gap = value;
    }

    [Parameter(0.5f, 0, 1)]
    public float Height
    {
        get => height;
        set => height = value;
    }

    [Parameter(Parameters.Seed)]
    public int Seed
    {
        get => seed;
        set => seed = value;
    }

    [Parameter(false, 0, 1)]
    public bool CreateHashmap
    {
        get => createHashmap;
        set => createHashmap = value;
    }

    internal override void Build()
    {
        var slotSize = Size * 1;
        // Gap 0 to 1 gives a separation of 1 to 2.25, so Gap 0.5 gives 1.625. The three passes use
        // 0.2, 1 and 0.61 times this value.
        var separation = 1f + 1.25f * Gap;
        
        
        // Only this pass sets the final flag to true and passes slotSize * 0.05 in two slots. Seed
        // + 1, + 3 and + 2 keep the three passes distinct.
        var distribution = Cellular3D.Cell3D(context.Resolution, null, null, 
            slotSize * Size.Curved(), 
            separation * 0.2f,
            1f, 1f, slotSize * 0.05f, 1f, 1f, slotSize * 0.05f, Seed + 1, true);
        
        var dimension = Cellular3D.Cell3D(context.Resolution, null, null, 
            slotSize * Size.Curved().Squared(), 
            separation,
            1f, 1f, 1f, 1f, 1f, 1f, Seed + 3, false);
        
        var tilt = Cellular3D.Cell3D(context.Resolution, null, null, 
            slotSize * Size.Curved().Squared().Squared(), 
            separation * 0.61f,
            1f, 1f, 1f, 1f, 1f, 1f, Seed + 2, false);
        
        // After clamping to 0 to 1, Clip(0.95, 1) keeps only the top band of the merged cells, so
        // rocks form at the cell peaks.
        var control = Blends.Max(distribution[0], Blends.Max(dimension[0], tilt[0])).Clamp(0, 1f).Clip(0.95f, 1f);
        
        // Warp strength scales with slotSize, and the second warp is half as strong with a
        // different noise type.
        control = Warps.FractalWarp(control, slotSize * 0.7f, 0.63f, true, 0, WarpNoiseType.Simplex, 0.5f, 13, 74f, false, 1, IterativeWarpMode.Highest, EdgeBehaviour.Across, Seed + 5);
        control = Warps.FractalWarp(control, slotSize * 0.35f, 0.5f, true, 0, WarpNoiseType.Perlin, 0.5f, 13, 74f, false, 1, IterativeWarpMode.Highest, EdgeBehaviour.Across, Seed + 6);
        
        // Thermal erosion runs only when Size exceeds 0.2. Taking Min with the eroded copy can
        // only lower heights.
        if (slotSize > 0.2f)
        {
            control = Blends.Min(control, Erosions.Thermal(control, 2, 11, 0.1f, 0.5f, 0, 0.5f, 0, 1.15f, Seed + 7, false)[0]);
        }
        
        // The first output of Normalize is multiplied by Height, so Height 0 yields a flat map.
        control = Levels.Normalize(control, null, 0.5f, 0.5f, 0.5f)[0] * Height;
        
        Map? hashmap;
        
        if (CreateHashmap)
        {
            // The hashmap reuses the warp seeds (Seed + 5, + 6) and strengths so that its regions
            // line up with the rocks, but it skips the clip and the erosion.
            hashmap = Blends.Max(distribution[1], Blends.Max(dimension[1], tilt[1])).Clamp(0, 1f);
            hashmap = Warps.FractalWarp(hashmap, slotSize * 0.7f, 0.63f, true, 0, WarpNoiseType.Simplex, 0.5f, 13, 74f, false, 1, IterativeWarpMode.Highest, EdgeBehaviour.Across, Seed + 5);
            hashmap = Warps.FractalWarp(hashmap, slotSize * 0.35f, 0.5f, true, 0, WarpNoiseType.Perlin, 0.5f, 13, 74f, false, 1, IterativeWarpMode.Highest, EdgeBehaviour.Across, Seed + 6);
            hashmap = Levels.Normalize(hashmap, null, 0.5f, 0.5f, 0.5f)[0].Quantize();
        }
        else
        {
            // Filling the port here guarantees that the "Hashmap" commit at the end always
            // receives a map.
            hashmap = Maps.Empty(true);
        }
        
        // Disposal has to come after the hashmap branch, because that branch reads each pass's
        // second output.
        foreach (var c in distribution) c.Dispose();
        foreach (var c in dimension) c.Dispose();
        foreach (var c in tilt) c.Dispose();
        
        // The rocks are added to the input at full weight, and without an input the rock layer
        // alone is committed.
        var inputMap = In?.Map;
        if (inputMap != null)
        {
            var result = Blends.Add(inputMap, control, 1f);
            Commit(result, true, true);
        }
        else
        {
            Commit(control, true, true);
        }

        RenderAsMask(false);
        Commit("Hashmap", hashmap);
    }
}
