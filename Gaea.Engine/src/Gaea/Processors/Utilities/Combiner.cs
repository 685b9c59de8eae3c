/*
 * Blends two height arrays cell by cell into a new array, choosing the formula by an integer mode
 * and weighting the blended term by ratio. Both Combine variants carry the same eleven formulas.
 * The named helpers call them with ratio 1, which zeroes any a × (1 - ratio) share. Neither input
 * is modified, and every loop uses the shared _threadCount limit.
 */
using System;
using System.Threading.Tasks;

namespace Gaea.Processors.Utilities
{
    public static class Combiner
    {
        /// <summary>
        /// Static and -1, so every call lets Parallel.For use as many threads as the scheduler
        /// allows.
        /// </summary>
        private static int _threadCount = -1;

        /// <summary>
        /// b must be at least as long as a, since the loops run over a.Length. Any unlisted mode
        /// falls to a × (1 - ratio) + b × ratio; ratio 0.25, a 0.8 and b 0.4 give 0.7. With clamp
        /// false, results may leave 0..1.
        /// </summary>
        public static float[] Combine(float[] a, float[] b, float ratio, int mode, bool clamp = true)
        {
            var result = new float[a.Length];
            // ratio weights b's term, and 1 - ratio weights a.
            var invRatio = ratio;
            var ratioB = 1 - ratio;

            switch (mode)
            {
                default:
                    Parallel.For(0, a.Length, new ParallelOptions {MaxDegreeOfParallelism = _threadCount}, x => { result[x] = a[x] * ratioB + b[x] * invRatio; });
                    break;
                // Modes 1, 2, 4, 5, 6, 7 and 10 pass the blend through Math.Abs; modes 3, 8, 9 and
                // the default do not. Modes 1 and 3 keep all of a and scale only b.
                case 1:
                    Parallel.For(0, a.Length, new ParallelOptions {MaxDegreeOfParallelism = _threadCount}, x => { result[x] = Math.Abs(a[x] + b[x] * ratio); });

                    break;
                // 1 - (1 - a)(1 - b) is the screen term; with ratio 1, a and b of 0.5 give 0.75.
                case 2:
                    Parallel.For(0, a.Length, new ParallelOptions {MaxDegreeOfParallelism = _threadCount}, x => { result[x] = Math.Abs(a[x] * ratioB + (1 - (1 - b[x]) * (1 - a[x])) * ratio); });

                    break;
                case 3:
                    Parallel.For(0, a.Length, new ParallelOptions {MaxDegreeOfParallelism = _threadCount}, x => { result[x] = a[x] - b[x] * ratio; });

                    break;
                case 4:
                    Parallel.For(0, a.Length, new ParallelOptions {MaxDegreeOfParallelism = _threadCount}, x => { result[x] = Math.Abs(a[x] * ratioB + a[x] * b[x] * ratio); });

                    break;
                case 5:
                    Parallel.For(0, a.Length, new ParallelOptions {MaxDegreeOfParallelism = _threadCount}, x =>
                    {
                        // The guard covers only ratio 0 and both inputs 0; a nonzero a over a zero
                        // b still divides by zero.
                        var q = ratio == 0 || (a[x] == 0 && b[x] == 0) ? 0f : a[x] / b[x] * ratio;
                        result[x] = Math.Abs(a[x] * ratioB + q);
                    });

                    break;
                case 6:
                    Parallel.For(0, a.Length, new ParallelOptions {MaxDegreeOfParallelism = _threadCount}, x => { result[x] = Math.Abs(a[x] * ratioB + Math.Max(a[x], b[x]) * ratio); });

                    break;
                case 7:
                    Parallel.For(0, a.Length, new ParallelOptions {MaxDegreeOfParallelism = _threadCount}, x => { result[x] = Math.Abs(a[x] * ratioB + Math.Min(a[x], b[x]) * ratio); });

                    break;
                case 8:
                    // The blended term is Math.Sqrt of a + b.
                    Parallel.For(0, a.Length, new ParallelOptions {MaxDegreeOfParallelism = _threadCount}, x => { result[x] = a[x] * ratioB + (float) Math.Sqrt(a[x] + b[x]) * ratio; });

                    break;
                case 9:
                    // The blended term is a raised to b, times a - b.
                    Parallel.For(0, a.Length, new ParallelOptions {MaxDegreeOfParallelism = _threadCount}, x => { result[x] = a[x] * ratioB + (float) Math.Pow(a[x], b[x]) * (a[x] - b[x]) * ratio; });

                    break;
                case 10:
                    // b minus the weighted a, so with ratio 1 this is Math.Abs(b - a).
                    Parallel.For(0, a.Length, new ParallelOptions {MaxDegreeOfParallelism = _threadCount}, x => { result[x] = Math.Abs(b[x] - a[x] * ratio); });

                    break;
            }

            // Optional final pass bounds each result to 0..1 with Math.Min and Math.Max.
            if (clamp) Parallel.For(0, result.Length, new ParallelOptions {MaxDegreeOfParallelism = _threadCount}, x => { result[x] = (float) Math.Max(Math.Min(result[x], 1), 0); });

            return result;
        }

