/*
 * Samples seeded 3D gradient noise by hashing the eight lattice corners around a point. For each
 * corner it takes the dot product of the corner's gradient with the offset, then blends the eight
 * results with a chosen easing curve. Alongside it sit a 2D grid sampler with clamped or mirrored
 * edges, a cubic interpolator, and a separate integer lattice hash mapped to roughly -1..1. There
 * are also small extensions for clamping, scaling, quoting, enum descriptions, string checks,
 * exception logging and timestamp age tests. Noise results depend on Gradients holding at least
 * 1023 entries, because LatticeContribution indexes up to 1022.
 */
using System;
using System.Linq;
using System.Reflection;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// 3D gradient noise sampling, interpolation and assorted helper extensions.
/// </summary>
internal static class MathHelpers
{
    internal const double Sqrt3 = 1.73205080756887719318;
    internal const int MaxSteps = 50;

    // Prime numbers for pseudo-random coordinate hashing
    private const int XNoiseGen = 1619;
    private const int YNoiseGen = 31337;
    private const int ZNoiseGen = 6971;
    private const int SeedNoiseGen = 1013;

    private const int ShiftNoiseGen = 8;

    /// <summary>
    /// Pre-computed gradient vectors, four entries per vector.
    /// </summary>
    internal static readonly double[] Gradients;
    /// <summary>
    /// Generates 3D gradient noise at the specified coordinates
    /// </summary>
    /// <param name="x">X coordinate</param>
    /// <param name="y">Y coordinate</param>
    /// <param name="z">Z coordinate</param>
    /// <param name="seed">Random seed</param>
    /// <param name="mode">Noise interpolation mode (Low, Medium, High quality)</param>
    /// <returns>Noise value</returns>
    internal static double SampleNoise(double x, double y, double z, long seed, QualityMode mode)
    {
        // Grid cell coordinates
        int Xi = x > 0.0d ? (int)x : (int)x - 1;
        // The floor above works like this: x = -1.5 gives (int)-1.5 - 1 = -2. Because the test is
        // x > 0, x = 0 gives a cell of -1 with a fraction of 1, which still interpolates onto the
        // corner at 0.
        int Xi_1 = Xi + 1;

        int Yi = y > 0.0d ? (int)y : (int)y - 1;
        int Yi_1 = Yi + 1;

        int Zi = z > 0.0d ? (int)z : (int)z - 1;
        int Zi_1 = Zi + 1;

        // Interpolation factors
        double Dxl1 = 0.0d;
        double Dxl2 = 0.0d;
        double Dxl3 = 0.0d;

        // A mode outside the three cases leaves every factor at 0, so the result is just the c000
        // corner contribution.
        switch (mode)
        {
            case QualityMode.Low:
                Dxl1 = x - Xi;
                Dxl2 = y - Yi;
                Dxl3 = z - Zi;
                break;
            case QualityMode.Medium:
                // Medium eases with 3t^2 - 2t^3 and High with the quintic curve. Both map 0 to 0
                // and 1 to 1, so only the blend between corners changes.
                Dxl1 = ApplyCurve(x - Xi);
                Dxl2 = ApplyCurve(y - Yi);
                Dxl3 = ApplyCurve(z - Zi);
                break;
            case QualityMode.High:
                Dxl1 = ApplySmoothCurve(x - Xi);
                Dxl2 = ApplySmoothCurve(y - Yi);
                Dxl3 = ApplySmoothCurve(z - Zi);
                break;
        }

        // Corners are blended along x first, then y, then z: four x-lerps, two y-lerps and a final
        // z-lerp.
        var c000 = LatticeContribution(x, y, z, Xi, Yi, Zi, seed);
        var c100 = LatticeContribution(x, y, z, Xi_1, Yi, Zi, seed);
        var xLerp1 = Lerp(c000, c100, Dxl1);

        var c010 = LatticeContribution(x, y, z, Xi, Yi_1, Zi, seed);
        var c110 = LatticeContribution(x, y, z, Xi_1, Yi_1, Zi, seed);
        var xLerp2 = Lerp(c010, c110, Dxl1);

        var yLerp1 = Lerp(xLerp1, xLerp2, Dxl2);

        var c001 = LatticeContribution(x, y, z, Xi, Yi, Zi_1, seed);
        var c101 = LatticeContribution(x, y, z, Xi_1, Yi, Zi_1, seed);
        var xLerp3 = Lerp(c001, c101, Dxl1);


        var c011 = LatticeContribution(x, y, z, Xi, Yi_1, Zi_1, seed);
        var c111 = LatticeContribution(x, y, z, Xi_1, Yi_1, Zi_1, seed);
        var xLerp4 = Lerp(c011, c111, Dxl1);

        var yLerp2 = Lerp(xLerp3, xLerp4, Dxl2);
        return Lerp(yLerp1, yLerp2, Dxl3);

    }

