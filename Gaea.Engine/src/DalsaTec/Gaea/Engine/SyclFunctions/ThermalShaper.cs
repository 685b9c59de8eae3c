using MessagePack;

namespace DalsaTec.Gaea.Engine.SyclFunctions;

public static class ThermalShaper
{
    /// <summary>
    /// Leads with the same six fields as Thermal2, then adds Roughness.
    /// </summary>
    public struct Parameters
    {
        internal Resolution ShapeResolution;
        internal float Duration;
        internal float Strength;
        internal float Anisotropy;
        internal float TalusAngle;
        internal float ErosionScale;
        internal float Roughness;

        // Fields the ThermalShaper node sets.
        public Resolution Resolution;
        public float Width, Height, Scale, Influence, Shape, MicrodetailPreservation;
    }

    /// <summary>
    /// Runs the ThermalShaper_Process kernel on a copy of the first map; the optional second map
    /// is the intensity. result holds the shaped map.
    /// </summary>
    public static void Process(Parameters parameters, ref (Map, Map) maps, ref Map result)
    {
        var height = maps.Item1.Copy();
        var intensity = maps.Item2?.Copy() ?? new Map(height.Resolution);
        SyclResult.Check(Sycl.Functions.ThermalShaper_Process!.Invoke(Sycl.GetDeviceIdsByTypes(Sycl.DeviceType.Cpu, Sycl.DeviceType.GpuDiscrete, Sycl.DeviceType.GpuIntegrated), height.Data, intensity.Data, parameters, InteropBridge.defaultInteropBridge), "ThermalShaper_Process");
        result = height;
    }
}