        /// <summary>
        /// Uses the same formulas, but the final 0..1 pass always runs. The ref parameters are
        /// copied into locals because lambdas cannot capture ref parameters; neither xa nor xb is
        /// written.
        /// </summary>
        public static float[] Combine(ref float[] xa, ref float[] xb, float ratio, int mode)
        {
            var a = xa;
            var b = xb;
            var result = new float[xa.Length];
            var invRatio = ratio;
            var ratioA = 1 - ratio;


            switch (mode)
            {
                default:
                    Parallel.For(0, a.Length, new ParallelOptions {MaxDegreeOfParallelism = _threadCount}, x => { result[x] = a[x] * ratioA + b[x] * invRatio; });
                    break;
                case 1:
                    Parallel.For(0, a.Length, new ParallelOptions {MaxDegreeOfParallelism = _threadCount}, x => { result[x] = Math.Abs(a[x] + b[x] * ratio); });
                    break;
                case 2:
                    Parallel.For(0, a.Length, new ParallelOptions {MaxDegreeOfParallelism = _threadCount}, x => { result[x] = Math.Abs(a[x] * ratioA + (1 - (1 - b[x]) * (1 - a[x])) * ratio); });
                    break;
                case 3:
                    Parallel.For(0, a.Length, new ParallelOptions {MaxDegreeOfParallelism = _threadCount}, x => { result[x] = a[x] - b[x] * ratio; });
                    break;
                case 4:
                    Parallel.For(0, a.Length, new ParallelOptions {MaxDegreeOfParallelism = _threadCount}, x => { result[x] = Math.Abs(a[x] * ratioA + a[x] * b[x] * ratio); });
                    break;
                case 5:
                    // Uses the same zero guard as mode 5 in the other overload.
                    Parallel.For(0, a.Length, new ParallelOptions {MaxDegreeOfParallelism = _threadCount}, x => { result[x] = Math.Abs(a[x] * ratioA + (ratio == 0 || (a[x] == 0 && b[x] == 0) ? 0f : a[x] / b[x] * ratio)); });
                    break;
                case 6:
                    Parallel.For(0, a.Length, new ParallelOptions {MaxDegreeOfParallelism = _threadCount}, x => { result[x] = Math.Abs(a[x] * ratioA + Math.Max(a[x], b[x]) * ratio); });
                    break;
                case 7:
                    Parallel.For(0, a.Length, new ParallelOptions {MaxDegreeOfParallelism = _threadCount}, x => { result[x] = Math.Abs(a[x] * ratioA + Math.Min(a[x], b[x]) * ratio); });
                    break;
                case 8:
                    Parallel.For(0, a.Length, new ParallelOptions {MaxDegreeOfParallelism = _threadCount}, x => { result[x] = a[x] * ratioA + (float) Math.Sqrt(a[x] + b[x]) * ratio; });
                    break;
                case 9:
                    Parallel.For(0, a.Length, new ParallelOptions {MaxDegreeOfParallelism = _threadCount}, x => { result[x] = a[x] * ratioA + (float) Math.Pow(a[x], b[x]) * (a[x] - b[x]) * ratio; });
                    break;
                case 10:
                    Parallel.For(0, a.Length, new ParallelOptions {MaxDegreeOfParallelism = _threadCount}, x => { result[x] = Math.Abs(b[x] - a[x] * ratio); });
                    break;
            }

            Parallel.For(0, result.Length, new ParallelOptions {MaxDegreeOfParallelism = _threadCount}, x => { result[x] = (float) Math.Max(Math.Min(result[x], 1), 0); });
            return result;
        }


        /// <summary>
        /// Ratio 1 reduces mode 1 to Math.Abs(a + b), then bounded.
        /// </summary>
        public static float[] Add(ref float[] a, ref float[] b)
        {
            return Combine(ref a, ref b, 1, 1);
        }

        public static float[] Add(float[] a, float[] b)
        {
            return Combine(a, b, 1, 1);
        }

        /// <summary>
        /// Ratio 1 reduces mode 4 to Math.Abs(a × b).
        /// </summary>
        public static float[] Multiply(float[] a, float[] b)
        {
            return Combine(a, b, 1, 4);
        }


        public static float[] Multiply(ref float[] a, ref float[] b)
        {
            return Combine(ref a, ref b, 1, 4);
        }


        /// <summary>
        /// Mode 3 with ratio 1 gives a - b, which the bounding pass keeps within 0..1.
        /// </summary>
        public static float[] Subtract(ref float[] a, ref float[] b)
        {
            return Combine(ref a, ref b, 1, 3);
        }


        public static float[] Subtract(float[] a, float[] b)
        {
            return Combine(a, b, 1, 3);
        }


        /// <summary>
        /// Mode 2 with ratio 1 leaves only the screen term.
        /// </summary>
        public static float[] Screen(ref float[] a, ref float[] b)
        {
            return Combine(ref a, ref b, 1, 2);
        }


        public static float[] Screen(float[] a, float[] b)
        {
            return Combine(a, b, 1, 2);
        }


        /// <summary>
        /// Mode 7 with ratio 1 leaves Math.Min(a, b); Max uses mode 6 the same way.
        /// </summary>
        public static float[] Min(ref float[] a, ref float[] b)
        {
            return Combine(ref a, ref b, 1, 7);
        }

        public static float[] Min(float[] a, float[] b)
        {
            return Combine(a, b, 1, 7);
        }

        public static float[] Max(ref float[] a, ref float[] b)
        {
            return Combine(ref a, ref b, 1, 6);
        }

        public static float[] Max(float[] a, float[] b)
        {
            return Combine(a, b, 1, 6);
        }

        /// <summary>
        /// Mode 10 with ratio 1 gives Math.Abs(b - a).
        /// </summary>
        public static float[] Diff(ref float[] a, ref float[] b)
        {
            return Combine(ref a, ref b, 1, 10);
        }

        public static float[] Diff(float[] a, float[] b)
        {
            return Combine(a, b, 1, 10);
        }
    }
}
