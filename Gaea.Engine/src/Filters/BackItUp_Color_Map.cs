/*
 * Blurs square single-channel grids of floats stored row by row, in three ways. FixedPointBoxBlur
 * and BoxBlur run repeated separable box blurs with a fractional radius. Each pass slides a
 * running window along every row in parallel and writes the result transposed into a second
 * buffer, then the two buffers swap, so two passes blur both axes and restore the layout.
 * FixedPointBoxBlur keeps the running sum in a fixed-point struct with 28 fraction bits, while
 * BoxBlur uses floats and adds column-wise System.Numerics.Vector<float> pass variants.
 * VariableBlur builds a summed-area table in doubles and averages a per-pixel sized rectangle, or
 * a fan of rectangles, around each pixel through four-corner lookups, with parallel row workers
 * reading the instance fields it sets up.
 */
namespace Filters
{
    /// <summary>
    /// Box blur whose running sums use Fixed. Blur fills the fields below, RowBlur workers read
    /// them, and Pass swaps source and target after each pass.
    /// </summary>
    class FixedPointBoxBlur
    {
        private int size;
        private int radius;
        /// <summary>
        /// Fractional part of the radius: it weights the one extra sample just outside each end of
        /// the window.
        /// </summary>
        private float fraction;
        private float inverseFraction;

        /// <summary>
        /// Fixed copies of the edge weights, converted once per Blur call and read by every row
        /// worker.
        /// </summary>
        private Fixed fixedFraction;
        private Fixed fixedInverseFraction;

        /// <summary>
        /// Returns a blurred copy of data, which is left untouched because the work starts from a
        /// clone. Each iteration runs two passes, one per axis, and the even pass count leaves the
        /// result in the original row order. With iterations of zero or less the clone comes back
        /// unblurred. data must hold at least size·size values.
        /// </summary>
        public float[] Blur(float[] data, int size, float radius, int iterations = 5)
        {
            source = data.Clone() as float[];
            target = new float[size * size];
            this.size = size;
            // The int cast truncates toward zero. For radius 2.3 this gives 2 whole samples and a
            // fraction of about 0.3, so each window is five full samples plus 0.3 of the next
            // sample on each side.
            this.radius = (int)radius;
            fraction = radius - this.radius;
            inverseFraction = 1f - fraction;
            fixedFraction = (Fixed)fraction;
            // Subtracting in fixed point makes fixedFraction plus fixedInverseFraction exactly
            // Fixed.One in raw units.
            fixedInverseFraction = Fixed.One - fixedFraction;
            for (int i = 0; i < iterations; i++)
            {
                Pass();
                Pass();
            }
            // After the final swap the blurred data is in source, so only source is kept and
            // target is dropped.
            target = null;
            return source;
        }

        /// <summary>
        /// source is the input of the current pass and target its output. Every pass overwrites all
        /// size·size entries of target before the swap.
        /// </summary>
        private float[] source;
        private float[] target;

        /// <summary>
        /// Blurs every row of source into target, transposed, then swaps the arrays so the next
        /// pass reads this pass's output.
        /// </summary>
        private void Pass()
        {
            // A fresh worker per pass carries Factor. It keeps no per-row state, so one instance
            // serves every row.
            var rowBlur = new RowBlur { Owner = this };
            // The divisor is the total window weight: 2·radius+1 full samples plus fraction at
            // both ends. For radius 2.3 that is 5.6, so Factor is about 0.179.
            rowBlur.Factor = 1.0 / (radius + radius + fraction + fraction + 1.0);
            // Rows can run concurrently because each reads only source and writes only column row
            // of target, which no other row touches.
            System.Threading.Tasks.Parallel.For(0, size, rowBlur.BlurRow);
            float[] array = source;
            source = target;
            target = array;
        }

        /// <summary>
        /// Signed fixed-point number stored in a long with 28 fraction bits: value v is kept as
        /// v·2^28, so 1.0 is 268435456, and 36 bits, sign included, are left for the integer part.
        /// </summary>
        private struct Fixed
        {
            /// <summary>
            /// Static initializers run in declaration order, so Shift, OneRaw and Scale must stay
            /// above One, Zero and Half, which read them through the constructors.
            /// </summary>
            private static int Shift = 28;

            private static long OneRaw = 1L << Shift;
            private static float SingleScale = OneRaw;
            private static double Scale = OneRaw;

            public static Fixed One = new Fixed(1L);

            public static Fixed Zero = new Fixed(0L);

            public static Fixed Half = new Fixed(0.5f);

            private long raw;

            /// <summary>
            /// value is scaled in double because Scale is a double. The cast truncates toward zero,
            /// dropping anything finer than 2^-28.
            /// </summary>
            public Fixed(float value)
            {
                raw = (long)(value * Scale);
            }

            public Fixed(double value)
            {
                value *= Scale;
                raw = (long)value;
            }

            public Fixed(Fixed other)
            {
                raw = other.raw;
            }

