/*
 * Wraps the native ThermalSimulation3 function. It does not pass the return code to
 * SyclResult.Check but returns SyclResult.Succeeded of it, and outMaps is assigned before that, so
 * callers receive the maps whatever the outcome and must test the returned bool.
 */
using System.Runtime.InteropServices;

namespace DalsaTec.Gaea.Engine.SyclFunctions;

public static class Thermal3
{
    public enum LooseInMode
    {
        Added,
        Included
    }

    public struct Parameters
    {
        public Resolution _resolution;
        public float Duration;
        public Thermal3.WearMode WearMode;
        public float Strength;
        public float ConvexityBias;
        public bool NoErosion;
        public float TalusAngle;
        public float TalusRunout;
        public float TalusProduction;
        [MarshalAs(UnmanagedType.I1)]
        public bool TalusDetail;
        public float DebrisSize;
        public float ErosionScale;
        public float HeightmapSize;
        public float HeightmapHeight;
        public float SedimentRemoval;
        public Thermal3.LooseInMode LooseInMode;
        [MarshalAs(UnmanagedType.I1)]
        public bool FastMode;
    }

    public enum WearMode
    {
        Alpine,
        Preserving
    }

    /// <summary>
    /// Runs the ThermalSimulation3 kernel on the height map with the optional loose-material input
    /// and masks; outMaps holds height, loose, wear and debris hash. False when the device failed.
    /// </summary>
    public static bool ThermalSimulation(Parameters parameters, ref (Map, Map, Map, Map) inputs, ref (Map, Map, Map, Map) outMaps, bool computeDebrisHash)
    {
        var height = inputs.Item1.Copy();
        var loose = new Map(height.Resolution);
        var wear = new Map(height.Resolution);
        var hash = new Map(height.Resolution);
        // The hash buffer is passed only when computeDebrisHash is true, yet the map is returned
        // either way and is not written to when null goes in; a missing loose input is passed as
        // null rather than replaced by a new map like the two masks.
        var r = Sycl.Functions.ThermalSimulation3!.Invoke(Sycl.GetDeviceIdsByTypes(Sycl.DeviceType.Cpu, Sycl.DeviceType.GpuDiscrete, Sycl.DeviceType.GpuIntegrated), height.Data, loose.Data, wear.Data, computeDebrisHash ? hash.Data : null, inputs.Item2?.Data,
            (inputs.Item3 ?? new Map(height.Resolution)).Data, (inputs.Item4 ?? new Map(height.Resolution)).Data, parameters, InteropBridge.defaultInteropBridge);
        outMaps = (height, loose, wear, hash);
        return SyclResult.Succeeded(r);
    }
}
