/*
 * Blurs a square, row-major float grid with a box filter whose radius may be fractional, keeping a
 * running window sum so each output costs a few adds whatever the radius. D copies the input into
 * src, obtains dst, and runs the row kernel twice per pass. RowPass writes each blurred row into a
 * column of dst, and the buffers are then swapped, so the second call blurs the original columns
 * and turns the grid upright again. The column kernels use the same clamp-edged sliding window
 * over groups of adjacent rows or columns. Every kernel reaches the shared width, radius,
 * fractions and buffers through the owner reference, so D must set them before any pass runs.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace A
{
    // Axis-aligned box filter blur
    internal sealed class UQF
    {
        /// <summary>
        /// Side length of the square grid, used both as the length of a row and as the stride
        /// between rows.
        /// </summary>
        private int width;
        /// <summary>
        /// Whole part of the blur radius, truncated by the cast in D; a blurRadius of 2.5 gives 2.
        /// </summary>
        private int radius;
        /// <summary>
        /// Fractional part of the blur radius (2.5 gives 0.5): the weight of the sample that has
        /// just entered the window at its leading edge.
        /// </summary>
        private float kernelFractionRight;
        /// <summary>
        /// Set in D as a KYU.dld constant minus kernelFractionRight; an edge sample gains this
        /// weight as it moves one step further into the window.
        /// </summary>
        private float kernelFractionLeft;
        /// <summary>
        /// Input of the current pass; the passes only read from src.
        /// </summary>
        private float[] src;
        /// <summary>
        /// Output of the current pass; it is swapped with src when the pass ends, so src holds the
        /// newest result.
        /// </summary>
        private float[] dst;

        public UQF()
        {
        }

        /// <summary>
        /// Returns a blurred copy of source, a size-by-size grid; source itself is never written
        /// because the work starts from a clone. passes is the number of loop iterations, and each
        /// iteration blurs along both axes.
        /// </summary>
        public float[] D(float[] source, int size, float blurRadius, int passes = 5)
        {
            // Declared outside the try so the handler can report how far the loop got.
            int pass = default;

            try
            {
                // The clone becomes the first input, and the passes then overwrite src and dst in
                // turn.
                this.src = source.Clone() as float[];
                this.dst = IVB.D(size * size);
                this.width = size;
                // The cast truncates, so 2.5 gives radius 2 and fraction 0.5, while 3.0 gives
                // fraction 0 and only whole samples are weighted.
                this.radius = (int)blurRadius;
                this.kernelFractionRight = blurRadius - this.radius;
                this.kernelFractionLeft = KYU.dld(7196) - this.kernelFractionRight;
                for (pass = KYU.D(7200); pass < passes; pass += KYU.D(7204))
                {
                    // Blurs every row and writes row r into column r of dst; after the swap, src
                    // holds the grid transposed.
                    this.BlurRows();
                    // The same kernel now runs along the original columns and transposes back, so
                    // the grid ends each iteration in its original orientation.
                    this.BlurRows();
                }
                // The returned array is src, which holds the final output after the last swap; dst
                // is replaced by RXB.D first.
                this.dst = RXB.D;
                return this.src;
            }
            catch (Exception ex)
            {
                // Passes the exception, the inputs and the pass counter to IDU.M, then rethrows
                // the original exception.
                IDU.M(ex, this, source, size, blurRadius, passes, pass);
                throw;
            }
        }

        /// <summary>
        /// Runs RowPass.Run once per row in parallel, then swaps the buffers so the output becomes
        /// the next input.
        /// </summary>
        private void BlurRows()
        {
            UQF.RowPass rowPass;
            float[] swap = default;

            try
            {
                // One RowPass object serves every row. scale divides the window sum by its total
                // weight: two whole radii, two fractional edges and a KYU.dld constant. For radius
                // 2 and fraction 0.5, the part that varies is 5.
                rowPass = new UQF.RowPass
                {
                    owner = this,
                    scale = KYU.dld(7208) / (this.radius + this.radius + this.kernelFractionRight + this.kernelFractionRight + KYU.dld(7212))
                };
                // Row r writes only to column r of dst, so the tasks never write to the same
                // element. Parallel.For returns once every row is done, so the swap sees complete
                // output.
                Parallel.For(KYU.D(7216), this.width, rowPass.Run);
                swap = this.src;
                this.src = this.dst;
                this.dst = swap;
            }
            catch (Exception ex)
            {
                IDU.J(ex, this, swap);
                throw;
            }
        }

        /// <summary>
        /// A single-threaded form of the row kernel in which the lanes of each vector hold
        /// vertically adjacent rows, read through GatherColumn. The window slides along those rows,
        /// and each result is copied into dst with target stepping by width, so the output is
        /// transposed as in RowPass.
        /// </summary>
        private void BlurColumnsSequential()
        {
            int vectorSize = default, vectorLines = default;
            float scale = default;
            float[] swap = default;
            int line = default, index = default, start = default;
            Vector<float> outgoing = default, sum = default, incoming = default;
            int target = default, ahead = default;
            Vector<float> result = default;
            int behind = default;
            Vector<float> last = default;
            int t = default, v = default, w = default, x = default;

            try
            {
                vectorSize = Vector<float>.Count;
                // Integer division: only whole groups are processed, so with width 10 and 8 lanes
                // only rows 0 to 7 are covered.
                vectorLines = this.width / vectorSize;
                scale = KYU.dld(7220) / (this.radius + this.radius + this.kernelFractionRight + this.kernelFractionRight + KYU.dld(7224));
                for (line = KYU.D(7228); line < vectorLines; line += KYU.D(7300))
                {
                    index = line * vectorSize;
                    // start is the first element of row index, the top row of this group.
                    start = index * this.width;
                    IVB.D(vectorSize);
                    IVB.D(vectorSize);
                    outgoing = this.GatherColumn(start);
                    // Seeds the sum with the first sample, weighted by radius plus a constant plus
                    // the fraction, so positions before the row start count as copies of that
                    // first sample.
                    sum = new Vector<float>(this.radius + KYU.dld(7232) + this.kernelFractionRight);
                    sum = Vector.Multiply(sum, outgoing);
                    // Adds the whole samples at the offsets from the loop start up to radius - 1.
                    for (t = KYU.D(7236); t < this.radius; t += KYU.D(7240))
                    {
                        sum += this.GatherColumn(start + t);
                    }
                    // The sample at offset radius is the leading edge and counts only with weight
                    // kernelFractionRight.
                    incoming = this.GatherColumn(start + this.radius);
                    sum += incoming * this.kernelFractionRight;
                    target = index;
                    ahead = start + this.radius + KYU.D(7244);
                    // Leading phase: the trailing edge still lies in the clamped area before the
                    // row start, so each step removes one full copy of the first sample.
                    for (v = KYU.D(7248); v < this.radius + KYU.D(7260); v += KYU.D(7256))
                    {
                        sum -= outgoing;
                        // The old leading sample gains kernelFractionLeft and becomes an interior
                        // sample; the next sample then enters with kernelFractionRight.
                        sum += incoming * this.kernelFractionLeft;
                        incoming = this.GatherColumn(ahead);
                        ahead += KYU.D(7252);
                        sum += incoming * this.kernelFractionRight;
                        result = sum * scale;
                        // Output position i goes to row i of dst at column index, which writes the
                        // result transposed.
                        result.CopyTo(this.dst, target);
                        target += this.width;
                    }
                    behind = start;
                    // Middle phase: both edges slide. The rest of the old outgoing sample is
                    // removed, then the new outgoing sample loses its kernelFractionLeft share,
                    // which mirrors what happens at the leading edge.
                    for (w = this.radius + KYU.D(7264); w < this.width - this.radius - KYU.D(7280); w += KYU.D(7276))
                    {
                        sum -= outgoing * this.kernelFractionRight;
                        outgoing = this.GatherColumn(behind);
                        behind += KYU.D(7268);
                        sum -= outgoing * this.kernelFractionLeft;
                        sum += incoming * this.kernelFractionLeft;
                        incoming = this.GatherColumn(ahead);
                        ahead += KYU.D(7272);
                        sum += incoming * this.kernelFractionRight;
                        result = sum * scale;
                        result.CopyTo(this.dst, target);
                        target += this.width;
                    }
                    // The last sample of each row stands in for every position past the row end.
                    last = this.GatherColumn(start + this.width - KYU.D(7284));
                    // Trailing phase: incoming stays clamped to last while the trailing edge keeps
                    // sliding.
                    for (x = this.width - this.radius - KYU.D(7288); x < this.width; x += KYU.D(7296))
                    {
                        sum -= outgoing * this.kernelFractionRight;
                        outgoing = this.GatherColumn(behind);
                        behind += KYU.D(7292);
                        sum -= outgoing * this.kernelFractionLeft;
                        sum += incoming * this.kernelFractionLeft;
                        incoming = last;
                        sum += incoming * this.kernelFractionRight;
                        result = sum * scale;
                        result.CopyTo(this.dst, target);
                        target += this.width;
                    }
                }
                swap = this.src;
                this.src = this.dst;
                this.dst = swap;
            }
            catch (Exception ex)
            {
                // Every local is packed into an array from AVB.D and passed with the exception to
                // IDU.D before the rethrow.
                object[] values = AVB.D(KYU.D(7304));
                values[KYU.D(7308)] = this;
                values[KYU.D(7312)] = vectorSize;
                values[KYU.D(7316)] = vectorLines;
                values[KYU.D(7320)] = scale;
                values[KYU.D(7324)] = swap;
                values[KYU.D(7328)] = line;
                values[KYU.D(7332)] = index;
                values[KYU.D(7336)] = start;
                values[KYU.D(7340)] = outgoing;
                values[KYU.D(7344)] = sum;
                values[KYU.D(7348)] = incoming;
                values[KYU.D(7352)] = target;
                values[KYU.D(7356)] = ahead;
                values[KYU.D(7360)] = result;
                values[KYU.D(7364)] = behind;
                values[KYU.D(7368)] = last;
                values[KYU.D(7372)] = t;
                values[KYU.D(7376)] = v;
                values[KYU.D(7380)] = w;
                values[KYU.D(7384)] = x;
                IDU.D(ex, values);
                throw;
            }
        }

        /// <summary>
        /// Blurs down the columns in parallel, one task per group of vectorSize adjacent columns.
        /// Each vector is loaded from one row and the load steps down by width, so no gather is
        /// needed; results are written lane by lane into transposed positions.
        /// </summary>
        private void BlurColumnsVector()
        {
            UQF.ColumnVectorPass columnPass;
            int vectorLines = default;
            float[] swap = default;

            try
            {
                columnPass = new UQF.ColumnVectorPass
                {
                    owner = this,
                    vectorSize = Vector<float>.Count
                };
                // The number of whole column groups, found by integer division; any columns left
                // over are not processed.
                vectorLines = this.width / columnPass.vectorSize;
                columnPass.scale = KYU.dld(7388) / (this.radius + this.radius + this.kernelFractionRight + this.kernelFractionRight + KYU.dld(7392));
                // Task c reads columns c*vectorSize onward and writes the matching rows of dst, so
                // the tasks do not overlap.
                Parallel.For(KYU.D(7396), vectorLines, columnPass.Run);
                swap = this.src;
                this.src = this.dst;
                this.dst = swap;
            }
            catch (Exception ex)
            {
                IDU.O(ex, this, vectorLines, swap);
                throw;
            }
        }

        /// <summary>
        /// Does the same work as BlurColumnsVector, but ColumnScatterPass writes each result
        /// through ScatterColumn.
        /// </summary>
        private void BlurColumnsScatter()
        {
            UQF.ColumnScatterPass columnPass;
            int vectorLines = default;
            float[] swap = default;

            try
            {
                columnPass = new UQF.ColumnScatterPass
                {
                    owner = this,
                    vectorSize = Vector<float>.Count
                };
                vectorLines = this.width / columnPass.vectorSize;
                columnPass.scale = KYU.dld(7400) / (this.radius + this.radius + this.kernelFractionRight + this.kernelFractionRight + KYU.dld(7404));
                Parallel.For(KYU.D(7408), vectorLines, columnPass.Run);
                swap = this.src;
                this.src = this.dst;
                this.dst = swap;
            }
            catch (Exception ex)
            {
                IDU.O(ex, this, vectorLines, swap);
                throw;
            }
        }

        /// <summary>
        /// Writes four lanes of values, whose indices come from KYU.D, down one column of dst at
        /// offset, offset + width, offset + 2*width and offset + 3*width.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void ScatterColumn(Vector<float> values, int offset)
        {
            try
            {
                this.dst[offset] = values[KYU.D(7412)];
                offset += this.width;
                this.dst[offset] = values[KYU.D(7416)];
                offset += this.width;
                this.dst[offset] = values[KYU.D(7420)];
                offset += this.width;
                this.dst[offset] = values[KYU.D(7424)];
                offset += this.width;
            }
            catch (Exception ex)
            {
                IDU.O(ex, this, values, offset);
                throw;
            }
        }

        /// <summary>
        /// Reads four src values down one column, from offset in steps of width, into a new array
        /// from IVB.D and returns them as one vector.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private Vector<float> GatherColumn(int offset)
        {
            try
            {
                float[] values = IVB.D(KYU.D(7428));
                values[KYU.D(7432)] = this.src[offset];
                offset += this.width;
                values[KYU.D(7436)] = this.src[offset];
                offset += this.width;
                values[KYU.D(7440)] = this.src[offset];
                offset += this.width;
                values[KYU.D(7444)] = this.src[offset];
                offset += this.width;
                return new Vector<float>(values);
            }
            catch (Exception ex)
            {
                IDU.J(ex, this, offset);
                throw;
            }
        }

        /// <summary>
        /// Holds the state for one row pass; Run is the Parallel.For body and reads the grid
        /// through owner.
        /// </summary>
        private sealed class RowPass
        {
            public UQF owner;
            public float scale;

            public RowPass()
            {
            }

            /// <summary>
            /// Blurs one row in three phases (leading clamp, middle, trailing clamp), writing
            /// output i to dst[row + i*width].
            /// </summary>
            internal void Run(int row)
            {
                int start = default;
                float incoming = default, outgoing = default, sum = default;
                int target = default, ahead = default, behind = default;
                float last = default;
                int j = default, k = default, l = default, m = default;

                try
                {
                    start = row * this.owner.width;
                    outgoing = this.owner.src[start];
                    // Clamped seed: the first sample stands in for every position before the row
                    // start.
                    sum = (this.owner.radius + KYU.dld(88144) + this.owner.kernelFractionRight) * outgoing;
                    for (j = KYU.D(88148); j < this.owner.radius; j += KYU.D(88152))
                    {
                        sum += this.owner.src[start + j];
                    }
                    incoming = this.owner.src[start + this.owner.radius];
                    sum += incoming * this.owner.kernelFractionRight;
                    // The first output lands in row 0, column row, of dst; each later output moves
                    // down one row.
                    target = row;
                    // ahead indexes the next sample to enter the window.
                    ahead = start + this.owner.radius + KYU.D(88156);
                    for (k = KYU.D(88160); k < this.owner.radius + KYU.D(88172); k += KYU.D(88168))
                    {
                        sum -= outgoing;
                        sum += incoming * this.owner.kernelFractionLeft;
                        incoming = this.owner.src[ahead];
                        ahead += KYU.D(88164);
                        sum += incoming * this.owner.kernelFractionRight;
                        this.owner.dst[target] = sum * this.scale;
                        target += this.owner.width;
                    }
                    // behind walks forward from the row start, giving the samples that leave the
                    // window.
                    behind = start;
                    for (l = this.owner.radius + KYU.D(88176); l < this.owner.width - this.owner.radius - KYU.D(88192); l += KYU.D(88188))
                    {
                        sum -= outgoing * this.owner.kernelFractionRight;
                        outgoing = this.owner.src[behind];
                        behind += KYU.D(88180);
                        sum -= outgoing * this.owner.kernelFractionLeft;
                        sum += incoming * this.owner.kernelFractionLeft;
                        incoming = this.owner.src[ahead];
                        ahead += KYU.D(88184);
                        sum += incoming * this.owner.kernelFractionRight;
                        this.owner.dst[target] = sum * this.scale;
                        target += this.owner.width;
                    }
                    // The last sample of the row is reused for every position past its end.
                    last = this.owner.src[start + this.owner.width - KYU.D(88196)];
                    for (m = this.owner.width - this.owner.radius - KYU.D(88200); m < this.owner.width; m += KYU.D(88208))
                    {
                        sum -= outgoing * this.owner.kernelFractionRight;
                        outgoing = this.owner.src[behind];
                        behind += KYU.D(88204);
                        sum -= outgoing * this.owner.kernelFractionLeft;
                        sum += incoming * this.owner.kernelFractionLeft;
                        incoming = last;
                        sum += incoming * this.owner.kernelFractionRight;
                        this.owner.dst[target] = sum * this.scale;
                        target += this.owner.width;
                    }
                }
                catch (Exception ex)
                {
                    // Every local is passed to IDU.D before the exception is rethrown.
                    object[] values = AVB.D(KYU.D(88212));
                    values[KYU.D(88216)] = this;
                    values[KYU.D(88220)] = row;
                    values[KYU.D(88224)] = start;
                    values[KYU.D(88228)] = incoming;
                    values[KYU.D(88232)] = outgoing;
                    values[KYU.D(88236)] = sum;
                    values[KYU.D(88240)] = target;
                    values[KYU.D(88244)] = ahead;
                    values[KYU.D(88248)] = behind;
                    values[KYU.D(88252)] = last;
                    values[KYU.D(88256)] = j;
                    values[KYU.D(88260)] = k;
                    values[KYU.D(88264)] = l;
                    values[KYU.D(88268)] = m;
                    IDU.D(ex, values);
                    throw;
                }
            }
        }

        /// <summary>
        /// Holds the state for the vectorised column pass; Run is the Parallel.For body.
        /// </summary>
        private sealed class ColumnVectorPass
        {
            public int vectorSize;
            public UQF owner;
            public float scale;

            public ColumnVectorPass()
            {
            }

            /// <summary>
            /// column is a group index; its lanes are columns column*vectorSize to
            /// column*vectorSize + vectorSize - 1.
            /// </summary>
            internal void Run(int column)
            {
                int start = default;
                Vector<float> outgoing = default, sum = default, incoming = default;
                int ahead = default;
                Vector<float> result = default;
                int target = default, behind = default;
                Vector<float> last = default;
                int m = default, n = default, p = default, r = default, s = default, t = default, v = default;

                try
                {
                    start = column * this.vectorSize;
                    // Loads vectorSize consecutive floats from row 0 at start; this constructor
                    // throws if fewer than that remain in the array.
                    outgoing = new Vector<float>(this.owner.src, start);
                    sum = new Vector<float>(this.owner.radius + KYU.dld(88272) + this.owner.kernelFractionRight);
                    sum = Vector.Multiply(sum, outgoing);
                    for (m = KYU.D(88276); m < this.owner.radius; m += KYU.D(88280))
                    {
                        // Adding width moves down one row; start is restored once the seed is
                        // complete.
                        start += this.owner.width;
                        sum += new Vector<float>(this.owner.src, start);
                    }
                    start = column * this.vectorSize;
                    incoming = new Vector<float>(this.owner.src, start + this.owner.radius * this.owner.width);
                    sum += incoming * this.owner.kernelFractionRight;
                    // ahead is kept as a flat index and advances by one row after each step.
                    ahead = start + (this.owner.radius + KYU.D(88284)) * this.owner.width;

                    for (n = KYU.D(88288); n < this.owner.radius + KYU.D(88304); n += KYU.D(88300))
                    {
                        sum -= outgoing;
                        sum += incoming * this.owner.kernelFractionLeft;
                        incoming = new Vector<float>(this.owner.src, ahead);
                        sum += incoming * this.owner.kernelFractionRight;
                        result = sum * this.scale;
                        // The element for output row n and lane p goes to dst[(column*vectorSize +
                        // p)*width + n], a transposed layout.
                        target = n + this.owner.width * column * this.vectorSize;
                        for (p = KYU.D(88292); p < this.vectorSize; p += KYU.D(88296))
                        {
                            this.owner.dst[target] = result[p];
                            target += this.owner.width;
                        }
                        ahead += this.owner.width;
                    }
                    behind = start;
                    for (r = this.owner.radius + KYU.D(88308); r < this.owner.width - this.owner.radius - KYU.D(88324); r += KYU.D(88320))
                    {
                        sum -= outgoing * this.owner.kernelFractionRight;
                        outgoing = new Vector<float>(this.owner.src, behind);
                        sum -= outgoing * this.owner.kernelFractionLeft;
                        sum += incoming * this.owner.kernelFractionLeft;
                        incoming = new Vector<float>(this.owner.src, ahead);
                        sum += incoming * this.owner.kernelFractionRight;
                        result = sum * this.scale;
                        target = r + this.owner.width * column * this.vectorSize;
                        for (s = KYU.D(88312); s < this.vectorSize; s += KYU.D(88316))
                        {
                            this.owner.dst[target] = result[s];
                            target += this.owner.width;
                        }
                        ahead += this.owner.width;
                        behind += this.owner.width;
                    }
                    // Last row of this column group, used as the clamped incoming sample for the
                    // final rows.
                    last = new Vector<float>(this.owner.src, start + this.owner.width * (this.owner.width - KYU.D(88328)));
                    for (t = this.owner.width - this.owner.radius - KYU.D(88332); t < this.owner.width; t += KYU.D(88344))
                    {
                        sum -= outgoing * this.owner.kernelFractionRight;
                        outgoing = new Vector<float>(this.owner.src, behind);
                        sum -= outgoing * this.owner.kernelFractionLeft;
                        sum += incoming * this.owner.kernelFractionLeft;
                        incoming = last;
                        sum += incoming * this.owner.kernelFractionRight;
                        result = sum * this.scale;
                        target = t + this.owner.width * column * this.vectorSize;
                        for (v = KYU.D(88336); v < this.vectorSize; v += KYU.D(88340))
                        {
                            this.owner.dst[target] = result[v];
                            target += this.owner.width;
                        }
                        behind += this.owner.width;
                    }
                }
                catch (Exception ex)
                {
                    object[] values = AVB.D(KYU.D(88348));
                    values[KYU.D(88352)] = this;
                    values[KYU.D(88356)] = column;
                    values[KYU.D(88360)] = start;
                    values[KYU.D(88364)] = outgoing;
                    values[KYU.D(88368)] = sum;
                    values[KYU.D(88372)] = incoming;
                    values[KYU.D(88376)] = ahead;
                    values[KYU.D(88380)] = result;
                    values[KYU.D(88384)] = target;
                    values[KYU.D(88388)] = behind;
                    values[KYU.D(88392)] = last;
                    values[KYU.D(88396)] = m;
                    values[KYU.D(88400)] = n;
                    values[KYU.D(88404)] = p;
                    values[KYU.D(88408)] = r;
                    values[KYU.D(88412)] = s;
                    values[KYU.D(88416)] = t;
                    values[KYU.D(88420)] = v;
                    IDU.D(ex, values);
                    throw;
                }
            }
        }

        /// <summary>
        /// Same as ColumnVectorPass, but each result is written through owner.ScatterColumn rather
        /// than a lane loop.
        /// </summary>
        private sealed class ColumnScatterPass
        {
            public int vectorSize;
            public UQF owner;
            public float scale;

            public ColumnScatterPass()
            {
            }

            internal void Run(int column)
            {
                int start = default;
                Vector<float> outgoing = default, sum = default, incoming = default;
                int ahead = default;
                Vector<float> result = default;
                int behind = default;
                Vector<float> last = default;
                int l = default, m = default, n = default, p = default;

                try
                {
                    start = column * this.vectorSize;
                    outgoing = new Vector<float>(this.owner.src, start);
                    sum = new Vector<float>(this.owner.radius + KYU.dld(88424) + this.owner.kernelFractionRight);
                    sum = Vector.Multiply(sum, outgoing);
                    for (l = KYU.D(88428); l < this.owner.radius; l += KYU.D(88432))
                    {
                        start += this.owner.width;
                        sum += new Vector<float>(this.owner.src, start);
                    }
                    start = column * this.vectorSize;
                    incoming = new Vector<float>(this.owner.src, start + this.owner.radius * this.owner.width);
                    sum += incoming * this.owner.kernelFractionRight;
                    ahead = start + (this.owner.radius + KYU.D(88436)) * this.owner.width;
                    for (m = KYU.D(88440); m < this.owner.radius + KYU.D(88448); m += KYU.D(88444))
                    {
                        sum -= outgoing;
                        sum += incoming * this.owner.kernelFractionLeft;
                        incoming = new Vector<float>(this.owner.src, ahead);
                        sum += incoming * this.owner.kernelFractionRight;
                        result = sum * this.scale;
                        // ScatterColumn writes four lanes down one column of dst, starting at row
                        // column*vectorSize and column m.
                        this.owner.ScatterColumn(result, m + this.owner.width * column * this.vectorSize);
                        ahead += this.owner.width;
                    }
                    behind = start;
                    for (n = this.owner.radius + KYU.D(88452); n < this.owner.width - this.owner.radius - KYU.D(88460); n += KYU.D(88456))
                    {
                        sum -= outgoing * this.owner.kernelFractionRight;
                        outgoing = new Vector<float>(this.owner.src, behind);
                        sum -= outgoing * this.owner.kernelFractionLeft;
                        sum += incoming * this.owner.kernelFractionLeft;
                        incoming = new Vector<float>(this.owner.src, ahead);
                        sum += incoming * this.owner.kernelFractionRight;
                        result = sum * this.scale;
                        this.owner.ScatterColumn(result, n + this.owner.width * column * this.vectorSize);
                        ahead += this.owner.width;
                        behind += this.owner.width;
                    }
                    // Last row of the group, the clamped value for the tail.
                    last = new Vector<float>(this.owner.src, start + this.owner.width * (this.owner.width - KYU.D(88464)));
                    for (p = this.owner.width - this.owner.radius - KYU.D(88468); p < this.owner.width; p += KYU.D(88472))
                    {
                        sum -= outgoing * this.owner.kernelFractionRight;
                        outgoing = new Vector<float>(this.owner.src, behind);
                        sum -= outgoing * this.owner.kernelFractionLeft;
                        sum += incoming * this.owner.kernelFractionLeft;
                        incoming = last;
                        sum += incoming * this.owner.kernelFractionRight;
                        result = sum * this.scale;
                        this.owner.ScatterColumn(result, p + this.owner.width * column * this.vectorSize);
                        behind += this.owner.width;
                    }
                }
                catch (Exception ex)
                {
                    // Every local is passed to IDU.D before the rethrow.
                    object[] values = AVB.D(KYU.D(88476));
                    values[KYU.D(88480)] = this;
                    values[KYU.D(88484)] = column;
                    values[KYU.D(88488)] = start;
                    values[KYU.D(88492)] = outgoing;
                    values[KYU.D(88496)] = sum;
                    values[KYU.D(88500)] = incoming;
                    values[KYU.D(88504)] = ahead;
                    values[KYU.D(88508)] = result;
                    values[KYU.D(88512)] = behind;
                    values[KYU.D(88516)] = last;
                    values[KYU.D(88520)] = l;
                    values[KYU.D(88524)] = m;
                    values[KYU.D(88528)] = n;
                    values[KYU.D(88532)] = p;
                    IDU.D(ex, values);
                    throw;
                }
            }
        }
    }
}
