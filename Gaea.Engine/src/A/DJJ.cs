/*
 * Remaps each value of a square grid through a seeded random one-dimensional subdivision curve, in
 * two variants. N and J each build a FractalParams holding a 512-byte table drawn from
 * System.Random(I) plus constants derived from their arguments. Parallel.For then runs a job's row
 * method, which calls SampleOriginal or SampleFractal on every Source cell of that row and writes
 * the same index of Output. The samplers only read the parameters and each row writes its own
 * slice, so rows share no written state. After the pass, each method gets out-value pairs from
 * ERQ.W for Source and for Output, passes both with Output to DRQ.J and returns Output.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace A;

internal static class DJJ
{
    public static float[] N(float[] N, int J, float W = 0.1f, int O = 12, float S = 0.5f, int I = 0)
    {
        var job = new OriginalJob();
        job.Side = J;
        job.Source = N;

        var shaper = CRQ.J();
        job.Params = new FractalParams();
        job.Output = new float[job.Side * job.Side];

        var random = new System.Random(I);

        // The table is 512 long although each entry is a byte, so lookups at a hash plus a small
        // offset stay in bounds once the hash is reduced back to a byte; each entry is the low 8
        // bits of one Random.Next, so one seed gives one table.
        job.Params.Permutation = new System.Byte[512];

        for (var i = 0; i < 512; i++)
        {
            job.Params.Permutation[i] = (System.Byte)(random.Next() & 255);
        }

        job.Params.Scale = W;
        job.Params.InverseScale = 1f / W;
        job.Params.Complexity = S;
        job.Params.Octaves = O;
        var complexity = job.Params.Complexity;
        // CurveLow = 1 - S and CurveHigh = 1 / (1 - S) are the two slopes of Shape; S = 0.5 gives
        // 0.5 and 2, and S = 0 gives 1 and 1.
        job.Params.CurveLow = 1f - complexity;
        job.Params.CurveHigh = 1f / (1f - complexity);

        // Parallel.For returns only after every row is done, which the range queries below depend
        // on; ZHJ.J(-1) supplies the options argument.
        System.Threading.Tasks.Parallel.For(0, job.Side, ZHJ.J(-1),
                                            job.ProcessRow);

        // The pairs come from Source first, then from Output; DRQ.J receives Output with its own
        // pair ahead of Source's pair.
        ERQ.W(shaper, job.Source, job.Side, out var sourceLow,
              out var sourceHigh);

        ERQ.W(shaper, job.Output, job.Side, out var outputLow,
              out var outputHigh);

        DRQ.J(shaper, job.Output, job.Side, outputLow, outputHigh, sourceLow, sourceHigh);

        return job.Output;
    }

    public static float[] J(float[] N,
                            int J,
                            float W = 0.1f,
                            int O = 12,
                            float S = 0.5f,
                            int I = 0,
                            float U = 0.0f,
                            float M = -2.0f,
                            int D = 5,
                            float E = 0.0f,
                            float C = 0.0f,
                            float NY = 0.0f,
                            float[] YY = null,
                            float ZY = 0.6f)
    {
        var job = new FractalJob();
        job.Side = J;
        job.Source = N;
        job.Heights = YY;
        job.Scale = W;
        // The 0.001 floor keeps InverseScale at most 1000 and stops a zero or negative W from
        // reaching the division below.
        job.Scale = System.Math.Max(job.Scale,
                                    0.001f);

        var shaper = CRQ.J();
        job.Params = new FractalParams();
        // Persistence = 0.5 + 0.5 * ZY, so the default 0.6 gives 0.8 and each octave's height step
        // is 0.8 times the one before; ZY = 1 keeps it at 1.
        job.Params.Persistence = 0.5f + 0.5f * ZY;
        job.Params.Strength = S;
        job.Params.VariationA = U;
        // Range is 2 - |U|, and Low and High are half of 2U - 1 and 2U + 1 clamped to [-1, 1]; U =
        // 0 gives 2, -0.5 and 0.5, and U = 0.5 gives 1.5, 0 and 0.5.
        job.Params.VariationARange = 2f - System.Math.Abs(job.Params.VariationA);
        job.Params.VariationALow = 0.5f * System.Math.Max(-1f,
                                                          job.Params.VariationA * 2f - 1f);

        job.Params.VariationAHigh = 0.5f * System.Math.Min(1f,
                                                           job.Params.VariationA * 2f + 1f);

        // Any M below -1, including the default -2, makes the later octaves use U as well.
        job.Params.VariationB = M < -1 ? U : M;
        job.Params.VariationBRange = 2f - System.Math.Abs(job.Params.VariationB);
        job.Params.VariationBLow = 0.5f * System.Math.Max(-1f,
                                                          job.Params.VariationB * 2f - 1f);

        job.Params.VariationBHigh = 0.5f * System.Math.Min(1f,
                                                           job.Params.VariationB * 2f + 1f);

        // Octave indices below D take the A set and the rest the B set, so D = 0 uses only B and D
        // >= O only A.
        job.Params.VariationAOctaves = D;
        job.Params.Asymmetry = E;
        S *= 0.99f;
        job.Output = new float[job.Side * job.Side];

        var random = new System.Random(I);

        job.Params.Permutation = new System.Byte[512];

        // C = 0 keeps full jitter (Randomness 1), and NY = 0 keeps the drawn shift unblended
        // (DirectWeight 1).
        job.Params.Randomness = 1f - C;
        job.Params.DirectWeight = 1f - NY;

        for (var i = 0; i < 512; i++)
        {
            job.Params.Permutation[i] = (System.Byte)(random.Next() & 255);
        }

        job.Params.Scale = job.Scale;
        job.Params.InverseScale = 1f / job.Scale;
        job.Params.Octaves = O;

        // Without YY each sample's height is dropped; with it, ProcessRowWithHeights also writes
        // height * Scale into YY at the same index.
        if (job.Heights == null)
        {
            _ = System.Threading.Tasks.Parallel.For(0, job.Side, ZHJ.J(-1),
                                                    job.ProcessRow);
        }
        else
        {
            _ = System.Threading.Tasks.Parallel.For(0, job.Side, ZHJ.J(-1),
                                                    job.ProcessRowWithHeights);
        }

        ERQ.W(shaper, job.Source, job.Side, out var sourceLow,
              out var sourceHigh);

        ERQ.W(shaper, job.Output, job.Side, out var outputLow,
              out var outputHigh);

        DRQ.J(shaper, job.Output, job.Side, outputLow, outputHigh, sourceLow, sourceHigh);

        return job.Output;
    }

    /// <summary>
    /// Finds the value's position in cell units inside a jittered cell, then splits that interval
    /// Octaves times at random points, each time keeping the part that holds the position and
    /// moving the value at the split by a bounded random shift; the result interpolates the final
    /// interval's end values. height returns the starting integer cell plus one random signed step
    /// per octave, scaled by that octave's amplitude.
    /// </summary>
    private static float SampleFractal(float value,
                                       out float height,
                                       FractalParams parameters)
    {
        // Each edge lies at its integer plus a jitter in [offset, offset + Randomness], that is
        // [0.5(1 - r), 0.5 + 0.5r]; r = 1 spans the whole cell and r = 0 puts every edge at cell +
        // 0.5.
        var offset = (1f - parameters.Randomness) * 0.5f;
        var low = new Cell();
        var high = new Cell();
        var position = value * parameters.InverseScale;
        var t = 0.0f;
        float amplitude;
        // Adding 1000 before the cast makes truncation act as floor for positions above -1000;
        // subtracting 999 leaves floor + 1 because the loop decrements before first use, e.g.
        // position 2.3 gives 1002, then 3, then cell 2.
        var cell = (int)(value * parameters.InverseScale + 1000f);
        cell -= 999;

        // Steps down while the jittered low edge is still above position; the new high edge at
        // cell + 1 uses the same hash as the previous low edge, so it repeats that value and stays
        // above position, leaving low.Edge <= position < high.Edge.
        do
        {
            cell--;
            low.Hash = cell & 255;
            high.Hash = cell + 1 & 255;
            low.Value = cell;
            high.Value = cell + 1;
            amplitude = 1f;
            // height starts from the integer cell, before jitter.
            height = low.Value;
            // The += inside the index stores (cell & 255) + 11 back in Hash, which becomes the
            // first octave's lookup index.
            low.Value += parameters.Permutation[low.Hash += 11] / 255f * parameters.Randomness + 1f * offset;
            high.Value += parameters.Permutation[high.Hash += 11] / 255f * parameters.Randomness + 1f * offset;
            low.Edge = low.Value;
            high.Edge = high.Value;
        }
        while (position < low.Edge);

        int octaves;
        {
            octaves = parameters.Octaves;
            var octave = 0;
            for (; octave < octaves; octave++)
            {
                // The multiply comes first, so the first octave already uses Persistence rather
                // than 1.
                amplitude *= parameters.Persistence;
                // By the bracket kept from the search loop and by each later split, t stays in [0,
                // 1).
                t = (position - low.Edge) / (high.Edge - low.Edge);
                // split falls in the same range as the edge jitter, centred on 0.5.
                var split = parameters.Permutation[low.Hash] / 255f * parameters.Randomness + offset;
                float shift;

                if (octave < parameters.VariationAOctaves)
                {
                    // The drawn shift spans Range on either side of the variation value and is
                    // clamped to [-1, 1]; DirectWeight then blends it with the fixed Low or High
                    // value picked by the side of the split that t is on, and DirectWeight 1 keeps
                    // the draw alone.
                    shift = (-2f * (parameters.Permutation[high.Hash] / 255f) + 1f) * parameters.VariationARange + parameters.VariationA;
                    shift = shift < -1.0 ? -1.0f : shift;
                    shift = shift > 1.0 ? 1.0f : shift;
                    shift = shift * parameters.DirectWeight + (1f - parameters.DirectWeight) * (t < split ? parameters.VariationALow : parameters.VariationAHigh);
                }
                else
                {
                    shift = (-2f * (parameters.Permutation[high.Hash] / 255f) + 1f) * parameters.VariationBRange + parameters.VariationB;
                    shift = shift < -1.0 ? -1.0f : shift;
                    shift = shift > 1.0 ? 1.0f : shift;
                    shift = shift * parameters.DirectWeight + (1f - parameters.DirectWeight) * (t < split ? parameters.VariationBLow : parameters.VariationBHigh);
                }

                // Scaling a negative shift by at most split and a positive one by at most 1 -
                // split keeps split + shift inside [0, 1] while Strength and DirectWeight are in
                // [0, 1], so the moved value stays between low.Value and high.Value; Asymmetry 0
                // limits both sides to the nearer margin, 1 gives each side its full room. E.g.
                // split 0.3, shift -1, Asymmetry 0: shift becomes -0.3 and split + shift is 0.
                var margin = System.Math.Min(split, 1f - split);

                if (shift < 0f)
                {
                    shift *= split * parameters.Asymmetry + (1f - parameters.Asymmetry) * margin;
                }
                else
                {
                    shift *= (1f - split) * parameters.Asymmetry + (1f - parameters.Asymmetry) * margin;
                }

                shift *= parameters.Strength;

                // The kept part's moved end takes the value at split + shift but the edge at plain
                // split, so edges subdivide without displacement while values drift; height steps
                // by up to amplitude, down when going left and up when going right.
                if (t < split)
                {
                    height = height - amplitude * (parameters.Permutation[low.Hash] / 127.5f - 1f);

                    high.Value = low.Value + (high.Value - low.Value) * (split + shift);

                    high.Edge = low.Edge + (high.Edge - low.Edge) * split;
                    high.Hash = low.Hash;
                }
                else
                {
                    height = height + amplitude * (parameters.Permutation[low.Hash] / 127.5f - 1f);

                    low.Value = low.Value + (high.Value - low.Value) * (split + shift);

                    low.Edge = low.Edge + (high.Edge - low.Edge) * split;
                }

                // Each end draws a new hash through the table at a different offset, so the next
                // level reads fresh bytes; after the first octave hashes are bytes, so every index
                // stays well under 512.
                low.Hash = parameters.Permutation[low.Hash + 11];
                high.Hash = parameters.Permutation[high.Hash + 13];
            }
        }

        // After O splits the interval is a small fraction of a cell, 2^-O of it when every split
        // is 0.5, e.g. 1/4096 for 12 octaves.
        if (high.Edge > low.Edge)
        {
            t = (position - low.Edge) / (high.Edge - low.Edge);
        }
        else
        {
            t = low.Edge;
        }

        // Scale converts the interpolated value from cell units back to input units.
        return parameters.Scale * (low.Value + (high.Value - low.Value) * t);
    }


    /// <summary>
    /// Maps the value through four jittered edges (left, low, high, right) around it in cell units;
    /// each octave cuts the intervals near the position at two random fractions, passes those
    /// fractions through Shape to get the new values, and keeps the four new points around the
    /// position. Shape is applied to the final fraction too.
    /// </summary>
    private static float SampleOriginal(float value,
                                        FractalParams parameters)
    {
        // Edge jitter here is perm / 257 * r + 2 * offset, and split lies in [0.25(1 - r), 0.25 +
        // 0.25r) with splitHigh 0.5 above its own draw; r = 0 puts edges at cell + 0.5 and cuts at
        // 0.25 and 0.75.
        var offset = (1f - parameters.Randomness) * 0.25f;

        var left = new Cell();
        var low = new Cell();
        var high = new Cell();
        var right = new Cell();

        // The shift by 1000 cells makes the cast floor any position above -1000; e.g. position
        // -0.4 gives 999.6, then 999, then cell -1.
        var cell = (int)((value + parameters.Scale * 1000f) * parameters.InverseScale);
        cell -= 1000;
        low.Hash = cell & 255;
        left.Hash = cell - 1 & 255;
        high.Hash = cell + 1 & 255;
        right.Hash = cell + 2 & 255;
        low.Value = cell;
        left.Value = cell - 1;
        high.Value = cell + 1;
        right.Value = cell + 2;
        // Each += stores (cell & 255) + 11 back in Hash, so later lookups start from there.
        left.Value += parameters.Permutation[left.Hash += 11] / 257f * parameters.Randomness + 2f * offset;
        low.Value += parameters.Permutation[low.Hash += 11] / 257f * parameters.Randomness + 2f * offset;
        high.Value += parameters.Permutation[high.Hash += 11] / 257f * parameters.Randomness + 2f * offset;
        right.Value += parameters.Permutation[right.Hash += 11] / 257f * parameters.Randomness + 2f * offset;
        left.Edge = left.Value;
        low.Edge = low.Value;
        high.Edge = high.Value;
        right.Edge = right.Value;
        var position = value * parameters.InverseScale;

        var t = 0f;

        int octaves;
        {
            octaves = parameters.Octaves;
            var octave = 0;
            for (; octave < octaves; octave++)
            {
                // A zero or inverted interval would give a division by zero or a meaningless
                // fraction, so t is set to 0 instead.
                if (high.Edge <= low.Edge)
                {
                    t = 0f;
                }
                else
                {
                    t = (position - low.Edge) / (high.Edge - low.Edge);
                }

                // Two cut fractions per interval, read from the table at the interval's hash and
                // at hash + 7.
                var split = parameters.Permutation[low.Hash] / 514f * parameters.Randomness + offset;
                var splitHigh = parameters.Permutation[low.Hash + 7] / 514f * parameters.Randomness + 0.5f + offset;

                // Before split the new points are both cuts of left-low and both cuts of low-high;
                // between the cuts, left's upper cut, both cuts of low-high and right's lower cut;
                // past splitHigh, both cuts of low-high and both of high-right. In each case the
                // new low and high bracket the cut that holds the position.
                if (t < split)
                {
                    // right is rebuilt first because it reads high before high is overwritten.
                    right.Value = low.Value + (high.Value - low.Value) * Shape(splitHigh,
                                                                              parameters);

                    right.Edge = low.Edge + (high.Edge - low.Edge) * splitHigh;
                    right.Hash = low.Hash + 7;
                    high.Value = low.Value + (high.Value - low.Value) * Shape(split,
                                                                             parameters);

                    high.Edge = low.Edge + (high.Edge - low.Edge) * split;
                    high.Hash = low.Hash;
                    split = parameters.Permutation[left.Hash] / 514f * parameters.Randomness + offset;
                    splitHigh = parameters.Permutation[left.Hash + 7] / 514f * parameters.Randomness + 0.5f + offset;
                    // oldLow keeps low's previous value and edge, which the left cut below needs
                    // after low is overwritten.
                    var oldLow = low;
                    low.Value = left.Value + (low.Value - left.Value) * Shape(splitHigh,
                                                                             parameters);

                    low.Edge = left.Edge + (low.Edge - left.Edge) * splitHigh;
                    low.Hash = left.Hash + 7;
                    left.Value = left.Value + (oldLow.Value - left.Value) * Shape(split,
                                                                                 parameters);

                    left.Edge = left.Edge + (oldLow.Edge - left.Edge) * split;
                    left.Hash = left.Hash;
                }
                else if (t < splitHigh)
                {
                    var rightSplit = parameters.Permutation[high.Hash] * parameters.Randomness / 514f + offset;
                    right.Value = high.Value + (right.Value - high.Value) * Shape(rightSplit,
                                                                                 parameters);

                    right.Edge = high.Edge + (right.Edge - high.Edge) * rightSplit;
                    right.Hash = high.Hash;
                    var oldHigh = high;
                    var oldLow = low;
                    high.Value = low.Value + (high.Value - low.Value) * Shape(splitHigh,
                                                                             parameters);

                    high.Edge = low.Edge + (high.Edge - low.Edge) * splitHigh;
                    high.Hash = low.Hash + 7;
                    low.Value = low.Value + (oldHigh.Value - low.Value) * Shape(split,
                                                                               parameters);

                    low.Edge = low.Edge + (oldHigh.Edge - low.Edge) * split;
                    low.Hash = low.Hash;
                    // Only splitHigh is re-read for left here, so left moves to the upper cut of
                    // left-low.
                    splitHigh = parameters.Permutation[left.Hash + 7] / 514f * parameters.Randomness + 0.5f + offset;
                    left.Value = left.Value + (oldLow.Value - left.Value) * Shape(splitHigh,
                                                                                 parameters);

                    left.Edge = left.Edge + (oldLow.Edge - left.Edge) * splitHigh;
                    left.Hash = left.Hash + 7;
                }
                else
                {
                    // Both fractions come from high's hash because this case cuts the high-right
                    // interval.
                    var nextSplit = parameters.Permutation[high.Hash] / 514f * parameters.Randomness + offset;
                    var nextSplitHigh = parameters.Permutation[high.Hash + 7] / 514f * parameters.Randomness + 0.5f + offset;
                    var oldHigh = high;
                    high.Value = high.Value + (right.Value - high.Value) * Shape(nextSplit,
                                                                                parameters);

                    high.Edge = high.Edge + (right.Edge - high.Edge) * nextSplit;
                    high.Hash = high.Hash;
                    right.Value = oldHigh.Value + (right.Value - oldHigh.Value) * Shape(nextSplitHigh,
                                                                                       parameters);

                    right.Edge = oldHigh.Edge + (right.Edge - oldHigh.Edge) * nextSplitHigh;
                    right.Hash = high.Hash + 7;
                    left.Value = low.Value + (oldHigh.Value - low.Value) * Shape(split,
                                                                                parameters);

                    left.Edge = low.Edge + (oldHigh.Edge - low.Edge) * split;
                    left.Hash = low.Hash;
                    low.Value = low.Value + (oldHigh.Value - low.Value) * Shape(splitHigh,
                                                                               parameters);

                    low.Edge = low.Edge + (oldHigh.Edge - low.Edge) * splitHigh;
                    low.Hash = low.Hash + 7;
                }

                // All four hashes are redrawn through the table at +11 so the next octave reads
                // fresh bytes.
                left.Hash = parameters.Permutation[left.Hash + 11];
                low.Hash = parameters.Permutation[low.Hash + 11];
                high.Hash = parameters.Permutation[high.Hash + 11];
                right.Hash = parameters.Permutation[right.Hash + 11];
            }
        }

        // If the final interval has no width, t keeps its value from the last octave, or 0 when
        // there are no octaves.
        if (high.Edge > low.Edge)
        {
            t = (position - low.Edge) / (high.Edge - low.Edge);
        }

        return parameters.Scale * (low.Value + (high.Value - low.Value) * Shape(t,
                                                                                parameters));
    }

    /// <summary>
    /// A convex two-piece line: with Complexity c in [0, 1) it maps 0 to 0 and 1 to 1 and lies
    /// below the diagonal, with slope 1 - c near 0 and slope 1 / (1 - c) near 1. c = 0 is the
    /// identity; c = 0.5 maps 0.25 to 0.125 and 0.75 to 0.5.
    /// </summary>
    private static float Shape(float value,
                               FractalParams parameters)
    {
        return System.Math.Max(value * parameters.CurveLow,
                               (value - 1f) * parameters.CurveHigh + 1f);
    }

    /// <summary>
    /// Per-run constants written by N or J before the parallel pass; the samplers only read them.
    /// </summary>
    private sealed class FractalParams
    {
        public int Octaves;
        public float Complexity;
        public float CurveLow;
        public float CurveHigh;
        public float Randomness;
        public float DirectWeight;
        public float Strength;
        public float VariationA;
        public float VariationARange;
        public float VariationALow;
        public float VariationAHigh;
        public float VariationB;
        public float VariationBRange;
        public float VariationBLow;
        public float VariationBHigh;
        public int VariationAOctaves;
        public float Asymmetry;
        public byte[] Permutation;
        public float Scale;
        public float InverseScale;
        public float Persistence;
    }

    /// <summary>
    /// One SampleOriginal run: ProcessRow is the Parallel.For body and maps row `row` of Source
    /// into the same row of Output, at index Side * row + x.
    /// </summary>
    private sealed class OriginalJob
    {
        public float[] Output;
        public int Side;
        public float[] Source;
        public FractalParams Params;

        internal void ProcessRow(int row)
        {
            for (var x = 0; x < Side; x++)
            {
                Output[Side * row + x] = DJJ.SampleOriginal(Source[Side * row + x],
                                                            Params);
            }
        }
    }

    /// <summary>
    /// One SampleFractal run; Scale is the clamped cell size, copied into Params and used again to
    /// scale heights.
    /// </summary>
    private sealed class FractalJob
    {
        public float Scale;
        public float[] Output;
        public int Side;
        public float[] Source;
        public FractalParams Params;
        public float[] Heights;

        /// <summary>
        /// Same mapping as OriginalJob.ProcessRow but through SampleFractal; the height it returns
        /// is dropped.
        /// </summary>
        internal void ProcessRow(int row)
        {
            for (var x = 0; x < Side; x++)
            {
                Output[Side * row + x] = DJJ.SampleFractal(Source[Side * row + x],
                                                           out var height,
                                                           Params);
            }
        }

        /// <summary>
        /// height is in cell units, so multiplying by Scale puts it in the input's units before it
        /// is stored at Output's index.
        /// </summary>
        internal void ProcessRowWithHeights(int row)
        {
            for (var x = 0; x < Side; x++)
            {
                Output[Side * row + x] = DJJ.SampleFractal(Source[Side * row + x],
                                                           out var height,
                                                           Params);

                Heights[Side * row + x] = height * Scale;
            }
        }
    }

    /// <summary>
    /// A value type, so assigning one Cell to another copies all three fields. Edge is a boundary
    /// on the position axis, Value the output at that boundary and Hash the table index for its
    /// next draw.
    /// </summary>
    private struct Cell
    {
        public float Edge;
        public int Hash;
        public float Value;
    }
}
