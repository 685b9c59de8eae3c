/*
 * Smooths or advects a square, row-major size×size float grid (recv) along a flow field taken from
 * the rotated Sobel gradient of a second grid of the same size (temp). J repeats
 * Transport_Simple_Old or Transport_Simple_New, and M repeats Transport, steps times; each pass
 * reads the previous pass's output and writes a fresh array. Each of these passes first builds a
 * Perlin chain: level 0 reads recv and temp in place, and coarser levels of half the side are
 * linked through Child until the side is 900 or less. For every pixel and every sub-pixel offset
 * from SampleVecs, a walker follows the field and drops to the next coarser level after each
 * seed+1 steps. The per-offset results are then averaged. Rows run in parallel, and each row
 * writes only its own cells of the result.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Numerics;

namespace A
{
    static class MQJ
    {
        /// <summary>
        /// Chooses the weighting used in the Simple passes. N doubles scale and fades each sample
        /// with its distance along the walk. J gives every sample a fade of 1.
        /// </summary>
        public enum OQJ : int
        {
            N = 0,
            J = 1
        }
        static float foo = 0f;
        /// <summary>
        /// Runs steps passes and feeds each output back in as recv. With steps 0 the same recv
        /// array comes back unchanged. debug selects the variant that tracks a continuous arc
        /// parameter instead of the one that counts whole level cells. temp must hold at least
        /// size*size values. index 0, 1 or 2 gives 1, 4 or 16 samples per pixel, and any other
        /// value throws in SampleVecs.
        /// </summary>
        public static float[] J(float[] recv, float[] temp, int size, float scale, int octaves, float rotation, float lag, bool ansf, OQJ method, int index, int seed, int steps, bool debug = false)
        {
            if (debug)
            {
                for (int i = 0; i < steps; i++)
                {
                    recv = Transport_Simple_Old(recv, temp, size, scale, octaves, rotation, lag, ansf, method, index, seed);
                }
            }
            else
            { 
            for (int i = 0; i < steps; i++)
            {
                recv = Transport_Simple_New(recv, temp, size, scale, octaves, rotation, lag, ansf, method, index, seed);
              }
            }
            return recv;
        }

        /// <summary>
        /// Forms a streamline average for each sample point. It walks forward for length*lag and
        /// backward for length*(1-lag), adds level values weighted by Border and fade, and divides
        /// by the total weight. Progress along each walk is the float si, and the last step is
        /// trimmed so that si lands exactly on len.
        /// </summary>
        private static float[] Transport_Simple_Old(float[] recv, float[] temp, int size, float scale, int octaves, float rotation, float lag, bool ansf, OQJ method, int index, int seed)
        {
            if (method == OQJ.N)
            {
                // Because length is proportional to scale, N walks twice as far as J for the same
                // inputs.
                scale *= 2f;
            }
            // The result must be a separate array, because other rows still read recv through the
            // level-0 grid while this row is written.
            float[] result = new float[recv.Length];
            // Converts degrees to radians, so 90 becomes π/2. Perlin uses the value to rotate
            // every gradient vector.
            rotation = rotation / 180f * (float)Math.PI;
            float length;
            float norm;
            // Example: with ansf, size 1024 and scale 1, length is 51.2 and norm is 1. Without
            // ansf and with octaves 2, length is 1024/6·4 ≈ 682.7 and norm is 0.08/4 = 0.02.
            if (ansf)
            {
                length = size * 0.05f * scale;
                norm = 1f;
            }
            else
            {
                length = size / 6f * (float)Math.Pow(2.0, octaves) * scale;
                norm = 0.08f / (float)Math.Pow(2.0, octaves);
            }
            // Level 0 stores references to recv and temp rather than copies, so neither may change
            // while this pass runs.
            Perlin vx = new Perlin(size, recv, temp, rotation, ansf);

            // The loop body is empty on purpose. Each new Perlin(p) halves the side and sets
            // itself as p's Child, which builds the chain. For size 4096 the levels are 4096,
            // 2048, 1024 and 512, with Border 1, 2, 4 and 8. For size 900 or less only level 0
            // exists.
            for(Perlin p = vx; p.Length > 900; p = new Perlin(p))
            {

            }
            Vector2[] to = SampleVecs(index);
            // Gives each sub-pixel offset an equal share of the pixel: 1, 0.25 or 0.0625.
            float psqrt2 = 1f / to.Length;
            // Maps lag from -1..1 to 0..1. At 0 the length splits evenly between the two
            // directions, at 1 the walk goes only forward, and at -1 only backward.
            lag = lag * 0.5f + 0.5f;
            // Sets the step size per unit vector in level-0 pixels. With octaves 2 and ansf off it
            // is 0.05, and turning ansf on doubles it.
            float pixscale = 0.2f / (float)Math.Pow(2.0, octaves) * (ansf ? 2f : 1f);
            Parallel.For(0, size, i =>
            {
                for (int j = 0; j < size; j++)
                {
                    float sumval = 0f;
                    // Each offset starts its own pair of walks from the finest level. Nothing
                    // carries over between offsets except sumval.
                    foreach (var d in to)
                    {
                        var pp = vx;
                        int k = 0;
                        Vector2 p = new Vector2(j + d.X, i + d.Y);
                        // last starts at the origin. No start point equals the origin, because
                        // every offset is positive in both axes, so the first sample is always
                        // evaluated.
                        Vector2 last = new Vector2(0f, 0f);
                        float acc = 0f;
                        float wsum = 0f;
                        float val = 0f;
                        float len = length * lag;
                        float si = 0f;
                        float fade;
                        float pixlstep;
                        float flen;
                        Vector2 nrm;
                        bool done = false;
                        // When lag maps to 0 the forward length is 0 and this walk is skipped
                        // entirely.
                        if (len > 0f)
                        {
                            while (true)
                            {
                                if (method == OQJ.N)
                                {
                                    // Applies the smooth falloff 1-(1-f²)² to f = 1 - si/(len+1).
                                    // It is 1 at the start and 0.4375 when f is 0.5. Because of
                                    // the +1 it is still above 0 at si = len.
                                    fade = 1f - si / (len + 1f);
                                    fade *= fade;
                                    fade *= 2f - fade;
                                }
                                else
                                {
                                    fade = 1f;
                                }
                                // Coarser levels have a larger Border. Their steps cover more
                                // level-0 pixels and their samples weigh more.
                                pixlstep = pp.Border;
                                // Only the start sample is affected. It is scaled by lag here and
                                // by 1-lag in the backward walk, so the shared start point is
                                // split between the two walks.
                                if (si == 0f)
                                {
                                    fade *= lag;
                                }
                                // index 0 reads the nearest cell's vector without interpolation.
                                // EvalVector does not clamp, which is acceptable here because the
                                // loop breaks before it would use a point outside the grid.
                                if (index == 0)
                                {
                                    nrm = pp.EvalVector(p.X, p.Y);
                                }
                                else
                                {
                                    nrm = pp.EvalVectorN(p.X, p.Y);
                                }
                                // Dividing the vector by 0.6+0.4·|v| makes the step length
                                // |v|/flen grow from 0 toward 2.5 as |v| grows, and it is exactly
                                // 1 at |v| = 1. The weight is divided by the same amount, and the
                                // 0.6 keeps the divisor above zero for a zero vector.
                                flen = 0.6f + 0.4f * nrm.Length();
                                nrm /= flen;
                                fade /= flen;
                                // Eval is skipped when the walker did not move, as happens with a
                                // zero vector. val then still holds the previous sample.
                                if (last != p)
                                {
                                    val = pp.Eval(p.X, p.Y);
                                }
                                acc += val * pixlstep * fade;
                                wsum += pixlstep * fade;
                                last = p;
                                float lastlen = si;
                                // Example: with ansf, octaves 0, Border 1, flen 1 and norm 1, each
                                // step adds 0.4 to si.
                                si += pixscale * pixlstep / (flen * norm);
                                // Trims the last step so si ends exactly at len. Example: with
                                // lastlen 9.5, si 10.5 and len 10, pixlstep is halved, so the move
                                // below is half a step. done then ends the walk.
                                if (si >= len)
                                {
                                    pixlstep *= (len - lastlen) / (si - lastlen);
                                    si = len;
                                    done = true;
                                }
                                // Moves by the possibly trimmed step. The bounds check comes after
                                // the move, so the point handled after the loop is where the last
                                // step landed.
                                p += pixscale * nrm * pixlstep;
                                if (done || p.X < 0 || p.X >= size || p.Y < 0 || p.Y >= size)
                                {
                                    break;
                                }
                                k++;

                                // After seed+1 steps on one level the walker switches to the next
                                // coarser level, if there is one. With seed 0 it drops a level
                                // after every step, and on the coarsest level it stays where it
                                // is.
                                if (k > seed)
                                {
                                    k = 0;
                                    if (pp.Child != null)
                                    {
                                        pp = pp.Child;
                                    }
                                }
                            }
                            // Pulls a point that stepped off the grid back into [0, size-0.5]
                            // before taking the end sample.
                            p = Vector2.Max(p, Vector2.Zero);
                            p = Vector2.Min(p, new Vector2(size - 0.5f));
                            if (method == OQJ.N)
                            {
                                fade = 1f - si / (len + 1f);
                                fade *= fade;
                                fade *= 2f - fade;
                            }
                            else
                            {
                                fade = 1f;
                            }
                            // The end sample always uses the interpolated vector and divides its
                            // fade by |v|+1. Its weight uses the level's full Border even when the
                            // last step was trimmed.
                            pixlstep = pp.Border;
                            nrm = pp.EvalVectorN(p.X, p.Y);
                            flen = nrm.Length();
                            fade /= flen + 1f;
                            if (last != p)
                            {
                                val = pp.Eval(p.X, p.Y);
                            }
                            acc += val * pixlstep * fade;
                            wsum += pixlstep * fade;
                        }
                        // Every walk variable except acc and wsum is reset. The backward walk
                        // therefore adds to the same sums, starting from the same point.
                        len = length * (1f - lag);
                        p = new Vector2(j + d.X, i + d.Y);
                        pp = vx;
                        k = 0;
                        last = new Vector2(0f, 0f);
                        done = false;
                        si = 0f;
                        if (len > 0f)
                        {
                            while (true)
                            {
                                if (method == OQJ.N)
                                {
                                    // This fade has no +1, so it would reach 0 exactly at si =
                                    // len.
                                    fade = 1f - si / len;
                                    fade *= fade;
                                    fade *= 2f - fade;
                                }
                                else
                                {
                                    fade = 1f;
                                }
                                if (si == 0f)
                                {
                                    fade *= 1f - lag;
                                }
                                pixlstep = pp.Border;
                                if (index == 0)
                                {
                                    nrm = pp.EvalVector(p.X, p.Y);
                                }
                                else
                                {
                                    nrm = pp.EvalVectorN(p.X, p.Y);
                                }
                                // Dividing by |v|+1 keeps the step length |v|/(|v|+1) below one
                                // unit. A zero vector needs no special case.
                                flen = nrm.Length();
                                nrm /= flen + 1f;
                                fade /= flen + 1f;
                                if (last != p)
                                {
                                    val = pp.Eval(p.X, p.Y);
                                }
                                acc += val * pixlstep * fade;
                                wsum += pixlstep * fade;
                                last = p;
                                float lastlen = si;
                                si += pixscale * pixlstep / ((flen + 1f) * norm);
                                if (si >= len)
                                {
                                    // This equals (len-lastlen)/(si-lastlen), the same trim as in
                                    // the forward walk.
                                    pixlstep *= 1f - (si - len) / (si - lastlen);
                                    si = len;
                                    done = true;
                                }
                                // Subtracting the vector walks against the field.
                                p -= pixscale * nrm * pixlstep;
                                if (done || p.X < 0 || p.X >= size || p.Y < 0 || p.Y >= size)
                                {
                                    break;
                                }
                                k++;

                                if (k > seed)
                                {
                                    k = 0;
                                    if (pp.Child != null)
                                    {
                                        pp = pp.Child;
                                    }
                                }
                            }
                            p = Vector2.Max(p, Vector2.Zero);
                            p = Vector2.Min(p, new Vector2(size - 0.5f));
                            if (method == OQJ.N)
                            {
                                fade = 1f - si / (len + 1f);
                                fade *= fade;
                                fade *= 2f - fade;
                            }
                            else
                            {
                                fade = 1f;
                            }
                            pixlstep = pp.Border;
                            nrm = pp.EvalVectorN(p.X, p.Y);
                            flen = nrm.Length();
                            fade /= flen + 1f;
                            if (last != p)
                            {
                                val = pp.Eval(p.X, p.Y);
                            }
                            acc += val * pixlstep * fade;
                            wsum += pixlstep * fade;
                        }
                        // wsum is 0 when both walks were skipped, for example when scale 0 makes
                        // length 0. In that case the offset contributes the input pixel unchanged.
                        if (wsum != 0f)
                        {
                            acc /= wsum;
                            sumval += acc * psqrt2;
                        }
                        else
                        {
                            sumval += recv[i * size + j] * psqrt2;
                        }
                    }
                    // Because each offset's average is weighted by 1/count, the sum is the mean
                    // over the offsets.
                    result[i * size + j] = sumval;
                }
            });
            return result;
        }

        /// <summary>
        /// Forms the same two-direction streamline average, but counts the walk with an integer n
        /// that grows by the current level's Border each step. The vector scaled by norm is used
        /// directly as the step. A fractional end sample covers the part of len that whole steps
        /// miss, and each finished row reports progress.
        /// </summary>
        private static float[] Transport_Simple_New(float[] recv, float[] temp, int size, float scale, int octaves, float rotation, float lag, bool ansf, OQJ method, int index, int seed)
        {
            if (method == OQJ.N)
            {
                scale *= 2f;
            }
            float[] result = new float[recv.Length];
            rotation = rotation / 180f * (float)Math.PI;
            float length;
            float norm;
            if (ansf)
            {
                length = size * 0.05f * scale;
                norm = 1f;
            }
            else
            {
                length = size / 6f * (float)Math.Pow(2.0, octaves) * scale;
                norm = 0.08f / (float)Math.Pow(2.0, octaves);
            }
            Perlin vx = new Perlin(size, recv, temp, rotation, ansf);

            for(Perlin p = vx; p.Length > 900; p = new Perlin(p))
            {

            }
            Vector2[] doto = SampleVecs(index);
            float psqrt2 = 1f / doto.Length;
            // progress is shared by all row tasks and is only changed through
            // Interlocked.Increment.
            int progress = 0;
            ProgressTracker.SetProgress(0d);
            lag = lag * 0.5f + 0.5f;
            Parallel.For(0, size, i =>
            {
                for (int j = 0; j < size; j++)
                {
                    float sumval = 0f;
                    foreach (var d in doto)
                    {
                        var pp = vx;
                        int k = 0;
                        Vector2 p = new Vector2(j + d.X, i + d.Y);
                        Vector2 last = new Vector2(0f, 0f);
                        float acc = 0f;
                        float wsum = 0f;
                        bool outside = false;
                        int n;
                        float val = 0f;
                        float len = length * lag;
                        n = 0;
                        // Compares the int n with the float len. If len is 0 or negative, the loop
                        // does not run at all.
                        while (n < len)
                        {
                            float fade;
                            if (method == OQJ.N)
                            {
                                // n is converted to float for the division. Example: len 8 and n 4
                                // give f = 0.5 and a fade of 0.4375.
                                fade = 1f - n / len;
                                fade *= fade;
                                fade *= 2f - fade;
                            }
                            else
                            {
                                fade = 1f;
                            }
                            if (n == 0)
                            {
                                fade *= lag;
                            }
                            float pixlstep = pp.Border;
                            if (last != p)
                            {
                                val = pp.Eval(p.X, p.Y);
                            }
                            acc += val * pixlstep * fade;
                            wsum += pixlstep * fade;
                            last = p;
                            Vector2 nrm;
                            if (index == 0)
                            {
                                // The vector is not normalised, so the step length is
                                // |v|·norm·Border. Without ansf, GenVecs multiplies gradients by
                                // the level's side, and norm = 0.08/2^octaves scales the result
                                // back down.
                                nrm = pp.EvalVector(p.X, p.Y) * norm;
                            }
                            else
                            {
                                nrm = pp.EvalVectorN(p.X, p.Y) * norm;
                            }
                            p += nrm * pixlstep;
                            // A walker leaving the grid is marked outside. It then gets no
                            // fractional end sample.
                            if (p.X < 0 || p.X >= size || p.Y < 0 || p.Y >= size)
                            {
                                outside = true;
                                break;
                            }
                            k++;

                            if (k > seed)
                            {
                                k = 0;
                                if (pp.Child != null)
                                {
                                    pp = pp.Child;
                                }
                            }
                            // n advances after a possible level switch, so a step on a coarser
                            // level counts with that level's larger Border. Example: on a single
                            // level with Border 1, len 10.4 takes 11 steps and leaves n at 11.
                            n += (int)pp.Border;
                        }
                        if (!outside)
                        {
                            // frac measures how much of the last counted cell len still covers.
                            // With Border 1, len 10.4 and n 11, frac is 0.4. With len 10 exactly,
                            // n is 10 and frac is 1. The end point restarts from last, which is
                            // the position before the final move.
                            float frac = (len - (n - (int)pp.Border)) / pp.Border;
                            float pixlstep = pp.Border;
                            p = last + pp.EvalVectorN(last.X, last.Y) * pixlstep * norm * frac;
                            p = Vector2.Max(p, Vector2.Zero);
                            p = Vector2.Min(p, new Vector2(size - 0.5f));
                            float fade;
                            if (method == OQJ.N)
                            {
                                // With method N and len 0 the fade is 0, so this end sample adds
                                // nothing to either sum.
                                if (len == 0f)
                                {
                                    fade = 0f;
                                }
                                else
                                {
                                    // Only half of frac/len is used, so the end sample of a long
                                    // walk barely fades. Example: len 10 and frac 0.4 give f =
                                    // 0.98 and a fade of about 0.998.
                                    fade = 1f - 0.5f * frac / len;
                                    fade *= fade;
                                    fade *= 2f - fade;
                                }
                            }
                            else
                            {
                                fade = 1f;
                            }
                            // The end sample is weighted by frac and fade, without Border.
                            acc += frac * pp.Eval(p.X, p.Y) * fade;
                            wsum += frac * fade;
                        }
                        len = length * (1f - lag);
                        outside = false;
                        p = new Vector2(j + d.X, i + d.Y);
                        pp = vx;
                        k = 0;
                        last = new Vector2(0f, 0f);
                        n = 0;
                        while (n < len)
                        {
                            float fade;
                            if (method == OQJ.N)
                            {
                                fade = 1f - n / len;
                                fade *= fade;
                                fade *= 2f - fade;
                            }
                            else
                            {
                                fade = 1f;
                            }
                            if (n == 0)
                            {
                                fade *= 1f - lag;
                            }
                            float pixlstep = pp.Border;
                            if (last != p)
                            {
                                val = pp.Eval(p.X, p.Y);
                            }
                            acc += val * pixlstep * fade;
                            wsum += pixlstep * fade;
                            last = p;
                            Vector2 nrm;
                            if (index == 0)
                            {
                                nrm = pp.EvalVector(p.X, p.Y) * norm;
                            }
                            else
                            {
                                nrm = pp.EvalVectorN(p.X, p.Y) * norm;
                            }
                            p -= nrm * pixlstep;
                            if (p.X < 0 || p.X >= size || p.Y < 0 || p.Y >= size)
                            {
                                outside = true;
                                break;
                            }
                            k++;

                            if (k > seed)
                            {
                                k = 0;
                                if (pp.Child != null)
                                {
                                    pp = pp.Child;
                                }
                            }
                            n += (int)pp.Border;
                        }
                        // The extra len > 0 check skips the end sample entirely when the backward
                        // length is 0.
                        if (!outside && len > 0f)
                        {
                            float frac = (len - (n - (int)pp.Border)) / pp.Border;
                            float pixlstep = pp.Border;
                            p = last - pp.EvalVectorN(last.X, last.Y) * pixlstep * norm * frac;
                            p = Vector2.Max(p, Vector2.Zero);
                            p = Vector2.Min(p, new Vector2(size - 0.5f));
                            float fade;
                            if (method == OQJ.N)
                            {
                                if (len == 0f)
                                {
                                    fade = 0f;
                                }
                                else
                                {
                                    // This fade grows with frac/len. Example: len 10 and frac 0.4
                                    // give f = 0.04 and a fade of about 0.003, so a long backward
                                    // walk's end sample nearly vanishes.
                                    fade = frac / len;
                                    fade *= fade;
                                    fade *= 2f - fade;
                                }
                            }
                            else
                            {
                                fade = 1f;
                            }
                            acc += frac * pp.Eval(p.X, p.Y) * fade;
                            wsum += frac * fade;
                        }
                        if (wsum != 0f)
                        {
                            acc /= wsum;
                            sumval += acc * psqrt2;
                        }
                        else
                        {
                            sumval += recv[i * size + j] * psqrt2;
                        }
                    }
                    result[i * size + j] = sumval;
                }
                // Rows finish in any order. The atomic increment gives each finished row a
                // distinct count from 1 to size, and that count is reported rather than the row
                // index.
                BuildOrchestrator.RaiseProgress(Interlocked.Increment(ref progress), size);
            });
            return result;
        }

        /// <summary>
        /// Walks a fixed number of one-pixel steps through the unit vectors from Normals and
        /// averages bilinear samples of recv. The sign of lag is ignored. Its whole part is the
        /// step count, and its fraction weights one extra end sample. Example: lag 2.5 samples the
        /// start and one step on, plus 0.5 of the sample two steps on, giving cnt 2.5. With both
        /// set, the backward walk raises cnt to 4.
        /// </summary>
        private static float[] Transport_Normals(float[] recv, float[] temp, int size, float lag, float rotation, bool both)
        {
            float[] result = new float[recv.Length];
            rotation = rotation / 180f * (float)Math.PI;
            Vector2[] normals = Normals(temp, size, rotation);
            int whole = (int)Math.Abs(lag);
            float frac = Math.Abs(lag) - whole;
            Parallel.For(0, size, i =>
            {
                for (int j = 0; j < size; j++)
                {
                    Vector2 p = new Vector2(j + 0.5f, i + 0.5f);
                    float sum = 0f;
                    float cnt = 0f;
                    bool outside = false;
                    for (int s = 0; s < whole; s++)
                    {
                        sum += Bilinear(recv, size, p.X, p.Y);
                        cnt++;
                        // The direction comes from the cell containing p, with no interpolation.
                        // The index is always valid, because the loop breaks as soon as p leaves
                        // the grid.
                        p += normals[(int)p.Y * size + (int)p.X];
                        if (p.X < 0 || p.X >= size || p.Y < 0 || p.Y >= size)
                        {
                            outside = true;
                            break;
                        }
                    }
                    if (!outside)
                    {
                        sum += frac * Bilinear(recv, size, p.X, p.Y);
                        cnt += frac;
                    }
                    if (both)
                    {
                        outside = false;
                        p = new Vector2(j + 0.5f, i + 0.5f);
                        for (int s = 0; s < whole; s++)
                        {
                            // The start point was already counted in the forward walk, so it is
                            // skipped here.
                            if (s != 0)
                            {
                                sum += Bilinear(recv, size, p.X, p.Y);
                                cnt++;
                            }
                            p -= normals[(int)p.Y * size + (int)p.X];
                            if (p.X < 0 || p.X >= size || p.Y < 0 || p.Y >= size)
                            {
                                outside = true;
                                break;
                            }
                        }
                        if (!outside)
                        {
                            sum += frac * Bilinear(recv, size, p.X, p.Y);
                            cnt += frac;
                        }
                    }
                    // cnt is 0 only when nothing was sampled, for example with lag 0. The input
                    // pixel is then copied.
                    if (cnt != 0f)
                    {
                        sum /= cnt;
                        result[i * size + j] = sum;
                    }
                    else
                    {
                        result[i * size + j] = recv[i * size + j];
                    }
                }
            });
            return result;
        }

        /// <summary>
        /// Turns n offsets into 4n by shrinking the pattern into each quarter of the pixel. The
        /// output is grouped by quarter. Example: (0.625, 0.125) becomes (0.3125, 0.0625), (0.8125,
        /// 0.0625), (0.3125, 0.5625) and (0.8125, 0.5625).
        /// </summary>
        private static Vector2[] MakeSampl(Vector2[] sampl)
        {
            Vector2[] res = new Vector2[sampl.Length * 4];
            for (int i = 0; i < sampl.Length;i++)
            {
                res[i] = sampl[i] * 0.5f;
                res[i + sampl.Length] = new Vector2(sampl[i].X * 0.5f + 0.5f, sampl[i].Y * 0.5f);
                res[i + sampl.Length * 2] = new Vector2(sampl[i].X * 0.5f, sampl[i].Y * 0.5f + 0.5f);
                res[i + sampl.Length * 3] = new Vector2(sampl[i].X * 0.5f + 0.5f, sampl[i].Y * 0.5f + 0.5f);
                    
            }
            return res;
        }

        /// <summary>
        /// Returns sub-pixel start offsets in [0,1)². Quality 0 gives the centre. Quality 1 gives
        /// four points that each sit in a different quarter-column and quarter-row. Quality 2 gives
        /// those four repeated in every quarter, 16 in all. Any other value, including a negative
        /// one, throws.
        /// </summary>
        private static Vector2[] SampleVecs(int quality)
        {
            Vector2[] res;
            switch (quality)
            {
                case 0:
                    res = new Vector2[1] { new Vector2(0.5f, 0.5f) };
                    break;
                case 1:
                    res = new Vector2[4] { new Vector2(0.625f, 0.125f), new Vector2(0.125f, 0.375f), new Vector2(0.875f, 0.625f), new Vector2(0.375f, 0.875f) };
                    break;
                case 2:
                    res = MakeSampl(new Vector2[4] { new Vector2(0.625f, 0.125f), new Vector2(0.125f, 0.375f), new Vector2(0.875f, 0.625f), new Vector2(0.375f, 0.875f) });
                    break;
                default:
                    throw new Exception("Quality parameter is beyond supported range");
            }
            return res;
        }

        /// <summary>
        /// Computes the Sobel gradient of the grid with edge neighbours clamped, normalises it to
        /// unit length unless it is zero, and rotates it by rotation radians with the standard 2D
        /// rotation matrix. The vectors use the same row-major layout as the input.
        /// </summary>
        private static Vector2[] Normals(float[] index, int psize, float rotation)
        {
            Vector2[] normals = new Vector2[index.Length];

            float sin = (float)Math.Sin(rotation);
            float cos = (float)Math.Cos(rotation);

            Parallel.For(0, psize, yn =>
            {
                int i = yn;
                for (int j = 0; j < psize; j++)
                {
                    int j0 = j - 1;
                    int j1 = j + 1;
                    // Clamps edge neighbours to the border cell, so on the edges the gradient is
                    // taken over a one-cell span instead of two.
                    if (j0 < 0)
                    {
                        j0 = 0;
                    }
                    else if (j1 > psize - 1)
                    {
                        j1 = psize - 1;
                    }
                    int i0 = i - 1;
                    int i1 = i + 1;
                    if (i0 < 0)
                    {
                        i0 = 0;
                    }
                    else if (i1 > psize - 1)
                    {
                        i1 = psize - 1;
                    }

                    float a00 = (index[i0 * psize + j0]);
                    float a10 = (index[i0 * psize + j]);
                    float a20 = (index[i0 * psize + j1]);

                    float a01 = (index[i * psize + j0]);
                    float a21 = (index[i * psize + j1]);

                    float a02 = (index[i1 * psize + j0]);
                    float a12 = (index[i1 * psize + j]);
                    float a22 = (index[i1 * psize + j1]);

                    Vector2 v = Vector2.Zero;
                    // X is the right column minus the left column, with the middle row doubled. Y
                    // is the next row minus the previous row, with the middle column doubled.
                    // Example: in the interior, a grid rising by 1 per column gives v.X = 8 before
                    // normalising.
                    v.X = a20 + a21 + a21 + a22 - a00 - a01 - a01 - a02;
                    v.Y = a02 + a12 + a12 + a22 - a00 - a10 - a10 - a20;

                    if (v.X != 0f || v.Y != 0f)
                    {
                        v = Vector2.Normalize(v);
                    }

                    // A zero gradient stays zero after rotation, and unit vectors stay unit
                    // length.
                    Vector2 v2 = new Vector2(cos * v.X - sin * v.Y, sin * v.X + cos * v.Y);

                    normals[psize * i + j] = v2;
                }
            });

            return normals;
        }
        /// <summary>
        /// Takes a bilinear sample at continuous coordinates, where pixel k's centre is at k+0.5.
        /// Indices are clamped, so the last row and column repeat. Example: x 3.75 shifts to 3.25,
        /// giving x0 3 and dx 0.25, which blends 75% of column 3 with 25% of column 4.
        /// </summary>
        private static float Bilinear(float[] recv, int psize, float x, float y)
        {
            x -= 0.5f;
            y -= 0.5f;
            int x0 = Math.Max(0, (int)x);
            int y0 = Math.Max(0, (int)y);
            int x1 = Math.Min(x0 + 1, psize - 1);
            int y1 = Math.Min(y0 + 1, psize - 1);
            float dx = x - x0;
            float dy = y - y0;

            return (recv[psize * y0 + x0] * (1.0f - dx) + recv[psize * y0 + x1] * dx) * (1.0f - dy) +
                (recv[psize * y1 + x0] * (1.0f - dx) + recv[psize * y1 + x1] * dx) * dy;
        }

        /// <summary>
        /// Runs steps passes of Transport, each one moving the previous result. amask may be null.
        /// Otherwise it needs at least size*size entries, read as values from 0 to 1.
        /// </summary>
        public static float[] M(float[] recv, float[] temp, float[] amask, int size, float lag, int steps, float rotation, bool ansf, int octaves, int index, int seed)
        {
            for (int i = 0; i < steps; i++)
            {
                recv = Transport(recv, temp, amask, size, lag, rotation, ansf, octaves, index, seed);
            }
            return recv;
        }

        /// <summary>
        /// Traces one forward path per sample offset until si reaches lag. Each step follows the
        /// unit direction for at most one level cell. The result is the level-0 value found at the
        /// end point, averaged over the offsets.
        /// </summary>
        private static float[] Transport_Lag(float[] recv, float[] temp, int size, float scale, float rotation, bool ansf, int octaves, int index, int seed)
        {
            float[] result = new float[recv.Length];
            rotation = rotation / 180f * (float)Math.PI;
            float lag;
            float norm;
            if (ansf)
            {
                lag = size * 0.04f * scale;
                norm = 1f;
            }
            else
            {
                lag = size / 2f * (float)Math.Pow(2.0, octaves) * scale;
                norm = 0.02f / (float)Math.Pow(2.0, octaves);
            }
            Perlin vx = new Perlin(size, recv, temp, rotation, ansf);

            for(Perlin p = vx; p.Length > 900; p = new Perlin(p))
            {

            }
            Vector2[] doto = SampleVecs(index);
            float psqrt2 = 1f / doto.Length;
            Parallel.For(0, size, i =>
            {
                for (int j = 0; j < size; j++)
                {
                    float sumval = 0;
                    foreach (var d in doto)
                    {
                        var pp = vx;
                        int k = 0;
                        Vector2 p = new Vector2(j + d.X, i + d.Y);
                        float si = 0;
                        float len = 1;
                        while (si < lag)
                        {
                            float pixlstep = pp.Border;
                            Vector2 nrm = pp.EvalVectorN(p.X, p.Y);
                            float flen = nrm.Length();
                            float lastlen = si;

                            // Steps where the field is weaker than 1 are shortened in proportion
                            // to its strength. Stronger fields are capped at a full cell.
                            if (flen < 1)
                            {
                                len = flen;
                            }
                            else
                            {
                                len = 1;
                            }
                            // When flen is 1 or more this adds Border/(flen·norm), so strong
                            // fields use up the parameter more slowly per step.
                            si += len * pixlstep / (flen * norm);
                            if(si > lag)
                            {
                                // Shortens the final step by the share of it that overshoots lag.
                                // The loop then ends because si is above lag.
                                pixlstep *= 1 - (si - lag) / (si - lastlen);
                            }
                            if (flen > 0)
                            {
                                nrm /= flen;
                            }
                            p += len * nrm * pixlstep;

                            // A path that leaves the grid is clamped to the border, and the value
                            // there is used.
                            if (p.X < 0 || p.X >= size || p.Y < 0 || p.Y >= size)
                            {
                                p = Vector2.Max(p, Vector2.Zero);
                                p = Vector2.Min(p, new Vector2((float)size - 0.5f));
                                break;
                            }
                            k++;

                            if (k > seed)
                            {
                                k = 0;
                                if (pp.Child != null)
                                {
                                    pp = pp.Child;
                                }
                            }
                        }
                        // The end value is always read from level 0, whatever level the walker
                        // reached.
                        float tsvl = vx.Eval(p.X, p.Y);
                        sumval += tsvl * psqrt2;
                    }
                    result[i * size + j] = sumval;
                }
            });
            return result;
        }

        /// <summary>
        /// Moves the field one pass. From each sample point the walker follows the vectors, or goes
        /// against them where amask is below 0.5. The walk length comes from lag and, when amask is
        /// given, is scaled by the mask. The output pixel is the average, over offsets, of the
        /// level-0 value at the landing points.
        /// </summary>
        private static float[] Transport(float[] recv, float[] temp, float[] amask, int size, float lag, float rotation, bool ansf, int octaves, int index, int seed)
        {
            float[] result = new float[recv.Length];
            rotation = rotation / 180f * (float)Math.PI;
            float length;
            float norm;
            if (ansf)
            {
                // Example: with ansf, size 1024 and lag 1, length is about 41 level-0 cells' worth
                // of Border steps.
                length = size * 0.04f * lag;
                norm = 1f;
            }
            else
            {
                length = size / 4f * (float)Math.Pow(2.0, octaves) * lag;
                norm = 0.04f / (float)Math.Pow(2.0, octaves);
            }
            Perlin vx = new Perlin(size, recv, temp, rotation, ansf);

            for(Perlin p = vx; p.Length > 900; p = new Perlin(p))
            {

            }
            Vector2[] dots = SampleVecs(index);
            float psqrt2 = 1f / dots.Length;
            int progress = 0;
            ProgressTracker.SetProgress(0d);
            Parallel.For(0, size, i =>
            {
                for (int j = 0; j < size; j++)
                {
                    float sumval = 0f;
                    foreach (var d in dots)
                    {
                        var pp = vx;
                        int k = 0;
                        Vector2 p = new Vector2(j + d.X, i + d.Y);
                        Vector2 last = p;
                        bool outside = false;
                        int n;
                        float len = length;
                        float dir = 1f;
                        // m maps the mask from 0..1 to -1..1. Example: 0.25 gives m -0.5, so dir
                        // is -1 and the walk goes backward for half the length. A mask value of
                        // 0.5 gives len 0.
                        if (amask != null)
                        {
                            float m = amask[i * size + j] * 2f - 1f;
                            if (m < 0f)
                            {
                                dir = -1f;
                            }
                            len *= m * dir;
                        }
                        n = 0;
                        // Walks whole Border steps. A len of 0 or less skips the loop.
                        while (n < len)
                        {
                            float pixlstep = pp.Border;
                            // The step length is |v|·Border·norm. It is not normalised unless ansf
                            // made EvalVectorN return unit vectors.
                            p += pp.EvalVectorN(p.X, p.Y) * pixlstep * norm * dir;
                            // A walker stepping off the grid is clamped to the border. outside
                            // then skips the fractional step.
                            if (p.X < 0 || p.X >= size || p.Y < 0 || p.Y >= size)
                            {
                                p = Vector2.Max(p, Vector2.Zero);
                                p = Vector2.Min(p, new Vector2(size - 0.5f));
                                outside = true;
                                break;
                            }
                            k++;

                            if (k > seed)
                            {
                                k = 0;
                                if (pp.Child != null)
                                {
                                    pp = pp.Child;
                                }
                            }
                            // last is set after the move, so the fractional step below continues
                            // on from the final full step.
                            last = p;
                            n += (int)pp.Border;
                        }
                        if (!outside)
                        {
                            float pixlstep = pp.Border;
                            // Example: with Border 1 and len 2.5, three full steps run and n ends
                            // at 3. frac is 0.5, so half of one more step is added.
                            float frac = (len - (n - (int)pp.Border)) / pp.Border;
                            p = last + pp.EvalVectorN(last.X, last.Y) * pixlstep * norm * frac * dir;
                            p = Vector2.Max(p, Vector2.Zero);
                            p = Vector2.Min(p, new Vector2(size - 0.5f));
                        }
                        float tsvl = vx.Eval(p.X, p.Y);
                        sumval += tsvl * psqrt2;
                    }
                    result[i * size + j] = sumval;
                }
                BuildOrchestrator.RaiseProgress(Interlocked.Increment(ref progress), size);
            });
            return result;
        }

        /// <summary>
        /// A pyramid level holding a value grid (data) and a second grid (angl) whose rotated
        /// gradient becomes vecs. The finest level wraps the caller's arrays. Each child built from
        /// a parent is a 2:1 downsample and registers itself as the parent's Child. Every Eval
        /// method takes level-0 pixel coordinates, and size converts them to this level's cells.
        /// </summary>
        private unsafe class Perlin
        {
            /// <summary>
            /// numpts is the side length of this level's square grids.
            /// </summary>
            private int numpts;
            private float[] data;
            private float[] angl;
            /// <summary>
            /// vecs holds one flow vector per cell, built by GenVecs from angl.
            /// </summary>
            private Vector2[] vecs;
            /// <summary>
            /// grnd is the rotation in radians applied to every gradient vector.
            /// </summary>
            private float grnd;
            /// <summary>
            /// size is the factor from level-0 coordinates to this level's cells: 1, 0.5, 0.25 and
            /// so on.
            /// </summary>
            private float size;
            private Perlin child = null;
            /// <summary>
            /// border is the number of level-0 pixels per cell of this level: 1, 2, 4 and so on.
            /// Walkers use it both as step length and as sample weight.
            /// </summary>
            private float border = 0f;
            private bool ansf;

            /// <summary>
            /// Builds the finest level. The arrays are kept by reference, and the vectors are
            /// computed at once.
            /// </summary>
            public Perlin(int numpts, float[] data, float[] angl, float grnd, bool ansf)
            {
                size = 1f;
                this.ansf = ansf;
                this.numpts = numpts;
                this.data = data;
                this.angl = angl;
                this.grnd = grnd;
                GenVecs();
                child = null;
                border = 1f;
            }
            /// <summary>
            /// Builds the next coarser level. The right shift halves the side, for example 2048 to
            /// 1024. Building a second child for the same parent replaces the parent's link to the
            /// first.
            /// </summary>
            public Perlin(Perlin par)
            {
                size = par.size * 0.5f;
                // numpts must be set before Scaling, which reads it to size both the source and
                // the destination.
                numpts = par.numpts >> 1;
                data = new float[numpts * numpts];
                angl = new float[numpts * numpts];
                Scaling(par.data, data);
                Scaling(par.angl, angl);
                grnd = par.grnd;
                ansf = par.ansf;
                // GenVecs runs only after angl, grnd and ansf are filled in, because it reads all
                // three.
                GenVecs();
                child = null;
                par.child  =this;
                border = par.border * 2f;
            }

            public float Border
            {
                get { return border; }
                }
            public Perlin Child
            {
                get { return child; }
            }
            public int Length
            {
                get { return numpts; }
            }
            /// <summary>
            /// Bilinear sample of data at this level. Example: at size 0.5, x 10 becomes 5 and then
            /// 4.5, so xp is 4 and dx 0.5, averaging cells 4 and 5 equally. Indices are clamped to
            /// the last cell.
            /// </summary>
            public float Eval(float x, float y)
            {
                x *= size;
                y *= size;
                x -= 0.5f;
                y -= 0.5f;
                int xp = Math.Max(0, (int)x);
                int yp = Math.Max(0, (int)y);
                int xp1 = Math.Min(xp + 1, numpts - 1);
                int yp1 = Math.Min(yp + 1, numpts - 1);
                float dx = x - xp;
                float dy = y - yp;
                return (data[numpts * yp + xp] * (1f - dx) + data[numpts * yp + xp1] * dx) * (1f - dy) +
                    (data[numpts * yp1 + xp] * (1f - dx) + data[numpts * yp1 + xp1] * dx) * dy;
            }
            /// <summary>
            /// Bilinear sample of angl, with the same offsets and clamping as Eval.
            /// </summary>
            public float EvalAngle(float x, float y)
            {
                x *= size;
                y *= size;
                x -= 0.5f;
                y -= 0.5f;
                int xp = Math.Max(0, (int)x);
                int yp = Math.Max(0, (int)y);
                int xp1 = Math.Min(xp + 1, numpts - 1);
                int yp1 = Math.Min(yp + 1, numpts - 1);
                float dx = x - xp;
                float dy = y - yp;
                return (angl[numpts * yp + xp] * (1f - dx) + angl[numpts * yp + xp1] * dx) * (1f - dy) +
                    (angl[numpts * yp1 + xp] * (1f - dx) + angl[numpts * yp1 + xp1] * dx) * dy;
            }
            /// <summary>
            /// Returns the nearest cell's vector, with no half-pixel offset and no clamping. x and
            /// y must lie inside the level-0 grid.
            /// </summary>
            public Vector2 EvalVector(float x, float y)
            {
                x *= size;
                y *= size;
                return vecs[(int)y * numpts + (int)x];
            }
            /// <summary>
            /// Blends the four nearest cell vectors in the same way as Eval. With ansf the blend is
            /// rescaled to unit length, because blending unit vectors shortens them. A zero blend
            /// is returned as it is.
            /// </summary>
            public Vector2 EvalVectorN(float x, float y)
            {
                x *= size;
                y *= size;
                x -= 0.5f;
                y -= 0.5f;
                int xp = Math.Max(0, (int)x);
                int yp = Math.Max(0, (int)y);
                int xp1 = Math.Min(xp + 1, numpts - 1);
                int yp1 = Math.Min(yp + 1, numpts - 1);
                float dx = x - xp;
                float dy = y - yp;
                Vector2 v = (vecs[numpts * yp + xp] * (1f - dx) + vecs[numpts * yp + xp1] * dx) * (1f - dy) +
                    (vecs[numpts * yp1 + xp] * (1f - dx) + vecs[numpts * yp1 + xp1] * dx) * dy;
                if (ansf)
                {
                    float l = v.Length();
                    if (l != 0)
                    {
                        v /= l;
                    }
                }
                return v;
            }

            /// <summary>
            /// Downsamples 2:1. Each destination cell is a 4×4 weighted sum around source cells
            /// 2j..2j+1 and 2i..2i+1, with weights 1 3 3 1 on each axis, totalling 64. it is the
            /// source column and jt the source row. Example: a constant source c gives 64c/64 = c.
            /// </summary>
            private void Scaling(float[] src, float[] dst)
            {
                int srcsize = numpts << 1;
                Parallel.For(0, numpts, i =>
                {
                    for (int j = 0; j < numpts; j++)
                    {
                        int it = j << 1;
                        int jt = i << 1;
                        float sum = 0;
                        sum +=1f * Pixel(src, srcsize, it - 1, jt - 1);
                        sum +=3f * Pixel(src, srcsize, it, jt - 1);
                        sum +=3f * Pixel(src, srcsize, it + 1, jt - 1);
                        sum +=1f * Pixel(src, srcsize, it + 2, jt - 1);

                        sum +=3f * Pixel(src, srcsize, it - 1, jt);
                        sum +=9f * Pixel(src, srcsize, it, jt);
                        sum +=9f * Pixel(src, srcsize, it + 1, jt);
                        sum +=3f * Pixel(src, srcsize, it + 2, jt);

                        sum +=3f * Pixel(src, srcsize, it - 1, jt + 1);
                        sum +=9f * Pixel(src, srcsize, it, jt + 1);
                        sum +=9f * Pixel(src, srcsize, it + 1, jt + 1);
                        sum +=3f * Pixel(src, srcsize, it + 2, jt + 1);

                        sum +=1f * Pixel(src, srcsize, it - 1, jt + 2);
                        sum +=3f * Pixel(src, srcsize, it, jt + 2);
                        sum +=3f * Pixel(src, srcsize, it + 1, jt + 2);
                        sum +=1f * Pixel(src, srcsize, it + 2, jt + 2);

                        sum /= 64;
                        dst[i * numpts + j] = sum;

                    }
                });
            }
            /// <summary>
            /// Fills vecs with the Sobel gradient of angl, rotated by grnd. With ansf the gradient
            /// is first made unit length, and zero stays zero. Otherwise it is multiplied by
            /// numpts, which makes the vector magnitude depend on the level's side.
            /// </summary>
            private void GenVecs()
            {
                vecs = new Vector2[numpts * numpts];

                float s = (float)Math.Sin(grnd);
                float c = (float)Math.Cos(grnd);
                Parallel.For(0, numpts, i =>
                {
                    for (int j = 0; j < numpts; j++)
                    {
                        int j0 = j - 1;
                        int j1 = j + 1;
                        if (j0 < 0)
                        {
                            j0 = 0;
                        }
                        else if (j1 > numpts - 1)
                        {
                            j1 = numpts - 1;
                        }
                        int i0 = i - 1;
                        int i1 = i + 1;
                        if (i0 < 0)
                        {
                            i0 = 0;
                        }
                        else if (i1 > numpts - 1)
                        {
                            i1 = numpts - 1;
                        }

                        // The pin on angl lasts only inside this block, and the array is only read
                        // through the pointer.
                        fixed (float* fdata = this.angl)
                        {
                            float a00 = fdata[i0 * numpts + j0];
                            float a10 = fdata[i0 * numpts + j];
                            float a20 = fdata[i0 * numpts + j1];

                            float a01 = fdata[i * numpts + j0];
                            float a21 = fdata[i * numpts + j1];

                            float a02 = fdata[i1 * numpts + j0];
                            float a12 = fdata[i1 * numpts + j];
                            float a22 = fdata[i1 * numpts + j1];


                            Vector2 v = new Vector2();
                            v.X = a20 + a21 + a21 + a22 - a00 - a01 - a01 - a02;
                            v.Y = a02 + a12 + a12 + a22 - a00 - a10 - a10 - a20;

                            if (ansf)
                            {
                                if (v.X != 0 || v.Y != 0)
                                {
                                    v = Vector2.Normalize(v);
                                }
                                Vector2 r = new Vector2(c * v.X - s * v.Y, s * v.X + c * v.Y);
                                vecs[numpts * i + j] = r;
                            }
                            else
                            {
                                v *= numpts;
                                Vector2 r = new Vector2(c * v.X - s * v.Y, s * v.X + c * v.Y);
                                vecs[numpts * i + j] = r;
                            }
                        }
                    }
                });
            }

            /// <summary>
            /// Replaces vecs with a normalised, weighted average of each vector and its 3×3
            /// neighbours. The result is built in a new array, so every read sees only the old
            /// vectors.
            /// </summary>
            private void Mooth()
            {
                Vector2[] res = new Vector2[numpts * numpts];

                Parallel.For(0, numpts, i =>
                {
                    for (int j = 1; j < numpts - 1; j++)
                    {
                        int j0 = j - 1;
                        int j1 = j + 1;
                        if (j0 < 0)
                        {
                            j0 = 0;
                        }
                        else if (j1 > numpts - 1)
                        {
                            j1 = numpts - 1;
                        }
                        int i0 = i - 1;
                        int i1 = i + 1;
                        if (i0 < 0)
                        {
                            i0 = 0;
                        }
                        else if (i1 > numpts - 1)
                        {
                            i1 = numpts - 1;
                        }

                        fixed (Vector2* vdata = this.vecs)
                        {
                            Vector2 v = vdata[i0 * numpts + j0] + 2 * vdata[i0 * numpts + j] + vdata[i0 * numpts + j1]
                                + 2 * vdata[i * numpts + j0] + 4 * vdata[i * numpts + j] + 2 * vdata[i * numpts + j1]
                                + vdata[i1 * numpts + j0] + vdata[i1 * numpts + j] + vdata[i1 * numpts + j1];

                            // The division does not change the direction, and the next step
                            // normalises anyway.
                            v /= 16;

                            if (v.X != 0 || v.Y != 0)
                            {
                                v = Vector2.Normalize(v);
                            }
                            res[numpts * i + j] = v;
                        }
                    }
                });
                vecs = res;
            }

            /// <summary>
            /// Reads a cell with coordinates clamped to [0, psize-1], so the Scaling kernel repeats
            /// edge rows and columns. Example: x -1 reads column 0.
            /// </summary>
            private float Pixel(float[] data, int psize, int x, int y)
            {
                if (x < 0)
                {
                    x = 0;
                }
                else if (x > psize - 1)
                {
                    x = psize - 1;
                }
                if (y < 0)
                {
                    y = 0;
                }
                else if (y > psize - 1)
                {
                    y = psize - 1;
                }
                return  (data[y * psize + x]);
            }
        }
    }
}
