/*
 * Blurs a square heightfield by repeated box filtering with a fractional radius. Blur copies the
 * input into h0. Each XPass then slides a box window along every row of h0 in parallel and writes
 * the results down a column of h1, so the image comes out transposed before the buffers swap. Two
 * passes per iteration therefore filter rows and then columns, and the orientation is restored.
 * The running window sum is kept in the nested Fixed64 type, so a value added when a pixel enters
 * the window and the same value subtracted when it leaves cancel exactly.
 */
using System;
using System.Threading.Tasks;

namespace DalsaTec.Gaea.Engine.Processing
{
    internal class BGBlurI64
    {
        private int _resolution;

        private int _radius;

        /// <summary>
        /// _radius is the whole part of the radius, and fract is the weight given to the pixel just
        /// beyond each end of the window.
        /// </summary>
        private float fract;

        private float supplement;

        private Fixed64 f64fract;

        private Fixed64 f64supplement;

        /// <summary>
        /// XPass reads h0, writes h1, then swaps them, so after each pass h0 holds the latest
        /// result. These fields hold per-call state, so an instance should run one Blur at a time.
        /// </summary>
        private float[]? h0;

        private float[]? h1;

        /// <summary>
        /// iteration counts row-and-column pairs, and zero returns an unchanged copy of h. Each
        /// iteration swaps the buffers twice, so the returned array is always the clone made from
        /// h.
        /// </summary>
        public float[] Blur(float[] h, int resolution, float radius, int iteration = 5)
        {
            this.h0 = h.Clone() as float[];
            this.h1 = new float[resolution * resolution];

            this._resolution = resolution;
            this._radius = (int)radius;

            // Example: a radius of 2.25 gives _radius 2 and fract 0.25, so the window weights run
            // 0.25, then five pixels at 1, then 0.25.
            fract = radius - _radius;
            supplement = 1 - fract;

            this.f64fract = fract;
            this.f64supplement = Fixed64.One - f64fract;

            // Both calls are needed, because a single pass leaves the image transposed.
            for (int _ = 0; _ < iteration; _++)
            {
                this.XPass();
                this.XPass();
            }

            this.h1 = null!;

            return this.h0!;
        }

