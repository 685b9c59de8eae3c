/*
 * Per-cell adjustments for height data held as flat float arrays, plus a smoother for a 2D grid.
 * Most methods run a Parallel.For over independent cells. AutoLevel and SoftClip read the flat
 * array as a square of side resolution in row-major order, and Shaper derives that side from the
 * length. Methods that start from PlatformUtilities.CloneFlatArray leave the input untouched.
 * Invert, Map, MapFrom01, MapHoudini, SoftClip, Smooth and the ref overloads write into the
 * caller's array and return that same instance.
 */
using System;
using System.Numerics;
using System.Threading.Tasks;
using Gaea.Processors.General;

namespace Gaea.Processors.Utilities
{
    public static class Adjustments
    {
        /// <summary>
        /// Produces a binary mask in a new array: 1 where a value is strictly greater than
        /// threshold, 0 otherwise. For example, threshold 0.5 maps 0.5 to 0 and 0.51 to 1.
        /// MaxDegreeOfParallelism -1 leaves the thread count unbounded.
        /// </summary>
        public static float[] Abs(float[] hx, float threshold = 1)
        {
            var result = new float[hx.Length];
            Parallel.For(0, hx.Length, new ParallelOptions {MaxDegreeOfParallelism = -1}, x => { result[x] = hx[x] > threshold ? 1 : 0; });
            return result;
        }

        /// <summary>
        /// Rescales a copy linearly so the global minimum becomes 0 and the maximum becomes 1. For
        /// min 2 and max 6, a value of 4 becomes 0.5. The input must hold resolution × resolution
        /// values, and resolution must be a multiple of Vector&lt;float&gt;.Count, because every
        /// row is read in whole vector-width chunks; otherwise the last row's final chunk runs past
        /// the array end and the Vector constructor throws. If all values are equal, invRange is
        /// infinite and every output is NaN.
        /// </summary>
        public static float[] AutoLevel(float[] h, int resolution)
        {
            var result = PlatformUtilities.CloneFlatArray(h);
            var globalMax = float.MinValue;
            var globalMin = float.MaxValue;

            var hMax = new Vector<float>[resolution];
            var hMin = new Vector<float>[resolution];

            // First pass: each row keeps lane-wise running max and min vectors, so hMax[x] and
            // hMin[x] hold per-lane extremes of row x only. Each row writes its own slot, so no
            // locking is needed.
            Parallel.For(0, resolution, x =>
            {
                var max = new Vector<float>(float.MinValue);
                var min = new Vector<float>(float.MaxValue);

                var w = 0;
                while (w < resolution)
                {
                    var v = new Vector<float>(h, x * resolution + w);
                    max = Vector.Max(max, v);
                    min = Vector.Min(min, v);
                    w += Vector<float>.Count;
                }

                hMax[x] = max;
                hMin[x] = min;
            });

            // try to combine max and min partial vectors to float arrays
            var maxX = new Vector<float>(float.MinValue);
            var minX = new Vector<float>(float.MaxValue);

            // Folds the per-row vectors together, still lane-wise, so each lane ends with the
            // extreme over every chunk position it covered.
            var v2 = 0;
            while (v2 < resolution)
            {
                maxX = Vector.Max(maxX, hMax[v2]);
                minX = Vector.Min(minX, hMin[v2]);
                v2++;
            }

            var vmax3 = new float[Vector<float>.Count];
            var vmin3 = new float[Vector<float>.Count];

            maxX.CopyTo(vmax3);
            minX.CopyTo(vmin3);

            // The final fold across lanes yields the scalar global extremes.
            for (var i = 0; i < Vector<float>.Count; i++)
            {
                globalMax = Math.Max(globalMax, vmax3[i]);
                globalMin = Math.Min(globalMin, vmin3[i]);
            }

            // Adding the negated minimum and then multiplying by the reciprocal range avoids a
            // division per element.
            var additive = new Vector<float>(globalMin * -1);
            var invRange = 1 / (globalMax - globalMin);


            // normalize values using linear render for auto level
            Parallel.For(0, resolution, x =>
            {
                var w = x * resolution;
                var v4 = 0;
                while (v4 < resolution)
                {
                    var v = new Vector<float>(result, w + v4);
                    v = (v + additive) * invRange;
                    v.CopyTo(result, w + v4);
                    v4 += Vector<float>.Count;
                }
            });

            return result;
        }

