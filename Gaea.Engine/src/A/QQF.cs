/*
 * Remaps every cell of a square Size-by-Size float array through a seeded one-dimensional curve,
 * built by repeatedly subdividing knot intervals at hashed points. Each public D overload fills a
 * ShapeSettings from its arguments and fills its byte permutation from a Random seeded with f. It
 * then runs one row method per row under Parallel.For. All rows share the job and its settings,
 * which the row methods only read, while each row writes its own stretch of Output. The first
 * overload samples with Sample and ApplyContrast; the second uses SampleWithSlope, which can also
 * store a scaled slope per cell. After the parallel pass, CXU.D is called on the input and on the
 * output, and both result pairs go to XXU.D with the output before it is returned.
 */
using System;
using System.Threading.Tasks;
using Gaea.Processors.Utilities;

namespace A
{
    /// <summary>
    /// Holds no fields of its own; everything a call needs travels in its job object and
    /// ShapeSettings, so separate calls to D share nothing through this class.
    /// </summary>
    internal static class QQF
    {
        /// <summary>
        /// Carries one call's data so Parallel.For can bind ProcessRow as its per-row body; Output
        /// must hold Size*Size entries.
        /// </summary>
        private sealed class SimpleJob
        {
            public float[] Output;
            public int Size;
            public float[] Input;
            public ShapeSettings Settings;

            /// <summary>
            /// Element (row, column) lives at Size*row+column, so with Size 4, row 2 and column 3
            /// map to index 11; rows therefore write separate stretches of Output and can run at
            /// once without locking.
            /// </summary>
            internal void ProcessRow(int row)
            {
                // Declared outside the try so the catch can report the column that was being
                // processed when the failure happened.
                int column = 0;
                try
                {
                    for (column = KYU.D(88536); column < Size; column += KYU.D(88540))
                    {
                        Output[Size * row + column] = Sample(Input[Size * row + column], Settings);
                    }
                }
                catch (Exception ex)
                {
                    // Reports the failing row and column to IDU.O; throw; keeps the original
                    // exception and stack, which Parallel.For then gathers into an
                    // AggregateException.
                    IDU.O(ex, this, row, column);
                    throw;
                }
            }
        }

        /// <summary>
        /// Job for the second D overload; SlopeOutput is the caller's optional array p and Scale is
        /// the clamped cell size, which also multiplies each stored slope.
        /// </summary>
        private sealed class SlopeJob
        {
            public float[] Output;
            public int Size;
            public float[] Input;
            public ShapeSettings Settings;
            public float[] SlopeOutput;
            public float Scale;

            /// <summary>
            /// Used when no slope array was given: SampleWithSlope still computes a slope, but this
            /// method discards it.
            /// </summary>
            internal void ProcessRow(int row)
            {
                // Both locals sit outside the try so the catch can pass the column and last slope
                // to IDU.C.
                int column = 0; float slope = 0;
                try
                {
                    for (column = KYU.D(88544); column < Size; column += KYU.D(88548))
                    {
                        Output[Size * row + column] = SampleWithSlope(Input[Size * row + column], out slope, Settings);
                    }
                }
                catch (Exception ex)
                {
                    IDU.C(ex, this, row, column, slope);
                    throw;
                }
            }

            /// <summary>
            /// Writes the mapped value and, at the same index, its slope times Scale, so
            /// SlopeOutput must be at least Size*Size long like Output.
            /// </summary>
            internal void ProcessRowWithSlope(int row)
            {
                int column = 0; float slope = 0;
                try
                {
                    for (column = KYU.D(88552); column < Size; column += KYU.D(88556))
                    {
                        Output[Size * row + column] = SampleWithSlope(Input[Size * row + column], out slope, Settings);
                        // slope is the out value of the call just above, so both arrays describe
                        // the same sample.
                        SlopeOutput[Size * row + column] = slope * Scale;
                    }
                }
                catch (Exception ex)
                {
                    IDU.C(ex, this, row, column, slope);
                    throw;
                }
            }
        }

