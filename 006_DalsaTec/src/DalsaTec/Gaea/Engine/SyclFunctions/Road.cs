using MessagePack;

namespace DalsaTec.Gaea.Engine.SyclFunctions;

public static class Road
{
    /// <summary>
    /// Internal fields in declaration order; Lanes and Segments are ints, and the rest are floats
    /// apart from RoadResolution.
    /// </summary>
    public struct Parameters
    {
        internal Resolution RoadResolution;
        internal float Width;
        internal float Curvature;
        internal int Lanes;
        internal float Gradient;
        internal float Smoothing;
        internal float Elevation;
        internal int Segments;
        internal float Cutting;
        internal float Embankment;
        internal float Drainage;
        internal float Margin;
        internal float Falloff;
    }
}