        /// <summary>
        /// Returns a clamped copy. With the defaults it only limits values to 0..1. With any other
        /// pair, high scales and low offsets before the same limit, so low 0.2 and high 0.5 turn
        /// 0.8 into 0.6 and 2 into 1.
        /// </summary>
        public static float[] Clamp(float[] flat, float low = 0, float high = 1)
        {
            var result = PlatformUtilities.CloneFlatArray(flat);

            // The exact comparison only picks the cheaper branch; the general formula gives
            // identical results for 0 and 1.
            if (low == 0 && high == 1)
            {
                Parallel.For(0, flat.Length, idx =>
                {
                    if (result[idx] < 0) result[idx] = 0;
                    if (result[idx] > 1) result[idx] = 1;
                });
            }
            else
            {
                Parallel.For(0, flat.Length, idx =>
                {
                    result[idx] = flat[idx] * high + low;
                    if (result[idx] < 0) result[idx] = 0;
                    if (result[idx] > 1) result[idx] = 1;
                });
            }

            return result;
        }

        /// <summary>
        /// Does the same arithmetic in place: result aliases the caller's array, and that array is
        /// returned.
        /// </summary>
        public static float[] Clamp(ref float[] flat, float low = 0, float high = 1)
        {
            var result = flat;

            if (low == 0 && high == 1)
            {
                Parallel.For(0, flat.Length, idx =>
                {
                    if (result[idx] < 0) result[idx] = 0;
                    if (result[idx] > 1) result[idx] = 1;
                });
            }
            else
            {
                Parallel.For(0, flat.Length, idx =>
                {
                    result[idx] = result[idx] * high + low;
                    if (result[idx] < 0) result[idx] = 0;
                    if (result[idx] > 1) result[idx] = 1;
                });
            }

            return result;
        }

        /// <summary>
        /// Shifts a copy down by low, caps it at high - low, then limits it to 0..1. With low 0.2
        /// and high 0.7, 0.5 becomes 0.3, 0.9 becomes 0.5, and 0.1 becomes 0. The top of the output
        /// is high - low, not 1.
        /// </summary>
        public static float[] Clip(float[] flat, float low = 0, float high = 1)
        {
            var result = PlatformUtilities.CloneFlatArray(flat);

            Parallel.For(0, flat.Length, idx =>
            {
                result[idx] = result[idx] - low;
                // The cap tests the original value, not the shifted one.
                if (flat[idx] > high) result[idx] = high - low;
                if (result[idx] < 0) result[idx] = 0;
                if (result[idx] > 1) result[idx] = 1;
            });


            return result;
        }

        /// <summary>
        /// In a copy, values above high snap to 1 and values below low snap to 0; values in between
        /// stay unchanged rather than stretched. With low 0.2 and high 0.8, 0.9 becomes 1, 0.5
        /// stays, and 0.1 becomes 0. If high is below low, a value meeting both tests ends at 0
        /// because the low test runs second.
        /// </summary>
        public static float[] Extend(float[] flat, float low = 0, float high = 1)
        {
            var result = PlatformUtilities.CloneFlatArray(flat);
            Parallel.For(0, flat.Length, idx =>
            {
                if (flat[idx] > high) result[idx] = 1;
                if (flat[idx] < low) result[idx] = 0;

                // This only changes anything when low < 0 or high > 1, since otherwise the snaps
                // above already cover out-of-range values.
                if (result[idx] < 0) result[idx] = 0;
                if (result[idx] > 1) result[idx] = 1;
            });

            return result;
        }

