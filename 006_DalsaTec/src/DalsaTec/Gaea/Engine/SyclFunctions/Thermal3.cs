using System.Runtime.InteropServices;

namespace DalsaTec.Gaea.Engine.SyclFunctions;

public static class Thermal3
{
    /// <summary>
    /// Matches Arrakis.SandInMode, with Added as 0 and Included as 1.
    /// </summary>
    public enum LooseInMode
    {
        Added,
        Included
    }

    /// <summary>
    /// WearMode and LooseInMode travel as 4-byte ints, and field order fixes the native layout.
    /// </summary>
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
        /// <summary>
        /// TalusDetail and FastMode each marshal as a single byte.
        /// </summary>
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
}