        private void XPass()
        {
            // The weights add up to 2*_radius + 1 full pixels plus fract at each end. For a radius
            // of 2.25 that is 5.5, so each output is the weighted sum divided by 5.5.
            double weightSumInv = 1.0 / (_radius + _radius + fract + fract + 1.0);

            // Each task reads only row begin of h0 and writes only column begin of h1, so no two
            // tasks touch the same element.
            System.Threading.Tasks.Parallel.For(0, this._resolution, begin =>
            {
                int index = begin * this._resolution;

                Fixed64 tempDown = h0![index];

                Fixed64 tempCurrent;

                // The sum starts as the window centred one pixel left of the row, with positions
                // before 0 clamped to h0[index]. That is _radius + 1 full copies plus one fract
                // copy of the edge value, pixels 0 to _radius - 1 at full weight, and pixel
                // _radius at weight fract.
                Fixed64 filteredPixel =
                    (_radius + 1 + this.f64fract) * tempDown;

                for (int i = 0; i < this._radius; i++)
                    filteredPixel += (Fixed64)h0[index + i];
                // tempCurrent is the fract-weighted pixel at the right end of the window, and
                // tempDown is the pixel at its left end.
                tempCurrent = h0[index + _radius];

                filteredPixel += tempCurrent * this.f64fract;

                int targetIndex = begin;

                int rightPointer = index + this._radius + 1;

                // For outputs 0 to _radius, both the leaving pixel and the shrinking left pixel
                // are the clamped edge value. Their fract and supplement parts together remove one
                // whole tempDown. rightPointer reaches index + 2*_radius + 1 here, so rows are
                // expected to be longer than 2*_radius + 1.
                for (int x = 0; x < this._radius + 1; x++)
                {
                    filteredPixel -= tempDown;
                    // Moving right by one pixel, the old right end rises from fract to full weight
                    // by adding its supplement part, and the next pixel joins at weight fract.
                    filteredPixel += tempCurrent * this.f64supplement;

                    tempCurrent = h0[rightPointer];
                    rightPointer += 1;

                    filteredPixel += tempCurrent * this.f64fract;

                    // targetIndex steps by _resolution, so results run down column begin, which
                    // transposes the output.
                    h1![targetIndex] = (float)(filteredPixel.DoubleValue * weightSumInv);
                    targetIndex += _resolution;
                }

                int leftPointer = index;
                // leftPointer starts at the row's first pixel, which is the left pixel that drops
                // from full to fract weight when the centre reaches _radius + 1.
                for (int x = this._radius + 1; x < this._resolution - this._radius - 1; x++)
                {
                    // The old left end is removed at fract weight, then the next left pixel is
                    // reduced from full to fract weight by subtracting its supplement part.
                    filteredPixel -= tempDown * this.f64fract;

                    tempDown = h0[leftPointer];
                    leftPointer += 1;

                    filteredPixel -= tempDown * this.f64supplement;

                    filteredPixel += tempCurrent * this.f64supplement;

                    tempCurrent = h0[rightPointer];
                    rightPointer += 1;

                    filteredPixel += tempCurrent * this.f64fract;

                    h1![targetIndex] = (float)(filteredPixel.DoubleValue * weightSumInv);
                    targetIndex += _resolution;
                }

                // Beyond the last pixel, the right end is clamped to the row's final value.
                float backPadding = h0[index + this._resolution - 1];

                // leftPointer keeps advancing through real pixels, and only the right side is
                // padded.
                for (int x = this._resolution - this._radius - 1; x < this._resolution; x++)
                {
                    filteredPixel -= tempDown * this.f64fract;

                    tempDown = h0[leftPointer];
                    leftPointer += 1;

                    filteredPixel -= tempDown * this.f64supplement;

                    filteredPixel += tempCurrent * this.f64supplement;

                    tempCurrent = backPadding;
                    filteredPixel += tempCurrent * this.f64fract;

                    h1![targetIndex] = (float)(filteredPixel.DoubleValue * weightSumInv);
                    targetIndex += _resolution;
                }
            });

            (h0, h1) = (h1!, h0!);
        }

        /// <summary>
        /// Signed fixed-point number whose value is the raw long divided by 2^33, which leaves
        /// about 30 integer bits. A default-initialised Fixed64 equals Zero.
        /// </summary>
        private struct Fixed64
        {
            /// <summary>
            /// The &amp; 63 mask on every shift matches the mask C# already applies to long shift
            /// counts. Static initializers run in declaration order, so pointPosition and the
            /// scales below must stay above One, Zero and Half, which depend on them.
            /// </summary>
            private static int pointPosition = 33;

            /// <summary>
            /// iOne is the raw encoding of 1.0, which is 2^33.
            /// </summary>
            private static long iOne = 1L << (pointPosition & 63);

            private static float fOne = iOne;

            private static double dOne = iOne;

            private long value;

            /// <summary>
            /// Float and double inputs are scaled by 2^33 and truncated toward zero, so 0.25
            /// becomes raw 2^31.
            /// </summary>
            private Fixed64(float number)
            {
                this.value = (long)(number * dOne);
            }

            private Fixed64(double number)
            {
                number *= dOne;
                this.value = (long)number;
            }

            private Fixed64(Fixed64 other)
            {
                this.value = other.value;
            }

            /// <summary>
            /// A whole number is shifted into the integer bits, so new Fixed64(3L) means 3.0 and
            /// not raw 3.
            /// </summary>
            private Fixed64(long number)
            {
                this.value = number << (pointPosition & 63);
            }

            public static Fixed64 One = new Fixed64(1L);

            /// <summary>
            /// The arithmetic right shift rounds toward negative infinity, so -1.5 reads as -2.
            /// </summary>
            public long IntegerValue
            {
                get
                {
                    return this.value >> (pointPosition & 63);
                }
                set
                {
                    this.value = value << (pointPosition & 63);
                }
            }

