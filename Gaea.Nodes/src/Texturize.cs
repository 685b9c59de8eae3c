/*
 * Builds ground texture maps from a heightfield and collects accumulation outputs from the node
 * graph. TextureBase runs a flow simulation, ridged Perlin noise, a fractal warp and a soil-height
 * profile, then combines them into one returned map. Soil2 applies thermal shaping six times with
 * rising strength and sums how far each pass moved the surface from the input. GetAccumulation
 * maps an accumulator type to an accumulation category and an output name. It then merges that
 * output from every active node in that category into one zeroed map.
 */
using System;
using System.Linq;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using Newtonsoft.Json.Linq;
using DalsaTec.Gaea.Nodes.Core;
using DalsaTec.Gaea.Engine.Extensions;
using DalsaTec.Gaea.CG;

namespace DalsaTec.Gaea.Nodes
{
    internal static class Texturize
    {
        internal static Map TextureBase(Map map, float Slope = 0.25f, float Scale = 0.15f, float Soil = 0.6f, float Chaos = 0.1f, float Patches = 0.4f, int Seed = 0, Map guide = null)
        {
            // Slope scales the third argument linearly; the default 0.25 gives 0.25 * 18.75 * 8 =
            // 37.5.
            Map mask = SurfaceMasks.BetweenMask(map, 6, Slope * 18.75f * 8, 1);
            Map slopeMap2 = SurfaceMasks.BetweenMask(map, 3, 8, 1);
            // The flow result is compressed and then gamma-corrected with Scale clamped to 0..5,
            // so the default 0.15 passes 0.15.
            Map flows = Simulations.Flow2(map, guide, Scale, Soil, Seed);
            flows = flows.Compress();
            flows = flows.GammaCorrection(MathUtilities.Clamp(Scale, 0, 5));

            // The ridged multifractal noise is square at the input's X resolution with frequency 2
            // * Scale. Seed + 1 keeps it from matching the flow simulation's seed.
            Map baseNoise = Noises.Perlin(map.Resolution.X, 2 * Scale, 0.25f, 8, PerlinNoiseType.RidgedMF, Seed + 1, NoiseWarpType.None, 0.175f, 2, 0.25f, 0.5f, 0.5f, 0, 0);
            baseNoise = baseNoise.Compress();
            Map t = MapBlends.Difference(baseNoise, mask + slopeMap2, 2);

            Map profileH = MapBlends.Max(t, mask, 8);

            // Chaos is halved and Patches is multiplied by 70, so the defaults give 0.05 and 28.
            // Seed + 3 separates this warp from the other seeded steps.
            Map outMap = Warps.FractalWarp(profileH, Chaos * 0.5f, Patches * 70, true, 0, WarpNoiseType.None, 2, 0.25f, 2, false, Seed: Seed + 3);

            outMap = MapBlends.Divide(profileH, outMap);

            // Three of the GraphicEQ bands follow Soil; the default 0.6 gives 1.2, 3.0 and 0.6.
            Map soilHeight = Profiles.GraphicEQ(map, 0, 0, 0, 0, Soil * 2, Soil * 5, Soil).Compress();

            outMap = MapBlends.Difference(MapBlends.Max(outMap, soilHeight, Soil), flows, 1.5f);
            outMap += soilHeight * 1f;
            // These intermediates are released once outMap no longer reads them. The returned
            // outMap belongs to the caller.
            profileH.Dispose();
            baseNoise.Dispose();
            t.Dispose();
            flows.Dispose();
            mask.Dispose();
            slopeMap2.Dispose();
            soilHeight.Dispose();

            return outMap;
        }

        internal static Map Soil2(Map map, float Soil)
        {
            // The accumulator starts as a zeroed single-channel map at the input's resolution.
            Map a = new Map(map.Resolution, 1);
            a.Clear(new float[] { 0 });
            Map _map = map.Copy();
            // Each pass shapes the previous pass's result, so the effect compounds. Strength grows
            // linearly: Soil = 0.5 gives 0.5, 1.0, up to 3.0. Each pass adds its difference from
            // the untouched input to the running sum.
            for (int i = 0; i < 6; i++)
            {
                _map = _map.ThermalShaper(Soil / 1f * ((float)i + 1f));
                a = _map - map + a;
            }

            // The sum is compressed before it is returned.
            return a.Compress();
        }