    /// <summary>
    /// Computes the gradient contribution of a lattice point to the given position
    /// </summary>
    /// <param name="x">X coordinate as double</param>
    /// <param name="y">Y coordinate as double</param>
    /// <param name="z">Z coordinate as double</param>
    /// <param name="Xi">X coordinate as integer</param>
    /// <param name="Yi">Y coordinate as integer</param>
    /// <param name="Zi">Z coordinate as integer</param>
    /// <param name="seed">Random seed</param>
    /// <returns>Gradient contribution</returns>
    internal static double LatticeContribution(double x, double y, double z, int Xi, int Yi, int Zi, long seed)
    {
        #region Hash

        // Addition binds tighter than &, so the weighted sum is masked to 32 bits; the int
        // products of the coordinates wrap before the long seed term is added.
        long Hash = Xi * 1619 + Yi * 31337 + Zi * 6971 + seed * 1013 & 0xffffffffL;

        // Folding the high bits down and then keeping 8 bits gives an index of 0..255. Shifted
        // left by 2, it selects a gradient; e.g. 255 reads entries 1020 to 1022, and the fourth
        // entry of each vector is never read.
        Hash ^= (Hash >> 8);

        Hash &= 0xffL;
        #endregion

        double dx = MathHelpers.Gradients[Hash << 2],
                dy = MathHelpers.Gradients[(Hash << 2) + 1],
                dz = MathHelpers.Gradients[(Hash << 2) + 2];

        // Offsets run from the corner to the sample point, so for the far corners they are
        // negative, e.g. x - (Xi + 1).
        double ox = x - Xi,
                oy = y - Yi,
                oz = z - Zi;

        return ( ox * dx + oy * dy + oz * dz ) * 2.12d;
    }
    /// <summary>
    /// Cubic interpolation between <paramref name="b"/> and <paramref name="c"/>, using <paramref name="a"/> and <paramref name="d"/> as outer points.
    /// </summary>
    /// <param name="t">Interpolation factor</param>
    /// <returns>Interpolated value</returns>
    internal static double CubicInterpolate(double a, double b, double c, double d, double t)
    {

        // Cubic equation without using Math.Pow
        double u = d - c - (a - b);
        double v = a - b - u;
        double x = c - a;
        double y = b;

        // At t = 0 this returns b, and at t = 1 it returns u + v + x + y = c, so the curve passes
        // through both inner points.
        return u * t * t * t + v * t * t + x * t + y;
    }
    /// <summary>
    /// Bilinear interpolation on a specific Z-plane
    /// </summary>
    /// <param name="data">2D array of values to interpolate between</param>
    /// <param name="size">Width and height of the data array</param>
    /// <param name="x">X coordinate for interpolation</param>
    /// <param name="y">Y coordinate for interpolation</param>
    /// <param name="edgeBehaviour">How to handle edges</param>
    /// <returns>Interpolated value</returns>
    internal static float SampleGrid(float[] data, int size, float x, float y, EdgeBehaviour edgeBehaviour)
    {
        // Casting truncates toward zero, so x = -0.5 gives Xi = 0 and a negative fraction of -0.5.
        int Xi = (int)x;
        int Yi = (int)y;

        int Xi_1 = Xi + 1;
        int Yi_1 = Yi + 1;

        float Dxl1 = x - Xi;
        float Dxl2 = y - Yi;

        if (edgeBehaviour != EdgeBehaviour.Tile)
        {
            // Modes other than Tile clamp both indices into 0..size-1, so samples past an edge
            // repeat the edge value.
            Xi = Math.Min(Math.Max(Xi, 0), size - 1);
            Yi = Math.Min(Math.Max(Yi, 0), size - 1);

            Xi_1 = Math.Min(Math.Max(Xi_1, 0), size - 1);
            Yi_1 = Math.Min(Math.Max(Yi_1, 0), size - 1);
        }
        else
        {
            // Tile mirrors indices around the edges: with size 4, -1 becomes 1, 4 becomes 3 and 5
            // becomes 2.
            Xi = Xi < 0 ? -Xi : (Xi < size ? Xi : size - 1 + size - Xi);
            Xi_1 = Xi_1 < 0 ? -Xi_1 : (Xi_1 < size ? Xi_1 : size - 1 + size - Xi_1);

            Yi = Yi < 0 ? -Yi : (Yi < size ? Yi : size - 1 + size - Yi);
            Yi_1 = Yi_1 < 0 ? -Yi_1 : (Yi_1 < size ? Yi_1 : size - 1 + size - Yi_1);
        }

        // data is read row-major as size * y + x, so it must hold at least size * size values.
        var xLerp1 = data[size * Yi + Xi] * (1f - Dxl1) + data[size * Yi + Xi_1] * Dxl1;
        var xLerp2 = data[size * Yi_1 + Xi] * (1f - Dxl1) + data[size * Yi_1 + Xi_1] * Dxl1;

        return xLerp1 * (1f - Dxl2) + xLerp2 * Dxl2;
    }

