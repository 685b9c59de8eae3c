/// <summary>
/// Hashing helpers.
/// </summary>
internal static class HashHelpers
{
    /// <summary>
    /// Mixes integer values into a hash and maps hashes to the unit range.
    /// </summary>
    public static class HashMixer
    {
        public static uint Mix(int a, int b)
        {
            // Int arithmetic wraps here without throwing, and the final bits are reinterpreted as
            // uint.
            return (uint)(((ResourceArrays.GetInt32(86) ^ a) * ResourceArrays.GetInt32(87) ^ b) * ResourceArrays.GetInt32(87));
        }

        public static uint Mix(int a, int b, int c)
        {
            return (uint)((((ResourceArrays.GetInt32(86) ^ a) * ResourceArrays.GetInt32(87) ^ b) * ResourceArrays.GetInt32(87) ^ c) * ResourceArrays.GetInt32(87));
        }

        public static float ToUnitFloat(uint a)
        {
            // Maps 0 to 0 and uint.MaxValue to about 1.0.
            return a * (1.0f / unchecked((float)uint.MaxValue));
        }

        public static float ToUnitFloat(int a)
        {
            // The cast reinterprets the bits, so -1 maps to about 1.0, not to a negative value.
            return (uint)a * (1.0f / unchecked((float)uint.MaxValue));
        }
    }
}
