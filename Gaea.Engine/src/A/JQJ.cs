/*
 * Runs filters over a square float grid of side J: flat max filters along rows and columns (E, C,
 * NY), a thresholded Euclidean distance field (ZY), a distance field seeded from pixel values (JY)
 * and a cone-shaped dilation (PY). The methods share the instance fields as scratch: work and
 * output are swapped between passes, and each pass reads one and writes the other, often
 * transposed as output[x * side + row], so running a row pass twice covers rows and then columns.
 * vertices and boundaries hold a per-row stack for the envelope passes. Because that state belongs
 * to the instance, calls on one JQJ have to run one at a time.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace A
{
    internal class JQJ
    {
        //Side of the image
        private int side;

        /// <summary>
        /// Divisor for ZY's distances and, in PY, the pixels per unit of height along a cone and,
        /// rounded up, the search radius.
        /// </summary>
        private float width;

        /// <summary>
        /// Source of most passes; ZY and JY return it rather than output.
        /// </summary>
        private float[] work;

        //Stores the result of the computation
        private float[] output;

        private float[] source;

        /// <summary>
        /// Used only by PY: the signed column offset from each cell to the source whose cone won
        /// the row pass; spareOffsets is its swap partner.
        /// </summary>
        private int[] offsets;

        private int[] spareOffsets;

        /// <summary>
        /// Per-row stacks for the envelope passes: row r uses vertices from r * side and boundaries
        /// from r * (side + 1), since a stack of n positions needs n + 1 span bounds.
        /// </summary>
        private int[] vertices;

        private float[] boundaries;

        /// <summary>
        /// Row-wise max filter of full span W pixels; W is halved to the reach on each side and the
        /// result stays in row order.
        /// </summary>
        public float[] E(float[] N, int J, float W)
        {
            W *= 0.5f;
            side = J;
            source = N;

            //Init internal vars
            vertices = new int[J * J];
            boundaries = new float[(J + 1) * J];
            work = N.CopyFloats();

            output = new float[J * J];

            RunEnvelope(W);

            return output;
        }

        /// <summary>
        /// Max filter over a rectangle: O spans along rows and W along columns, and the result is
        /// also no lower than the input.
        /// </summary>
        public float[] C(float[] N, int J, float W, float O)
        {
            W *= 0.5f;
            O *= 0.5f;
            side = J;
            source = N;

            //Init internal vars
            vertices = new int[J * J];
            boundaries = new float[(J + 1) * J];
            work = N.CopyFloats();
            output = new float[J * J];

            // Filters rows with O and stores them transposed in output.
            RunEnvelope(O,
                        true);

            // After the swap work holds the transposed row result and output the input copy, so
            // the next pass filters the original columns, transposes back and keeps the larger of
            // each result and the input.
            var swap = output;
            output = work;
            work = swap;

            RunEnvelope(W,
                        true,
                        true);

            return output;
        }

        /// <summary>
        /// Plus-shaped max filter: the larger of the row-wise and the column-wise maximum, both of
        /// span W.
        /// </summary>
        public float[] NY(float[] N, int J, float W)
        {
            W *= 0.5f;
            side = J;
            source = N;

            //Init internal vars
            vertices = new int[J * J];
            boundaries = new float[(J + 1) * J];
            work = N.CopyFloats();
            output = new float[J * J];

            // Capture also leaves a transposed copy of this pass's input in work, so the next pass
            // reads the original columns while output keeps the row result.
            RunEnvelope(W,
                        false,
                        false,
                        true);

            // Filters those columns, transposes back and keeps the larger of each result and the
            // row result.
            RunEnvelope(W,
                        true,
                        true);

            return output;
        }

        /// <summary>
        /// Each row uses its own slices of vertices and boundaries and writes only its own row or
        /// column of output and its own column of Captured, so the rows can run in parallel.
        /// </summary>
        private void RunEnvelope(float halfWidth,
                                 bool transpose = false,
                                 bool keepMax = false,
                                 bool capture = false)
        {
            var job = new EnvelopeJob();
            job.Owner = this;
            job.HalfWidth = halfWidth;
            job.Transpose = transpose;
            job.KeepMax = keepMax;
            job.Capture = capture;
            job.Captured = new float[side * side];

            if (job.Capture)
            {
                job.Captured = new float[side * side];
            }

            job.Stride = side + 1;

            Parallel.For(0, side,
                         job.ProcessRow);

            // work is replaced only after all rows finish, since every row reads work during the
            // pass.
            if (job.Capture)
            {
                work = job.Captured;
            }
        }

        public float[] ZY(float[] N,
                          int J,
                          float W = 1f,
                          float O = 0.5f,
                          bool S = false,
                          bool I = false,
                          bool U = false)
        {
            var job = new ThresholdJob();
            job.Owner = this;
            job.Side = J;
            job.InvertInput = S;
            job.Threshold = O;
            job.Clamp = U;
            job.InvertOutput = I;

            //Init
            source = N;
            work = N.CopyFloats();
            output = new float[job.Side * job.Side];

            //First Pass
            if (W <= 0.001f)
            {
                W = 0.001f;
            }

            // ThresholdRow uses job.Side, so it can run before side is set.
            Parallel.For(0, job.Side, new Action<int>(job.ThresholdRow));

            //Init internal vars
            vertices = new int[job.Side * job.Side];
            boundaries = new float[(job.Side + 1) * job.Side];
            side = job.Side;
            width = W;

            // ScanRows leaves squared distances along each row in output, transposed;
            // TransformRows then handles those rows, the original columns, exactly and writes
            // squared 2D distances back into work in the original orientation.
            ScanRows();
            TransformRows();

            Parallel.For(0, job.Side,
                         new Action<int>(job.NormalizeRow));

            return work;
        }

        /// <summary>
        /// Distance field seeded by pixel values: a value v acts as a source lying Side * (1 - v)
        /// away, so each cell gets the smallest sqrt(dx^2 + dy^2 + (Side * (1 - v))^2) over all
        /// cells, in pixels; a cell at 1 gives 0 at itself. W is stored in width.
        /// </summary>
        public float[] JY(float[] N,
                          int J,
                          float W)
        {
            var job = new SquareJob();
            job.Owner = this;
            job.Side = J;
            source = N;
            work = N.CopyFloats();
            output = new float[job.Side * job.Side];

            // PrepareRow writes into work; the swap hands those values to output, which
            // TransformRows reads.
            Parallel.For(0, job.Side, new Action<int>(job.PrepareRow));

            var swap = work;
            work = output;
            output = swap;

            //Init internal vars
            vertices = new int[job.Side * job.Side];
            boundaries = new float[(job.Side + 1) * job.Side];
            side = job.Side;
            width = W;

            TransformRows();

            // The first transform wrote its result transposed into work; swapping back lets the
            // second transform read it as rows and return the original orientation in work.
            swap = work;
            work = output;
            output = swap;

            TransformRows();

            Parallel.For(0, job.Side,
                         new Action<int>(job.RootRow));

            return work;
        }

        private void ScanRows()
        {
            Parallel.For(0, side, new Action<int>(ScanRow));
        }

        // EDT ON Rows
        private void TransformRows()
        {
            // Reads rows of output and writes transposed into work, so callers swap the arrays
            // before running it again.
            var job = new RowTransformJob();
            job.Owner = this;
            job.Stride = side + 1;

            Parallel.For(0, side, job.ProcessRow);
        }

        /// <summary>
        /// Dilation by cones: a cell of value v raises nearby cells to v - d / W, with d the
        /// Euclidean pixel distance, and each cell keeps the largest such value. The row pass finds
        /// each cell's best horizontal source and its column offset; Dilate then checks the row
        /// winners within ceil(W) rows and measures their true distance. E.g. W 4 and a source of 1
        /// two pixels away give 0.5.
        /// </summary>
        public float[] PY(float[] N,
                          int J,
                          float W)
        {
            source = N;

            // output starts as the input copy; PropagateRows swaps it into work before reading.
            output = N.CopyFloats();
            work = new float[J * J];
            offsets = new int[J * J];
            spareOffsets = new int[J * J];

            side = J;
            width = W;

            PropagateRows();
            Dilate();

            return output;
        }

        /// <summary>
        /// The swap makes the row pass read the input copy from work and write output; the offsets
        /// swap exchanges the two arrays PY has just allocated.
        /// </summary>
        private void PropagateRows()
        {
            var swap = work;
            work = output;
            output = swap;

            var swapOffsets = offsets;
            offsets = spareOffsets;
            spareOffsets = swapOffsets;

            Parallel.For(0, side, PropagateRow);
        }

        /// <summary>
        /// Euclidean distance between two pixel positions; the squares are summed as int before the
        /// root.
        /// </summary>
        private float Distance(int x1,
                               int y1,
                               int x2,
                               int y2)
        {
            x1 -= x2;
            y1 -= y2;

            return (float)System.Math.Sqrt(x1 * x1 + y1 * y1);
        }

        /// <summary>
        /// After the swaps work holds the transposed row result, offsets the matching transposed
        /// column offsets and output the input after the forward pass. Radius = ceil(width), e.g.
        /// 2.5 gives 3.
        /// </summary>
        private void Dilate()
        {
            var job = new DilateJob();
            job.Owner = this;

            var swap = work;
            work = output;
            output = swap;

            var swapOffsets = offsets;
            offsets = spareOffsets;
            spareOffsets = swapOffsets;
            job.Radius = (int)System.Math.Ceiling(width);

            Parallel.For(0, side, job.ProcessRow);
        }

        /// <summary>
        /// One row of the 1D distance pass over thresholded values, where 0 marks a source and side
        /// marks none.
        /// </summary>
        private void ScanRow(int row)
        {
            // Scan forward
            float nearest = side;

            for (var x = 0; x < side; x++)
            {
                var value = work[side * row + x];

                // Since nearest grows by one per cell, each cell gets its distance to the nearest
                // zero on its left, or a count upward from side when there is none.
                if (value <= nearest)
                {
                    nearest = value;
                }

                work[row * side + x] = nearest;
                nearest++;
            }

            // Scan backward
            nearest = side;

            // Reads the forward result, so the value kept is the smaller of the left and right
            // distances; it is squared and stored transposed. E.g. side 4 and row [4, 0, 4, 4]
            // give [4, 0, 1, 2] forward and [1, 0, 1, 4] squared.
            for (var x = side - 1; x >= 0; x--)
            {
                var value = work[side * row + x];

                if (value <= nearest)
                {
                    nearest = value;
                }

                output[x * side + row] = nearest * nearest;
                nearest++;
            }
        }

        /// <summary>
        /// Horizontal cones in width-scaled units: reach is the last source's scaled value minus
        /// the steps since it, so in value units it falls by 1 / width per pixel, and a positive
        /// cell at least as high as reach becomes the new source. E.g. width 2 and row [1, 0, 0]
        /// give [1, 0.5, 0] after the forward pass.
        /// </summary>
        private void PropagateRow(int row)
        {
            var offset = 0;
            var peak = 0f;

            for (var x = 0; x < side; x++)
            {
                var reach = peak + offset;
                var value = width * work[side * row + x];

                if (value >= reach && value > 0)
                {
                    offset = 0;
                    peak = width * work[side * row + x];
                    reach = value;
                }

                work[row * side + x] = reach / width;
                // offsets records the steps back to the source as a negative number.
                offsets[row * side + x] = offset;
                offset--;
            }

            peak = 0;
            offset = 0;

            // Backward, offset counts steps to a source on the right; where the forward value
            // wins, its own offset (zero or negative) is kept, otherwise the positive step count,
            // so spareOffsets ends up with the signed column offset to each cell's winning source,
            // stored transposed like output.
            for (var x = side - 1; x >= 0; x--)
            {
                var reach = peak - offset;
                var value = width * work[side * row + x];

                if (value >= reach && value > 0)
                {
                    offset = 0;
                    peak = value;
                    reach = value;

                    spareOffsets[x * side + row] = offsets[side * row + x];

                    output[x * side + row] = value / width;
                }
                else
                {
                    spareOffsets[x * side + row] = offset;
                    output[x * side + row] = reach / width;
                }

                offset++;
            }
        }

        /// <summary>
        /// Flat max filter on one row of work: sample v claims the span from v - h to v + h, a
        /// larger value cuts into the stack top's span and pops tops it covers, and a smaller or
        /// equal one starts where the top ends. The second loop gives each x the value of the span
        /// holding it, ties going to the earlier span. E.g. h = 1 and row [0, 5, 0, 0] give [0, 5,
        /// 5, 0].
        /// </summary>
        private sealed class EnvelopeJob
        {
            public JQJ Owner;
            public int Stride;
            public float HalfWidth;
            public bool Transpose;
            public bool KeepMax;
            public bool Capture;
            public float[] Captured;

            internal void ProcessRow(int row)
            {
                var k = 0;

                Owner.vertices[row * Owner.side] = 0;
                Owner.boundaries[row * Stride] = -HalfWidth;
                Owner.boundaries[row * Stride + 1] = HalfWidth;

                for (var x = 1; x < Owner.side; x++)
                {
                    var boundary = x - HalfWidth;

                    // Equal values count as not larger, so the earlier sample keeps the overlap.
                    if (Owner.work[row * Owner.side + x] <= Owner.work[row * Owner.side + Owner.vertices[row * Owner.side + k]])
                    {
                        boundary = Owner.boundaries[row * Stride + k + 1];
                    }

                    // A popped top lies wholly inside the new span; the comparison is redone
                    // against each newly exposed top.
                    while (boundary < Owner.boundaries[row * Stride + k])
                    {
                        k--;
                        boundary = x - HalfWidth;

                        if (Owner.work[row * Owner.side + x] <= Owner.work[row * Owner.side + Owner.vertices[row * Owner.side + k]])
                        {
                            boundary = Owner.boundaries[row * Stride + k + 1];
                        }
                    }

                    k++;
                    Owner.vertices[row * Owner.side + k] = x;
                    Owner.boundaries[row * Stride + k] = boundary;
                    Owner.boundaries[row * Stride + k + 1] = x + HalfWidth;
                }

                k = 0;

                // k only moves forward because span bounds increase along the stack.
                for (var x = 0; x < Owner.side; x++)
                {
                    while (Owner.boundaries[row * Stride + k + 1] < x)
                    {
                        k++;
                    }

                    // KeepMax reads the same index it then writes, which only this row touches.
                    var index = Transpose ? x * Owner.side + row : row * Owner.side + x;
                    var value = Owner.work[row * Owner.side + Owner.vertices[Owner.side * row + k]];

                    if (KeepMax)
                    {
                        value = Math.Max(Owner.output[index], value);
                    }

                    Owner.output[index] = value;

                    // Captured receives this row of work transposed.
                    if (Capture)
                    {
                        Captured[x * Owner.side + row] = Owner.work[row * Owner.side + x];
                    }
                }
            }
        }

        private sealed class ThresholdJob
        {
            public JQJ Owner;
            public int Side;
            public bool InvertInput;
            public float Threshold;
            public bool Clamp;
            public bool InvertOutput;

            /// <summary>
            /// Cells above Threshold become 0, the sources, and the rest become Side, at least any
            /// in-row distance, which ScanRow then counts from.
            /// </summary>
            internal void ThresholdRow(int row)
            {
                for (var x = 0; x < Side; x++)
                {
                    Owner.work[row * Side + x] = (InvertInput ? 1f - Owner.work[row * Side + x] : Owner.work[row * Side + x]) > Threshold ? 0f : Side;
                }
            }

            /// <summary>
            /// work holds squared distances here, so the root comes first; e.g. 25 gives 5 pixels,
            /// which is 0.5 with width 10, before clamping or inverting.
            /// </summary>
            internal void NormalizeRow(int row)
            {
                for (var x = 0; x < Side; x++)
                {
                    Owner.work[row * Side + x] = (float)System.Math.Sqrt(Owner.work[row * Side + x]);

                    var value = Math.Max(Owner.work[row * Side + x] / Owner.width,
                                         0f);

                    if (Clamp)
                    {
                        value = Math.Min(value,
                                         1f);
                    }

                    Owner.work[row * Side + x] = InvertOutput ? 1f - value : value;
                }
            }
        }

        private sealed class SquareJob
        {
            public JQJ Owner;
            public int Side;

            internal void PrepareRow(int row)
            {
                for (var x = 0; x < Side; x++)
                {
                    // Maps 1 to 0 and 0 to Side squared; e.g. Side 256 and 0.75 give 64, squared
                    // 4096.
                    Owner.work[row * Side + x] = Side - Side * Owner.work[row * Side + x];
                    Owner.work[row * Side + x] *= Owner.work[row * Side + x];
                }
            }

            internal void RootRow(int row)
            {
                for (var x = 0; x < Side; x++)
                {
                    // The root turns the summed squares into pixel distances.
                    Owner.work[row * Side + x] = (float)System.Math.Sqrt(Owner.work[row * Side + x]);
                }
            }
        }

        private sealed class RowTransformJob
        {
            public JQJ Owner;
            public int Stride;

            /// <summary>
            /// Exact squared distance along one row of output: the lower envelope of the parabolas
            /// (x - v)^2 + f(v), with the stack in vertices and the point where each parabola
            /// starts to win in boundaries.
            /// </summary>
            internal void ProcessRow(int row)
            {
                var k = 0;

                Owner.vertices[row * Owner.side] = 0;
                Owner.boundaries[row * Stride] = float.MinValue;
                Owner.boundaries[row * Stride + 1] = float.MaxValue;

                float intersection;

                for (var x = 1; x < Owner.side; x++)
                {
                    // Where the parabola at x meets the stack top's; the divisor 2x - 2v is
                    // positive because every stacked position is left of x.
                    intersection =
                        (
                         Owner.output[row * Owner.side + x] +
                         x * x -
                         (
                          Owner.output[row * Owner.side + Owner.vertices[row * Owner.side + k]] +
                          Owner.vertices[row * Owner.side + k] * Owner.vertices[row * Owner.side + k]
                         )
                        ) / (2 * x - 2 * Owner.vertices[row * Owner.side + k]);

                    // A meeting point at or before the top's start means the top never wins, so it
                    // is popped; the first entry starts at float.MinValue, so popping stops there.
                    while (intersection <= Owner.boundaries[row * Stride + k])
                    {
                        k--;

                        intersection =
                            (
                             Owner.output[row * Owner.side + x] + x * x -
                             (
                              Owner.output[row * Owner.side + Owner.vertices[row * Owner.side + k]] +
                              Owner.vertices[row * Owner.side + k] * Owner.vertices[row * Owner.side + k]
                             )
                            ) / (2 * x - 2 * Owner.vertices[row * Owner.side + k]);
                    }

                    k++;
                    Owner.vertices[row * Owner.side + k] = x;
                    Owner.boundaries[row * Stride + k] = intersection;
                    Owner.boundaries[row * Stride + k + 1] = float.MaxValue;
                }

                k = 0;

                for (var x = 0; x < Owner.side; x++)
                {
                    while (Owner.boundaries[row * Stride + k + 1] < x)
                    {
                        k++;
                    }

                    // Writes transposed into work, so row r of output becomes column r of work.
                    Owner.work[x * Owner.side + row] = (x - Owner.vertices[Owner.side * row + k]) * (x - Owner.vertices[Owner.side * row + k]) + Owner.output[row * Owner.side + Owner.vertices[Owner.side * row + k]];
                }
            }
        }

        private sealed class DilateJob
        {
            public int Radius;
            public JQJ Owner;

            /// <summary>
            /// Works in transposed space: row is an original column and x an original row. For each
            /// x it checks the row-pass winners of original rows x - Radius to x + Radius in this
            /// column and keeps the highest scaled value minus true distance.
            /// </summary>
            internal void ProcessRow(int row)
            {
                var offset = 0;
                int step;
                for (var x = 0; x < Owner.side; x++)
                {
                    var best = 0f;

                    var start = x - Radius < 0 ? 0 : x - Radius;
                    int end;
                    {
                        end = x + Radius < Owner.side - 1 ? x + Radius : Owner.side - 1;
                        step = start;
                        // The loop includes end, so the cell at x + Radius is sampled.
                        for (; step <= end; step++)
                        {
                            offset = Owner.offsets[Owner.side * row + step];
                            // Winners more than Radius columns away are skipped.
                            if (offset * offset <= Radius * Radius)
                            {
                                // y is the source's original column; work[side * y + step] is the
                                // row-pass value at original row step, column y, and Distance
                                // measures from there to the target at row x, column row.
                                var y = row + offset;
                                var candidate = Owner.width * Owner.work[Owner.side * y + step] - Owner.Distance(step,
                                                                                                                 y,
                                                                                                                 x,
                                                                                                                 row);

                                // best starts at 0, so negative candidates never count.
                                if (candidate >= best)
                                {
                                    best = candidate;
                                }
                            }
                        }
                    }

                    // Index x * side + row is the original orientation; the max keeps any higher
                    // forward-pass value already there.
                    Owner.output[x * Owner.side + row] = Math.Max(best / Owner.width, Owner.output[x * Owner.side + row]);
                }
            }
        }
    }
}
