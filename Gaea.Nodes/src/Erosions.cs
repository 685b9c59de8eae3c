/*
 * Runs terrain erosion simulations for graph nodes and builds composite effects on top of them.
 * Classic drives a native erosion wrapper on the CPU and reports progress through Ev_E while it
 * runs. PE picks a GPU or fallback parallel erosion backend and returns four of its five output
 * maps, or null on failure. Thermal2 and Thermal3 copy node settings into engine parameter structs
 * and forward them to thermal simulations. Lichtenberg, Hillify and Sediments each call PE with
 * fixed tunings and throw a node failure if it returns null, while SedimentsOld works without PE.
 */
using System;
using DalsaTec.Gaea.Engine;
using static DalsaTec.Gaea.Engine.Sycl;
using DalsaTec.Gaea.Engine.SyclFunctions;
using DalsaTec.Gaea.Nodes.Core;
using Resolution = DalsaTec.Gaea.Engine.Resolution;

namespace DalsaTec.Gaea.Nodes;

internal static partial class Erosions
{
    /// <summary>
    /// Returns four maps copied from the wrapper after one ErodeTerrain call, in the order results,
    /// wear, deposit, flow. An areaMask, when given, replaces the bias-driven area map, and srMask,
    /// when given, replaces the scaled source-rock removal map.
    /// </summary>
    internal static Map[] Classic(Map map, 
        float Duration = 0.04f, 
        float RockSoftness = 0.65f, 
        float Strength = 0.5f,
        float Downcutting = 0.1f, 
        float Inhibition = 0.5f, 
        float BaseLevel = 0.0f, 
        bool RealScale = true, 
        int FeatureScale = 2000, 
        int TerrainScale = 10000,
        int Verticality = 2000, 
        float Debris = 0.0f, 
        float Volume = 0.0f, 
        float SedimentRemoval = 0.0f, 
        AreaEffect AreaEffect = AreaEffect.None, 
        BiasType BiasType = BiasType.Altitude,
        float Bias = 0.7f, 
        bool ReverseBias = false, 
        int Seed = -1, 
        bool AggressiveMode = true,
        bool Deterministic = false,
        Map areaMask = null, 
        Map srMask = null)
    {
        // Aggressive mode scales only strength and downcutting: with the defaults, 0.5 becomes 7
        // and 0.1 becomes 1.4 before they reach SetVars.
        float aggressiveFactor = AggressiveMode ? 14f : 1f;

        // The handler is attached before the wrapper receives the event and detached after
        // ErodeTerrain returns, so progress from this run reaches ProgressTracker and the static
        // handler does not stay attached after the run.
        CppEvent eventDelegate = new CppEvent();
        eventDelegate.E += Ev_E;

        ErosionWrapper erosionWrapper = new ErosionWrapper();
        erosionWrapper.SetEvent(eventDelegate);
        // Arguments are positional; only the X size of the resolution is passed, and AreaEffect is
        // passed both as a flag that is true for any value other than Normal and as its numeric
        // value plus one.
        erosionWrapper.SetVars(map.Resolution.X, Seed, TerrainScale, FeatureScale, Duration, RockSoftness, Strength * aggressiveFactor, Downcutting * aggressiveFactor, BaseLevel, Inhibition, false, 0.0, TerrainScale, TerrainScale, 0.0, Volume, AreaEffect != AreaEffect.Normal, false, (int)AreaEffect + 1, false, 0, SedimentRemoval, false, 0.0, TerrainScale, TerrainScale, TerrainScale, false, Debris, 0.0, 0.0, false, 0.0, Verticality);
        float[] erosionMap = map.ToArray();
        
        Map areaMap = areaMask?.Copy();
        // Without srMask the default removal map is multiplied by SedimentRemoval, so at its
        // default of zero the removal mask is all zero.
        Map removalMap = srMask?.Copy() ?? new NodeSycl().SourceRockMap(false).Copy() * SedimentRemoval;
        float[] mask;
        float[] resMask;
        if (areaMap == null)
        {
            // With Bias 0.7 and no reverse, Altitude calls HeightMask with the range 0 to 0.3 and
            // Position calls Normal.R with 0.7 to 1; ReverseBias switches these to 0.3 to 1 and 0
            // to 0.3 respectively.
            switch (BiasType)
            {
                case BiasType.Altitude:
                {
                    areaMap = (ReverseBias ? Core.SurfaceMasks.HeightMask(map, 1f - Bias, 1f, 0.1f) : Core.SurfaceMasks.HeightMask(map, 0.0f, 1f - Bias, 0.1f));
                    break;
                }
                case BiasType.Position:
                {
                    areaMap = (ReverseBias ? Normal.R(map, 0f, 1f - Bias, 0.1f) : Normal.R(map, Bias, 1f, 0.1f));
                    break;
                }
                // Any other bias type uses a copied white-noise map as the area mask.
                default:
                {
                    areaMap = RandomNoises.WhiteNoise(false).Copy();
                    break;
                }
            }
        }

        // Both maps go through Begin before being flattened into the float arrays that
        // ErodeTerrain receives.
        areaMap.Begin();
        removalMap.Begin();
        mask = areaMap.ToArray();
        resMask = removalMap.ToArray();

        erosionWrapper.ErodeTerrain(ref erosionMap, ref mask, ref resMask, Deterministic);
        eventDelegate.E -= Ev_E;
        return
        [
            erosionWrapper.results.Copy(),
            erosionWrapper.wear.Copy(),
            erosionWrapper.deposit.Copy(),
            erosionWrapper.flow.Copy()
        ];
    }