    /// <summary>
    /// Performs linear interpolation between two double values.
    /// </summary>
    /// <param name="a">First value</param>
    /// <param name="b">Second value</param>
    /// <param name="c">Interpolation factor (0.0 to 1.0)</param>
    /// <returns>Interpolated value</returns>
    internal static double Lerp(double a, double b, double c) => (1 - c) * a + c * b;

    /// <summary>
    /// Performs linear interpolation between two float values.
    /// </summary>
    /// <param name="a">First value</param>
    /// <param name="b">Second value</param>
    /// <param name="c">Interpolation factor (0.0 to 1.0)</param>
    /// <returns>Interpolated value</returns>
    internal static float Lerp(float a, float b, float c) => (1 - c) * a + c * b;

    /// <summary>
    /// Wraps a value into the signed 32-bit integer range using remainder arithmetic
    /// </summary>
    /// <param name="a">Value to wrap</param>
    /// <returns>Wrapped value</returns>
    internal static double Wrap(double a)
    {
        // Values of magnitude 2^30 or more are folded with IEEERemainder: a = 1073741834 gives a
        // remainder of 10 and returns 2 * 10 - 1073741824 = -1073741804. Smaller values pass
        // through unchanged.
        return a >= 1073741824.0d
            ? 2 * Math.IEEERemainder(a, 1073741824.0d) - 1073741824.0d
            : a <= -1073741824.0d
                ? 2 * Math.IEEERemainder(a, 1073741824.0d) + 1073741824.0d
                : a;
    }
    
    /// <summary>
    /// Smooth interpolation using cubic polynomial (3t^2 - 2t^3)
    /// </summary>
    /// <param name="t">Interpolation factor</param>
    /// <returns>Smoothly interpolated value</returns>
    internal static double ApplyCurve(double t) => Math.Pow(t, 2) * (3 - 2 * t);

    /// <summary>
    /// Smoother interpolation using quintic polynomial (6t^5 - 15t^4 + 10t^3)
    /// </summary>
    /// <param name="t">Interpolation factor</param>
    /// <returns>Smoothly interpolated value</returns>
    internal static double ApplySmoothCurve(double t)
    {
        double t3 = Math.Pow(t, 3);
        double t4 = t3 * t;
        double t5 = t4 * t;
        // At t = 0.5 this gives 0.1875 - 0.9375 + 1.25 = 0.5, matching the midpoint of a linear
        // blend.
        return 6.0d * t5 - 15.0d * t4 + 10.0d * t3;
    }

