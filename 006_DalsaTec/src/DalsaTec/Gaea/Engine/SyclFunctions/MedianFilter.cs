using System.Runtime.InteropServices;
using DalsaTec.Gaea.Engine.Utilities;

namespace DalsaTec.Gaea.Engine.SyclFunctions;

public static class MedianFilter
{
    public enum MedianQuality
    {
        Low,
        Medium,
        High
    }

    public struct Parameters
    {
        public Resolution Resolution;
        public int Radius;
        public int Iterations;
        /// <summary>
        /// I1 makes Smooth a single byte after the two int fields.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool Smooth;
    }
}