    /// <summary>
    /// Forwards progress reported by the native wrapper to ProgressTracker, narrowing the double to
    /// float.
    /// </summary>
    private static void Ev_E(double progress)
    {
        ProgressTracker.SetProgress((float)progress);
    }

    /// <summary>
    /// Returns the first, second, third and fifth simulation outputs in that order, so callers
    /// index 0, 1 and 2 for the first three and 3 for the fifth; the fourth output is dropped. Null
    /// means no backend succeeded.
    /// </summary>
    internal static Map[] PE(Map map, 
        Map mask = null,
        float Duration = 10f, 
        float Downcutting = 0.25f, 
        float DowncuttingType = 0f, 
        float ErosionScale = 1000f,
        float SuspendedLoadDischargeAmount = 1f, 
        float SuspendedLoadDischargeAngle = 24f, 
        float BedLoadDischargeAmount = 0f, 
        float BedLoadDischargeAngle = 15f,
        float CoarseSedimentsDischargeAmount = 0f, 
        float CoarseSedimentsDischargeAngle = 10f, 
        float Shape = 0.2f, 
        float ShapeSharpness = 0.6f, 
        float ShapeDetailScale = 0.8f, 
        int Seed = 0,
        float DepositionBoost = 0f, 
        float ExtraDepositionBoost = 0f, 
        bool NoErosion = false)
    {
        
        var selectedDevice = Sycl.GetFirstActiveDevice(DeviceType.Nvidia, DeviceType.AMD);
        // The GPU path is taken only when the first active device is Nvidia and the width exceeds
        // 4096. For example, 8192 on Nvidia goes to the GPU, while 4096 on any device, or any size
        // on AMD, goes straight to NewFallback.
        bool useGpu = selectedDevice.DeviceType == DeviceType.Nvidia && map.Resolution.X > 4096;
        
        var p = new ParallelErosion.Parameters
        {
            resolution = map.Resolution,
            heightmapSize = Session.Terrain.Width,
            heightmapHeight = Session.Terrain.Height,
            duration = Duration,
            downcutting = Downcutting,
            downcuttingType = DowncuttingType,
            suspendedLoadDischargeAmount = SuspendedLoadDischargeAmount,
            suspendedLoadDischargeAngle = SuspendedLoadDischargeAngle,
            bedLoadDischargeAmount = BedLoadDischargeAmount,
            bedLoadDischargeAngle = BedLoadDischargeAngle,
            coarseSedimentsDischargeAmount = CoarseSedimentsDischargeAmount,
            coarseSedimentsDischargeAngle = CoarseSedimentsDischargeAngle,
            shape = Shape,
            shapeSharpness = ShapeSharpness,
            shapeDetailScale = ShapeDetailScale,
            erosionScale = ErosionScale,
            seed = Seed,
            depositionBoost = DepositionBoost,
            extraDepositionBoost = ExtraDepositionBoost,
            noErosion = NoErosion
        };
        
        (Map, Map, Map, Map, Map) result = (null, null, null, null, null);
        var success = false;
        var cpuFallback = false;
        (Map, Map) inputs;

        if (useGpu)
        {
            inputs = (map, mask);
            var r = ParallelErosion.Simulation(p, ref inputs, ref result);
            // Success ends here. UnsupportedResolution also ends here, with no result and no
            // retry, so the method returns null. Any other result sets cpuFallback so that the
            // fallback below runs.
            switch (r)
            {
                case NativeResult.Success:
                    success = true;
                    cpuFallback = false;
                    break;
                
                case NativeResult.UnsupportedResolution:
                    success = false;
                    cpuFallback = false;
                    break;
                default:
                    success = false;
                    cpuFallback = true;
                    Serilog.Log.Information($"Unsupported resolution for GPU simulation {map.Resolution}. Falling back to CPU using {Sycl.FallbackDeviceInfo.DeviceName} with backend {Sycl.FallbackDeviceInfo.BackendName}.");
                    break;
            }
        }
        
        // Runs when the GPU path was skipped or the GPU call asked for fallback; inputs is rebuilt
        // from the original map and mask first.
        if (useGpu == false || cpuFallback)
        {
            inputs = (map, mask);
            success = NewFallback.ParallelErosion(p, ref inputs, ref result);
        }

        if (success)
        {
            return
            [
                result.Item1,
                result.Item2,
                result.Item3,
                result.Item5
            ];
        }
        else
        {
            // Lichtenberg, Hillify and Sediments report this null as a node failure.
            return null;
        }
    }
    /// <summary>
    /// Old GPU thermal erosion.
    /// </summary>
    internal static bool Thermal2(Map map, Map area, Map sedimentRemoval,
        float Duration, float Strength, float Anisotropy, float Angle, float FeatureScale, float SedimentRemoval,
        bool UseAreaMask, bool UseRemovalMask, out (Map, Map, Map) outMaps)
    {
        // UseAreaMask and UseSedimentRemovalMask are set only when the matching map is non-null,
        // so a requested but missing mask is not used.
        Engine.SyclFunctions.Thermal2.Parameters p = new()
        {
            Resolution = map.Resolution,
            Duration = Duration,
            Strength = Strength,
            Anisotropy = Anisotropy,
            TalusAngle = Angle,
            ErosionScale = FeatureScale,
            HeightmapSize = Session.Terrain.Width,
            HeightmapHeight = Session.Terrain.Height,   
            SedimentRemoval = SedimentRemoval,
            UseAreaMask = UseAreaMask && area != null,
            UseSedimentRemovalMask = UseRemovalMask && sedimentRemoval != null,
        };
        
        // outMaps is assigned before the call because it is an out parameter that the simulation
        // then receives by ref.
        outMaps = default;
        var inputs = (map, area, sedimentRemoval);
        return Engine.SyclFunctions.Thermal2.ThermalSimulation(p, ref inputs, ref outMaps);
    }
    /// <summary>
    /// New GPU thermal erosion.
    /// </summary>
    internal static bool Thermal3(Map map, Map looseIn, Map area, Map sedimentRemoval,
        float duration, ThermalErosionWearMode wearMode, float strength, float convexityBias, float angle, 
        float talusRunout, float talusProduction, bool talusDetail, float debrisSize, float featureScale,
        float sedimentRemovalAmount, ThermalErosionLooseInMode looseInMode,
        out (Map HeightOut, Map LooseOut, Map DepositionOut, Map DebrisHashOut) outMaps, bool noErosion = false, bool computeDebrisHash = true, bool fastMode = false)
    {
        // WearMode and LooseInMode are cast by numeric value from the node enums to the engine
        // enums, so each enum pair must keep matching values.
        Engine.SyclFunctions.Thermal3.Parameters p = new()
        {
            Duration = duration,
            WearMode = (Engine.SyclFunctions.Thermal3.WearMode)wearMode,
            Strength = strength,
            ConvexityBias = convexityBias,
            NoErosion = noErosion,
            TalusAngle = angle,
            ErosionScale = featureScale,
            HeightmapSize = Session.Terrain.Width,
            HeightmapHeight = Session.Terrain.Height,   
            SedimentRemoval = sedimentRemovalAmount,
            TalusRunout = talusRunout,
            TalusProduction = talusProduction,
            TalusDetail = talusDetail,
            DebrisSize = debrisSize,
            FastMode = fastMode,
            LooseInMode = (Engine.SyclFunctions.Thermal3.LooseInMode)looseInMode
        };
        
        outMaps = default;
        var inputs = (map, looseIn, area, sedimentRemoval);
        // The simulation's bool result is returned as is; outMaps carries the height, loose,
        // deposition and debris-hash maps back to the caller.
        return Engine.SyclFunctions.Thermal3.ThermalSimulation(p, ref inputs, ref outMaps, true);
    }
    