            /// <summary>
            /// Treats value as a whole number, so 3 becomes raw 3·2^28. Magnitudes beyond about
            /// 3.4e10 (2^35) lose their high bits in the shift.
            /// </summary>
            public Fixed(long value)
            {
                raw = value << Shift;
            }

            /// <summary>
            /// The arithmetic shift floors rather than truncates: the raw value for -0.5 is -2^27,
            /// and shifting it right by 28 gives -1.
            /// </summary>
            public long IntegerValue
            {
                get
                {
                    return raw >> Shift;
                }
                set
                {
                    raw = value << Shift;
                }
            }

            public long RawValue
            {
                get
                {
                    return raw;
                }
                set
                {
                    raw = value;
                }
            }

            /// <summary>
            /// Divides in double and then narrows to float, so precision beyond float's 24-bit
            /// mantissa is lost on read.
            /// </summary>
            public float SingleValue
            {
                get
                {
                    return (float)(raw / Scale);
                }
                set
                {
                    raw = (long)(value * Scale);
                }
            }

            public double DoubleValue
            {
                get
                {
                    return raw / Scale;
                }
                set
                {
                    raw = (long)(value * Scale);
                }
            }

            public static Fixed operator +(Fixed value)
            {
                return value;
            }

            public static Fixed operator -(Fixed value)
            {
                return new Fixed
                {
                    raw = -value.raw
                };
            }

            /// <summary>
            /// The raw product carries a 2^56 scale and is shifted back by 28. It fits a long only
            /// while the magnitude of the real product stays below 128 (2^63 / 2^56), and the shift
            /// rounds negative results toward minus infinity.
            /// </summary>
            public static Fixed operator *(Fixed left, Fixed right)
            {
                return new Fixed
                {
                    raw = (left.raw * right.raw) >> Shift
                };
            }

            /// <summary>
            /// Pre-shifting the dividend keeps the quotient in fixed point, which requires the
            /// dividend's magnitude to stay below 128. Long division truncates toward zero, and a
            /// zero divisor throws DivideByZeroException.
            /// </summary>
            public static Fixed operator /(Fixed left, Fixed right)
            {
                return new Fixed
                {
                    raw = (left.raw << Shift) / right.raw
                };
            }

            /// <summary>
            /// Addition and subtraction work directly on raw values, exact unless the long wraps.
            /// </summary>
            public static Fixed operator +(Fixed left, Fixed right)
            {
                Fixed result;
                result.raw = left.raw + right.raw;
                return result;
            }

            /// <summary>
            /// Mixed operators first lift the long to a whole Fixed. RowBlur uses this form to add
            /// radius+1 to fixedFraction.
            /// </summary>
            public static Fixed operator +(long left, Fixed right)
            {
                return new Fixed(left) + right;
            }

            public static Fixed operator +(Fixed left, long right)
            {
                var converted = new Fixed(right);
                return converted + left;
            }

            public static Fixed operator -(Fixed left, Fixed right)
            {
                Fixed result;
                result.raw = left.raw - right.raw;
                return result;
            }

            public static Fixed operator -(long left, Fixed right)
            {
                return new Fixed(left) - right;
            }

            public static Fixed operator -(Fixed left, long right)
            {
                var converted = new Fixed(right);
                return left - converted;
            }

            /// <summary>
            /// Equality and ordering compare raw values only, so values that round to the same
            /// 28-bit fraction compare equal.
            /// </summary>
            public static bool operator ==(Fixed left, Fixed right)
            {
                return left.raw == right.raw;
            }

            public static bool operator !=(Fixed left, Fixed right)
            {
                return left.raw != right.raw;
            }

            public static bool operator >(Fixed left, Fixed right)
            {
                return left.raw > right.raw;
            }

            public static bool operator <(Fixed left, Fixed right)
            {
                return left.raw < right.raw;
            }

            public static bool operator <=(Fixed left, Fixed right)
            {
                return left.raw <= right.raw;
            }

            public static bool operator >=(Fixed left, Fixed right)
            {
                return left.raw >= right.raw;
            }

            /// <summary>
            /// Conversions into Fixed are implicit and conversions out of it explicit. Converting
            /// to long goes through IntegerValue and therefore floors.
            /// </summary>
            public static implicit operator Fixed(long value)
            {
                return new Fixed(value);
            }

            public static explicit operator long(Fixed value)
            {
                return value.IntegerValue;
            }

            public static implicit operator Fixed(float value)
            {
                return new Fixed(value);
            }

            public static implicit operator Fixed(double value)
            {
                return new Fixed(value);
            }

            public static explicit operator float(Fixed value)
            {
                return value.SingleValue;
            }

            public static explicit operator double(Fixed value)
            {
                return value.DoubleValue;
            }
        }

