using System.ComponentModel;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using Serilog;

internal static class NoiseMath
{
    internal static float Lerp(float a, float b, float t) => a + (b - a) * t;

    #region Math

    internal const double SQRT_3 = 1.7320508075688772;
    internal const int HASH_SIZE = 50;

    private const int X_NOISE_GEN = 1619;
    private const int Y_NOISE_GEN = 31337;
    private const int Z_NOISE_GEN = 6971;
    private const int SEED_NOISE_GEN = 1013;
    private const int SHIFT_NOISE_GEN = 8;

    internal static readonly double[] VECTOR_TABLE = { 1, 1, 0, 1, 0, 1, 1, 1, 0, 1, 1, 0, 2, 1, 1, 0, 2, 1, 0, 2, 1, 1, 0, 2, 2, 2, 0, 2,
        0, 2, 2, 2, 0, 2, 2, 0, 3, 1, 2, 0, 2, 3, 1, 0, 3, 2, 1, 0, 1, 3, 2, 0, 1, 2, 3, 0, 3, 1, 0, 2, 3, 2, 0, 1, 2, 3, 0,
        1, 2, 1, 0, 3, 2, 3, 0, 1, 2, 1, 0, 3, 2, 3, 0, 1, 3, 1, 0, 2, 3, 2, 0, 1, 3, 1, 0, 2, 4, 1, 1, 1, 4, 1, 1, 1, 4, 1, 1,
        1, 5, 1, 1, 0, 1, 5, 1, 0, 1, 5, 1, 0, 1, 5, 1, 0, 1, 5, 1, 0, 1, 5, 1, 0, 1};

    /// <summary>
    /// Standard 3-D linear interpolation function. Return interpolated value f at a given point inside a cube.
    /// </summary>
    /// <param name="x">X coordinate.</param>
    /// <param name="y">Y coordinate.</param>
    /// <param name="z">Z coordinate.</param>
    /// <param name="seed">Seed used to pick the gradients.</param>
    /// <param name="mode">Quality of the interpolation curve.</param>
    /// <returns>Interpolated value at x/y/z with noise seeds.</returns>
    internal static double Trivar(
        double   x, double y, double z,
        long seed,
        QualityMode mode)
    {
        // Floors positive values by truncation. At exactly 0.0, x0 becomes -1, so the cell runs
        // from -1 to 0 with a weight of 1.
        int x0 = x > 0.0 ? (int)x : (int)x - 1;
        int x1 = x0 + 1;
        int y0 = y > 0.0 ? (int)y : (int)y - 1;
        int y1 = y0 + 1;
        int z0 = z > 0.0 ? (int)z : (int)z - 1;
        int z1 = z0 + 1;

        double wx = 0.0, wy = 0.0, wz = 0.0;

        // Each mode gives 0 at weight 0 and 1 at weight 1. Medium and High only change the curve
        // shape in between.
        switch (mode)
        {
            case QualityMode.Low:
               wx = x - x0;
               wy = y - y0;
               wz = z - z0;
               break;
            case QualityMode.Medium:
                wx = MultipointInterpolationMedium(x - x0);
                wy = MultipointInterpolationMedium(y - y0);
                wz = MultipointInterpolationMedium(z - z0);
                break;
            case QualityMode.High:
                wx = MultipointInterpolationHigh(x - x0);
                wy = MultipointInterpolationHigh(y - y0);
                wz = MultipointInterpolationHigh(z - z0);
                break;
        }

        // The eight corners are blended along x first, then y, then z.
        double w000 = GradCoord(x, y, z, x0, y0, z0, seed);
        double w100 = GradCoord(x, y, z, x1, y0, z0, seed);
        double wx00 = Interpolate(w000, w100, wx);

        double w010 = GradCoord(x, y, z, x0, y1, z0, seed);
        double w110 = GradCoord(x, y, z, x1, y1, z0, seed);
        double wx10 = Interpolate(w010, w110, wx);

        double wxy0 = Interpolate(wx00, wx10, wy);

        double w001 = GradCoord(x, y, z, x0, y0, z1, seed);
        double w101 = GradCoord(x, y, z, x1, y0, z1, seed);
        double wx01 = Interpolate(w001, w101, wx);

        double w011 = GradCoord(x, y, z, x0, y1, z1, seed);
        double w111 = GradCoord(x, y, z, x1, y1, z1, seed);
        double wx11 = Interpolate(w011, w111, wx);

        double wxy1 = Interpolate(wx01, wx11, wy);

        double wxyz = Interpolate(wxy0, wxy1, wz);

        return wxyz;
    }