    internal static Map Lichtenberg(Map map, ABCD style, float scale = 0.4f, int complexity = 2, float depth = 0.2f, float expand = 0.0f, float bias = 0f, int seed = 0)
    {
        Map cracks;
        Map result;
        Map source;
        // Style picks the pattern that gets eroded. A, B and C generate a noise or landscape map
        // at the input's X resolution, with scale remapped into each generator's range, while D
        // erodes a copy of the input itself. With complexity 2, style A gets 4 - 2 = 2 as its
        // third argument.
        switch (style)
        {
            case ABCD.A:
                source = Noises.Perlin(map.Resolution.X, scale.Remap(50f, 202f), 4 - complexity, 2.0f, PerlinNoiseType.Simple, seed, NoiseWarpType.None, 0.1f, 2.0f, 0, 1f, 1f, 0.0f, 0f);
                break;
            
            case ABCD.B:
                source = Landscapes.Ridge(map.Resolution.X, scale.Remap(142f, 202f), 50f, 4f, seed, 1f, 1f);
                break;
            
            case ABCD.C:
                source = Landscapes.Slump(map.Resolution.X, scale.Remap(4f, 202f), ABC.A, ABC.A, seed);
                break;
            
            case ABCD.D:
                source = map.Copy();
                break;
            
            default:
                source = null;
                break;
        }
        // Only the second PE output is used. With complexity 2 the duration is 2 / 3 * 2.5, about
        // 1.67, and a null from PE becomes a thrown node failure.
        cracks = Mix.Power2((PE(source, null, complexity / 3f * 2.5f, 1.5f, 0.0f, scale.Remap(120f, 480f), 1f, 2f, 0.0f, 10f, 0f, 1.25f, 0.0f, 50f, 0f, seed, 0f, 0f, NoErosion: false) ?? throw ExHelper.NodeFailed("Erosion simulation failed."))[1]);
        if (bias != 0f)
        {
            cracks = Texturize.Brush(cracks, bias);
        }
        // Depth works inversely: at depth 0.2 the cracks are subtracted at 0.8 strength, and at
        // depth 1 nothing is subtracted.
        result = map - cracks * (1f - depth);
        if (expand > 0f)
        {
            // Expansion runs only for positive values, with expand remapped into the range 0 to 40
            // before it reaches DistanceRT.
            result = Morph.DistanceRT(result, DistanceRTStyle.Round, 90, 0f, 0f, 0f, expand.Remap(0f, 40f), 0f, false, false, seed);
        }
        return result;
    }
    
