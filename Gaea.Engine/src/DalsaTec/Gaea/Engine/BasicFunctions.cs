/*
 * Extension and helper methods used across the engine: array copies, case-insensitive string
 * tests, scalar conversions built from fixed factors such as 1/32768 and 1/255, a Vector<float>
 * broadcast, descending enum listing, clamping and an in-place seeded shuffle. None of them keeps
 * state; ShuffleWeak creates its own generator on each call.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Engine;

internal static class BasicFunctions
{
    internal static float[] Copy(this float[] a)
    {
        // Arrays over 1024 elements are copied with Clone, and smaller ones with a byte-level
        // BlockCopy sized by Buffer.ByteLength, so 3 floats copy 12 bytes. A null array throws
        // NullReferenceException at a.Length.
        if (a.Length > 1024)
        {
            return a.Clone() as float[];
        }

        var rtn = new float[a.Length];
        Buffer.BlockCopy(a, 0, rtn, 0, Buffer.ByteLength(a));
        return rtn;
    }

    internal static byte[] Copy(this byte[] a)
    {
        var rtn = new byte[a.Length];
        Buffer.BlockCopy(a, 0, rtn, 0, a.Length);
        return rtn;
    }

    internal static bool ContainsI(this string a, string b)
    {
        // An empty b is found at index 0, so it always yields true.
        return a.IndexOf(b, StringComparison.CurrentCultureIgnoreCase) > -1;
    }

    internal static bool EqualsI(this string a, string b)
    {
        return string.Equals(a, b, StringComparison.CurrentCultureIgnoreCase);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static bool IsTrue(this bool a)
    {
        return a == true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Resolution Res(this int a)
    {
        return new Resolution(a);
    }

    internal static string ToCrlf(this string[] a)
    {
        // Joins with Environment.NewLine, so the separator follows the running platform.
        return string.Join(Environment.NewLine, a.Select((s) => s));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int Sqrt(this int a)
    {
        return (int)Math.Sqrt(a);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int Squared(this int a)
    {
        // In an unchecked context, inputs above 46340 wrap.
        return a * a;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int Squared(this float a)
    {
        return (int)(a * a);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int NormalToInt(this int a)
    {
        // Divides by 32768 and truncates, so 40000 gives 1 and 32767 gives 0.
        return (int)(a / 32768.0f);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float Normal(this int a)
    {
        return a / 32768.0f;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float Inverse(this float a)
    {
        return 1.0f - a;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double NormalAngle(this double a)
    {
        // Multiplies by π/180, converting degrees to radians: 180 gives π.
        return a * 0.0174532925199433d;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float Divide255(this float a)
    {
        return a * 0.0039215686274509803921568627451f;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float FlipTerrace(this float a)
    {
        // Multiplies by 32768, then subtracts 1: 0.5 gives 16383.
        return a * 32768.0f - 1.0f;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float FlipTerrace16(this float a)
    {
        return (a + 1.0f) * 0.0039215686274509803921568627451f;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float Multiply7(this float a)
    {
        // Scales by 1/28 (0x1C), so 28 gives 1.
        return a * (1.0f / 0x1C);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int Divide3(this int a)
    {
        return a / 3;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float Multiply40Divide63(this float a)
    {
        return a * 0.6349206349206349206349206349206f;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector<float> ToVectorS(this float a)
    {
        return new Vector<float>(a);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float Multiply1250Divide1000(this float a)
    {
        return a * 1.25f;
    }

    public static byte ToByte(this bool a)
    {
        return (byte)(a.IsTrue() ? 1 : 0);
    }

    public static string Remove(this string a, string b)
    {
        // Removes every occurrence of b; an empty b makes string.Replace throw ArgumentException.
        return a.Replace(b, string.Empty);
    }

    public static T[] OrderEnum<T>() where T : Enum
    {
        // Lists T's values from the highest numeric value to the lowest; an underlying value
        // outside the int range makes Convert.ToInt32 throw OverflowException.
        return Enum.GetValues(typeof(T)).Cast<T>().OrderByDescending(a => Convert.ToInt32(a)).ToArray();
    }

    public static float Clamp01(this float a, float min = 0.0f, float max = 1.0f)
    {
        return MathF.Max(min, MathF.Min(max, a));
    }

    public static void ShuffleWeak<T>(this T[] a, int seed)
    {
        XorShift64Star rnd = new XorShift64Star(seed);
        var n = a.Length;
        // Fisher–Yates order: n runs from the last index down to 1, and each slot n swaps with the
        // index that rnd.NextInt(n + 1) draws; arrays of length 0 or 1 are left unchanged.
        while (n > 1)
        {
            n--;
            var i = rnd.NextInt(n + 1);
            var value = a[n];
            a[n] = a[i];
            a[i] = value;
        }
    }
}
