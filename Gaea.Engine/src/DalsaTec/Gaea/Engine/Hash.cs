/*
 * Hashes one or two ints plus a seed with FNV-1a steps, one xor and one prime multiply per whole
 * int, and scales hashes to the range 0 to 1.
 */
namespace DalsaTec.Gaea.Engine;

internal static class Hash
{
    public static class HashFNV1A
    {
        public static uint HashUInt32(int c, int seed)
        {
            return (uint)(((unchecked((int)2166136261) ^ c) * 16777619 ^ seed) * 16777619);
        }

        public static uint HashUInt32(int x, int y, int seed)
        {
            return (uint)((((unchecked((int)2166136261) ^ x) * 16777619 ^ y) * 16777619 ^ seed) * 16777619);
        }

        public static float I(uint c)
        {
            return c * (1.0f / uint.MaxValue);
        }

        /// <summary>
        /// The int bits are read as uint, so -1 gives about 1.
        /// </summary>
        public static float I(int c)
        {
            return (uint)c * (1.0f / uint.MaxValue);
        }
    }
}