    /// <summary>
    /// Returns the reshaped map and a normalized mask of how much the curve lowered each point.
    /// </summary>
    internal static (Map, Map) Hillify(Map map, float Coverage = 0.5f, HillCoverage Creep = HillCoverage.Moderate, HillSurface Surface = HillSurface.Eroded, int Seed = 0)
    {
        // The copy is taken before map is reassigned, because the lowered mask below is computed
        // against this untouched input.
        Map original = map.Copy();
        // Flat creep passes the low point 1 - Coverage and its complement into the curve, so
        // Coverage 0.5 gives 0.5 and 0.5; other creep values derive a midpoint from Coverage
        // remapped between 40 and 1.
        if (Creep == HillCoverage.Flat)
        {
            float low = 1f - Coverage;
            map = Graphic.BrightContrast(map, Profiles.GraphicEQ(map, low, (1f - low), 1f, 0f, 0f, 0f, 0f));
        }
        else
        {
            float mid = 1f - Coverage.Remap(40f, 1f);
            map = Graphic.BrightContrast(map, Profiles.GraphicEQ(map, 1f, mid, 1f, 0f, 0f, 0f, 0f));
        }
        // original still holds the untouched input, so this mask records how much the curve lowered
        // each point.
        Map lowered = Balance.Auto(Mix.Add(original - map, 0f, 1f), 19.Remap(10.0, 100.0));
        // Only the Eroded surface adds the first PE output onto the reshaped map; this run sets
        // the suspended-load amount to 0 and the bed-load amount to 1.
        if (Surface != 0 && Surface == HillSurface.Eroded)
        {
            map = Mix.Add(map.Copy(), (PE(map.Copy(), null, 5.5f, 0f, 0f, 800f, 0f, 18f, 1f, 18f, 0f, 50f, 0f, 50f, 0.25f, Seed, 0f, 0f, NoErosion: false) ?? throw ExHelper.NodeFailed("Erosion simulation failed."))[0]);
        }
        return (map, lowered);
    }
    
