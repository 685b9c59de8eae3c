/*
 * Median filtering through the native MedianFilter function: ResolutionIndependent passes the data
 * of a Copy() of the map and returns that copy after the kernel has written it.
 */
using System.Runtime.InteropServices;
using DalsaTec.Gaea.Engine.Utilities;

namespace DalsaTec.Gaea.Engine.SyclFunctions;

public static class MedianFilter
{
    public enum MedianQuality
    {
        Low,
        Medium,
        High,
        /// <summary>
        /// Aliases share numbers: HighQuality and Ultra equal High (2), and Fast equals Low (0).
        /// </summary>
        HighQuality = High,
        // Names the nodes use
        Fast = Low,
        Ultra = High
    }

    public struct Parameters
    {
        public Resolution Resolution;
        public int Radius;
        public int Iterations;
        [MarshalAs(UnmanagedType.I1)]
        public bool Smooth;
    }

    /// <summary>
    /// Runs the MedianFilter kernel on a copy of the map with the given radius.
    /// </summary>
    public static Map ResolutionIndependent(Map map, int radius, MedianQuality quality, bool useCache)
    {
        var output = map.Copy();
        // Only High and its aliases turn Smooth on; Medium, for example, gives Smooth false.
        var parameters = new Parameters { Resolution = map.Resolution, Radius = radius, Smooth = quality == MedianQuality.High };
        SyclResult.Check(Sycl.Functions.MedianFilter!.Invoke(Sycl.GetDeviceIdsByTypes(Sycl.DeviceType.Cpu, Sycl.DeviceType.GpuDiscrete, Sycl.DeviceType.GpuIntegrated), output.Data, parameters, InteropBridge.defaultInteropBridge), "MedianFilter");
        return output;
    }
}