    /// <summary>
    /// Gradient coordinate function. Returns the product of a Gradient's unit  direction vector with the
    /// delta of its x,y,z coordinates and its point in the cube.
    /// </summary>
    /// <param name="x">X coordinate.</param>
    /// <param name="y">Y coordinate.</param>
    /// <param name="z">Z coordinate.</param>
    /// <param name="u">Integer seed of this Gradient's x coordinate.</param>
    /// <param name="v">Integer seed of this Gradient's y coordinate.</param>
    /// <param name="w">Integer seed of this Gradient's z coordinate.</param>
    /// <param name="seed">A seed combining w, u, and v to pick a direction vector</param>
    /// <returns>Dot product between the direction vector and our delta.</returns>
    internal static double GradCoord(double x, double y, double z, int u, int v, int w, long seed)
    {
        // The products are computed in int and may wrap. Masking to 32 bits keeps h non-negative
        // before the shift.
        long h = (X_NOISE_GEN * u + Y_NOISE_GEN * v + Z_NOISE_GEN * w + SEED_NOISE_GEN * seed) & 0xffffffffL;

        h ^= h >> SHIFT_NOISE_GEN;
        // h is kept within the rows of the table, and each table row is four entries wide, of
        // which only the first three are read.
        h &= 127;
        h %= VECTOR_TABLE.Length / 4;

        double xg = VECTOR_TABLE[h << 2];
        double yg = VECTOR_TABLE[(h << 2) + 1];
        double zg = VECTOR_TABLE[(h << 2) + 2];

        // Compute the dot product of the derived direction vector XYZ with a vector from our
        // 4 points of reference to the continuous coordinates X, Y, and Z.
        double xd = x - u;
        double yd = y - v;
        double zd = z - w;

        double result = (xg * xd + yg * yd + zg * zd) * 3f / 2f;

        return result;
    }

    /// <summary>
    /// An unbounded Cubic Spline function which returns the value of the cubic curve
    /// from point b0 to b1 at t, where t is in the range 0.0 - 1.0
    /// </summary>
    /// <param name="bm1">Point before the start of the curve</param>
    /// <param name="b0">Start of curve</param>
    /// <param name="b1">End of curve</param>
    /// <param name="b2">Point after the end of the curve</param>
    /// <param name="t">Our offset on the spline [from 0.0 - 1.0]</param>
    /// <returns></returns>
    internal static double CubicSpline(double bm1, double b0, double b1, double b2, double t)
    {
        // The coefficients make the result b0 at t = 0 and b1 at t = 1, since p + q + r + s
        // reduces to b1.
        var p = b2 - b1 - (bm1 - b0);
        var q = bm1 - b0 - p;
        var r = b1 - bm1;
        var s = b0;

        return p * t * t * t + q * t * t + r * t + s;
    }