        /// <summary>
        /// Filled once by D and then only read by every parallel row. Sample and ApplyContrast use
        /// the contrast slopes, while SampleWithSlope uses the bias, variance, edge blend and
        /// strength fields; both use the permutation, cell size, randomness and iteration count.
        /// </summary>
        private sealed class ShapeSettings
        {
            public float EdgeBlend;
            public float Spare;
            public float Variance;
            public float LowSlope;
            public float HighSlope;
            /// <summary>
            /// Number of subdivision passes; zero or less skips refinement and interpolates
            /// straight between the starting knots.
            /// </summary>
            public int Iterations;
            /// <summary>
            /// Hash table indexed by knot hashes plus small offsets; a fixed seed reproduces the
            /// same table and so the same curve.
            /// </summary>
            public byte[] Permutation;
            public float Bias;
            public float BiasRange;
            public float BiasLow;
            public float BiasHigh;
            /// <summary>
            /// Iteration indices below this value use the first bias set and the remaining ones the
            /// second; for example, with 5, indices below 5 use Bias.
            /// </summary>
            public int SwitchIteration;
            public float SecondBias;
            public float SecondBiasRange;
            public float SecondBiasLow;
            public float SecondBiasHigh;
            public float CellSize;
            /// <summary>
            /// Derived once per call by dividing a constant by the cell size; samplers multiply
            /// value by it into cell units and multiply their result back by CellSize.
            /// </summary>
            public float InverseCellSize;
            public float Contrast;
            public float Randomness;
            public float Strength;
        }

        /// <summary>
        /// Endpoint of the interval being subdivided: Position is the input coordinate in cell
        /// units, Height the mapped output there, and Hash the current permutation index. Being a
        /// struct, assigning it to a saved variable copies it, which the samplers rely on to keep
        /// old endpoints while overwriting the live ones.
        /// </summary>
        private struct Knot
        {
            public float Height;
            public float Position;
            public int Hash;
        }

        /// <summary>
        /// a is the Size-by-Size input, b is Size, c the cell size, d the iteration count, e the
        /// contrast and f the seed; the result is a new array from IVB.D, not a modified a.
        /// </summary>
        public static float[] D(float[] a, int b, float c = 0.1f, int d = 12, float e = 0.5f, int f = 0)
        {
            // Locals are declared before the try so the catch can hand their values at the point
            // of failure to IDU.D.
            SimpleJob job = null; ShaperCore shaper = default; Random random = default; float contrast = 0, inputLow = 0, inputHigh = 0, resultLow = 0, resultHigh = 0; int index = 0;
            try
            {
                job = new SimpleJob()
                {
                    Size = b,
                    Input = a
                };
                shaper = PXU.D();
                job.Settings = new ShapeSettings();
                job.Output = IVB.D(job.Size * job.Size);
                random = new Random(f);
                job.Settings.Permutation = SVB.D(KYU.D(7524));
                // Each table entry takes random.Next() masked by a constant, then cast to byte;
                // drawing in index order is what makes a seed reproducible.
                for (index = KYU.D(7528); index < KYU.D(7540); index += KYU.D(7536))
                {
                    job.Settings.Permutation[index] = (byte)(random.Next() & KYU.D(7532));
                }
                job.Settings.CellSize = c;
                // A zero c gives an infinite InverseCellSize, since float division does not throw.
                job.Settings.InverseCellSize = KYU.dld(7544) / c;
                job.Settings.Contrast = e;
                job.Settings.Iterations = d;

                contrast = job.Settings.Contrast;
                // Both ApplyContrast slopes depend only on e and are computed once here, so the
                // per-sample curve only multiplies and adds.
                job.Settings.LowSlope = KYU.dld(7548) - contrast;
                job.Settings.HighSlope = KYU.dld(7552) / (KYU.dld(7556) - contrast);

                // Runs ProcessRow for every row index up to Size with options from MOU.D;
                // Parallel.For returns only after every row finishes, so the CXU.D calls below see
                // a complete Output.
                Parallel.For(KYU.D(7560), job.Size, MOU.D(KYU.D(7564)), job.ProcessRow);
                // CXU.D runs on the unchanged input and then on the output; XXU.D receives the
                // output's pair first and the input's pair second, so keep that order if these
                // calls move.
                CXU.D(shaper, job.Input, job.Size, out inputLow, out inputHigh);
                CXU.D(shaper, job.Output, job.Size, out resultLow, out resultHigh);
                XXU.D(shaper, job.Output, job.Size, resultLow, resultHigh, inputLow, inputHigh);
                return job.Output;
            }
            catch (Exception ex)
            {
                // Reports every argument and local, then rethrows the original exception
                // unchanged.
                IDU.D(ex, a, b, c, d, e, f, shaper, random, contrast, inputLow, inputHigh, resultLow, resultHigh, index);
                throw;
            }
        }