    /// <summary>
    /// Returns a hashed value using the <paramref name="x"/>, <paramref name="y"/>, <paramref name="z"/>, and <paramref name="seed"/>.
    /// </summary>
    /// <param name="x"></param>
    /// <param name="y"></param>
    /// <param name="z"></param>
    /// <param name="seed"></param>
    /// <returns></returns>
    internal static double HashNoise(int x, int y, int z, int seed)
    {
        // HashLattice returns 0..2^31-1, so dividing by 2^30 gives a value from 0 up to just under
        // 2, and the result lies in (-1, 1].
        return 1.0d - MathHelpers.HashLattice(x, y, z, seed) / 1073741824.0d;
    }

    internal static long HashLattice(int x, int y, int z, int seed)
    {
        long h = 1619L * x + 31337L * y + 6971L * z + 1013L * seed & 0x7FFFFFFFL;

        h = (h >> 13) ^ h;

        // The cubic scramble may wrap in 64-bit arithmetic; adding the constant and then masking
        // with 0x7FFFFFFF keeps the result non-negative and below 2^31.
        return h * (h * h * 60493L + 19990303L) + 1376312589L & 0x7FFFFFFFL;
    }

    public static int Clamp(this int val, int min, int max)
    {
        // When min is greater than max, values below min return min and all other values return
        // max.
        if (val < min)
            return min;


        if (val <= max)
            return val;

        return max;
    }

    public static float Clamp01(this float tVal)
    {
        // NaN fails both comparisons and is returned unchanged.
        if (tVal < 0f)
                return 0f;

            if (tVal > 1f)
                return 1f;

            return tVal;
    }

    
    public static double Clamp01(this double tVal)
    {
        if (tVal < 0d)
            return 0d;

        if (tVal > 1.0d)
            return 1.0d;

        return tVal;
    }

    public static double Clamp(this double tVal, double min = 0.0d, double max = 1.0d)
    {
        // Unlike Clamp01, this returns max for NaN, because NaN fails both comparisons.
        if (tVal < min)
            return min;

        if (tVal <= max)
            return tVal;

        return max;
    }

    /// <summary>
    /// Multiplies by GetScale, which is fixed at 255, so 0.5 becomes 127.5.
    /// </summary>
    public static double Scaled(this double value) => GetScale() * value;


    public static double GetScale() => 255.0d;


    internal static float[] CreateRamp(float maxHeight, int count)
    {
        float[] values = new float[count];

        // The ramp starts at one step and ends at maxHeight, e.g. maxHeight 1 and count 4 give
        // 0.25, 0.5, 0.75 and 1. A count of 0 returns an empty array.
        float step = maxHeight / count;
        for (int i = 0; i < count; i++)
            values[i] = step * (i + 1);

        return values;
    }

    /// <summary>
    /// Quotes the string when it contains no letters; otherwise returns it unchanged.
    /// </summary>
    public static string QuoteIfNoLetters(this string s)
    {
        // Any letter means the string is returned as it is; a string with no letters, including
        // an empty one, is quoted.
        if (s.Any(char.IsLetter))
            return s;

        return Quote(s);
    }

    /// <summary>
    /// Wraps the string between two copies of the quote string.
    /// </summary>
    /// <param name="str">The string to quote</param>
    /// <returns>The quoted string</returns>
    public static string Quote(this string str) => StringTable.Lookup(27037) + str + StringTable.Lookup(27037);

