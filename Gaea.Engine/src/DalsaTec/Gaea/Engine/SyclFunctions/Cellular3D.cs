using MessagePack;

namespace DalsaTec.Gaea.Engine.SyclFunctions;

public static class Cellular3D
{
    /// <summary>
    /// Only this assembly can set these fields, and their order and types fix the native layout.
    /// </summary>
    public struct Parameters
    {
        internal Resolution GridResolution;
        internal float Frequency;
        internal float Jitter;
        internal float Density;
        internal float Smoothness;
        internal float Amplitude;
        internal float Lacunarity;
        internal float Gain;
        internal float Offset;
        internal uint Seed;
        internal float Threshold;
        internal float Contrast;
        internal int Octaves;

        // Fields the nodes set.
        public Resolution Resolution;
        public float Gap, ScaleX, ScaleY, ScaleZ, JitterX, JitterY, JitterZ, OffsetX, OffsetY;
        public int Export;
    }

    /// <summary>
    /// Runs the Cellular3D_Render kernel: the first map is the source, the second the optional gap
    /// map; result holds the rendered map and the hash map.
    /// </summary>
    public static void Render(Parameters parameters, ref (Map, Map) maps, ref (Map, Map) result)
    {
        var height = maps.Item1.Copy();
        var gap = maps.Item2?.Copy() ?? new Map(height.Resolution);
        var hash = new Map(height.Resolution);
        SyclResult.Check(Sycl.Functions.Cellular3D_Render!.Invoke(Sycl.GetDeviceIdsByTypes(Sycl.DeviceType.Cpu, Sycl.DeviceType.GpuDiscrete, Sycl.DeviceType.GpuIntegrated), height.Data, gap.Data, hash.Data, parameters, InteropBridge.defaultInteropBridge), "Cellular3D_Render");
        result = (height, hash);
    }
}