        /// <summary>
        /// Replaces each v with 1 - v in the caller's array and always returns true. The data local
        /// exists because a lambda cannot capture a ref parameter.
        /// </summary>
        internal static bool Invert(ref float[] flat)
        {
            var data = flat;
            Parallel.For(0, flat.Length, idx => { data[idx] = 1 - data[idx]; });
            return true;
        }

        /// <summary>
        /// Also inverts in place, even though the array is passed by value: the caller's array is
        /// changed and returned.
        /// </summary>
        internal static float[] Invert(float[] flat)
        {
            Parallel.For(0, flat.Length, idx => { flat[idx] = 1 - flat[idx]; });
            return flat;
        }

        /// <summary>
        /// Add some shaping to the height data.
        /// Permits soft clipping and intensification of flat floating point values.
        /// </summary>
        /// <param name="input">Flat float array.</param>
        /// <param name="shape">-1..1. It acts similar to levels brightness in that it applies a bias curve shape to the values.</param>
        /// <returns>Flat shaped float array.</returns>
        public static float[] Shaper(float[] input, float shape = 0f)
        {
            // A shape of 0 skips the call and returns input as is.
            if (shape != 0f)
            {
                shape *= -10f;
                // Shape is scaled by -10, so 0.3 becomes -3. The side passed is the truncated
                // square root of the length, so 1048576 values give 1024.
                IntensityShaping.ShapeIntensity(Utilities.CancellationToken(), input, shape, (int) Math.Sqrt(input.Length));
            }

            // The same instance comes back; any change to it comes from ShapeIntensity.
            return input;
        }

        public static void Shaper(ref float[] input, float shape = 0f)
        {
            if (shape != 0f)
            {
                shape *= -10f;
                IntensityShaping.ShapeIntensity(Utilities.CancellationToken(), input, shape, (int) Math.Sqrt(input.Length));
            }
        }