        /// <summary>
        /// Per-pass row worker holding the owner whose fields it reads and the pass's normalizing
        /// Factor, so Parallel.For can call BlurRow through a bound delegate.
        /// </summary>
        private sealed class RowBlur
        {
            public FixedPointBoxBlur Owner;
            public double Factor;
            /// <summary>
            /// Blurs one row with a running window sum, treating positions past either end as
            /// copies of the first or last sample, and writes output i to target[i·size+row]. Reads
            /// stay inside the row only when size is at least 2·radius+2, because the leading loop
            /// already reaches index 2·radius+1.
            /// </summary>
            internal void BlurRow(int row)
            {
                int start = row * Owner.size;
                Fixed left = (Fixed)Owner.source[start];
                // The sum starts as the window centred one sample left of the row. Indices
                // −radius−1 to −1 all clamp to the first sample, index −radius−2 adds fraction of
                // it, then come samples 0..radius−1 and fraction of sample radius.
                Fixed sum = ((long)(Owner.radius + 1) + Owner.fixedFraction) * left;
                for (int i = 0; i < Owner.radius; i++)
                {
                    sum = sum + (Fixed)Owner.source[start + i];
                }
                Fixed right = (Fixed)Owner.source[start + Owner.radius];
                sum = sum + right * Owner.fixedFraction;
                int output = row;
                int ahead = start + Owner.radius + 1;
                // Leading loop for outputs 0..radius. Subtracting left removes both the old
                // fractional sample and the full one that turns fractional, since fraction plus
                // inverse fraction is one. The old right sample gains its missing inverse
                // fraction, and the next sample enters at fraction.
                for (int i = 0; i < Owner.radius + 1; i++)
                {
                    sum = sum - left;
                    sum = sum + right * Owner.fixedInverseFraction;
                    right = (Fixed)Owner.source[ahead];
                    ahead++;
                    sum = sum + right * Owner.fixedFraction;
                    // Scaling the weighted sum by Factor turns it into the weighted average.
                    Owner.target[output] = (float)(sum.DoubleValue * Factor);
                    output += Owner.size;
                }
                // At i = radius+1 the outgoing fractional sample is index −1, still the clamped
                // first value held in left, and index 0 becomes the new fractional one.
                int behind = start;
                // Middle loop for outputs radius+1 to size−radius−2: at each end one sample leaves
                // and one enters, each adjusted in two weighted parts.
                for (int i = Owner.radius + 1; i < Owner.size - Owner.radius - 1; i++)
                {
                    sum = sum - left * Owner.fixedFraction;
                    left = (Fixed)Owner.source[behind];
                    behind++;
                    sum = sum - left * Owner.fixedInverseFraction;
                    sum = sum + right * Owner.fixedInverseFraction;
                    right = (Fixed)Owner.source[ahead];
                    ahead++;
                    sum = sum + right * Owner.fixedFraction;
                    Owner.target[output] = (float)(sum.DoubleValue * Factor);
                    output += Owner.size;
                }
                // The last radius+1 outputs have right edges past the row, so the incoming sample
                // is always the clamped last value.
                float last = Owner.source[start + Owner.size - 1];
                for (int i = Owner.size - Owner.radius - 1; i < Owner.size; i++)
                {
                    sum = sum - left * Owner.fixedFraction;
                    left = (Fixed)Owner.source[behind];
                    behind++;
                    sum = sum - left * Owner.fixedInverseFraction;
                    sum = sum + right * Owner.fixedInverseFraction;
                    right = (Fixed)last;
                    sum = sum + right * Owner.fixedFraction;
                    Owner.target[output] = (float)(sum.DoubleValue * Factor);
                    output += Owner.size;
                }
            }
        }
    }

    /// <summary>
    /// Float version of the same separable fractional-radius box blur. Blur uses the row pass, and
    /// the other pass methods slide the same window down columns several lanes at a time with
    /// Vector&lt;float&gt;.
    /// </summary>
    class BoxBlur
    {
        private int size;
        private int radius;
        private float fraction;
        private float inverseFraction;
        /// <summary>
        /// source and target play the same roles as in FixedPointBoxBlur and are swapped at the end
        /// of every pass method.
        /// </summary>
        private float[] source;
        private float[] target;

        /// <summary>
        /// Same contract as FixedPointBoxBlur.Blur: it returns a blurred copy, returns an unblurred
        /// clone for iterations of zero or less, and needs size·size values in data.
        /// </summary>
        public float[] Blur(float[] data, int size, float radius, int iterations = 5)
        {
            source = data.Clone() as float[];
            target = new float[size * size];
            this.size = size;
            this.radius = (int)radius;
            fraction = radius - this.radius;
            inverseFraction = 1f - fraction;
            for (int i = 0; i < iterations; i++)
            {
                Pass();
                Pass();
            }
            target = null;
            return source;
        }

        private void Pass()
        {
            var rowPass = new RowPass { Owner = this };
            rowPass.Factor = 1f / (radius + radius + fraction + fraction + 1f);
            System.Threading.Tasks.Parallel.For(0, size, rowPass.BlurRow);
            float[] array = source;
            source = target;
            target = array;
        }

