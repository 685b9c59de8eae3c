/*
 * Groups engine helpers: lattice-based coherent noise, interpolation and easing curves, bilinear
 * sampling with clamped or mirrored edges, numeric clamps, string and enum helpers, and error
 * logging. GradientCoherentNoise3D locates the eight lattice corners around a point, gets each
 * corner's contribution from GradientNoise3D, and blends them with LinearInterpolate using weights
 * shaped by SCurve3 or SCurve5. ValueNoise3D scales the 32-bit hash from IntValueNoise3D into [-1,
 * 1]. The remaining helpers stand alone and share no state.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Serilog;
using DalsaTec.Gaea.Engine.IO;

namespace DalsaTec.Gaea.Engine
{
    /// <summary>
    /// For internal use by engine only
    /// </summary>
    internal static class Utils
    {
        internal const double Sqrt3 = 1.7320508075688772;
        internal const int OctavesMaximum = 50;

        private const int GeneratorNoiseX = 1619;
        private const int GeneratorNoiseY = 31337;
        private const int GeneratorNoiseZ = 6971;
        private const int GeneratorSeed = 1013;
        private const int GeneratorShift = 8;

        /// <summary>
        /// Gradient table read as (x, y, z) triples starting at an even offset, so index*2+2 must
        /// stay in range for every index used.
        /// </summary>
        internal static readonly double[] Randoms =
        {
            1, 0, 0, 0, 1, 1, 1, 0, 0, 1, 1, 0,
            -1, 0, 0, 0, 1, 1, -1, 0, 0, 1, 1, 0,
            1, 0, 0, 0, -1, 1, 1, 0, 0, -1, 1, 0,
            -1, 0, 0, 0, -1, 1, -1, 0, 0, -1, 1, 0,
            1, 0, 0, 0, 1, -1, 1, 0, 0, 1, -1, 0,
            -1, 0, 0, 0, 1, -1, -1, 0, 0, 1, -1, 0,
            1, 0, 0, 0, -1, -1, 1, 0, 0, -1, -1, 0,
            -1, 0, 0, 0, -1, -1, -1, 0, 0, -1, -1, 0,
            0, 1, 0, 1, 0, 1, 0, -1, 0, 1, 0, 1,
            0, -1, 0, -1, 0, 1, 0, -1, 0, 1, 0, -1,
            0, 1, 0, 1, 0, -1, 0, 1, 0, -1, 0, 1,
            0, -1, 0, -1, 0, -1, 0, 1, 0, -1, 0, -1,
            0, 1, 0, 1, 0, 1, 0, -1, 0, 1, 0, 1,
            0, -1, 0, -1, 0, 1, 0, -1, 0, 1, 0, -1,
            0, 1, 0, 1, 0, -1, 0, 1, 0, -1, 0, 1,
            0, -1, 0, -1, 0, -1, 0, 1, 0, -1, 0, -1,
            0, 0, 1, 1, 1, 0, 0, -1, 1, 0, 0, 1,
            0, 0, -1, -1, 1, 0, 0, -1, -1, 0, 0, -1,
            0, 0, 1, 1, -1, 0, 0, 1, 1, 0, 0, -1,
            0, 0, -1, -1, -1, 0, 0, 1, -1, 0, 0, -1,
            0, 0, 1, 1, 1, 0, 0, -1, 1, 0, 0, 1,
            0, 0, -1, -1, 1, 0, 0, -1, -1, 0, 0, -1,
            0, 0, 1, 1, -1, 0, 0, 1, 1, 0, 0, -1,
            0, 0, -1, -1, -1, 0, 0, 1, -1, 0, 0, -1
        };

        /// <summary>
        /// Low quality blends linearly in the cell fraction, Medium uses SCurve3 and High SCurve5,
        /// whose zero slope at 0 and 1 keeps cell borders free of creases.
        /// </summary>
        internal static double GradientCoherentNoise3D(double x, double y, double z, long seed, QualityMode quality)
        {
            // Positive values truncate; zero and negatives step one below the truncation, so x =
            // -1.5 gives x0 = -2, x1 = -1 and a fraction of 0.5.
            var x0 = x > 0 ? (int)x : (int)x - 1;
            var x1 = x0 + 1;
            var y0 = y > 0 ? (int)y : (int)y - 1;
            var y1 = y0 + 1;
            var z0 = z > 0 ? (int)z : (int)z - 1;
            var z1 = z0 + 1;
            double xs = 0, ys = 0, zs = 0;
            // Any other quality value leaves all weights at 0, so only the (x0, y0, z0) corner's
            // contribution is returned.
            switch (quality)
            {
                case QualityMode.Low:
                    xs = x - x0;
                    ys = y - y0;
                    zs = z - z0;
                    break;
                case QualityMode.Medium:
                    xs = SCurve3(x - x0);
                    ys = SCurve3(y - y0);
                    zs = SCurve3(z - z0);
                    break;
                case QualityMode.High:
                    xs = SCurve5(x - x0);
                    ys = SCurve5(y - y0);
                    zs = SCurve5(z - z0);
                    break;
            }

            // Corners are blended along x in pairs, then along y, then along z; n is reused for
            // each pair's x1 corner.
            var n000 = GradientNoise3D(x, y, z, x0, y0, z0, seed);
            var n = GradientNoise3D(x, y, z, x1, y0, z0, seed);
            var ix0 = LinearInterpolate(n000, n, xs);
            var n010 = GradientNoise3D(x, y, z, x0, y1, z0, seed);
            n = GradientNoise3D(x, y, z, x1, y1, z0, seed);
            var ix1 = LinearInterpolate(n010, n, xs);
            var iy0 = LinearInterpolate(ix0, ix1, ys);
            var n001 = GradientNoise3D(x, y, z, x0, y0, z1, seed);
            n = GradientNoise3D(x, y, z, x1, y0, z1, seed);
            var ix2 = LinearInterpolate(n001, n, xs);
            var n011 = GradientNoise3D(x, y, z, x0, y1, z1, seed);
            n = GradientNoise3D(x, y, z, x1, y1, z1, seed);
            ix1 = LinearInterpolate(n011, n, xs);
            var iy1 = LinearInterpolate(ix2, ix1, ys);
            return LinearInterpolate(iy0, iy1, zs);
        }

        /// <summary>
        /// Hashes the integer corner and seed into a row of the table to pick a gradient, then
        /// returns its dot product with the offset from that corner, halved.
        /// </summary>
        internal static double GradientNoise3D(double fx, double fy, double fz, int ix, int iy, int iz, long seed)
        {
            // Coordinates and seed are mixed in 64-bit arithmetic, masked to 32 bits, then folded
            // by a shift-xor and cut to 0-255.
            var index = (long)1619 * ix + 31337 * iy + 6971 * iz + 1013 * seed & uint.MaxValue;
            index ^= index >> 8;
            index &= 255;
            // The table holds 288 values, so the index is reduced below 143; the largest, 142,
            // reads entries 284 to 286, still inside the table.
            index %= (Randoms.Length - 1) / 2;
            var gx = Randoms[index << 1];
            var gy = Randoms[index << 1 | 1];
            var gz = Randoms[(index << 1) + 2];
            // The gradient is projected onto the offset from the corner, so a corner contributes
            // zero at its own position.
            var dx = fx - ix;
            var dy = fy - iy;
            var dz = fz - iz;
            return (gx * dx + gy * dy + gz * dz) * 0.5;
        }

        internal static double CubicInterpolate(double n0, double n1, double n2, double n3, double t)
        {
            // Cubic through the four samples that equals n1 at t = 0 and n2 at t = 1; with samples
            // 0, 1, 2, 3 and t = 0.5 the result is 1.5.
            var p = n3 - n2 - (n0 - n1);
            var q = n0 - n1 - p;
            var r = n2 - n0;
            var s = n1;
            return p * t * t * t + q * t * t + r * t + s;
        }

        internal static float SampleBilinear(float[] data, int size, float x, float y, Fx.EdgeBehaviour edge)
        {
            // Casting truncates toward zero, and fx, fy are the leftover fractions that weight the
            // x1 and y1 neighbours.
            var x0 = (int)x;
            var y0 = (int)y;
            var x1 = x0 + 1;
            var y1 = y0 + 1;

            var fx = x - x0;
            var fy = y - y0;

            // Clamp pins every index to 0..size-1.
            if (edge == Fx.EdgeBehaviour.Clamp)
            {
                x0 = Math.Min(Math.Max(x0, 0), size - 1);
                y0 = Math.Min(Math.Max(y0, 0), size - 1);
                x1 = Math.Min(Math.Max(x1, 0), size - 1);
                y1 = Math.Min(Math.Max(y1, 0), size - 1);
            }
            else
            {
                // Any other edge mode mirrors: a negative index flips to its absolute value and
                // one at size or beyond reflects from the last cell, so with size 4 index 4 reads
                // 3 and index 5 reads 2.
                x0 = x0 < 0 ? -x0 : (x0 < size ? x0 : size - 1 + size - x0);
                x1 = x1 < 0 ? -x1 : (x1 < size ? x1 : size - 1 + size - x1);
                y0 = y0 < 0 ? -y0 : (y0 < size ? y0 : size - 1 + size - y0);
                y1 = y1 < 0 ? -y1 : (y1 < size ? y1 : size - 1 + size - y1);
            }

            // data is row-major with width size; each row is mixed along x by fx, then the two
            // rows by fy.
            return (data[size * y0 + x0] * (1 - fx) + data[size * y0 + x1] * fx) * (1 - fy) + (data[size * y1 + x0] * (1 - fx) + data[size * y1 + x1] * fx) * fy;
        }

        internal static double LinearInterpolate(double a, double b, double t)
        {
            return (1 - t) * a + t * b;
        }

        internal static float LinearInterpolateFloat(float a, float b, float t)
        {
            return (1f - t) * a + t * b;
        }

        internal static double WrapAngle(double angle)
        {
            // Brings an angle of magnitude π or more back by using the remainder against 2π.
            if (angle >= Math.PI || angle <= -Math.PI) return Math.IEEERemainder(angle, 2 * Math.PI);
            return angle;
        }

        internal static double SCurve3(double a)
        {
            // 3a² - 2a³, which keeps 0, 0.5 and 1 fixed and has zero slope at both ends.
            return Math.Pow(a, 2) * (3 - 2 * a);
        }

        internal static double SCurve5(double a)
        {
            var a3 = Math.Pow(a, 3);
            var a4 = a3 * a;
            var a5 = a4 * a;
            // 6a⁵ - 15a⁴ + 10a³; like SCurve3 it fixes 0, 0.5 and 1, and its second derivative is
            // also zero at the ends.
            return 6 * a5 - 15 * a4 + 10 * a3;
        }

        internal static double ValueNoise3D(int x, int y, int z, int seed)
        {
            // The integer hash can reach about 4.29e9, so it is scaled by half that range into [-1, 1].
            return 1 - IntValueNoise3D(x, y, z, seed) / ((double)uint.MaxValue / 2);
        }

        internal static long IntValueNoise3D(int x, int y, int z, int seed)
        {
            // Same coordinate and seed mixing as GradientNoise3D, masked to 32 bits before a
            // shift-xor fold.
            var n = (long)1619 * x + 31337 * y + 6971 * z + 1013 * seed & 4294967295;
            n = (n >> 8) ^ n;
            // The polynomial scramble is masked back to 32 bits, so the result lies in
            // 0..4,294,967,295 as ValueNoise3D expects.
            return (n * (n * n * 15731 + 789221) + 1376312589) & 4294967295;
        }

        public static int Clamp(this int value, int min, int max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        public static float Clamp01(this float value)
        {
            if (value < 0) return 0f;
            if (value > 1f) return 1f;
            return value;
        }

        public static double Clamp01(this double value)
        {
            if (value < 0) return 0;
            if (value > 1) return 1;
            return value;
        }

        public static double Clamp(this double value, double min = 0, double max = 1)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        public static double ToDegrees(this double fraction)
        {
            // Treats the value as a fraction of a full turn: 0.25 gives 90 degrees.
            return DegreesInCircle() * fraction;
        }

        public static double DegreesInCircle()
        {
            return 360;
        }

        /// <summary>
        /// Measured against local time and strict, so a time exactly five minutes old does not
        /// count as older.
        /// </summary>
        public static bool IsOlderThan(this DateTime time, int minutes = 5) => (DateTime.Now.Subtract(time).TotalMinutes) > minutes;

        internal static float[] Steps(float total, int count)
        {
            var ret = new float[count];
            // Evenly spaced values ending at total: Steps(10, 4) gives 2.5, 5, 7.5, 10; a count of
            // 0 returns an empty array because the loop never runs.
            var dif = total / count;
            for (var i = 0; i < count; i += 1) ret[i] = dif * (i + 1);
            return ret;
        }

        public static string QuoteIfHasLetters(this string text)
        {
            // Any Unicode letter triggers quoting, so "abc" gets quotes and "1.5" is returned
            // unchanged.
            if (text.Any(char.IsLetter)) return Quote(text);
            return text;
        }

        public static string Quote(this string text)
        {
            // Wraps the text in double quotes without escaping any quotes already inside it.
            return '"' + text + '"';
        }

        public static string RandomId(int length = 8)
        {
            // The "n" format gives 32 hex digits without hyphens, so length above 32 makes
            // Substring throw.
            return Guid.NewGuid().ToString(@"n").Substring(0, length);
        }

        public static string GetDescription(this Enum value)
        {
            // Finds the enum member by name; an undefined number or a combined flags value has no
            // such field and gets null, as does a member without a DescriptionAttribute.
            FieldInfo fieldInfo = value.GetType().GetField(value.ToString());

            if (fieldInfo == null)
                return null;

            if (!(fieldInfo.GetCustomAttribute(typeof(DescriptionAttribute)) is DescriptionAttribute descriptionAttribute))
                return null;

            return descriptionAttribute.Description;
        }

        public static string Truncate(this string text, int maxLength = 300)
        {
            // A negative limit counts as 0, giving an empty string for any non-empty text.
            var length = Math.Max(maxLength, 0);
            if (text.Length <= length) return text;
            return text.Substring(0, length);
        }

        public static string ToSanitizedString(this Exception exception) => StringExtensions.Sanitize(exception.ToString());

        internal static bool IsBlank(this string text)
        {
            return string.IsNullOrEmpty(text) || string.IsNullOrWhiteSpace(text);
        }

        internal static bool IsEmpty(this string text)
        {
            return string.IsNullOrEmpty(text);
        }

        internal static bool ArraysEqual(string[] first, string[] second)
        {
            // Compares element by element with ordinal string equality; a null array throws.
            if (first.Length != second.Length) return false;
            for (var i = 0; i < first.Length; i++)
                if (first[i] != second[i])
                    return false;
            return true;
        }

        internal static void LogError(this Exception exception, string message = "")
        {
            // The optional message is logged as its own entry before the sanitized exception text.
            if (!string.IsNullOrEmpty(message))
                Log.Error(message);

            Log.Error(StringExtensions.Sanitize(exception.ToString()));
        }

        public static bool IsAtLeast(this int value, int min) => value >= min;
    }
}
