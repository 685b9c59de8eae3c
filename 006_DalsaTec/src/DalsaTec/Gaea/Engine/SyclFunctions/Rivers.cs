using System.Runtime.InteropServices;
using MessagePack;

namespace DalsaTec.Gaea.Engine.SyclFunctions;

public static class Rivers
{
    /// <summary>
    /// Field order fixes the native layout, and the one-byte bool in mid-struct is followed by
    /// padding before Elevation.
    /// </summary>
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
        [MarshalAs(UnmanagedType.I1)]
        public bool RenderWaterSurface;
        internal float Elevation;
        internal float Slope;
        internal Rivers.ValleyRenderingMethod ValleyMethod;
        internal float Bank;
        internal float Depression;
    }

    /// <summary>
    /// ValleyMethod is sent as a 4-byte int, with RiverEmbedding as 0.
    /// </summary>
    public enum ValleyRenderingMethod
    {
        RiverEmbedding,
        FloodplainEmbedding
    }
}
