/*
 * Stores a signed 16.16 fixed-point number in one int, with the integer part in the high 16 bits
 * and the fraction in the low 16 bits in steps of 1/65536. Arithmetic works on that raw int and
 * widens to long for multiply and divide. Ints and floats convert to the type implicitly.
 */
using System;

namespace DalsaTec.Gaea.Engine.Processing
{
    public struct Fixed
    {
        private int Value;

        public Fixed(float floatValue)
        {
            // Truncates toward zero: 1.5 gives raw 98304, and -1.5 gives -98304.
            floatValue *= MaskFloat;
            Value      = (int)floatValue;
        }

        public Fixed(Fixed fixedValue) { Value = fixedValue.Value; }
        /// <summary>
        /// Integers outside -32768..32767 lose their high bits in the shift.
        /// </summary>
        public Fixed(int   intValue) { Value = intValue << Shift; }

        /// <summary>
        /// The arithmetic shift floors, so raw -98304 (-1.5) gives -2.
        /// </summary>
        public int Int { get => Value >> Shift; set => Value = value << Shift; }
        public int Raw { get => Value;                 set => Value = value; }

        public float Float { get => (float)Value / MaskFloat; set => Value = (int)(value * MaskFloat); }

        /// <summary>
        /// Reads only the low 16 bits, so -1.5 yields 0.5, which pairs with an Int of -2.
        /// </summary>
        public float Fraction => (Value & MaskFraction) * MaskUfFraction;

        private const int   MaskFraction   = 0xFFFF;
        private const float MaskUfFraction = 1f / 65536f;

        /// <summary>
        /// Static initializers run in textual order, so these must stay above One, Zero and Half,
        /// whose constructors read Shift and MaskFloat.
        /// </summary>
        private static int   Shift     = 16;
        private static int   MaskInt   = 1 << Shift;
        private static float MaskFloat = MaskInt;

        public static Fixed One  = 1;
        public static Fixed Zero = 0;

        public static Fixed Half = 0.5f; //0.5

        /// <summary>
        /// Interlocked.Add updates the Value of the variable this is called on and returns the sum;
        /// called on a struct copy, it leaves the original storage unchanged.
        /// </summary>
        public Fixed AtomicAdd(Fixed a) { var ret = new Fixed(); ret.Value = System.Threading.Interlocked.Add(ref Value, a.Value); return ret; }

        public static Fixed operator +(Fixed a) { return a; }
        public static Fixed operator -(Fixed a) { return new Fixed { Value = -a.Value }; }

        /// <summary>
        /// Widening to long keeps the product from overflowing before the shift: 1.5*2 gives
        /// 98304*131072 &gt;&gt; 16 = 196608, which is 3.0.
        /// </summary>
        public static Fixed operator *(Fixed a, Fixed b) { return new Fixed { Value = (int)(((long)a.Value * b.Value) >> Shift) }; }
        /// <summary>
        /// Shifting the dividend left as a long keeps 16 fraction bits in the quotient; a zero
        /// divisor throws DivideByZeroException.
        /// </summary>
        public static Fixed operator /(Fixed a, Fixed b) { return new Fixed { Value = (int)(((long)a.Value << Shift) / b.Value) }; }

        public static Fixed operator +(Fixed a,   Fixed b) { return new Fixed { Value = a.Value + b.Value }; }
        public static Fixed operator +(int a,     Fixed b) { return new Fixed(a) + b; }
        public static Fixed operator +(Fixed a,   int b) { return new Fixed(b) + a; }

        public static Fixed operator -(Fixed a, Fixed b) { return new Fixed { Value = a.Value - b.Value }; }
        public static Fixed operator -(int a,   Fixed b) { return new Fixed(a) - b; }
        public static Fixed operator -(Fixed a, int b)   { return a - new Fixed(b); }

        public static bool operator ==(Fixed a, Fixed b) { return a.Value == b.Value; }
        public static bool operator !=(Fixed a, Fixed b) { return a.Value == b.Value ? false : true; }

        public static bool operator >(Fixed a, Fixed b) { return a.Value > b.Value; }
        public static bool operator <(Fixed a, Fixed b) { return a.Value < b.Value; }

        public static bool operator <=(Fixed a, Fixed b) { return a.Value > b.Value ? false : true; }
        public static bool operator >=(Fixed a, Fixed b) { return a.Value < b.Value ? false : true; }

        public static implicit operator Fixed(int   a) { return new Fixed(a); }
        public static explicit operator int(Fixed   a) { return a.Int; }
        public static implicit operator Fixed(float a) { return new Fixed(a); }
        public static implicit operator float(Fixed a) { return a.Float; }
    }
}
