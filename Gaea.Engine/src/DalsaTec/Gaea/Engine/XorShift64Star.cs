/*
 * Provides small xorshift pseudo-random generators as mutable structs. Each call advances the
 * stored state with a fixed shift-and-XOR triple, then scrambles it with a constant multiply
 * before turning it into an int or a float. The 32-bit and 64-bit scalar variants differ in state
 * width. The Alt and 2 variants derive bounded ints by scaling a unit float instead of taking a
 * remainder. The Vector variants run one independent 32-bit generator per SIMD lane, and because
 * all of these are structs, a copy duplicates the state and then yields the same sequence as the
 * original.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

internal struct XorShift32
{
    private uint x;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static uint Advance(uint y)
    {
        // Shifts of 13, 17 and 5 form the 32-bit xorshift step; a zero state maps to zero forever,
        // which is why a zero seed is replaced below.
        y ^= y << 13;
        y ^= y >> 17;
        y ^= y << 5;
        return y;
    }

    internal XorShift32(int seed)
    {
        if (seed == 0)
        {
            x = 2463534242u;
            return;
        }
        x = unchecked((uint)seed);
    }

    public XorShift32()
    {
        // Only the low 32 bits of the local clock's tick count are kept.
        x = (uint)(System.DateTime.Now.Ticks);
    }

    internal int NextInt()
    {
        x = Advance(x);
        // The state is multiplied as a wrapping int, reduced by 1 and masked with 0x7FFFFFFF, so
        // the result always lies in 0..int.MaxValue.
        return unchecked((int)x * 1419247029 - 1) & 0x7FFFFFFF;
    }
    internal float NextUnitFloat()
    {
        x = Advance(x);
        return (float)unchecked((uint)((int)x * 1419247029 - 1)) * 2.32830618e-10f;
    }
    internal int NextInt(int maxValue)
    {
        x = Advance(x);
        // A remainder bounds the value, e.g. 10 % 3 = 1; a maxValue of 0 throws
        // DivideByZeroException.
        return (unchecked((int)x * 1419247029 - 1) & 0x7FFFFFFF) % maxValue;
    }

    internal int NextInt(int minValue, int maxValue)
    {
        x = Advance(x);
        // The result lies in [minValue, maxValue): with min 5, max 8 and a masked value of 10, the
        // result is 5 + 10 % 3 = 6.
        return minValue + (unchecked((int)x * 1419247029 - 1) & 0x7FFFFFFF) % (maxValue - minValue);
    }
    internal float NextFloat(float maxValue)
    {
        return NextUnitFloat() * maxValue;
    }
    internal float NextFloat(float minValue, float maxValue)
    {
        return minValue + NextUnitFloat() * (maxValue - minValue);
    }
}

namespace DalsaTec.Gaea.Engine
{
    public struct XorShift64Star
    {
        private ulong x;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static ulong Advance(ulong t)
        {
            // Shifts of 12, 25 and 27 form the 64-bit xorshift step.
            t ^= t >> 12;
            t ^= t << 25;
            t ^= t >> 27;
            return t;
        }

        internal XorShift64Star(int seed)
        {
            if (seed == 0)
            {
                // A zero seed would leave the state stuck at zero, so a fixed nonzero state is
                // used instead.
                x = 88172645463325252L;
                return;
            }
            // Casting through uint zero-extends, so a negative seed such as -1 becomes 0xFFFFFFFF
            // and the upper 32 state bits start at zero.
            x = unchecked((uint)seed);
        }
        public XorShift64Star()
        {
            x = (ulong)System.DateTime.Now.Ticks;
        }

        internal int NextInt()
        {
            x = Advance(x);
            // The wrapping 64-bit product is shifted right by 36 without sign extension, leaving
            // 28 bits, so results lie in 0..268435455.
            return (int)((long)x * 1181783497276652981L >>> 36);
        }
        internal int NextInt(int maxValue)
        {
            x = Advance(x);
            // Subtraction binds tighter than &, so the product minus 1 is masked to 31 bits before
            // the remainder is taken.
            return unchecked((int)((long)x * 1181783497276652981L - 1 & 0x7FFFFFFF)) % maxValue;
        }

        internal int NextInt(int minValue, int maxValue)
        {
            x = Advance(x);
            return minValue + (unchecked((int)((long)x * 1181783497276652981L - 1 & 0x7FFFFFFF)) % (maxValue - minValue));
        }

        internal float NextUnitFloat()
        {
            x = Advance(x);
            // Subtraction binds tighter than >>>, so the shift is 40 and the top 24 bits remain.
            // Multiplied by 2^-24, they give a float in [0, 1) in steps of 2^-24, and every step
            // is exactly representable.
            return (float)(x * 1181783497276652981L >>> 64 - 24) * 5.96046448e-8f;
        }
        internal float NextFloat(float maxValue)
        {
            return NextUnitFloat() * maxValue;
        }
        internal float NextFloat(float minValue, float maxValue)
        {
            return minValue + NextUnitFloat() * (maxValue - minValue);
        }
    }
}

internal struct VectorXorShift32
{
    private Vector<uint> v;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Vector<uint> Advance(Vector<uint> t)
    {
        t ^= Vector.ShiftLeft(t, 13);
        t ^= Vector.ShiftRightLogical(t, 17);
        t ^= Vector.ShiftLeft(t, 5);
        return t;
    }

    internal VectorXorShift32(Vector<int> seedVector)
    {
        // Lanes are seeded by reinterpreting the int bits with no zero replacement, so a lane
        // seeded with 0 stays 0.
        v = (Vector<uint>)seedVector;
    }

    internal Vector<int> NextInts()
    {
        v = Advance(v);
        return (Vector<int>)Vector.BitwiseAnd(v * 1419247029u - Vector<uint>.One, new Vector<uint>(0x7FFFFFFF));
        // Why subtract 1 in the conversion? Because INT_MAX+1 and the MASK can not be represented accurately as float (no step), causing the resulting value to round up and reach INT_MAX+1 which is also size.
    }

    internal Vector<float> NextUnitFloats()
    {
        v = Advance(v);
        // Each lane's scrambled 32-bit value is converted to float and scaled by about 2^-32 into
        // the unit range.
        return Vector.ConvertToSingle(v * 1419247029u - Vector<uint>.One) * 2.32830618e-10f;
    }
}

internal struct XorShift32Alt
{
    private uint x;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static uint Advance(uint y)
    {
        y ^= y << 13;
        y ^= y >> 17;
        y ^= y << 5;
        return y;
    }

    internal XorShift32Alt(int seed)
    {
        if (seed == 0)
        {
            x = 2463534242u;
            return;
        }
        x = unchecked((uint)seed);
    }
    public XorShift32Alt()
    {
        x = (uint)(System.DateTime.Now.Ticks);
    }

    internal int NextInt()
    {
        x = Advance(x);
        return unchecked((int)x * 1419247029 - 1) & 0x7FFFFFFF;
    }
    internal float NextUnitFloat()
    {
        x = Advance(x);
        return (float)unchecked((uint)((int)x * 1419247029 - 1)) * 2.32830618e-10f;
    }
    internal int NextInt(int maxValue)
    {
        // Truncating the scaled unit float bounds the value, e.g. 0.5 * 10 gives 5; a maxValue of
        // 0 yields 0 rather than throwing.
        return (int)(NextUnitFloat() * maxValue);
    }


    internal int NextInt(int minValue, int maxValue)
    {
        int Range = maxValue - minValue;
        float Divisor = NextUnitFloat();
        // The range times the unit float, truncated, is added to minValue: min 5, max 8 and a unit
        // value of 0.5 give 5 + (int)1.5 = 6.
        return minValue + (int)(Divisor * Range);
    }

    internal float NextFloat(float maxValue)
    {
        return NextUnitFloat() * maxValue;
    }
    internal float NextFloat(float minValue, float maxValue)
    {
        return minValue + NextUnitFloat() * (maxValue - minValue);
    }
}

namespace DalsaTec.Gaea.Engine
{
    public struct XorShift64Star2
    {
        private ulong x;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static ulong Advance(ulong t)
        {
            t ^= t >> 12;
            t ^= t << 25;
            t ^= t >> 27;
            return t;
        }


        internal XorShift64Star2(int seed)
        {
            if (seed == 0)
            {
                x = 88172645463325252L;
                return;
            }
            x = unchecked((uint)seed);
        }

        public XorShift64Star2()
        {
            x = (ulong)System.DateTime.Now.Ticks;
        }
        internal int NextInt()
        {
            x = Advance(x);
            return (int)((long)x * 1181783497276652981L >>> 36);
        }
        internal int NextInt(int maxValue)
        {
            // This uses the same float scaling as XorShift32Alt, but over the 24-bit unit float
            // drawn from the 64-bit state.
            return (int)(NextUnitFloat() * maxValue);
        }

        internal int NextInt(int minValue, int maxValue)
        {
            int Range = maxValue - minValue;
            float Divisor = NextUnitFloat();
            return minValue + (int)(Divisor * Range);
        }

        internal float NextUnitFloat()
        {
            x = Advance(x);
            return (float)(x * 1181783497276652981L >>> 64 - 24) * 5.96046448e-8f;
        }
        internal float NextFloat(float maxValue)
        {
            return NextUnitFloat() * maxValue;
        }
        internal float NextFloat(float minValue, float maxValue)
        {
            return minValue + NextUnitFloat() * (maxValue - minValue);
        }
    }
}

/// <summary>
/// Behaves exactly like VectorXorShift32, with the same step, scramble and conversions.
/// </summary>
internal struct VectorXorShift32Alt
{
    private Vector<uint> v;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Vector<uint> Advance(Vector<uint> t)
    {
        t ^= Vector.ShiftLeft(t, 13);
        t ^= Vector.ShiftRightLogical(t, 17);
        t ^= Vector.ShiftLeft(t, 5);
        return t;
    }

    internal VectorXorShift32Alt(Vector<int> seedVector)
    {
        v = (Vector<uint>)seedVector;
    }

    internal Vector<int> NextInts()
    {
        v = Advance(v);
        return (Vector<int>)Vector.BitwiseAnd(v * 1419247029u - Vector<uint>.One, new Vector<uint>(0x7FFFFFFF));
    }

    // Why subtract 1 in the conversion? Because INT_MAX+1 and the MASK can not be represented accurately as float (no step), causing the resulting value to round up and reach INT_MAX+1 which is also size.
    internal Vector<float> NextUnitFloats()
    {
        v = Advance(v);
        return Vector.ConvertToSingle(v * 1419247029u - Vector<uint>.One) * 2.32830618e-10f;
    }
}