    /// <summary>
    /// Bilinear Interpolation
    /// </summary>
    /// <param name="values"></param>
    /// <param name="resolution"></param>
    /// <param name="x">Normalized coordinate of X</param>
    /// <param name="z">Normalized coordinate of Y</param>
    /// <param name="edgeBehaviour"></param>
    /// <returns></returns>
    internal static float BiLinear(float[] values, int resolution, float x, float z, EdgeBehaviour edgeBehaviour)
    {
        int ix0 = (int)x;
        int iz0 = (int)z;
        int ix1 = ix0 + 1;
        int iz1 = iz0 + 1;

        // The fraction comes from truncation toward zero, so for negative coordinates dx is 0 or
        // negative.
        float dx = x - ix0;
        float dz = z - iz0;

        // Clamp/Wrap the X/Z values to be inside the 'Boundaries' of the fx.
        if (edgeBehaviour is EdgeBehaviour.Wrap)
        {
            // Mirrors indices that are at most one span outside the grid. With resolution = 4, -1
            // becomes 1 and 4 becomes 3.
            ix0 = ix0 < 0 ? -ix0 : ix0 < resolution ? ix0 : resolution - 1 + resolution - ix0;
            ix1 = ix1 < 0 ? -ix1 : ix1 < resolution ? ix1 : resolution - 1 + resolution - ix1;
            iz0 = iz0 < 0 ? -iz0 : iz0 < resolution ? iz0 : resolution - 1 + resolution - iz0;
            iz1 = iz1 < 0 ? -iz1 : iz1 < resolution ? iz1 : resolution - 1 + resolution - iz1;
        }
        else
        {
            // Any other edge behaviour clamps to the border cell.
            ix0 = Math.Min(Math.Max(ix0, 0), resolution - 1);
            ix1 = Math.Min(Math.Max(ix1, 0), resolution - 1);
            iz0 = Math.Min(Math.Max(iz0, 0), resolution - 1);
            iz1 = Math.Min(Math.Max(iz1, 0), resolution - 1);
        }

        // 2x lerp.
        return ((values[resolution * iz0 + ix0] * (1 - dx) + values[resolution * iz0 + ix1] * dx) * (1 - dz)) +
            ((values[resolution * iz1 + ix0] * (1 - dx) + values[resolution * iz1 + ix1] * dx) * dz);
    }

    /// <summary>
    /// A simple, standard linear interpolation function.
    /// </summary>
    /// <param name="a">Starting value.</param>
    /// <param name="b">Ending value.</param>
    /// <param name="t">Offset from the start value to end value (as a percentage).</param>
    /// <returns>Result of Lerp.</returns>
    internal static double Interpolate(double a, double b, double t) { return (1f - t) * a + t * b; }

    /// <summary>
    /// A simple, standard linear interpolation function.
    /// </summary>
    /// <param name="a">Starting value.</param>
    /// <param name="b">Ending value.</param>
    /// <param name="t">Offset from the start value to end value (as a percentage).</param>
    /// <returns>Result of Lerp.</returns>
    internal static float Interpolate(float a, float b, float t) { return (1 - t) * a + t * b; }

    /// <summary>
    /// Wraps a value between -1h and 1h.
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    internal static double Wrap(double value)
    {
        // Values inside ±2^30 pass through unchanged.
        if (value >= 1073741824.0)
            return 2.0 * Math.IEEERemainder(value, 1073741824.0) - 1073741824.0;
        if (value <= -1073741824.0)
            return 2.0 * Math.IEEERemainder(value, 1073741824.0) + 1073741824.0;
        return value;
    }

    /// <summary>
    /// A Medium fidelity interpolation curve that balances aesthetic quality with performance.
    /// </summary>
    /// <param name="a"></param>
    /// <returns></returns>
    internal static double MultipointInterpolationMedium(double a)
    {
        // Smoothstep curve 3a² - 2a³: 0 gives 0, 0.5 gives 0.5, and 1 gives 1.
        return Math.Pow(a, 2.0) * (3.0 - 2.0 * a);
    }

    /// <summary>
    /// A quintic function (6x^5 - 15x^4 + 10x^3) the noise with improved second derivatives resulting in better aesthetic quality than the Medium fade. This is usually the default.
    /// </summary>
    /// <param name="a"></param>
    /// <returns></returns>
    internal static double MultipointInterpolationHigh(double a)
    {
        double powA = Math.Pow(a, 3.0);
        double temp = powA * a;
        // Computes 6a⁵ - 15a⁴ + 10a³ using a³ and a⁴.
        return 6.0 * temp * a - 15.0 * temp + 10.0 * powA;
    }

