using System.Runtime.InteropServices;

namespace DalsaTec.Gaea.Engine.SyclFunctions;

public static class Thermal2
{
    public struct Parameters
    {
        public Resolution Resolution;
        public float Duration;
        public float Strength;
        public float Anisotropy;
        public float TalusAngle;
        public float ErosionScale;
        public float HeightmapSize;
        public float HeightmapHeight;
        public float SedimentRemoval;
        /// <summary>
        /// Both flags marshal as one byte each, and every float before them keeps its 4-byte
        /// offset.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool UseAreaMask;
        [MarshalAs(UnmanagedType.I1)]
        public bool UseSedimentRemovalMask;
    }

    /// <summary>
    /// Runs the ThermalSimulation kernel on the height map with the optional area and sediment
    /// removal masks; outMaps holds height, deposition and wear. False when the device failed.
    /// </summary>
    public static bool ThermalSimulation(Parameters parameters, ref (Map, Map, Map) inputs, ref (Map, Map, Map) outMaps)
    {
        var height = inputs.Item1.Copy();
        var deposition = new Map(height.Resolution);
        var wear = new Map(height.Resolution);
        var r = Sycl.Functions.ThermalSimulation!.Invoke(Sycl.GetDeviceIdsByTypes(Sycl.DeviceType.Cpu, Sycl.DeviceType.GpuDiscrete, Sycl.DeviceType.GpuIntegrated), height.Data, deposition.Data, wear.Data,
            (inputs.Item2 ?? new Map(height.Resolution)).Data, (inputs.Item3 ?? new Map(height.Resolution)).Data, parameters, InteropBridge.defaultInteropBridge);
        outMaps = (height, deposition, wear);
        return SyclResult.Succeeded(r);
    }
}