        /// <summary>
        /// Single-threaded pass over blocks of rows starting at row i·Count. LoadColumn gathers the
        /// same position from four consecutive rows, the window slides along those rows, and each
        /// averaged vector is copied as Count contiguous floats to target[k·size+column], which is
        /// the transposed layout.
        /// </summary>
        private void PassVectorized()
        {
            int count = System.Numerics.Vector<float>.Count;
            int blocks = size / count;
            float factor = 1f / (radius + radius + fraction + fraction + 1f);
            for (int i = 0; i < blocks; i++)
            {
                int column = i * count;
                int start = column * size;
                System.Numerics.Vector<float> left = LoadColumn(start);
                // A starting weight of radius+2+fraction with the sum loop starting at 1 adds left
                // once more. For any radius of at least one this matches RowPass's
                // radius+1+fraction with the loop starting at 0, because left is the sample at
                // offset 0.
                var vector = new System.Numerics.Vector<float>(radius + 2f + fraction);
                vector = System.Numerics.Vector.Multiply(vector, left);
                for (int j = 1; j < radius; j++)
                {
                    vector += LoadColumn(start + j);
                }
                System.Numerics.Vector<float> right = LoadColumn(start + radius);
                vector += right * fraction;
                int output = column;
                int ahead = start + radius + 1;
                for (int k = 0; k < radius + 1; k++)
                {
                    vector = (vector - left) + (right * inverseFraction);
                    right = LoadColumn(ahead);
                    ahead++;
                    vector += right * fraction;
                    System.Numerics.Vector<float> result = vector * factor;
                    // CopyTo writes Count consecutive floats, one target row segment per output
                    // position.
                    result.CopyTo(target, output);
                    output += size;
                }
                int behind = start;
                for (int l = radius + 1; l < size - radius - 1; l++)
                {
                    vector -= left * fraction;
                    left = LoadColumn(behind);
                    behind++;
                    vector -= left * inverseFraction;
                    vector = vector + (right * inverseFraction);
                    right = LoadColumn(ahead);
                    ahead++;
                    vector += right * fraction;
                    System.Numerics.Vector<float> result2 = vector * factor;
                    result2.CopyTo(target, output);
                    output += size;
                }
                // The final sample of each gathered row serves as the clamped incoming value for
                // the trailing outputs.
                System.Numerics.Vector<float> last = LoadColumn((start + size) - 1);
                for (int m = size - radius - 1; m < size; m++)
                {
                    vector -= left * fraction;
                    left = LoadColumn(behind);
                    behind++;
                    vector -= left * inverseFraction;
                    vector = vector + (right * inverseFraction);
                    right = last;
                    vector += right * fraction;
                    System.Numerics.Vector<float> result3 = vector * factor;
                    result3.CopyTo(target, output);
                    output += size;
                }
            }
            float[] array = source;
            source = target;
            target = array;
        }

        /// <summary>
        /// Vertical variant: each block of Count adjacent columns is blurred down the grid in
        /// parallel by VectorColumnPass, and column c of source lands in row c of target.
        /// </summary>
        private void PassParallelVectorized()
        {
            var columnPass = new VectorColumnPass();
            columnPass.Owner = this;
            columnPass.Count = System.Numerics.Vector<float>.Count;
            int blocks = size / columnPass.Count;
            columnPass.Factor = 1f / (radius + radius + fraction + fraction + 1f);
            System.Threading.Tasks.Parallel.For(0, blocks, columnPass.Run);
            float[] array = source;
            source = target;
            target = array;
        }

        /// <summary>
        /// Same as PassParallelVectorized, except that StridedColumnPass writes each result through
        /// StoreColumn.
        /// </summary>
        private void PassParallelStrided()
        {
            var columnPass = new StridedColumnPass();
            columnPass.Owner = this;
            columnPass.Count = System.Numerics.Vector<float>.Count;
            int blocks = size / columnPass.Count;
            columnPass.Factor = 1f / (radius + radius + fraction + fraction + 1f);
            System.Threading.Tasks.Parallel.For(0, blocks, columnPass.Run);
            float[] array = source;
            source = target;
            target = array;
        }

        /// <summary>
        /// Scatters the first four lanes of values down one target column, one lane per row,
        /// starting at index.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private void StoreColumn(System.Numerics.Vector<float> values, int index)
        {
            target[index] = values[0];
            index += size;
            target[index] = values[1];
            index += size;
            target[index] = values[2];
            index += size;
            target[index] = values[3];
            index += size;
        }

        /// <summary>
        /// Gathers four source values spaced size apart, which are the same position in four
        /// consecutive rows, into a vector's first lanes.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private System.Numerics.Vector<float> LoadColumn(int index)
        {
            var array = new float[] { source[index], 0f, 0f, 0f };
            index += size;
            array[1] = source[index];
            index += size;
            array[2] = source[index];
            index += size;
            array[3] = source[index];
            index += size;
            return new System.Numerics.Vector<float>(array);
        }