        /// <summary>
        /// Get the accumulation map from nodes based on accumulation type
        /// </summary>
        /// <param name="type">The type of accumulation to get</param>
        /// <param name="resolution">The resolution of the map to return</param>
        /// <param name="restrictGroup">When greater than 0, only nodes of this group are used</param>
        /// <exception cref="ArgumentOutOfRangeException">The type is not a known accumulator type</exception>
        internal static Map GetAccumulation(AccumulatorType type, Resolution resolution, int restrictGroup = 0)
        {
            // Every valid case overwrites both of these values.
            var accumulation = AccummulationType.None;
            var name = ns.ebj(-43737 + 53926);
            switch (type)
            {
                case AccumulatorType.SnowMask:
                    accumulation = AccummulationType.Snow;
                    name = ns.ebj(-48905 + 59133);
                    break;
                case AccumulatorType.SnowDepth:
                    accumulation = AccummulationType.Snow;
                    name = ns.ebj(-40799 + 50683);
                    break;
                case AccumulatorType.Rivers:
                    accumulation = AccummulationType.River;
                    name = ns.ebj(-38006 + 47890);
                    break;
                case AccumulatorType.WaterMask:
                    accumulation = AccummulationType.Water;
                    name = ns.ebj(-37569 + 47364);
                    break;
                case AccumulatorType.WaterDepth:
                    accumulation = AccummulationType.Water;
                    name = ns.ebj(-38388 + 48272);
                    break;
                case AccumulatorType.ShoreMask:
                    accumulation = AccummulationType.Shore;
                    name = ns.ebj(49937 - 41362);
                    break;
                case AccumulatorType.DebrisMask:
                    accumulation = AccummulationType.Debris;
                    name = ns.ebj(-40297 + 48772);
                    break;
                case AccumulatorType.DebrisColor:
                    accumulation = AccummulationType.Debris;
                    name = ns.ebj(-38549 + 47034);
                    break;
                case AccumulatorType.Dunes:
                    accumulation = AccummulationType.Dunes;
                    name = ns.ebj(-42433 + 51508);
                    break;
                case AccumulatorType.Trees:
                    accumulation = AccummulationType.Trees;
                    name = ns.ebj(-45828 + 54906);
                    break;
                case AccumulatorType.TreeDeadZones:
                    accumulation = AccummulationType.Trees;
                    name = ns.ebj(-35651 + 44731);
                    break;
                case AccumulatorType.TreeMoisture:
                    accumulation = AccummulationType.Trees;
                    name = ns.ebj(-46938 + 55924);
                    break;
                default:
                    // An unknown type throws before any node is read.
                    throw new ArgumentOutOfRangeException(ns.ebj(9009), type, null);
            }
            // Only nodes in the Injected or ExportRequired state contribute.
            var nodes = Repository.Instance.InjectedStack.Where(x => x.State == NodeState.Injected || x.State == NodeState.ExportRequired).ToArray();

            if (restrictGroup > 0)
            {
                nodes = nodes.Where(x => x.Group == restrictGroup).ToArray();
            }

            var m = new Map(resolution, 1);
            m.Clear(new float[] { 0 });
            // HasFlag lets a node whose accumulation type has several flags count for each
            // category it contains.
            var applicableNodes = nodes.Where(x => x.Metadata.AccumulationType.HasValue && x.Metadata.AccumulationType.Value.HasFlag(accumulation)).ToArray();
            foreach (var item in applicableNodes)
            {
                var nodeName = name;

                // For the Rivers type, Rivers nodes are read through a different output name than
                // other river nodes.
                if (type == AccumulatorType.Rivers && item is Rivers)
                {
                    nodeName = ns.ebj(8915);
                }
                // Nodes without the requested output are skipped. If no node matches, the returned
                // map stays all zero.
                if (item.GetExportNodeOutput(nodeName) != null)
                {
                    m = MapBlends.Multiply(m, item.Id.GetExportNodeOutput(nodeName).Data);
                }
            }
            return m;
        }
    }
}
