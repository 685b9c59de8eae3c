/*
 * Debris parameters and the size distribution choice, Uniform 0 or Natural 1; RenderStillRocks is
 * marshalled as a one-byte bool.
 */
using System.Runtime.InteropServices;

namespace DalsaTec.Gaea.Engine.SyclFunctions;

public static class Debris
{
    public struct Parameters
    {
        /// <summary>
        /// Resolution here is a plain uint, not the Resolution type the other kernel structs use.
        /// </summary>
        public uint Resolution;
        public float TerrainWidth;
        public float TerrainHeight;
        public uint DebrisCount;
        public float MaxDebrisSize;
        public float MinDebrisSize;
        public float FrictionCoefficient;
        public float RestitutionCoefficient;
        public float Durability;
        [MarshalAs(UnmanagedType.I1)]
        public bool RenderStillRocks;
        public Debris.SizeDistribution SizeDistribution;
        public uint Seed;
    }

    public enum SizeDistribution
    {
        Uniform,
        Natural
    }
}
