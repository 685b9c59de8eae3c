/*
 * Builds texture masks from a height map and gathers accumulation maps from nodes in the current
 * project session. TextureBase layers slope masks, a flow simulation, warped Perlin noise and a
 * graphic-EQ profile into one returned map. Soil2 sums the differences between repeatedly
 * unpixelized copies and the source. GetAccumulation turns an accumulator kind into an
 * accumulation flag and a buffer key, then keeps the per-pixel maximum of that buffer across
 * matching nodes.
 */
using System;
using System.Linq;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;
using Map = DalsaTec.Gaea.Engine.Map;

namespace DalsaTec.Gaea.Nodes;

internal static partial class Texturize
{
    internal static Map TextureBase(Map map, float Slope = 0.25f, float Scale = 0.15f, float Soil = 0.60f, float Chaos = 0.1f,
        float Patches = 0.40f, int Seed = 0, Map guide = null)
    {
        // The slope threshold scales with Slope: the default 0.25 gives 0.25 * 20 * 0.15 = 0.75,
        // while the terrace mask below uses a fixed 0.15.
        var slopes = SurfaceMasks.SlopeMask(map, 5, Slope * 20 * 0.15f);
        var terrace = SurfaceMasks.SlopeMask(map, 3, 0.15f);
        var river = Simulations.Flow2(map, guide, Scale, Soil, Seed);
        river = river.RemapMonotonicImpl();
        // The thermal amount is Scale passed through SurfaceMasks.Clamp with 0.07 and 5, so the
        // default Scale of 0.15 is used as it stands.
        river = river.ThermalImpl(SurfaceMasks.Clamp(Scale, 0.07f, 5));
        var patterns = Noises.Perlin(map.Resolution.X, 2 * Scale, 13, 0.40f, PerlinNoiseType.FlatHermite, Seed + 1,
            NoiseWarpType.Magnitude, 0.36f,
            2, 11, 5, 5, 0, 0);
        patterns = patterns.RemapMonotonicImpl();
        var directional = MapBlends.Add(patterns, slopes + terrace, 2);
        var masked = MapBlends.Blend(directional, slopes, 0.40f);
        var warpped = Warps.FractalWarp(masked, Chaos * 5, Patches * 0.70f, true, seed: Seed + 3);
        // Combines the pre-warp mask with its warped copy, so the result depends on both rather
        // than on the warp alone.
        warpped = MapBlends.Hypotenuse(masked, warpped);
        Map eqDust = (Profiles.GraphicEQ(map, 0, 0, 0, 0, Soil * 2, Soil * 5, Soil * 1)).RemapMonotonicImpl();
        // Soil sets the blend weight toward the EQ dust, and the river adds only a light 0.05
        // contribution.
        warpped = MapBlends.Add(MapBlends.Blend(warpped, eqDust, Soil), river, 0.05f);
        warpped += eqDust * 0.07f;
        // Every intermediate map is disposed here; only warpped is returned, and the caller owns
        // it.
        masked.Dispose();
        patterns.Dispose();
        directional.Dispose();
        river.Dispose();
        slopes.Dispose();
        terrace.Dispose();
        eqDust.Dispose();
        return warpped;
    }

    internal static Map Soil2(Map map, float Soil)
    {
        var out_ = new Map(map.Resolution, 1);
        out_.Clear(0);
        var tmp_ = map.Copy();
        // Each pass unpixelizes the previous pass's output, so smoothing compounds; with Soil 0.6
        // the amounts are 0.6, 1.2, up to 3.6. Each difference from the original map is added into
        // out_.
        for (var i = 0; i < 6; i += 1)
        {
            tmp_ = tmp_.Unpixelize(Soil/1.0f * (i + 1));
            out_ = (tmp_ - map) + out_;
        }

        // Remapping normalizes the summed differences, whose range grows with the number of
        // passes.
        return out_.RemapMonotonicImpl();
    }

    internal static Map GetAccumulation(AccumulatorType type, Resolution resolution, int restrictGroup = 0)
    {
        // Each case overwrites these defaults, and any unlisted type throws before a node is read.
        var accumulation = AccummulationType.Ground;
        var buffer = "accumulatorWater";
        switch (type)
        {
            case AccumulatorType.SnowMask:
                accumulation = AccummulationType.Ground;
                buffer = "accumulatorSnowCover";
                break;
            case AccumulatorType.SnowDepth:
                accumulation = AccummulationType.Ground;
                buffer = "accumulatorWater";
                break;
            case AccumulatorType.Rivers:
                accumulation = AccummulationType.Water;
                buffer = "accumulatorWater";
                break;
            case AccumulatorType.WaterMask:
                accumulation = AccummulationType.Liquid;
                buffer = "accumulatorLiquid";
                break;
            case AccumulatorType.WaterDepth:
                accumulation = AccummulationType.Liquid;
                buffer = "accumulatorWater";
                break;
            case AccumulatorType.ShoreMask:
                accumulation = AccummulationType.Submaterial;
                buffer = "accumulatorMaterial1";
                break;
            case AccumulatorType.DebrisMask:
                accumulation = AccummulationType.Debris;
                buffer = "accumulatorMaterial1";
                break;
            case AccumulatorType.DebrisColor:
                accumulation = AccummulationType.Debris;
                buffer = "accumulatorAlpha";
                break;
            case AccumulatorType.Dunes:
                accumulation = AccummulationType.Aggregate;
                buffer = "accumulatorMaterial2";
                break;
            case AccumulatorType.Trees:
                accumulation = AccummulationType.Vegetation;
                buffer = "accumulatorMaterial1";
                break;
            case AccumulatorType.TreeDeadZones:
                accumulation = AccummulationType.Vegetation;
                buffer = "accumulatorMaterial2";
                break;
            case AccumulatorType.TreeMoisture:
                accumulation = AccummulationType.Vegetation;
                buffer = "accumulatorMaterial3";
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(type), type, null);
        }

        // Only nodes that are Simulated or Baked and whose metadata flags include the chosen
        // accumulation are kept; a null AccumulationType excludes the node.
        var nodes = ProjectSession.Terrain.Nodes.Values.Where(x =>
        {
            var isLast = x.State is NodeState.Simulated or NodeState.Baked;
            if (isLast)
            {
                if (x.Metadata.AccumulationType != null)
                {
                    return x.Metadata.AccumulationType.Value.HasFlag(accumulation);
                }
            }
            return false;
        }).ToArray();
        // A restrictGroup of zero or below keeps nodes from every group.
        if (restrictGroup > 0)
        {
            nodes = nodes.Where(x => { return x.Group == restrictGroup; }).ToArray();
        }

        // The result starts at zero, so when no node matches, or none holds the key, an all-zero
        // map is returned.
        var result = new Map(resolution, 1);
        result.Clear(0);
        foreach (var node in nodes)
        {
            var key = buffer;
            // For Trees, Rivers nodes are read from accumulatorMaterial4 instead of the shared
            // buffer key.
            if (type == AccumulatorType.Trees && node is Rivers)
            {
                key = "accumulatorMaterial4";
            }

            if ((node.Find(key)) == null)
            {
                continue;
            }
            var map = node.Find(key);
            if (map != null)
            {
                // Maximum merges per pixel, so overlapping nodes never add up; the highest value
                // wins.
                result = result.Maximum(map.Data);
            }
        }

        return result;
    }
}
