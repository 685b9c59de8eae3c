using System.Numerics;
using DalsaTec.Gaea.Engine.Processing;

namespace DalsaTec.Gaea.Engine.SyclFunctions;

public static class Arrakis
{
    /// <summary>
    /// Laid out in declaration order for native code, with SandInMode passed as a 4-byte int.
    /// </summary>
    public struct Parameters
    {
        public Resolution Resolution;
        public float Duration;
        public float FeatureScale;
        public float ProfileAsymmetry;
        public float WindAzimuth;
        public float ReposeAngle;
        public float HeightmapSize;
        public float HeightmapHeight;
        public float Emission;
        public float Removal;
        public Arrakis.SandInMode SandInMode;
    }

    /// <summary>
    /// Added is 0 and Included is 1.
    /// </summary>
    public enum SandInMode
    {
        Added,
        Included
    }
}