    /// <summary>
    /// To get simple noise between -1.0 and 1.0
    /// </summary>
    /// <param name="x">X value.</param>
    /// <param name="y">Y value.</param>
    /// <param name="z">Z value.</param>
    /// <param name="w">W (seed) value.</param>
    /// <returns>Noise value between -1 and 1.</returns>
    internal static double Gnoise(int x, int y, int z, int w)
    {
        // Hash is in 0..2^31-1, and dividing by 2^30 gives 0..~2, so the result lies in (-1, 1].
        return 1.0 - (Hash(x, y, z, w) / 1073741824.0);
    }

    /// <summary>
    /// Integer hash function which returns a "hashed" value based on a per-octave seed and our current X, Y, Z coordinates.
    /// </summary>
    /// <param name="x">X value.</param>
    /// <param name="y">Y value.</param>
    /// <param name="z">Z value.</param>
    /// <param name="w">W (seed) value.</param>
    /// <returns>A hashed version of our x,y, z and w values.</returns>
    internal static long Hash(int x, int y, int z, int w)
    {
        // The int sum may wrap. Masking to 31 bits keeps v non-negative before mixing.
        long v = (X_NOISE_GEN * x + Y_NOISE_GEN * y + Z_NOISE_GEN * z + SEED_NOISE_GEN * w) & 0x7FFFFFFF;

        v = (v >> 13) ^ v;
        // Because & binds looser than +, the final mask applies to the whole sum, keeping the
        // result in 0..2^31-1.
        return v * ((v * v * 221234749L) + 1911520717L) + 1137095819L & 0x7FFFFFFF;
    }

    /// <summary>
    /// Returns the larger of min or max of x.
    /// </summary>
    /// <param name="x">The value to max.</param>
    /// <param name="min">Lower value to compare against the value.</param>
    /// <param name="max">Maximum value to compare against the value.</param>
    /// <returns>Maximum value of x, clamped between a given min and max value.</returns>
    public static int Clamp(this int x, int min, int max)
    {
        // If min > max, min is checked first, so any value below min returns min.
        if (x < min) return min;
        return x > max ? max : x;
    }

    /// <summary>
    /// Extension method for the float type.
    /// </summary>
    public static float Clip(this float value)
    {
        if (value < 0.0f) return 0.0f;
        return value > 1.0f ? 1.0f : value;
    }

    /// <summary>
    /// Extension method for the double type.
    /// </summary>
    public static double Clip(this double value)
    {
        if (value < 0.0) return 0.0;
        return value > 1.0 ? 1.0 : value;
    }

    /// <summary>
    /// Clamp value to max and min.
    /// </summary>
    public static double Clamp(this double value, double min = 0, double max = 1.0)
    {
        if (value < min) return min;
        return value > max ? max : value;
    }

    /// <summary>
    /// Mulitplies the value by PI.
    /// </summary>
    public static double MultiplyByPi(this double a)
    {
        return Pi() * a;
    }

    /// <summary>
    /// Returns PI.
    /// </summary>
    public static double Pi()
    {
        return Math.PI;
    }

    internal static float[] Linear(float min, int size)
    {
        var values = new float[size];
        var range = min / size;

        // Steps start at min/size and end at min. For min = 1 and size = 4, this gives 0.25, 0.5,
        // 0.75, 1. Size 0 gives an empty array.
        for (var i = 0; i < size; i += 1) { values[i] = range * (i + 1); }
        return values;
    }

    /// <summary>
    /// Adds quotes around a string if it contains letters.
    /// </summary>
    public static string Quotify(this string s)
    {
        var st = s;
        // Only letters trigger quoting: "12" is returned as is, while "a1" becomes "\"a1\"".
        if (st.Any(char.IsLetter))
            return s.Quotes();
        return s;
    }

    public static string Quotes(this string s)
    {
        return "\"" + s + "\"";
    }

    #endregion

    #region Misc
    /// <summary>
    /// Converts a byte array of occuring in 3 to a Byte3 consumable byte array.
    /// </summary>
    public static DalsaTec.Gaea.Engine.Fx.Byte3[] ToByte3(this byte[] inputBytes)
    {
        ArgumentNullException.ThrowIfNull(inputBytes, nameof(inputBytes));
        if (inputBytes.Length % 3 != 0)
            throw new ArgumentException("Input length must be a multiple of 4.", nameof(inputBytes));

        var b3Array = new DalsaTec.Gaea.Engine.Fx.Byte3[inputBytes.Length / 3];

        // p advances three times per element, and the argument evaluation order fixes the byte
        // order as the first, second and third bytes.
        for (int i = 0, p = 0; i < b3Array.Length; i++)
            b3Array[i] = new DalsaTec.Gaea.Engine.Fx.Byte3(inputBytes[p++], inputBytes[p++], inputBytes[p++]);

        return b3Array;
    }