        /// <summary>
        /// Adds bias (g), second bias (h), switch iteration (i), edge blend (l), randomness (m),
        /// variance (n) and an optional slope array p; here e is the strength, c the cell size, d
        /// the iteration count and f the seed.
        /// </summary>
        public static float[] D(float[] a, int b, float c = 0.1f, int d = 12, float e = 0.5f, int f = 0,
                                float g = 0.0f, float h = -2.0f, int i = 5, float l = 0.0f, float m = 0.0f, float n = 0.0f,
                                float[] p = null)
        {
            SlopeJob job = null; ShaperCore shaper = default; Random random = default; float inputLow = 0, inputHigh = 0, resultLow = 0, resultHigh = 0; int index = 0;
            try
            {
                job = new SlopeJob()
                {
                    Size = b,
                    Input = a,
                    SlopeOutput = p
                };
                job.Scale = c;
                // Clamps the cell size from below before it becomes a divisor and the slope
                // multiplier.
                job.Scale = Math.Max(job.Scale, KYU.dld(7628));

                shaper = PXU.D();

                job.Settings = new ShapeSettings();
                job.Settings.Strength = e;
                job.Settings.Bias = g;
                // BiasRange shrinks as the magnitude of g grows; BiasLow and BiasHigh are g scaled
                // and shifted, clamped by Math.Max or Math.Min against constants, then scaled
                // again, and SampleWithSlope picks one by the side of the split the sample lies
                // on.
                job.Settings.BiasRange = KYU.dld(7632) - Math.Abs(job.Settings.Bias);
                job.Settings.BiasLow = KYU.dld(7636) * Math.Max(KYU.dld(7640), job.Settings.Bias * KYU.dld(7644) - KYU.dld(7648));
                job.Settings.BiasHigh = KYU.dld(7652) * Math.Min(KYU.dld(7656), job.Settings.Bias * KYU.dld(7660) + KYU.dld(7664));
                // An h below the threshold constant falls back to g, so every iteration then uses
                // the same bias however SwitchIteration is set.
                job.Settings.SecondBias = h < KYU.dld(7668) ? g : h;
                job.Settings.SecondBiasRange = KYU.dld(7672) - Math.Abs(job.Settings.SecondBias);
                job.Settings.SecondBiasLow = KYU.dld(7676) * Math.Max(KYU.dld(7680), job.Settings.SecondBias * KYU.dld(7684) - KYU.dld(7688));
                job.Settings.SecondBiasHigh = KYU.dld(7692) * Math.Min(KYU.dld(7696), job.Settings.SecondBias * KYU.dld(7700) + KYU.dld(7704));
                job.Settings.SwitchIteration = i;
                job.Settings.EdgeBlend = l;
                // Strength is rescaled after being stored, so SampleWithSlope multiplies by e
                // times a constant rather than by e.
                job.Settings.Strength *= KYU.dld(7708);

                job.Output = IVB.D(job.Size * job.Size);
                random = new Random(f);
                job.Settings.Permutation = SVB.D(KYU.D(7712));
                // m and n are subtracted from constants, so larger arguments give smaller
                // Randomness and Variance.
                job.Settings.Randomness = KYU.dld(7716) - m;
                job.Settings.Variance = KYU.dld(7720) - n;
                for (index = KYU.D(7724); index < KYU.D(7736); index += KYU.D(7732))
                {
                    job.Settings.Permutation[index] = (byte)(random.Next() & KYU.D(7728));
                }
                // CellSize takes the clamped Scale, not the raw c, so the final multiply matches
                // the divisor used for InverseCellSize.
                job.Settings.CellSize = job.Scale;
                job.Settings.InverseCellSize = KYU.dld(7740) / job.Scale;
                job.Settings.Iterations = d;

                // A null p selects ProcessRow, which never touches SlopeOutput; a non-null p must
                // have room for Size*Size slopes.
                if (job.SlopeOutput == null)
                {
                    Parallel.For(KYU.D(7744), job.Size, MOU.D(KYU.D(7748)), job.ProcessRow);
                }
                else
                {
                    Parallel.For(KYU.D(7752), job.Size, MOU.D(KYU.D(7756)), job.ProcessRowWithSlope);
                }

                CXU.D(shaper, job.Input, job.Size, out inputLow, out inputHigh);
                CXU.D(shaper, job.Output, job.Size, out resultLow, out resultHigh);
                XXU.D(shaper, job.Output, job.Size, resultLow, resultHigh, inputLow, inputHigh);
                return job.Output;
            }
            catch (Exception ex)
            {
                // Reports every argument and local at failure, then rethrows the original
                // exception.
                IDU.D(ex, a, b, c, d, e, f, g, h, i, l, m, n, p, shaper, random, inputLow, inputHigh, resultLow, resultHigh, index);
                throw;
            }
        }



