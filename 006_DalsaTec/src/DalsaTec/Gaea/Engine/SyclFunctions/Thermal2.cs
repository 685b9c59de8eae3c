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
}