    /// <summary>
    /// Generates a UUID based string.
    /// </summary>
    /// <param name="length"></param>
    /// <returns></returns>
    public static string GetGuidString(int length = 8)
    {
        // The "N" format has 32 hex characters, so a length above 32 or below 0 throws.
        return Guid.NewGuid().ToString("N")[..length];
    }

    /// <summary>
    /// Returns the string associated with an Enum's Description Attribute.
    /// </summary>
    public static string? Description(this Enum e)
    {
	    // A combined flags value or an undefined value has no matching field name, so null is
	    // returned.
	    var fi = e.GetType().GetField(e.ToString());

        if (fi is null)
        {
            return null;
        }

        var attribute = fi.GetCustomAttribute<DescriptionAttribute>();
        return attribute?.Description;
    }

    /// <summary>
    /// Sets the max length of the string from 0 - maxLength.
    /// </summary>
    public static string MaxLength(this string s, int maxLength = 300)
    {
        // Strings at or under the limit are returned as the same instance.
        if (s.Length <= maxLength)
            return s;

        return s[..maxLength];
    }

    /// <summary>
    /// Converts an exceptions into an annoying JSON compatible string.
    /// </summary>
    /// <returns>A string version of the exception typically vomited out to Unity on error.</returns>
    public static string JsonError(this Exception exc)
    {
		return exc.ToString().Sanitize();
    }

    internal static bool HasNoValue(this string s)
    {
        // Null, empty and whitespace-only strings all count as having no value.
        return string.IsNullOrEmpty(s) || string.IsNullOrWhiteSpace(s);
    }

    /// <summary>
    /// Unlike HasNoValue, a whitespace-only string counts as having a value here.
    /// </summary>
    internal static bool HasValue(this string s) => string.IsNullOrEmpty(s) is not true;

    /// <summary>
    /// Checks if an array of strings are equal to another array of strings.
    /// </summary>
    internal static bool IsEqualTo(string[] A, string[] B)
    {
        // Comparison is ordinal and element by element, and a null array throws.
        if (A.Length != B.Length)
            return false;

        for (var i = 0; i < A.Length; i++)
        {
            if (A[i] != B[i])
                return false;
        }

        return true;
    }

    /// <param name="exception">An exception to log</param>
    /// <param name="message">(optional) - This can be added to preface the exception with custom information</param>
    internal static void Log(this Exception exception, string message = "")
    {
        // The optional message is logged as a separate entry before the exception.
        if (!string.IsNullOrEmpty(message))
            Serilog.Log.Error(message);

        Serilog.Log.Error(exception.ToString().Sanitize());
    }

    /// <summary>
    /// Compares a number to another.
    /// </summary>
    public static bool LessThan(this int x, int y)
    {
        if (x < y)
            return true;

        return false;
    }

    /// <summary>
    /// Checks if a DateTime is greater than DateTime.Now - an optional timeout - defaults to 5 seconds
    /// </summary>
    public static bool HasTimedOut(this DateTime dateTime, TimeSpan? timeout = null) =>
	    DateTime.Now - dateTime > (timeout ?? TimeSpan.FromSeconds(5));

    /// <summary>
    /// Checks if a DateTime is greater than DateTime.Now - an optional timeout in seconds - defaults to 5
    /// </summary>
    public static bool HasTimedOut(this DateTime dateTime, int timeout = 5) =>
	    DateTime.Now - dateTime > TimeSpan.FromSeconds(timeout);

    /// <summary>
    /// Checks if a DateTime is greater than DateTime.Now - an optional timeout in milliseconds - defaults to 5
    /// </summary>
    public static bool HasTimedOutInMs(this DateTime dateTime, int timeout = 5) =>
	    DateTime.Now - dateTime > TimeSpan.FromMilliseconds(timeout);

