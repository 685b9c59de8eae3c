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
    }
}