        /// <summary>
        /// Column-block worker for PassParallelStrided. Its window arithmetic is the same as
        /// VectorColumnPass, and only the write goes through StoreColumn.
        /// </summary>
        private sealed class StridedColumnPass
        {
            public int Count;
            public BoxBlur Owner;
            public float Factor;
            /// <summary>
            /// Blurs columns block·Count to block·Count+Count−1 together. Each vector load takes
            /// Count adjacent values from one row, index, ahead and behind step by size to move one
            /// row down, and the value for row i of column c belongs at target[c·size+i].
            /// </summary>
            internal void Run(int block)
            {
                int index = block * Count;
                // Count adjacent values of row 0 form the first left, the clamped top sample of
                // each column.
                System.Numerics.Vector<float> left = new System.Numerics.Vector<float>(Owner.source, index);
                System.Numerics.Vector<float> sum = new System.Numerics.Vector<float>(Owner.radius + 2f + Owner.fraction);
                sum = System.Numerics.Vector.Multiply(sum, left);
                for (int i = 1; i < Owner.radius; i++)
                {
                    index += Owner.size;
                    sum += new System.Numerics.Vector<float>(Owner.source, index);
                }
                // index is reset to the block's top-left corner so right, ahead and behind are
                // measured from row 0.
                index = block * Count;
                System.Numerics.Vector<float> right = new System.Numerics.Vector<float>(Owner.source, index + Owner.radius * Owner.size);
                sum += right * Owner.fraction;
                int ahead = index + (Owner.radius + 1) * Owner.size;
                for (int i = 0; i < Owner.radius + 1; i++)
                {
                    sum -= left;
                    sum += right * Owner.inverseFraction;
                    right = new System.Numerics.Vector<float>(Owner.source, ahead);
                    sum += right * Owner.fraction;
                    System.Numerics.Vector<float> result = sum * Factor;
                    Owner.StoreColumn(result, i + Owner.size * block * Count);
                    ahead += Owner.size;
                }
                int behind = index;
                for (int i = Owner.radius + 1; i < Owner.size - Owner.radius - 1; i++)
                {
                    sum -= left * Owner.fraction;
                    left = new System.Numerics.Vector<float>(Owner.source, behind);
                    sum -= left * Owner.inverseFraction;
                    sum += right * Owner.inverseFraction;
                    right = new System.Numerics.Vector<float>(Owner.source, ahead);
                    sum += right * Owner.fraction;
                    System.Numerics.Vector<float> result = sum * Factor;
                    Owner.StoreColumn(result, i + Owner.size * block * Count);
                    ahead += Owner.size;
                    behind += Owner.size;
                }
                // The bottom row of the block's columns is reused as the clamped incoming sample
                // for the last radius+1 outputs.
                System.Numerics.Vector<float> last = new System.Numerics.Vector<float>(Owner.source, index + Owner.size * (Owner.size - 1));
                for (int i = Owner.size - Owner.radius - 1; i < Owner.size; i++)
                {
                    sum -= left * Owner.fraction;
                    left = new System.Numerics.Vector<float>(Owner.source, behind);
                    sum -= left * Owner.inverseFraction;
                    sum += right * Owner.inverseFraction;
                    right = last;
                    sum += right * Owner.fraction;
                    System.Numerics.Vector<float> result = sum * Factor;
                    Owner.StoreColumn(result, i + Owner.size * block * Count);
                    behind += Owner.size;
                }
            }
        }

        /// <summary>
        /// Float counterpart of RowBlur with the same window bookkeeping and the same requirement
        /// that size be at least 2·radius+2.
        /// </summary>
        private sealed class RowPass
        {
            public BoxBlur Owner;
            public float Factor;
            internal void BlurRow(int row)
            {
                int start = row * Owner.size;
                float left = Owner.source[start];
                float sum = (Owner.radius + 1f + Owner.fraction) * left;
                for (int i = 0; i < Owner.radius; i++)
                {
                    sum += Owner.source[start + i];
                }
                float right = Owner.source[start + Owner.radius];
                sum += right * Owner.fraction;
                int output = row;
                int ahead = start + Owner.radius + 1;
                for (int i = 0; i < Owner.radius + 1; i++)
                {
                    sum = (sum - left) + (right * Owner.inverseFraction);
                    right = Owner.source[ahead];
                    ahead++;
                    sum += right * Owner.fraction;
                    Owner.target[output] = sum * Factor;
                    output += Owner.size;
                }
                int behind = start;
                for (int i = Owner.radius + 1; i < Owner.size - Owner.radius - 1; i++)
                {
                    // The sample at behind goes from full weight to fraction by subtracting
                    // inverseFraction, while the old fractional sample held in left is removed at
                    // fraction. Only then does source[behind] become left.
                    sum = (sum - (left * Owner.fraction)) - (Owner.source[behind] * Owner.inverseFraction);
                    left = Owner.source[behind];
                    behind++;
                    sum = sum + (right * Owner.inverseFraction);
                    right = Owner.source[ahead];
                    ahead++;
                    sum += right * Owner.fraction;
                    Owner.target[output] = sum * Factor;
                    output += Owner.size;
                }
                float last = Owner.source[start + Owner.size - 1];
                for (int i = Owner.size - Owner.radius - 1; i < Owner.size; i++)
                {
                    sum = (sum - (left * Owner.fraction)) - (Owner.source[behind] * Owner.inverseFraction);
                    left = Owner.source[behind];
                    behind++;
                    sum = sum + (right * Owner.inverseFraction);
                    right = last;
                    sum += right * Owner.fraction;
                    Owner.target[output] = sum * Factor;
                    output += Owner.size;
                }
            }
        }