    /// <summary>
    /// Like the other timeout checks, this compares against local time, not UTC.
    /// </summary>
    public static bool HasTimedOutByMinutes(this DateTime dateTime, int timeoutInMinutes = 5) =>
	    DateTime.Now.Subtract(dateTime).TotalMinutes > timeoutInMinutes;
    #endregion
}

[StructLayout(LayoutKind.Sequential)]
internal struct XorShift32Random
{
    private uint _state;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static uint Iterate(uint x)
    {
        x ^= x << 13;
        x ^= x >> 17;
        x ^= x << 5;
        return x;
    }

    /// <summary>
    /// Initialize one instance of XorShift32 with an explicit value.
    /// </summary>
    internal XorShift32Random(int seed)
    {
        // A zero state would make xorshift return zero forever, so a fixed non-zero seed replaces
        // it.
        if (seed == 0)
        {
            _state = unchecked((uint)0x13370000);
            return;
        }

        _state = (uint)seed;
    }

    /// <summary>
    /// Initialize a new instance of XorShift32 with a speed based seed.
    /// </summary>
    public XorShift32Random() => _state = (uint)DateTime.Now.Ticks;

    internal int NextInt()
    {
        _state = Iterate(_state);
        // The multiply wraps, and the mask clears the sign bit, so the result is in 0..2^31-1.
        return (int)((unchecked((int)_state) * 2147483647) - 1 & 0x7FFFFFFF);
    }

    internal float NextFloat()
    {
        _state = Iterate(_state);
        return (uint)(unchecked((int)_state) * 2147483647 - 1) *
               (1.0f / unchecked((float)uint.MaxValue));
    }

    internal int NextInt(int N)
    {
        _state = Iterate(_state);
        // N must be positive. The result is in [0, N) and is biased by modulo when N is not a
        // power of two.
        return ((unchecked((int)_state) * 2147483647) - 1 & 0x7FFFFFFF) % N;
    }

    internal int NextInt(int lowerBound, int upperBound)
    {
        _state = Iterate(_state);
        // upperBound must be greater than lowerBound. The result is in [lowerBound, upperBound).
        return lowerBound + (((unchecked((int)_state) * 2147483647) - 1 & 0x7FFFFFFF) % (upperBound - lowerBound));
    }

    internal float NextFloat(float m)
    {
        return NextFloat() * m;
    }

    internal float NextFloat(float lowerBound, float upperBound)
    {
        return lowerBound + (NextFloat() * (upperBound - lowerBound));
    }
}

namespace DalsaTec.Gaea.Engine
{
    [StructLayout(LayoutKind.Sequential)]
    public struct XorShift64Star
    {
        private ulong _state;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static ulong Iterate(ulong x)
        {
            x ^= x >> 12;
            x ^= x << 25;
            x ^= x >> 27;
            return x;
        }

        /// <summary>
        /// Initialize one instance of XorShift64Star with an explicit value.
        /// </summary>
        internal XorShift64Star(int seed)
        {
            if (seed == 0)
            {
                _state = (ulong)0x13370000;
                return;
            }
            // The seed is zero-extended through uint, so -1 becomes 4294967295, not all ones.
            _state = (uint)seed;
        }

        /// <summary>
        /// Initialize a new instance of XorShift32 with a speed based seed.
        /// </summary>
        public XorShift64Star() => _state = (ulong)DateTime.Now.Ticks;

        internal int NextInt()
        {
            _state = Iterate(_state);
            // Shifting the 64-bit product right by 33 leaves 31 bits, so the result is
            // non-negative.
            return (int)((long)_state * 0x2545F4914F6CDD1DL >>> 33);
        }

        internal int NextInt(int N)
        {
            _state = Iterate(_state);
            return (int)((long)_state * 0x2545F4914F6CDD1DL - 1 & 0x7FFFFFFF) % N;
        }

