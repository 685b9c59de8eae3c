using MessagePack;

namespace DalsaTec.Gaea.Engine.SyclFunctions;

public static class Flow
{
    /// <summary>
    /// Plain fields in declaration order, with Seed as a signed int.
    /// </summary>
    public struct Parameters
    {
        public Resolution Resolution;
        public float FlowLength;
        public float FlowVolume;
        public int Seed;
    }
}
