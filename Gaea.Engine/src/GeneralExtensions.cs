/*
 * Provides small helpers used across the engine: scaling between elevation (-1 to 1), normalized
 * (0 to 1), 16-bit (0 to 65535) and 8-bit (0 to 255) ranges, array copies, case-insensitive string
 * checks, enum listing and a seeded in-place shuffle. Nearly every member is a single expression
 * marked for aggressive inlining, and none of them keeps state. The conversions chain together: an
 * elevation of 0 goes through OffsetScale to 0.5 and through ScaleAlt to 32767.5, which is left
 * unrounded as a float. The only other engine types involved are Resolution, PoolArray and the
 * XorShift64Star generator that drives Shuffle.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using DalsaTec.Gaea.Engine;

/// <summary>
/// The class is internal and declared outside any namespace, so its extensions can be used anywhere
/// in this assembly without a using directive.
/// </summary>
internal static class GeneralExtensions
{
    /// <summary>
    /// The result is truncated toward zero, so 10.Sqrt() gives 3 and only perfect squares come back
    /// unchanged through Square.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int Sqrt(this int value) => (int)Math.Sqrt(value);

    /// <summary>
    /// Extension method to return value squared
    /// </summary>
    /// <param name="value">Value to square</param>
    /// <returns>Squared value</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int Square(this int value) => value * value;

    /// <summary>
    /// Extension method to return value squared
    /// </summary>
    /// <param name="value">Value to square</param>
    /// <returns>Squared value</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int SquareToInt(this float value) => (int)(value * value);

    /// <summary>
    /// Extension method to return value halved
    /// </summary>
    /// <param name="value">Value to halve</param>
    /// <returns></returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int ScaleToInt(this int value) => (int)(value / 2.0f);

    /// <summary>
    /// Extension method to return value halved
    /// </summary>
    /// <param name="value">Value to halve</param>
    /// <returns></returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float ToFloatUnit(this int value) => value / 2.0f;

    /// <summary>
    /// Extension method to return the opposite value
    /// </summary>
    /// <param name="value">Value to return inverse of</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float Invert(this float value) => 1 - value;

    /// <summary>
    /// Converts radians to degrees
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double ScaleDouble(this double radians) => radians * (180.0 / Math.PI);


    /// <summary>
    /// Extension method to return value halved
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float ScaleFloat(this float value) => value * 0.5f;

    /// <summary>
    /// Converts ratio to elevation, for example 1 would be 1, 0.5f would be 0.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float ScaleOffset(this float ratio) => ratio * 2.0f - 1.0f;

    /// <summary>
    /// Converts elevation to a ratio (elevation normalized), for example -1 would be 0, 0 would be 0.5f
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float OffsetScale(this float elevation) => (elevation + 1f) * 0.5f;

    /// <summary>
    /// Converts a UShort value to a normalized float.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float ScaleBy(this float ushortValue) => ushortValue * (1f / ushort.MaxValue);

    /// <summary>
    /// Divides the value by 32768.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int DivideInt(this int normalized) => normalized / 32768;

    /// <summary>
    /// Converts a Normalized float to a UShort, for example value of 1 would be full white
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float ScaleAlt(this float normalized) => normalized * 65535;

    /// <summary>
    /// Creates a vector of the same value
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector<float> ToVector(this float value) => new(value);

    /// <summary>
    /// Converts normalized float value to 0-255 scale
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]

    public static float ScaleAgain(this float value) => value * 255f;

    /// <summary>
    /// Converts normalized float value to 0-255 scale
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]

    public static byte ToByte(this float value) => (byte)(value * 255f);
    /// <summary>
    /// Maps true to 1 and false to 0, not to 255, so the result works as a flag rather than as a
    /// full 8-bit intensity like ToByte(1f).
    /// </summary>
    public static byte BoolToByte(this bool value)
    {
        return (byte)(value ? 1 : 0);
    }

    /// <summary>
    /// Min is applied before Max, so the result is min whenever min exceeds max; with the default 0
    /// to 1 range, 1.5f gives 1 and -0.2f gives 0.
    /// </summary>
    public static float Clamp(this float value, float min = 0f, float max = 1f) => MathF.Max(min, MathF.Min(max, value));

    /// <summary>
    /// Fast copy
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float[] CopyFloats(this float[] array)
    {
        // Arrays longer than 128 elements are cloned and shorter ones are block-copied; both paths
        // return a new array of the same length whose contents are independent of the source.
        if (array.Length > 128)
        {
            // Fast copy
            return array.Clone() as float[];
        }
        else
        {
            float[] copy = new float[array.Length];
            // Buffer.ByteLength counts bytes rather than elements, so a 10-float array copies 40
            // bytes.
            Buffer.BlockCopy(array, 0, copy, 0, Buffer.ByteLength(array));
            return copy;
        }
    }

    /// <summary>
    /// Fast copy
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static byte[] CopyBytes(this byte[] array)
    {
        byte[] copy = new byte[array.Length];
        // Each element is one byte, so array.Length is also the byte count BlockCopy needs.
        Buffer.BlockCopy(array, 0, copy, 0, array.Length);
        return copy;
    }

    /// <summary>
    /// Fast copy
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static PoolArray<byte> CopyPoolBytes(this PoolArray<byte> array)
    {
        PoolArray<byte> copy = new PoolArray<byte>(array.Length);
        // Copies exactly Length bytes from one Data buffer to the other, which equals Length
        // elements because the element type is byte.
        Buffer.BlockCopy(array.Data, 0, copy.Data, 0, array.Length);
        return copy;
    }

    /// <summary>
    /// A null value returns false instead of throwing, and an empty searchString matches at index
    /// 0, so every non-null value contains it.
    /// </summary>
    public static bool ContainsText(this string value, string searchString) =>
        value != null && value.IndexOf(searchString, StringComparison.CurrentCultureIgnoreCase) > -1;

    /// <summary>
    /// Case Insensitive String.Equal with StringComparison.CurrentCultureIgnoreCase
    /// </summary>
    public static bool EqualsText(this string str, string compareStr) =>
        string.Equals(str, compareStr, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>
    /// Returns the inverse of the condition.
    /// </summary>
    /// <param name="condition">Value to return inverse of</param>
    /// <returns></returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsTrue(this bool condition) => condition == false;

    /// <summary>
    /// Returns Resolution from an int
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Resolution ToResolution(this int value) => new(value);

    /// <summary>
    /// Joins the lines with the environment's newline.
    /// </summary>
    public static string JoinLines(this string[] lines) =>
        string.Join(Environment.NewLine, lines.Select(line => line));

    /// <summary>
    /// Removes every occurrence of the text.
    /// </summary>
    public static string RemoveText(this string value, string text) => value.Replace(text, string.Empty);

    /// <summary>
    /// Removes every occurrence of each of the texts.
    /// </summary>
    public static string RemoveAll(this string value, params string[] texts)
    {
        // Replacements run in the given order, one pass each, so order matters: "aab" with ("ab",
        // "b") becomes "a", but with ("b", "ab") it becomes "aa"; a removal can also create a new
        // match, as "aabb" minus "ab" leaves "ab".
        foreach (string text in texts)
        {
            value = value.Replace(text, string.Empty);
        }

        return value;
    }

    /// <summary>
    /// Returns the values of an enum, ordered from highest to lowest.
    /// </summary>
    public static T[] GetValuesDescending<T>() where T : Enum =>
        Enum.GetValues(typeof(T)).Cast<T>().OrderByDescending(item => Convert.ToInt32(item)).ToArray();

    /// <summary>
    /// Shuffles the array in place using the given seed.
    /// </summary>
    public static void Shuffle<T>(this T[] array, int seed)
    {
        // A new generator is built from the seed on every call instead of using Global.Random, so
        // shuffling neither advances nor reads the shared generator.
        XorShift64Star random = new XorShift64Star(seed);
        int n = array.Length;
        // Walks n from the last index down to 1 and swaps slot n with an index drawn by NextInt(n
        // + 1); a 3-element array gets two swaps, at n = 2 and n = 1, and arrays of length 0 or 1
        // are left untouched.
        while (n > 1)
        {
            n--;
            int k = random.NextInt(n + 1);
            (array[k], array[n]) = (array[n], array[k]);
        }
    }
}
