using System.Runtime.InteropServices;
using DalsaTec.Gaea.Engine.Services.Export;
using CountdownEvent = System.Threading.CountdownEvent;

namespace DalsaTec.Gaea.Engine.SyclFunctions;

public static class ColorTransport
{
    public struct Parameters
    {
        public Resolution Resolution;
        public float TransportDistance;
        public float SedimentDensity;
        public float Blend;
        public float FlowVolume;
        public float ColorHold;
        /// <summary>
        /// Each flag is one byte, so padding to a 4-byte boundary falls between LaminarFlow and
        /// Seed.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool LaminarFlow;
        public int Seed;
        [MarshalAs(UnmanagedType.I1)]
        public bool DraftQuality;
    }
}