        /// <summary>
        /// Worker for PassParallelVectorized: the RowPass sliding window applied to Count columns
        /// in lock step.
        /// </summary>
        private sealed class VectorColumnPass
        {
            public int Count;
            public BoxBlur Owner;
            public float Factor;
            internal void Run(int block)
            {
                int index = block * Count;
                System.Numerics.Vector<float> left = new System.Numerics.Vector<float>(Owner.source, index);
                System.Numerics.Vector<float> sum = new System.Numerics.Vector<float>(Owner.radius + 2f + Owner.fraction);
                sum = System.Numerics.Vector.Multiply(sum, left);
                for (int i = 1; i < Owner.radius; i++)
                {
                    index += Owner.size;
                    sum += new System.Numerics.Vector<float>(Owner.source, index);
                }
                index = block * Count;
                System.Numerics.Vector<float> right = new System.Numerics.Vector<float>(Owner.source, index + Owner.radius * Owner.size);
                sum += right * Owner.fraction;
                int ahead = index + (Owner.radius + 1) * Owner.size;
                for (int i = 0; i < Owner.radius + 1; i++)
                {
                    sum -= left;
                    sum += right * Owner.inverseFraction;
                    right = new System.Numerics.Vector<float>(Owner.source, ahead);
                    sum += right * Owner.fraction;
                    System.Numerics.Vector<float> result = sum * Factor;
                    // Lane j goes to target row block·Count+j at column i, turning the column into
                    // a row.
                    int output = i + Owner.size * block * Count;
                    for (int j = 0; j < Count; j++)
                    {
                        Owner.target[output] = result[j];
                        output += Owner.size;
                    }
                    ahead += Owner.size;
                }
                int behind = index;
                for (int i = Owner.radius + 1; i < Owner.size - Owner.radius - 1; i++)
                {
                    sum -= left * Owner.fraction;
                    left = new System.Numerics.Vector<float>(Owner.source, behind);
                    sum -= left * Owner.inverseFraction;
                    sum += right * Owner.inverseFraction;
                    right = new System.Numerics.Vector<float>(Owner.source, ahead);
                    sum += right * Owner.fraction;
                    System.Numerics.Vector<float> result = sum * Factor;
                    int output = i + Owner.size * block * Count;
                    for (int j = 0; j < Count; j++)
                    {
                        Owner.target[output] = result[j];
                        output += Owner.size;
                    }
                    ahead += Owner.size;
                    behind += Owner.size;
                }
                System.Numerics.Vector<float> last = new System.Numerics.Vector<float>(Owner.source, index + Owner.size * (Owner.size - 1));
                for (int i = Owner.size - Owner.radius - 1; i < Owner.size; i++)
                {
                    sum -= left * Owner.fraction;
                    left = new System.Numerics.Vector<float>(Owner.source, behind);
                    sum -= left * Owner.inverseFraction;
                    sum += right * Owner.inverseFraction;
                    right = last;
                    sum += right * Owner.fraction;
                    System.Numerics.Vector<float> result = sum * Factor;
                    int output = i + Owner.size * block * Count;
                    for (int j = 0; j < Count; j++)
                    {
                        Owner.target[output] = result[j];
                        output += Owner.size;
                    }
                    behind += Owner.size;
                }
            }
        }
    }

    /// <summary>
    /// Blur with a per-pixel radius, driven by a summed-area table. table holds the prefix sums,
    /// buffer is scratch while the table is built, values is the current input in doubles, and
    /// result receives each pass's output.
    /// </summary>
    class VariableBlur
    {
        private double[] table;
        private double[] buffer;
        private double[] values;

        private int size;

        private float[] result;