            public long RawValue
            {
                get
                {
                    return this.value;
                }
                set
                {
                    this.value = value;
                }
            }

            public float FloatValue
            {
                get
                {
                    return (float)(value / dOne);
                }
                set
                {
                    this.value = (long)(value * dOne);
                }
            }

            public double DoubleValue
            {
                get
                {
                    return value / dOne;
                }
                set
                {
                    this.value = (long)(value * dOne);
                }
            }

            public static Fixed64 Zero = new Fixed64(0L);

            public static Fixed64 Half = new Fixed64(0.5f);

            public static Fixed64 operator +(Fixed64 operand)
            {
                return operand;
            }

            public static Fixed64 operator -(Fixed64 operand)
            {
                Fixed64 result;
                result.value = -operand.value;
                return result;
            }

            public static Fixed64 operator *(Fixed64 left, Fixed64 right)
            {
                Fixed64 result;
                // The raw product is formed at full 128-bit width before shifting, so only a
                // result outside the roughly 30 integer bits is lost.
                result.value = (long)((Int128)left.value * right.value >> (pointPosition & 63));
                return result;
            }

            public static Fixed64 operator /(Fixed64 left, Fixed64 right)
            {
                Fixed64 result;
                // The dividend is shifted up first so that the quotient keeps 33 fraction bits.
                result.value = (left.value << (pointPosition & 63)) / right.value;
                return result;
            }

            public static Fixed64 operator +(Fixed64 left, Fixed64 right)
            {
                Fixed64 result;
                result.value = left.value + right.value;
                return result;
            }

            /// <summary>
            /// A long operand is converted to a whole-number Fixed64 before raw addition.
            /// </summary>
            public static Fixed64 operator +(long left, Fixed64 right)
            {
                return new Fixed64(left) + right;
            }

            public static Fixed64 operator +(Fixed64 left, long right)
            {
                Fixed64 converted = new Fixed64(right);
                return converted + left;
            }

            public static Fixed64 operator -(Fixed64 left, Fixed64 right)
            {
                Fixed64 result;
                result.value = left.value - right.value;
                return result;
            }

            public static Fixed64 operator -(long left, Fixed64 right)
            {
                return new Fixed64(left) - right;
            }

            public static Fixed64 operator -(Fixed64 left, long right)
            {
                Fixed64 converted = new Fixed64(right);
                return left - converted;
            }

            public static bool operator ==(Fixed64 left, Fixed64 right)
            {
                return left.value == right.value;
            }

            public static bool operator !=(Fixed64 left, Fixed64 right)
            {
                return (left.value == right.value ? 1 : 0) == 0;
            }

            public static bool operator >(Fixed64 left, Fixed64 right)
            {
                return left.value > right.value;
            }

            public static bool operator <(Fixed64 left, Fixed64 right)
            {
                return left.value < right.value;
            }

            /// <summary>
            /// &lt;= and &gt;= are written as negations of &gt; and &lt;, so they agree with a
            /// plain comparison of raw values.
            /// </summary>
            public static bool operator <=(Fixed64 left, Fixed64 right)
            {
                return (left.value > right.value ? 1 : 0) == 0;
            }

            public static bool operator >=(Fixed64 left, Fixed64 right)
            {
                return (left.value < right.value ? 1 : 0) == 0;
            }

            /// <summary>
            /// These conversions let ints, floats and doubles mix into fixed-point arithmetic, as
            /// in XPass's window setup. Converting back to long goes through IntegerValue, so it
            /// floors.
            /// </summary>
            public static implicit operator Fixed64(long number)
            {
                return new Fixed64(number);
            }

            public static explicit operator long(Fixed64 number)
            {
                return number.IntegerValue;
            }

            public static implicit operator Fixed64(float number)
            {
                return new Fixed64(number);
            }

            public static implicit operator Fixed64(double number)
            {
                return new Fixed64(number);
            }

            public static implicit operator float(Fixed64 number)
            {
                return number.FloatValue;
            }

            public static implicit operator double(Fixed64 number)
            {
                return number.DoubleValue;
            }
        }
    }
}
