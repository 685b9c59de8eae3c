/*
 * Seeded pseudo-random generators built on the 13/17/5 xorshift32 step; each draw advances the
 * state and then scrambles it by multiplying by 2147483647 and subtracting 1. The scalar structs
 * give non-negative ints, floats from 0 to 1 and bounded values, and the Vector structs run one
 * independent generator per lane. The two scalar structs differ only in how they form bounded
 * draws: one takes the modulo of an int draw, the other scales a float draw.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

namespace DalsaTec.Gaea.Engine;

internal struct XorShift32Star
{
    private uint value;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static uint NextValue(uint a)
    {
        // The xorshift step maps 0 to 0, so a zero state would repeat forever.
        a ^= a << 13;
        a ^= a >> 17;
        a ^= a << 5;
        return a;
    }

    internal XorShift32Star(int seed)
    {
        // Seed 0 takes PublicVars.RandomSeed instead of a zero state.
        if (seed == 0)
        {
            value = PublicVars.RandomSeed;
            return;
        }
        value = (uint)seed;
    }
    public XorShift32Star()
    {
        // Only the low 32 bits of the tick count are kept.
        value = (uint)DateTime.Now.Ticks;
    }

    internal int NextInt()
    {
        value = NextValue(value);
        // Masking with 0x7fffffff clears the sign bit, giving 0 to int.MaxValue.
        return (int)((value * 2147483647) - 1 & 0x7fffffff);
    }

    internal float NextFloat()
    {
        value = NextValue(value);
        // The scrambled uint times 1/uint.MaxValue gives a float from 0 to about 1.
        return (uint)((value * 2147483647) - 1) * (1.0f / uint.MaxValue);
    }

    internal int NextBounded(int a)
    {
        value = NextValue(value);
        // Modulo of a non-negative draw: for positive a the result is 0 to a - 1, and an a of 0
        // throws DivideByZeroException.
        return (int)((value * 2147483647) - 1 & 0x7fffffff) % a;
    }
    internal int NextBoundedMinMax(int min, int max)
    {
        value = NextValue(value);
        // Gives min to max - 1; a max equal to min divides by zero.
        return min + (int)((value * 2147483647) - 1 & 0x7fffffff) % (max - min);
    }
    internal float NextFloat(float max) => NextFloat() * max;

    internal float NextFloatMinMax(float min, float max) => min + NextFloat() * (max - min);
}
internal struct XorShift32StarVector
{
    private Vector<uint> value;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Vector<uint> NextVector(Vector<uint> a)
    {
        a ^= Vector.ShiftLeft(a, 13);
        a ^= Vector.ShiftRightLogical(a, 17);
        a ^= Vector.ShiftLeft(a, 5);
        return a;
    }

    /// <summary>
    /// Each lane seeds its own generator; the state of a lane seeded with 0 stays 0.
    /// </summary>
    internal XorShift32StarVector(Vector<int> seed)
    {
        value = Vector.AsVectorUInt32(seed);
    }
    internal Vector<int> NextInt()
    {
        value = NextVector(value);
        return Vector.AsVectorInt32(Vector.BitwiseAnd(value * 2147483647 - Vector<uint>.One, new Vector<uint>(0x7fffffff)));
    }

    internal Vector<float> NextFloat()
    {
        value = NextVector(value);
        return Vector.ConvertToSingle(value * 2147483647 - Vector<uint>.One) * (1.0f / uint.MaxValue);
    }
}
internal struct XorShift32Star2
{
    private uint value;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static uint NextValue(uint a)
    {
        a ^= a << 13;
        a ^= a >> 17;
        a ^= a << 5;
        return a;
    }

    internal XorShift32Star2(int seed)
    {
        if (seed == 0)
        {
            value = PublicVars.RandomSeed;
            return;
        }
        value = (uint)seed;
    }
    public XorShift32Star2()
    {
        value = (uint)DateTime.Now.Ticks;
    }

    internal int NextInt()
    {
        value = NextValue(value);
        return (int)((value * 2147483647) - 1 & 0x7fffffff);
    }

    internal float NextFloat()
    {
        value = NextValue(value);
        return (uint)((value * 2147483647) - 1) * (1.0f / uint.MaxValue);
    }

    internal int NextBounded(int a) => (int)(NextFloat() * a);
    /// <summary>
    /// Scales a float draw instead of taking a modulo: a draw of 0.5 with min 10 and max 20 gives
    /// 10 + 5 = 15.
    /// </summary>
    internal int NextBoundedMinMax(int min, int max)
    {
        var s = max - min;
        var n = NextFloat();
        return min + (int)(n * s);
    }

    internal float NextFloat(float max) => NextFloat() * max;

    internal float NextFloatMinMax(float min, float max) => min + NextFloat() * (max - min);
}
internal struct XorShift32StarVector2
{
    private Vector<uint> value;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Vector<uint> NextVector(Vector<uint> a)
    {
        a ^= Vector.ShiftLeft(a, 13);
        a ^= Vector.ShiftRightLogical(a, 17);
        a ^= Vector.ShiftLeft(a, 5);
        return a;
    }

    internal XorShift32StarVector2(Vector<int> seed)
    {
        value = Vector.AsVectorUInt32(seed);
    }
    internal Vector<int> NextInt()
    {
        value = NextVector(value);
        return Vector.AsVectorInt32(Vector.BitwiseAnd(value * 2147483647 - Vector<uint>.One, new Vector<uint>(0x7fffffff)));
    }

    internal Vector<float> NextFloat()
    {
        value = NextVector(value);
        return Vector.ConvertToSingle(value * 2147483647 - Vector<uint>.One) * (1.0f / uint.MaxValue);
    }
}