        /// <summary>
        /// Approximates a disc of radius radii[i]·strength at each pixel by averaging Samples
        /// rectangles whose corners lie on that circle, each spanning ±cos·r by ±sin·r. radii must
        /// hold size·size values, like source.
        /// </summary>
        public float[] BlurSampled(float[] source, float[] radii, int size, float strength = 1f, int samples = 24)
        {
            var pass = new SampledPass();
            pass.Radii = radii;
            pass.Size = size;
            pass.Strength = strength;
            pass.Owner = this;
            pass.Source = source;
            pass.Samples = samples;
            // With fewer than one sample there is nothing to average, so a copy of the input comes
            // back.
            if (pass.Samples < 1)
            {
                return pass.Source.Clone() as float[];
            }
            pass.Cosines = new double[pass.Samples];
            pass.Sines = new double[pass.Samples];
            for (int i = 0; i < pass.Samples; i++)
            {
                // t = i/Samples is bent by a cube around 0.5, blended 40/60 with t itself, then
                // offset by half a step. With 24 samples, i = 0 gives 1/48 of a quarter turn and i
                // = 12 gives 0.5 + 1/48. Because the cube is flat at its middle, angles pack more
                // densely near the middle of the range.
                double angle = (double)i / (double)pass.Samples;
                angle -= 0.5;
                angle *= 2.0;
                angle *= angle * angle;
                angle = (angle * 0.5 + 0.5) * 0.4 + 0.6 * ((double)i / (double)pass.Samples);
                pass.Cosines[i] = global::System.Math.Cos((1.0 / (pass.Samples * 2.0) + angle) * global::System.Math.PI * 0.5);
                pass.Sines[i] = global::System.Math.Sin((1.0 / (pass.Samples * 2.0) + angle) * global::System.Math.PI * 0.5);
            }
            // Sets up the state the row workers share: the input as doubles, the table built from
            // it, and the output array.
            this.size = pass.Size;
            this.values = ToDouble(pass.Source);
            this.result = new float[pass.Size * pass.Size];
            BuildTable(this.values);
            // Each row worker writes only its own row of result and reads only table, Radii and
            // Source, so rows run in parallel.
            System.Threading.Tasks.Parallel.For(0, pass.Size, pass.BlurRow);
            return this.result;
        }

        /// <summary>
        /// Averages a square of half-width radii[i]·strength+0.5 around each pixel through the
        /// table, repeated iterations times with each pass feeding the next.
        /// </summary>
        public float[] BlurBox(float[] source, float[] radii, int size, float strength = 1f, int iterations = 5)
        {
            var pass = new BoxPass();
            pass.Radii = radii;
            pass.Size = size;
            pass.Strength = strength;
            pass.Owner = this;
            pass.Source = source;
            this.size = pass.Size;
            this.values = ToDouble(pass.Source);
            this.result = new float[pass.Size * pass.Size];
            // Every iteration rebuilds the table from the previous iteration's result.
            for (int i = 0; i < iterations; i++)
            {
                BuildTable(this.values);
                // Callback caches the BlurRow delegate on the first iteration so later iterations
                // reuse it.
                System.Threading.Tasks.Parallel.For(0, pass.Size, pass.Callback ?? (pass.Callback = pass.BlurRow));
                this.values = ToDouble(this.result);
            }
            return this.result;
        }

        /// <summary>
        /// Bilinearly interpolates the table, treating x and y as pixel-edge positions: table index
        /// k holds sums through pixel k, whose far edge is at k+0.5. x and y must stay within [0,
        /// size−1] so that column+1 and row+1 exist. The cast truncates toward zero, so x = 0 gives
        /// column 0 and dx = −0.5, which extrapolates with weights 1.5 and −0.5.
        /// </summary>
        private double Sample(double x, double y)
        {
            x -= 0.5;
            y -= 0.5;
            int column = (int)x;
            int row = (int)y;
            double dx = x - column;
            double dy = y - row;
            return (this.table[row * this.size + column] * (1.0 - dx) + this.table[row * this.size + column + 1] * dx) * (1.0 - dy) + (this.table[(row + 1) * this.size + column] * (1.0 - dx) + this.table[(row + 1) * this.size + column + 1] * dx) * dy;
        }

        /// <summary>
        /// Builds a 2D prefix sum of data−0.5 with two transposing passes, cloning data so the
        /// caller's array is untouched. The second pass subtracts a further 0.5 per entry, adding a
        /// term that depends only on the row. That term cancels in the row workers' four-corner
        /// differences, where the two positive and two negative corners share rows pairwise.
        /// </summary>
        private void BuildTable(double[] data)
        {
            this.buffer = new double[this.size * this.size];
            this.table = data.Clone() as double[];
            PrefixPass();
            PrefixPass();
            this.buffer = null;
        }

        /// <summary>
        /// Swaps first, so buffer holds this pass's input and table the array to overwrite. On the
        /// first call that input is the clone of data, and on the second it is the first pass's
        /// output.
        /// </summary>
        private void PrefixPass()
        {
            double[] array = this.buffer;
            this.buffer = this.table;
            this.table = array;
            System.Threading.Tasks.Parallel.For(0, this.size, PrefixColumn);
        }

        /// <summary>
        /// Narrows each double to float through pinned pointers, keeping data's length.
        /// </summary>
        private unsafe float[] ToSingle(double[] data)
        {
            int length = data.Length;
            var array = new float[length];
            fixed (double* ptr = data)
            {
                fixed (float* ptr2 = array)
                {
                    for (int i = 0; i < length; i++)
                    {
                        ptr2[i] = (float)ptr[i];
                    }
                }
            }
            return array;
        }