        internal int NextInt(int lowerBound, int upperBound)
        {
            _state = Iterate(_state);
            return lowerBound + (int)((long)_state * 0x2545F4914F6CDD1DL - 1 & 0x7FFFFFFF) % (upperBound - lowerBound);
        }

        internal float NextFloat()
        {
            _state = Iterate(_state);
            // Only the top 8 bits are used, giving 256 steps from 0 to 1 inclusive, since 255 /
            // 255 = 1.
            return (ulong)((long)_state * 0x2545F4914F6CDD1DL >>> 56) *
                   (1.0f / byte.MaxValue);
        }

        internal float NextFloat(float m)
        {
            return NextFloat() * m;
        }

        internal float NextFloat(float lowerBound, float upperBound)
        {
            return lowerBound + (NextFloat() * (upperBound - lowerBound));
        }

        // The names the nodes call: Next()/Range()/NextDouble() give 0..1, int bounds give an int below the upper bound.
        internal float Next() => NextFloat();
        internal int Next(int n) => NextInt(n);
        internal int Next(int lowerBound, int upperBound) => NextInt(lowerBound, upperBound);
        internal float Next(float lowerBound, float upperBound) => NextFloat(lowerBound, upperBound);
        internal float Range() => NextFloat();
        internal int Range(int n) => NextInt(n);
        internal int Range(int lowerBound, int upperBound) => NextInt(lowerBound, upperBound);
        internal float Range(float lowerBound, float upperBound) => NextFloat(lowerBound, upperBound);
        internal float __nf787c247ac9a7b959d7bee4a() => NextFloat();
        internal int __nf787c247ac9a7b959d7bee4a(int n) => NextInt(n);
        internal int __nf787c247ac9a7b959d7bee4a(int lowerBound, int upperBound) => NextInt(lowerBound, upperBound);
        internal float __nf787c247ac9a7b959d7bee4a(float lowerBound, float upperBound) => NextFloat(lowerBound, upperBound);
        internal float Between(float lowerBound, float upperBound) => NextFloat(lowerBound, upperBound);
        internal float NextSingle(float lowerBound, float upperBound) => NextFloat(lowerBound, upperBound);
        internal int Random(int lowerBound, int upperBound) => NextInt(lowerBound, upperBound);
        internal float NextDouble() => NextFloat();

        internal ulong NextU64()
        {
            _state = Iterate(_state);
            return _state * 0x2545F4914F6CDD1DUL;
        }
    }
}

[StructLayout(LayoutKind.Sequential)]
internal struct XorShiftVector32
{
    /// <summary>
    /// Lanes seeded with zero stay zero forever, because the constructor does not replace zero
    /// seeds.
    /// </summary>
    private Vector<uint> _state;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Vector<uint> Scramble(Vector<uint> x)
    {
        x ^= Vector.ShiftLeft(x, 13);
        x ^= Vector.ShiftRightLogical(x, 17);
        x ^= Vector.ShiftLeft(x, 5);
        return x;
    }

    /// <summary>
    /// Initialize one instance of XorShift32 with an explicit value.
    /// </summary>
    internal XorShiftVector32(Vector<int> seed) => _state = (Vector<uint>)seed;

    internal Vector<int> NextVectorInt()
    {
        _state = Scramble(_state);
        return (Vector<int>)Vector.BitwiseAnd(_state * 2147483647 - Vector<uint>.One, new Vector<uint>(0x7FFFFFFF));
    }

    internal Vector<float> NextVectorFloat()
    {
        _state = Scramble(_state);
        return Vector.ConvertToSingle(_state * 2147483647 - Vector<uint>.One) * (1.0f / uint.MaxValue);
    }
}

[StructLayout(LayoutKind.Sequential)]
internal struct XorShift32Stream
{
    private uint _state;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static uint Iterate(uint x)
    {
        x ^= x << 13;
        x ^= x >> 17;
        x ^= x << 5;
        return x;
    }

    /// <summary>
    /// Initialize one instance of XorShift32 with an explicit value.
    /// </summary>
    internal XorShift32Stream(int seed)
    {
        if (seed == 0)
        {
            _state = unchecked((uint)0x13370000);
            return;
        }

        _state = (uint)seed;
    }