        /// <summary>
        /// Averages the grid in place; the returned array is heightMap itself. Iterations run one
        /// after another on the same array.
        /// </summary>
        public static float[,] Smooth(float[,] heightMap, int smoothIterations)
        {
            // xx is the first-dimension length and yy the second; the outer x loop walks the
            // second index. Both lengths must be at least 2, because a length-1 axis takes the
            // index-0 branch and reads index 1.
            var xx = heightMap.GetUpperBound(0) + 1;
            var yy = heightMap.GetUpperBound(1) + 1;

            var result = heightMap;

            // A smoothIterations of 0 or less returns the grid untouched.
            for (var t = 0; t < smoothIterations; t++)
            {
                for (var x = 0; x < yy; x++)
                {
                    // The window is 0 and +1 at index 0, -1 and 0 at the last index, and -1, 0, +1
                    // elsewhere. xFinish + xStart is always 0, so the write below targets the
                    // current cell.
                    var xMin = x == 0 ? 2 : x == yy - 1 ? 2 : 3;
                    var xStart = x == 0 ? 0 : x == yy - 1 ? -1 : -1;
                    var xFinish = x == 0 ? 0 : x == yy - 1 ? 1 : 1;


                    for (var y = 0; y < xx; y++)
                    {
                        var yMin = y == 0 ? 2 : y == xx - 1 ? 2 : 3;
                        var yStart = y == 0 ? 0 : y == xx - 1 ? -1 : -1;
                        var yFinish = y == 0 ? 0 : y == xx - 1 ? 1 : 1;
                        int i;
                        float sum = 0;
                        var num = 0;
                        // Only cells on the window's centre row or column count, a plus-shaped
                        // stencil: 5 cells inside, 4 on an edge, 3 in a corner. An interior 1 with
                        // four 0 neighbours becomes 0.2.
                        for (i = 0; i < xMin; i++)
                        for (var j = 0; j < yMin; j++)
                            if (j == yFinish || i == xFinish)
                            {
                                var value = result[y + j + yStart, x + i + xStart];
                                sum += value;
                                num += 1;
                            }

                        var average = sum / num;

                        // Because it writes into the array being read, neighbours at smaller
                        // indices already hold this pass's averages, so results depend on
                        // traversal order.
                        result[y + yFinish + yStart, x + xFinish + xStart] = average;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Forwards each value to Math.Map in the order min, toMin, max, toMax and stores the
        /// result in the same array.
        /// </summary>
        public static float[] Map(float[] result, float min, float max, float toMin, float toMax)
        {
            Parallel.For(0, result.Length, x => { result[x] = Math.Map(ref result[x], min, toMin, max, toMax); });
            return result;
        }

        /// <summary>
        /// Scales 0..1 onto min..max in place and sequentially: min 10 and max 20 turn 0.25 into
        /// 12.5. Values outside 0..1 extrapolate.
        /// </summary>
        public static float[] MapFrom01(float[] result, float min, float max)
        {
            var delta = max - min;
            for (var x = 0; x < result.Length; x++)
            {
                result[x] = result[x] * delta + min;
            }

            return result;
        }

        /// <summary>
        /// Forwards to Math.Map with 0 and 1 as the source-side arguments, in place.
        /// </summary>
        public static float[] Map(float[] result, float min, float max)
        {
            Parallel.For(0, result.Length, x => { result[x] = Math.Map(ref result[x], 0f, min, 1f, max); });
            return result;
        }

        /// <summary>
        /// Maps linearly from from1..to1 onto from2..to2, so to1 ends the source range. Value 5
        /// with 0, 10, 100, 200 gives 150. Equal from1 and to1 divide by zero. value is only read.
        /// </summary>
        public static float Map(ref float value, float from1, float to1, float from2, float to2)
        {
            return (value - from1) / (to1 - from1) * (to2 - from2) + from2;
        }

        /// <summary>
        /// Subtracts 0.5 in place, so 0.75 becomes 0.25.
        /// </summary>
        public static void MapHoudini(ref float[] result)
        {
            for (var x = 0; x < result.Length; x++)
            {
                result[x] -= 0.5f;
            }
        }

        /// <summary>
        /// Applies the scalar SoftClip in place, one grid row per parallel task. When thresholdData
        /// is given, each cell's threshold is its thresholdData value plus threshold as an offset.
        /// </summary>
        public static float[] SoftClip(float[] data, int resolution, bool clipAboveThreshold, float threshold, float softness = 0.0f, float clipping = 0.0f, float[] thresholdData = null)
        {
            Parallel.For(0, resolution, t =>
            {
                for (var i = 0; i < resolution; i++)
                {
                    var value = thresholdData == null ? threshold : thresholdData[t * resolution + i] + threshold;
                    data[t * resolution + i] = SoftClip(data[t * resolution + i], clipAboveThreshold, value, softness, clipping);
                }
            });
            return data;
        }

        // actual per height SoftClip func
        public static float SoftClip(float value, bool clipAboveThreshold, float threshold, float softness, float clipping)
        {
            var factor = 1.0f - clipping;
            if (clipAboveThreshold)
            {
                // Negating both mirrors the above-threshold case onto the below-threshold formula,
                // and the final negation restores the sign.
                value = -value;
                threshold = -threshold;
                if (value < threshold)
                {
                    var x = (threshold - value) / (softness * 2.0f);
                    if (x > 1 - factor) value = threshold - softness * (1.0f - factor * factor + 2.0f * factor * (x - 1.0f + factor));
                    else
                    {
                        x = 1 - x;
                        x *= x;
                        value = threshold + softness * (x - 1);
                    }
                }

                value = -value;
            }
            else if (value < threshold)
            {
                var x = (threshold - value) / (softness * 2.0f);
                if (x > 1 - factor) value = threshold - softness * (1.0f - factor * factor + 2.0f * factor * (x - 1.0f + factor));
                else
                {
                    x = 1 - x;
                    x *= x;
                    value = threshold + softness * (x - 1);
                }
            }

            return value;
        }
    }
}