        /// <summary>
        /// Finds the cell whose left knot lies at or below the scaled value, then on each iteration
        /// splits the interval at a hashed point, shifts the split height by a bias-driven offset
        /// and keeps the half on the sample's side. slope starts at the left knot's base height and
        /// gains a weighted hashed term per iteration. The result is the final linear interpolation
        /// multiplied back by CellSize.
        /// </summary>
        private static float SampleWithSlope(float value, out float slope, ShapeSettings settings)
        {
            float jitter = 0; Knot left = default, right = default; float position = 0, fraction = 0, weight = 0; int cell = 0, iterations = 0, hashIndex = 0, iteration = 0; float split = 0, offset = 0, margin = 0;
            slope = 0;
            try
            {
                // jitter depends only on Randomness, so it is the same for every sample in a call
                // and is added to each hashed split.
                jitter = (KYU.dld(7844) - settings.Randomness) * KYU.dld(7848);
                position = value * settings.InverseCellSize;
                fraction = KYU.dld(7852);

                // (int) truncates toward zero, which rounds negative products up; the do loop
                // below then steps downward until the left knot is at or below position, whichever
                // way this lands.
                cell = (int)(value * settings.InverseCellSize + KYU.dld(7856));

                cell -= KYU.D(7860);
                do
                {
                    // Both knots are rebuilt from the new cell on every pass, so nothing from a
                    // rejected cell carries into the next test.
                    cell -= KYU.D(7864);
                    left.Hash = cell & KYU.D(7868);
                    // + binds tighter than &, so the right hash is cell plus a constant, masked
                    // like the left hash.
                    right.Hash = cell + KYU.D(7872) & KYU.D(7876);
                    left.Height = cell;
                    right.Height = cell + KYU.D(7880);

                    weight = KYU.dld(7884);

                    // slope begins at left's base height, taken before the hashed offset is added
                    // below.
                    slope = left.Height;
                    // hashIndex = left.Hash += constant advances the hash and records the index
                    // used; the byte found there is divided by a constant, weighted by Randomness
                    // and combined with jitter into a height offset.
                    left.Height += (settings.Permutation[hashIndex = left.Hash += KYU.D(7888)] / KYU.dld(7892) * settings.Randomness + KYU.dld(7896) * jitter);
                    right.Height += (settings.Permutation[hashIndex = right.Hash += KYU.D(7900)] / KYU.dld(7904) * settings.Randomness + KYU.dld(7908) * jitter);
                    // Position copies Height, so with no refinement the interpolation returns
                    // CellSize times position.
                    left.Position = left.Height;
                    right.Position = right.Height;
                } while (position < left.Position);

                iterations = settings.Iterations;
                for (iteration = KYU.D(7912); iteration < iterations; iteration += KYU.D(8040))
                {
                    // weight changes by a constant factor each pass, so each iteration's slope
                    // term weighs differently from the last.
                    weight *= KYU.dld(7916);
                    // Relative place of the sample in the current interval; with left at 2, right
                    // at 4 and position 2.5 it is 0.25.
                    fraction = (position - left.Position) / (right.Position - left.Position);
                    split = settings.Permutation[left.Hash] / KYU.dld(7920) * settings.Randomness + jitter;

                    if (iteration < settings.SwitchIteration)
                    {
                        // A hashed byte is spread over BiasRange around Bias and clamped between
                        // two constants, then blended by Variance with BiasLow or BiasHigh
                        // depending on the sample's side of split.
                        offset = (KYU.dld(7924) * (settings.Permutation[right.Hash] / KYU.dld(7928)) + KYU.dld(7932)) * settings.BiasRange + settings.Bias;
                        offset = offset < KYU.dld(7936) ? KYU.dld(7940) : offset;
                        offset = offset > KYU.dld(7944) ? KYU.dld(7948) : offset;
                        offset = offset * settings.Variance + (KYU.dld(7952) - settings.Variance) * (fraction < split ? settings.BiasLow : settings.BiasHigh);
                    }
                    else
                    {
                        offset = (KYU.dld(7956) * (settings.Permutation[right.Hash] / KYU.dld(7960)) + KYU.dld(7964)) * settings.SecondBiasRange + settings.SecondBias;
                        offset = offset < KYU.dld(7968) ? KYU.dld(7972) : offset;
                        offset = offset > KYU.dld(7976) ? KYU.dld(7980) : offset;
                        offset = offset * settings.Variance + (KYU.dld(7984) - settings.Variance) * (fraction < split ? settings.SecondBiasLow : settings.SecondBiasHigh);
                    }

                    // margin is split's distance to the nearer end, measured against the same
                    // constant the complement below uses.
                    margin = Math.Min(split, KYU.dld(7988) - split);

                    // Offsets below the threshold are scaled by split and the rest by its
                    // complement, each mixed with margin by EdgeBlend.
                    if (offset < KYU.dld(7992))
                    {
                        offset *= split * settings.EdgeBlend + (KYU.dld(7996) - settings.EdgeBlend) * (margin);
                    }
                    else
                    {
                        offset *= (KYU.dld(8000) - split) * settings.EdgeBlend + (KYU.dld(8004) - settings.EdgeBlend) * (margin);
                    }
                    offset *= settings.Strength;

                    // Left of the split, right moves to the split point and takes left's hash;
                    // otherwise left moves there, and either way the interval narrows to the part
                    // on the sample's side.
                    if (fraction < split)
                    {
                        // The new height lies split+offset of the way between the knots while its
                        // position uses plain split, so offset is what bends the curve.
                        right.Height = left.Height + (right.Height - left.Height) * (split + offset);
                        right.Position = left.Position + (right.Position - left.Position) * split;
                        right.Hash = left.Hash;
                        slope = slope + weight * (settings.Permutation[right.Hash + KYU.D(8008)] / KYU.dld(8012) - KYU.dld(8016));
                    }
                    else
                    {
                        // Reads left's old height before overwriting it and leaves right
                        // untouched, so no saved copy is needed in this branch.
                        left.Height = left.Height + (right.Height - left.Height) * (split + offset);
                        left.Position = left.Position + (right.Position - left.Position) * split;
                        slope = slope + weight * (settings.Permutation[right.Hash + KYU.D(8020)] / KYU.dld(8024) - KYU.dld(8028));
                    }

                    // Both hashes are redrawn through the permutation so the next iteration reads
                    // fresh bytes.
                    left.Hash = settings.Permutation[left.Hash + KYU.D(8032)];
                    right.Hash = settings.Permutation[right.Hash + KYU.D(8036)];
                }

                // Guards against a collapsed interval, where the division would give infinity or
                // NaN; the fallback is the same constant used to seed fraction.
                if (right.Position > left.Position)
                {
                    fraction = (position - left.Position) / (right.Position - left.Position);
                }
                else
                {
                    fraction = KYU.dld(7852);
                }
                // Multiplying by CellSize returns the result to the units of value.
                return settings.CellSize * (left.Height + (right.Height - left.Height) * fraction);
            }
            catch (Exception ex)
            {
                IDU.D(ex, value, slope, settings, jitter, left, right, position, fraction, weight, cell, iterations, hashIndex, iteration, split, offset, margin);
                throw;
            }
        }


