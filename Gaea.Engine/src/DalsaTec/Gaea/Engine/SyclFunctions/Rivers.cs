/*
 * Runs the native SplineTools_Rivers_Render function along a Vector2 node array. Render takes a
 * height map and an optional reference map, passes the data of their copies with four new maps at
 * the height's resolution, and result receives the height copy and those four maps in the order
 * depth, deposition, migration, channel.
 */
using System.Runtime.InteropServices;
using MessagePack;

namespace DalsaTec.Gaea.Engine.SyclFunctions;

public static class Rivers
{
    public struct Parameters
    {
        internal Resolution HeightmapResolution;
        internal Resolution MaskResolution;
        internal float Depth;
        internal float Width;
        internal float FlowRate;
        internal int Branches;
        internal float Meander;
        internal int Segments;
        internal float Erosion;
        internal float Sediment;
        internal float Smoothing;
        /// <summary>
        /// The only public field; the rest are internal and so settable only inside this assembly.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool RenderWaterSurface;
        internal float Elevation;
        internal float Slope;
        /// <summary>
        /// RiverEmbedding is 0 and FloodplainEmbedding is 1.
        /// </summary>
        internal Rivers.ValleyRenderingMethod ValleyMethod;
        internal float Bank;
        internal float Depression;
    }

    /// <summary>
    /// Runs the SplineTools_Rivers_Render kernel along the nodes: result holds the carved height,
    /// depth, deposition, migration and channel maps.
    /// </summary>
    public static void Render(Parameters parameters, ref (Map, Map) maps, System.Numerics.Vector2[] nodes, ref (Map, Map, Map, Map, Map) result)
    {
        var height = maps.Item1.Copy();
        // With no reference map given, a second copy of the height stands in.
        var reference = maps.Item2?.Copy() ?? height.Copy();
        var depth = new Map(height.Resolution);
        var deposition = new Map(height.Resolution);
        var migration = new Map(height.Resolution);
        var channel = new Map(height.Resolution);
        SyclResult.Check(Sycl.Functions.SplineTools_Rivers_Render!.Invoke(Sycl.GetDeviceIdsByTypes(Sycl.DeviceType.Cpu, Sycl.DeviceType.GpuDiscrete, Sycl.DeviceType.GpuIntegrated), height.Data, reference.Data, depth.Data, deposition.Data, migration.Data, channel.Data, nodes, parameters, InteropBridge.defaultInteropBridge), "SplineTools_Rivers_Render");
        result = (height, depth, deposition, migration, channel);
    }

    public enum ValleyRenderingMethod
    {
        RiverEmbedding,
        FloodplainEmbedding
    }
}