    /// <summary>
    /// Converts byte array to a 3-sequence byte structure array.
    /// </summary>
    public static Byte3[] ToByte3Array(this byte[] array)
    {
        ArgumentNullException.ThrowIfNull(array, StringTable.Lookup(27269));
        // The length must be a multiple of 3 so that each Byte3 gets exactly three bytes.
        if (array.Length % 3 != 0)
            throw new ArgumentException(StringTable.Lookup(30122), StringTable.Lookup(27269));

        var result = new Byte3[array.Length / 3];
        // Arguments are evaluated left to right, so j reads three consecutive bytes per element;
        // six bytes give two Byte3 values, the second built from indices 3, 4 and 5.
        for (int i = 0, j = 0; i < result.Length; i++)
            result[i] = new Byte3(array[j++], array[j++], array[j++]);

        return result;
    }

    /// <summary>
    /// Creates a random string with a specified length.
    /// </summary>
    /// <param name="a">The length of the random string (default is 8).</param>
    /// <returns>A random string of the specified length.</returns>
    public static string NewId(int a = 8)
    {
        // Get a random GUID and convert it to a string
        var randomString = Guid.NewGuid().ToString(StringTable.Lookup(30186));

        // Return a substring of the random string with the specified length
        return randomString.Substring(0, a);
    }

    /// <summary>
    /// Get description from enum value
    /// </summary>
    /// <param name="value"></param>
    public static string GetDescription(this Enum value)
    {
        // For a value with no field of that name, such as an undefined numeric value, GetField
        // returns null and so does this method.
        var info = value.GetType().GetField(value.ToString());

        if (info == null) return null;

        var atts = info.GetCustomAttribute<System.ComponentModel.DescriptionAttribute>();
        return atts?.Description;
    }

    public static string Truncate(this string str, int maxLength = 300)
    {
        // A negative maxLength counts as 0 and yields an empty string; strings no longer than the
        // limit are returned as they are.
        var length = Math.Max(maxLength, 0);
        return str.Length <= length ? str : str.Substring(0, length);
    }

    public static string ToNormalizedString(this Exception e) => TextNormalizer.Normalize(e.ToString());

    /// <summary>
    /// True for null, empty and whitespace-only strings.
    /// </summary>
    internal static bool IsBlank(this string s) => !String.IsNullOrEmpty(s) ? String.IsNullOrWhiteSpace(s) : true;
    /// <summary>
    /// True only when the string is neither null nor empty.
    /// </summary>
    internal static bool IsEmpty(this string s) => !String.IsNullOrEmpty(s);

    internal static bool ArraysEqual(string[] a, string[] b)
    {
        if (a.Length != b.Length)
            return false;

        for (int i = 0; i < a.Length; i++)
        {
            // Elements are compared with ordinal string equality, which treats two null entries as
            // equal.
            if (a[i] != b[i])
                return false;
        }

        return true;
    }

    internal static void LogError(this Exception e, string description = "")
    {
        // The description, when given, is logged as its own error entry before the normalized
        // exception text.
        if (!String.IsNullOrEmpty(description))
            Serilog.Log.Error(description);

        Serilog.Log.Error(TextNormalizer.Normalize(e.ToString()));
    }

    /// <summary>
    /// Returns true when a is less than b, e.g. 2.IsLessThan(3) is true.
    /// </summary>
    public static bool IsLessThan(this int a, int b) => a < b;

    public static bool IsOlderThan(this DateTime timestamp, TimeSpan? timeout = null)
    {
        // Age is measured against local DateTime.Now and must strictly exceed the timeout, which
        // defaults to five seconds when null.
        return (DateTime.Now - timestamp) > (timeout ?? TimeSpan.FromSeconds(5));
    }

    public static bool IsOlderThanSeconds(this DateTime timestamp, int seconds = 5)
    {
        return (DateTime.Now - timestamp) > TimeSpan.FromSeconds(seconds);
    }

    public static bool IsOlderThanMilliseconds(this DateTime timestamp, int milliseconds = 5)
    {
        // The default here is five milliseconds.
        return (DateTime.Now - timestamp) > TimeSpan.FromMilliseconds(milliseconds);

    }

    public static bool IsOlderThanMinutes(this DateTime timestamp, int minutes = 5)
    {
        // Compares fractional TotalMinutes, so an age of 5.5 minutes counts as older than 5.
        return (DateTime.Now.Subtract(timestamp)).TotalMinutes > minutes;
    }
}