    /// <summary>
    /// Initialize a new instance of XorShift32 with a speed based seed.
    /// </summary>
    public XorShift32Stream() => _state = (uint)DateTime.Now.Ticks;

    internal int NextInt()
    {
        _state = Iterate(_state);
        return (int)((unchecked((int)_state) * 2147483647) - 1 & 0x7FFFFFFF);
    }

    internal int NextInt(int N)
    {
        // Scales a float sample instead of using modulo, so small N avoids modulo bias.
        return (int)(NextFloat() * N);
    }

    internal int NextInt(int lowerBound, int upperBound)
    {
        var difference = upperBound - lowerBound;
        var sample01 = NextFloat();
        return lowerBound + (int)(sample01 * difference);
    }

    internal float NextFloat()
    {
        _state = Iterate(_state);
        return (uint)(unchecked((int)_state) * 2147483647 - 1) *
               (1.0f / unchecked((float)uint.MaxValue));
    }

    internal float NextFloat(float m)
    {
        return NextFloat() * m;
    }

    internal float NextFloat(float lowerBound, float upperBound)
    {
        return lowerBound + (NextFloat() * (upperBound - lowerBound));
    }
}

namespace DalsaTec.Gaea.Engine
{
    [StructLayout(LayoutKind.Sequential)]
    public struct XorShift64Star2
    {
        private ulong _state;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static ulong Iterate(ulong x)
        {
            x ^= x >> 12;
            x ^= x << 25;
            x ^= x >> 27;
            return x;
        }

        /// <summary>
        /// Initialize one instance of XorShift64Star with an explicit value.
        /// </summary>
        internal XorShift64Star2(int seed)
        {
            if (seed == 0)
            {
                _state = (ulong)0x13370000;
                return;
            }
            _state = (uint)seed;
        }

        /// <summary>
        /// Initialize a new instance of XorShift32 with a speed based seed.
        /// </summary>
        public XorShift64Star2() => _state = (ulong)DateTime.Now.Ticks;

        internal int NextInt()
        {
            _state = Iterate(_state);
            return (int)((long)_state * 0x2545F4914F6CDD1DL >>> 33);
        }

        internal int NextInt(int N)
        {
            // NextFloat has only 256 levels, so N above 256 cannot reach every value.
            return NextInt(0, N);
        }

        internal int NextInt(int lowerBound, int upperBound)
        {
            var difference = upperBound - lowerBound;
            var sample01 = NextFloat() * (byte.MaxValue / (byte.MaxValue + 1f));
            return lowerBound + (int)(sample01 * difference);
        }

        internal float NextFloat()
        {
            _state = Iterate(_state);
            return (ulong)((long)_state * 0x2545F4914F6CDD1DL >>> 56) *
                   (1.0f / byte.MaxValue);
        }

        internal float NextFloat(float m)
        {
            return NextFloat() * m;
        }

        internal float NextFloat(float lowerBound, float upperBound)
        {
            return lowerBound + (NextFloat() * (upperBound - lowerBound));
        }
    }
}

[StructLayout(LayoutKind.Sequential)]
internal struct XorShiftVector32Alt
{
    private Vector<uint> _state;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Vector<uint> Scramble(Vector<uint> x)
    {
        x ^= Vector.ShiftLeft(x, 13);
        x ^= Vector.ShiftRightLogical(x, 17);
        x ^= Vector.ShiftLeft(x, 5);
        return x;
    }

    /// <summary>
    /// Initialize one instance of XorShift32 with an explicit value.
    /// </summary>
    internal XorShiftVector32Alt(Vector<int> seed) => _state = (Vector<uint>)seed;

    internal Vector<int> NextVectorInt()
    {
        _state = Scramble(_state);
        return (Vector<int>)Vector.BitwiseAnd(_state * 2147483647 - Vector<uint>.One, new Vector<uint>(0x7FFFFFFF));
    }

    internal Vector<float> NextVectorFloat()
    {
        _state = Scramble(_state);
        return Vector.ConvertToSingle(_state * 2147483647 - Vector<uint>.One) * (1.0f / uint.MaxValue);
    }
}
