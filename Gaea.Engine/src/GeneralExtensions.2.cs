/*
 * Extension helpers used across the engine: array copies, culture-aware case-insensitive text
 * tests, small arithmetic conversions and a seeded shuffle. Most of the arithmetic helpers take
 * their factors and offsets from ResourceArrays, so their results depend on those entries. The
 * shuffle creates its own generator instead of using Global.Random.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using DalsaTec.Gaea.Engine;

internal static class GeneralExtensions
{
    internal static float[] CloneArray(this float[] source)
    {
        // Arrays longer than the resource threshold use Array.Clone; shorter ones are allocated
        // and copied with Buffer.BlockCopy.
        if (source.Length > ResourceArrays.GetInt32(6))
            return source.Clone() as float[];
        var t = new float[source.Length];
        // BlockCopy counts bytes, not elements, so Buffer.ByteLength gives the size: 10 floats
        // copy 40 bytes.
        Buffer.BlockCopy(source, ResourceArrays.GetInt32(1), t, ResourceArrays.GetInt32(1), Buffer.ByteLength(source));
        return t;
    }

    internal static byte[] CloneArray(this byte[] source)
    {
        var t = new byte[source.Length];
        Buffer.BlockCopy(source, ResourceArrays.GetInt32(1), t, ResourceArrays.GetInt32(1), source.Length);
        return t;
    }

    /// <summary>
    /// Copies source.Length bytes from source.Data into a new PoolArray of the same length; for
    /// bytes, elements and bytes are the same count.
    /// </summary>
    internal static PoolArray<byte> CloneArray(this PoolArray<byte> source)
    {
        var t = new PoolArray<byte>(source.Length);
        Buffer.BlockCopy(source.Data, ResourceArrays.GetInt32(1), t.Data, ResourceArrays.GetInt32(1), source.Length);
        return t;
    }

    /// <summary>
    /// A null text returns false, but a null search makes IndexOf throw. The comparison uses the
    /// current culture and ignores case.
    /// </summary>
    internal static bool ContainsText(this string text, string search) => text != null && text.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) > -1;
    /// <summary>
    /// The static string.Equals accepts nulls: two nulls are equal, and null against any string is
    /// not.
    /// </summary>
    internal static bool EqualsText(this string text, string other) => string.Equals(text, other, StringComparison.CurrentCultureIgnoreCase);
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static bool IsTrue(this bool value) => (value ? 1 : 0) == ResourceArrays.GetInt32(1);
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Resolution ToResolution(this int value) => new(value);
    internal static string JoinLines(this string[] lines) => string.Join(Environment.NewLine, lines.Select(line => line));
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int SquareRoot(this int value) => (int) Math.Sqrt(value);
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int Square(this int value) => value * value;
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int SquareToInt(this float value) => (int) (value * value);
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int DivideToInt(this int value) => (int) (value / ResourceArrays.GetSingle(0));
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float DivideToFloat(this int value) => value / ResourceArrays.GetSingle(0);
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float OneMinus(this float value) => ResourceArrays.GetSingle(1) - value;
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double ScaleDouble(this double value) => value * ResourceArrays.GetDouble(0);
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float Scale(this float value) => value * ResourceArrays.GetSingle(2);
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float ScaleAndOffset(this float value) => value * ResourceArrays.GetSingle(0) - ResourceArrays.GetSingle(1);
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float OffsetAndScale(this float value) => (value + ResourceArrays.GetSingle(1)) * ResourceArrays.GetSingle(2);
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float ScaleByThree(this float value) => value * ResourceArrays.GetSingle(3);
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int DivideByFour(this int value) => value / ResourceArrays.GetInt32(4);
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float ScaleByFour(this float value) => value * ResourceArrays.GetSingle(4);
    /// <summary>
    /// Broadcasts the value into every lane; the lane count is Vector&lt;float&gt;.Count, which
    /// depends on the hardware.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector<float> ToVector(this float value) => new(value);
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float ScaleByFive(this float value) => value * ResourceArrays.GetSingle(5);
    /// <summary>
    /// The product is cast directly, without clamping to 0–255.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static byte ToScaledByte(this float value) => (byte) (value * ResourceArrays.GetSingle(6));
    public static byte ToByte(this bool value) => (byte) (value ? ResourceArrays.GetInt32(25) : ResourceArrays.GetInt32(1));
    /// <summary>
    /// string.Replace removes every occurrence and throws if remove is null or empty.
    /// </summary>
    public static string RemoveText(this string text, string remove) => text.Replace(remove, string.Empty);
    /// <summary>
    /// Removals apply in argument order and can create new matches: "aXbb" with ("X","ab") ends as
    /// "b", but with ("ab","X") it ends as "abb".
    /// </summary>
    public static string RemoveAll(this string text, params string[] values)
    {
        foreach (var t in values)
            text = text.Replace(t, string.Empty);
        return text;
    }
    /// <summary>
    /// Convert.ToInt32 throws for enum values outside int range. OrderByDescending is stable, so
    /// aliases with equal values keep their GetValues order.
    /// </summary>
    public static T[] GetEnumValuesDescending<T>() where T : Enum => Enum.GetValues(typeof (T)).Cast<T>().OrderByDescending(value => Convert.ToInt32(value)).ToArray();
    /// <summary>
    /// Applies Min then Max: 1.5 gives 1, and -0.2 gives 0. If min exceeds max, the result is min.
    /// </summary>
    public static float Clamp(this float f, float min = 0, float max = 1f) => MathF.Max(min, MathF.Min(max, f));
    
    /// <summary>
    /// Walks index i down from the array length, swapping element i with a position j drawn up to
    /// i. The generator is rebuilt from seed on every call and shares no state with Global.Random.
    /// </summary>
    public static void Shuffle<T>(this T[] array, int seed)
    {
        var r = new XorShift64Star(seed);
        for (var i = array.Length; i > ResourceArrays.GetInt32(0);)
        {
            i -= ResourceArrays.GetInt32(0);
            var j = r.NextInt(i + ResourceArrays.GetInt32(0));
            (array[j], array[i]) = (array[i], array[j]);
        }
    }
}