    /// <summary>
    /// Returns the deposited result, a normalized difference from the input, and a raw copy of that
    /// difference.
    /// </summary>
    internal static (Map, Map, Map) SedimentsOld(Map map, AB Style = AB.A, float Scale = 0.5f, bool GrainyDeposits = false, int Seed = 0)
    {
        Map result;
        // Style A builds deposits from slope operations and a curve set by Scale. Style B softens
        // the input with Soil2 and passes both arrays to the native SedimentDeposition, with Scale
        // remapped to 0 to 100 and multiplied by the width.
        if (Style == AB.A)
        {
            result = Slope.Add(map.Copy());
            result = Graphic.BrightContrast(result, Profiles.GraphicEQ(result, 1f, 1f - Scale, 1f, 0f, 0f, 0f, 0f));
            result = Slope.Blur(Slope.Add(result));
        }
        else
        {
            result = Texturize.Soil2(map.Copy(), 1.5f);
            result = new ErosionWrapper().SedimentDeposition(map.ToArray(), result.ToArray(), map.Resolution.X, Scale.Remap(0.0, 100.0) * map.Resolution.X, 10000);
        }
        // Grainy deposits multiply Perlin grain by a normalized weight derived from result minus
        // map before adding it to the result.
        if (GrainyDeposits)
        {
            Map grain = RandomNoises.Perlin(map.Resolution, 4f, Seed);
            Map add = Normal.M(result - map, 2f);
            Map depositWeight = Balance.Auto(add);
            grain *= depositWeight;
            result += grain;
        }
        Map difference = result - map;
        return (result, Balance.Auto(difference), difference.Copy());
    }
    
    /// <summary>
    /// Returns the input plus the last eroded pass, a normalized change mask, and accumulated
    /// deposits multiplied by that mask.
    /// </summary>
    internal static (Map, Map, Map) Sediments(Map map, int Passes = 1, float Scale = 0.5f, int Seed = 0)
    {
        // The first pass uses duration 10 * Scale, which is 5 at the default Scale of 0.5, and a
        // shape detail scale of 0.25; later passes use 10.5 * Scale and a detail scale of 0.
        Map[] outputs = PE(map, null, 10f * Scale, 0f, 0f, 7f, 1f, 4f, 0f, 8f, 1f, 8f, 0f, 50f, 0.25f, Seed, 0f, 0f, NoErosion: false) ?? throw ExHelper.NodeFailed("Erosion simulation failed.");
        Map eroded = outputs[0].Copy();
        Map deposits = outputs[2].Copy();

        // A Passes value of 1 or less runs only the first simulation.
        if (Passes > 1)
        {
            // Each later pass erodes the input plus the previous pass's result and uses seed plus
            // i, so passes differ. Deposit maps add up, but eroded keeps only the latest pass.
            for (int i = 1; i < Passes; i += 1)
            {
                outputs = PE(Mix.Add(map, eroded), null, 10.5f * Scale, 0f, 0f, 7f, 1f, 4f, 0f, 8f, 1f, 8f, 0f, 50f, 0f, Seed + i, 0f, 0f, NoErosion: false) ?? throw ExHelper.NodeFailed("Erosion simulation failed.");
                eroded = outputs[0].Copy();
                deposits = Mix.Add(deposits, outputs[2]);
            }
        }

        // From here eroded holds the input plus the first output of the last pass.
        eroded = Mix.Add(map, eroded);
        // Adding map to itself inside the sum means this compares map plus eroded plus map against
        // map.
        Map changeMask = Balance.Auto(Mix.Diff(Mix.Add(map, eroded), map));
        
        // Deposits are scaled point by point by the normalized change mask before being returned.
        deposits *= changeMask;
        return (eroded, changeMask, deposits);
    }
}