        /// <summary>
        /// Four-knot variant without slope: previous, left, right and next surround the sample's
        /// cell. On each iteration two hashed points, split and secondSplit, are placed, and the
        /// four knots are rebuilt around whichever sub-interval holds the sample, with
        /// ApplyContrast bending every new height. Unlike SampleWithSlope, it does not search for a
        /// cell; it uses the offset cell computed once from value.
        /// </summary>
        private static float Sample(float value, ShapeSettings settings)
        {
            float jitter = 0; Knot previous = default, left = default, right = default, next = default; int cell = 0; float position = 0, fraction = 0; int iterations = 0, hashIndex = 0, iteration = 0;
            float split = 0, secondSplit = 0; Knot savedLeft = default; float nextSplit = 0; Knot savedRight = default, savedLeftKnot = default; float previousSplit = 0, rightSplit = 0, rightSecondSplit = 0; Knot savedRightKnot = default;
            try
            {
                jitter = (KYU.dld(8112) - settings.Randomness) * KYU.dld(8116);
                // Shifts value by a multiple of CellSize before converting to cell units and
                // truncating, then steps the cell down by a constant.
                cell = (int)((value + settings.CellSize * KYU.dld(8120)) * settings.InverseCellSize);
                cell -= KYU.D(8124);
                left.Hash = cell & KYU.D(8128);
                // + and - bind tighter than &, so each neighbour's hash is its shifted cell,
                // masked.
                previous.Hash = cell - KYU.D(8132) & KYU.D(8136);
                right.Hash = cell + KYU.D(8140) & KYU.D(8144);
                next.Hash = cell + KYU.D(8148) & KYU.D(8152);
                left.Height = cell;
                previous.Height = cell - KYU.D(8156);
                right.Height = cell + KYU.D(8160);
                next.Height = cell + KYU.D(8164);
                previous.Height += (settings.Permutation[hashIndex = previous.Hash += KYU.D(8168)] / KYU.dld(8172) * settings.Randomness + KYU.dld(8176) * jitter);
                left.Height += (settings.Permutation[hashIndex = left.Hash += KYU.D(8180)] / KYU.dld(8184) * settings.Randomness + KYU.dld(8188) * jitter);
                right.Height += (settings.Permutation[hashIndex = right.Hash += KYU.D(8192)] / KYU.dld(8196) * settings.Randomness + KYU.dld(8200) * jitter);
                next.Height += (settings.Permutation[hashIndex = next.Hash += KYU.D(8204)] / KYU.dld(8208) * settings.Randomness + KYU.dld(8212) * jitter);
                // Positions copy heights, so the knots start on a straight line before subdivision
                // bends it.
                previous.Position = previous.Height;
                left.Position = left.Height;
                right.Position = right.Height;
                next.Position = next.Height;
                position = value * settings.InverseCellSize;
                fraction = KYU.dld(8216);
                iterations = settings.Iterations;

                for (iteration = KYU.D(8220); iteration < iterations; iteration += KYU.D(8332))
                {
                    // A collapsed or inverted interval falls back to a constant fraction instead
                    // of dividing by a zero or negative width.
                    if (right.Position <= left.Position)
                    {
                        fraction = KYU.dld(8224);
                    }
                    else
                    {
                        fraction = (position - left.Position) / (right.Position - left.Position);
                    }

                    split = settings.Permutation[left.Hash] / KYU.dld(8228) * settings.Randomness + jitter;
                    // secondSplit reads the next table entry and adds a constant, giving a second
                    // point so the fraction is tested against both in turn.
                    secondSplit = settings.Permutation[left.Hash + KYU.D(8232)] / KYU.dld(8236) * settings.Randomness + KYU.dld(8240) + jitter;

                    // Sample before split: next and right are rebuilt inside left..right at
                    // secondSplit and split, then a fresh point pair from previous's hash is laid
                    // into previous..left to give the new previous and left.
                    if (fraction < split)
                    {
                        next.Height = left.Height + (right.Height - left.Height) * ApplyContrast(secondSplit, settings);
                        next.Position = left.Position + (right.Position - left.Position) * secondSplit;
                        next.Hash = left.Hash + KYU.D(8244);
                        right.Height = left.Height + (right.Height - left.Height) * ApplyContrast(split, settings);
                        right.Position = left.Position + (right.Position - left.Position) * split;
                        right.Hash = left.Hash;
                        split = settings.Permutation[previous.Hash] / KYU.dld(8248) * settings.Randomness + jitter;
                        secondSplit = settings.Permutation[previous.Hash + KYU.D(8252)] / KYU.dld(8256) * settings.Randomness + KYU.dld(8260) + jitter;
                        // Copy needed because left is overwritten next, while previous's update
                        // below still needs left's old height and position.
                        savedLeft = left;
                        left.Height = previous.Height + (left.Height - previous.Height) * ApplyContrast(secondSplit, settings);
                        left.Position = previous.Position + (left.Position - previous.Position) * secondSplit;
                        left.Hash = previous.Hash + KYU.D(8264);
                        previous.Height = previous.Height + (savedLeft.Height - previous.Height) * ApplyContrast(split, settings);
                        previous.Position = previous.Position + (savedLeft.Position - previous.Position) * split;
                        previous.Hash = previous.Hash;
                    }
                    else if (fraction < secondSplit)
                    {
                        nextSplit = settings.Permutation[right.Hash] * settings.Randomness / KYU.dld(8268) + jitter;
                        next.Height = right.Height + (next.Height - right.Height) * ApplyContrast(nextSplit, settings);
                        next.Position = right.Position + (next.Position - right.Position) * nextSplit;
                        next.Hash = right.Hash;
                        // Both copies are taken first because right and left are overwritten
                        // before the lines that read their old values.
                        savedRight = right;
                        savedLeftKnot = left;
                        right.Height = left.Height + (right.Height - left.Height) * ApplyContrast(secondSplit, settings);
                        right.Position = left.Position + (right.Position - left.Position) * secondSplit;
                        right.Hash = left.Hash + KYU.D(8272);
                        left.Height = left.Height + (savedRight.Height - left.Height) * ApplyContrast(split, settings);
                        left.Position = left.Position + (savedRight.Position - left.Position) * split;
                        left.Hash = left.Hash;
                        previousSplit = settings.Permutation[previous.Hash + KYU.D(8276)] / KYU.dld(8280) * settings.Randomness + KYU.dld(8284) + jitter;
                        previous.Height = previous.Height + (savedLeftKnot.Height - previous.Height) * ApplyContrast(previousSplit, settings);
                        previous.Position = previous.Position + (savedLeftKnot.Position - previous.Position) * previousSplit;
                        previous.Hash = previous.Hash + KYU.D(8288);
                    }
                    else
                    {
                        rightSplit = settings.Permutation[right.Hash] / KYU.dld(8292) * settings.Randomness + jitter;
                        rightSecondSplit = settings.Permutation[right.Hash + KYU.D(8296)] / KYU.dld(8300) * settings.Randomness + KYU.dld(8304) + jitter;
                        // savedRightKnot keeps the old right for next, previous and left, all of
                        // which are computed after right changes.
                        savedRightKnot = right;
                        right.Height = right.Height + (next.Height - right.Height) * ApplyContrast(rightSplit, settings);
                        right.Position = right.Position + (next.Position - right.Position) * rightSplit;
                        right.Hash = right.Hash;
                        next.Height = savedRightKnot.Height + (next.Height - savedRightKnot.Height) * ApplyContrast(rightSecondSplit, settings);
                        next.Position = savedRightKnot.Position + (next.Position - savedRightKnot.Position) * rightSecondSplit;
                        next.Hash = right.Hash + KYU.D(8308);
                        // previous must be computed before left is overwritten on the following
                        // lines, since both read left's old values.
                        previous.Height = left.Height + (savedRightKnot.Height - left.Height) * ApplyContrast(split, settings);
                        previous.Position = left.Position + (savedRightKnot.Position - left.Position) * split;
                        previous.Hash = left.Hash;
                        left.Height = left.Height + (savedRightKnot.Height - left.Height) * ApplyContrast(secondSplit, settings);
                        left.Position = left.Position + (savedRightKnot.Position - left.Position) * secondSplit;
                        left.Hash = left.Hash + KYU.D(8312);
                    }

                    // All four hashes are redrawn through the permutation so the next pass reads
                    // fresh bytes.
                    previous.Hash = settings.Permutation[previous.Hash + KYU.D(8316)];
                    left.Hash = settings.Permutation[left.Hash + KYU.D(8320)];
                    right.Hash = settings.Permutation[right.Hash + KYU.D(8324)];
                    next.Hash = settings.Permutation[next.Hash + KYU.D(8328)];
                }

                // If the final interval is collapsed, fraction keeps its last loop value, or its
                // starting constant when the loop never ran.
                if (right.Position > left.Position)
                {
                    fraction = (position - left.Position) / (right.Position - left.Position);
                }
                // The final fraction also passes through ApplyContrast, so the curve between the
                // last two knots is bent too.
                return settings.CellSize * (left.Height + (right.Height - left.Height) * ApplyContrast(fraction, settings));
            }
            catch (Exception ex)
            {
                IDU.D(ex, value, settings, jitter, previous, left, right, next, cell, position, fraction, iterations, hashIndex, iteration, split, secondSplit, savedLeft, nextSplit, savedRight, savedLeftKnot, previousSplit, rightSplit, rightSecondSplit, savedRightKnot);
                throw;
            }
        }

        /// <summary>
        /// Takes the larger of a line through the origin with slope LowSlope and a line through a
        /// fixed point with slope HighSlope, so low inputs follow the first until the second
        /// overtakes it. Only Sample calls it, and only the first D overload sets these slopes.
        /// </summary>
        private static float ApplyContrast(float value, ShapeSettings settings)
        {
            try
            {
                return Math.Max(value * settings.LowSlope, (value - KYU.dld(8432)) * settings.HighSlope + KYU.dld(8436));
            }
            catch (Exception ex)
            {
                IDU.J(ex, value, settings);
                throw;
            }
        }
    }
}