        /// <summary>
        /// Widens each float to double, which is exact, through pinned pointers.
        /// </summary>
        private unsafe double[] ToDouble(float[] data)
        {
            int length = data.Length;
            var array = new double[length];
            fixed (float* ptr = data)
            {
                fixed (double* ptr2 = array)
                {
                    for (int i = 0; i < length; i++)
                    {
                        ptr2[i] = ptr[i];
                    }
                }
            }
            return array;
        }

        /// <summary>
        /// Running sum along row index of buffer, less 0.5 per value, stored down column index of
        /// table. After two passes, table[y·size+x] covers every pixel whose row is at most y and
        /// whose column is at most x.
        /// </summary>
        private void PrefixColumn(int index)
        {
            double sum = 0.0;
            for (int i = 0; i < this.size; i++)
            {
                sum += this.buffer[this.size * index + i] - 0.5;
                this.table[i * this.size + index] = sum;
            }
        }

        /// <summary>
        /// Row worker for BlurSampled, carrying the precomputed sample directions.
        /// </summary>
        private sealed class SampledPass
        {
            public float[] Radii;
            public int Size;
            public float Strength;
            public VariableBlur Owner;
            public float[] Source;
            public double[] Cosines;
            public double[] Sines;
            public int Samples;
            /// <summary>
            /// For each pixel, sums the table differences over every sample rectangle and divides
            /// by their total clamped area. That gives a weighted mean of value−0.5, to which 0.5
            /// is added back.
            /// </summary>
            internal void BlurRow(int row)
            {
                for (int x = 0; x < this.Size; x++)
                {
                    double radius = this.Radii[row * this.Size + x] * this.Strength;
                    if (radius == 0.0)
                    {
                        this.Owner.result[row * this.Size + x] = this.Source[row * this.Size + x];
                    }
                    else
                    {
                        radius += 0.5;
                        double sum = 0.0;
                        double area = 0.0;
                        for (int j = 0; j < this.Samples; j++)
                        {
                            double left = x - this.Cosines[j] * radius;
                            double right = x + this.Cosines[j] * radius;
                            double top = row - this.Sines[j] * radius;
                            double bottom = row + this.Sines[j] * radius;
                            // Clamping to [0, size−1] keeps Sample's reads in range and shrinks
                            // rectangles at the borders. Area is measured after clamping, so
                            // border pixels average only what lies inside.
                            left = global::System.Math.Max(left, 0.0);
                            right = global::System.Math.Min(right, this.Size - 1f);
                            top = global::System.Math.Max(top, 0.0);
                            bottom = global::System.Math.Min(bottom, this.Size - 1f);
                            sum += this.Owner.Sample(right, bottom) + this.Owner.Sample(left, top) - this.Owner.Sample(left, bottom) - this.Owner.Sample(right, top);
                            area += (right - left) * (bottom - top);
                        }
                        sum /= area;
                        this.Owner.result[row * this.Size + x] = (float)sum + 0.5f;
                    }
                }
            }
        }

        /// <summary>
        /// Row worker for BlurBox. Callback holds the delegate BlurBox reuses across iterations.
        /// </summary>
        private sealed class BoxPass
        {
            public float[] Radii;
            public int Size;
            public float Strength;
            public VariableBlur Owner;
            public float[] Source;
            public System.Action<int> Callback;
            internal void BlurRow(int row)
            {
                for (int x = 0; x < this.Size; x++)
                {
                    double radius = this.Radii[row * this.Size + x] * this.Strength;
                    if (radius == 0.0)
                    {
                        // Source is the original input rather than the previous iteration's
                        // output, so pixels with a zero scaled radius keep their original value
                        // through every iteration.
                        this.Owner.result[row * this.Size + x] = this.Source[row * this.Size + x];
                    }
                    else
                    {
                        // Worked example with size 100, row 5, x 1 and a scaled radius of 2:
                        // half-width 2.5 gives left −1.5 clamped to 0, right 3.5, top 2.5 and
                        // bottom 7.5, so the area is 3.5·5 = 17.5.
                        radius += 0.5;
                        double left = x - radius;
                        double right = x + radius;
                        double top = row - radius;
                        double bottom = row + radius;
                        left = global::System.Math.Max(left, 0.0);
                        right = global::System.Math.Min(right, this.Size - 1f);
                        top = global::System.Math.Max(top, 0.0);
                        bottom = global::System.Math.Min(bottom, this.Size - 1f);
                        double average = (this.Owner.Sample(right, bottom) + this.Owner.Sample(left, top) - this.Owner.Sample(left, bottom) - this.Owner.Sample(right, top)) / ((right - left) * (bottom - top));
                        // Adds back the 0.5 removed from every sample while the table was built.
                        this.Owner.result[row * this.Size + x] = (float)(average + 0.5);
                    }
                }
            }
        }
    }
}
