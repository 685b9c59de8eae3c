/// <summary>
/// Holds two groups of helpers: Normalize hands a string straight to FileUtils.CompressToBase64 and
/// returns its result, while HashFunctions mixes integer coordinates into a 32-bit hash and scales
/// hashes to floats. Each Hash overload starts from a fixed basis and, for each coordinate in turn,
/// XORs it in and multiplies by a fixed odd constant. The arithmetic is unchecked, so overflow
/// wraps instead of throwing, and the order of coordinates feeds into the result. ToUnitFloat
/// multiplies by roughly 2^-32, so 0 maps to 0 and uint.MaxValue to about 1. The int overload
/// reinterprets the bits, so -1 also maps to about 1.
/// </summary>
internal static class TextNormalizer
{
    public static string Normalize(this string s) => FileUtils.CompressToBase64(s);
}


/// <summary>
/// Hashing helpers.
/// </summary>
internal static class Hashing
{
    /// <summary>
    /// Contains custom fast hash functions.
    /// </summary>
    public static class HashFunctions
    {
        /// <summary>
        /// Computes a simple hash based on two coordinates (using a relatively small,
        /// but sufficient multiplier and XOR constructs).
        /// </summary>
        /// <param name="x">Coordinate to generate hash from.</param>
        /// <param name="y">Coordinate to generate hash from.</param>
        /// <returns>A hash as a 32-bit integer.</returns>
        public static uint Hash(int x, int y) =>
            unchecked((uint)((((int)2166136261 ^ x) * 16777619 ^ y)
                * 16777619));

        /// <summary>
        /// Computes a simple hash based on three coordinates (using a relatively
        /// small, but sufficient multiplier and XOR constructs).
        /// </summary>
        /// <param name="x">Coordinate to generate hash from.</param>
        /// <param name="y">Coordinate to generate hash from.</param>
        /// <param name="z">Coordinate to generate hash from.</param>
        /// <returns>A hash as a 32-bit integer.</returns>
        public static uint Hash(int x, int y, int z) =>
            unchecked((uint)(((((int)2166136261 ^ x) * 16777619 ^ y)
            * 16777619 ^ z) * 16777619));

        /// <summary>
        /// Scales a 32-bit hash value to a floating-point number comprised between
        /// 0.0f and 1.0f.
        /// </summary>
        /// <param name="a">The integer hash value to scale.</param>
        /// <returns>The floating-point number within the [0.0f, 1.0f] interval.
        /// </returns>
        public static float ToUnitFloat(uint a) => (float)a * 2.32830618e-10f;

        /// <summary>
        /// See also <see cref="ToUnitFloat(uint)"/>.
        /// </summary>
        public static float ToUnitFloat(int a) => unchecked((uint)a) *
            2.32830618e-10f;
    }
}
