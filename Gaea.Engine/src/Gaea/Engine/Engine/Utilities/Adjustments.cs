/*
 * Provides element-wise range adjustments for flat float arrays and a neighbourhood smoothing pass
 * for 2D height maps. Clamp, Clip, Extend, BiasGain2 and BiasGain each return a new array, leave
 * the input untouched, process elements independently with Parallel.For and force every result
 * into [0,1]. Invert instead overwrites the caller's array in place. Smooth also works in place
 * and runs sequentially, because cells averaged earlier in a pass feed later cells. The class has
 * no fields, so calls share no state and can come in any order.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Gaea.Engine.Engine.Utilities
{
    public class Adjustments
    {
        public Adjustments()
        {

        }

        /// <summary>
        /// Clamps a data array to the unit range, scaling by high and offsetting by low first when a custom range is given
        /// </summary>
        /// <param name="flat"></param>
        /// <param name="low"></param>
        /// <param name="high"></param>
        /// <returns></returns>
        public float[] Clamp(float[] flat, float low = 0.0f, float high = 1.0f)
        {
            // Works on a copy so the caller's array stays unchanged; Parallel.For gives the same
            // result in any order because each iteration touches only index i.
            float[] fromFlat = (float[])flat.Clone();

            // Both bounds are compared exactly, so only the exact defaults skip the scaling step.
            if (low == 0.0f && high == 1.0f)
            {
                Parallel.For(0, flat.Length, i =>
                {
                    if (fromFlat[i] < 0.0f) { fromFlat[i] = 0.0f; }
                    if (fromFlat[i] > 1.0f) { fromFlat[i] = 1.0f; }
                });
            }
            else
            {
                Parallel.For(0, flat.Length, i =>
                {
                    // Reads the original value, scales by high and then adds low; e.g. low 0.2 and
                    // high 0.5 map 0.9 to 0.65 and 2.0 to 1.2, which the next line cuts to 1.0.
                    fromFlat[i] = (flat[i] * high) + low;
                    if (fromFlat[i] < 0.0f) { fromFlat[i] = 0.0f; }
                    if (fromFlat[i] > 1.0f) { fromFlat[i] = 1.0f; }
                });
            }

            return fromFlat;

        }

        /// <summary>
        /// Clips a data array to a set range by replacing values outside the range with the range borders
        /// </summary>
        /// <param name="flat"></param>
        /// <param name="low"></param>
        /// <param name="high"></param>
        /// <returns></returns>
        public float[] Clip(float[] flat, float low = 0.0f, float high = 1.0f)
        {
            float[] fromFlat = (float[])flat.Clone();

            Parallel.For(0, flat.Length, i =>
            {
                // Both tests read the untouched input, so the low check runs second and wins when
                // low exceeds high.
                if (flat[i] > high) { fromFlat[i] = high; }
                if (flat[i] < low) { fromFlat[i] = low; }

                // A range reaching past [0,1] is still cut back to the unit range.
                if (fromFlat[i] < 0.0f) { fromFlat[i] = 0.0f; }
                if (fromFlat[i] > 1.0f) { fromFlat[i] = 1.0f; }
            });

            return fromFlat;

        }

        /// <summary>
        /// Extends values outside a set range to the full borders, setting values above the range to one and below it to zero
        /// </summary>
        /// <param name="flat"></param>
        /// <param name="low"></param>
        /// <param name="high"></param>
        /// <returns></returns>
        public float[] Extend(float[] flat, float low = 0.0f, float high = 1.0f)
        {
            float[] fromFlat = (float[])flat.Clone();

            Parallel.For(0, flat.Length, i =>
            {
                // Values inside [low, high] keep their value; only those outside jump to the unit
                // borders.
                if (flat[i] > high) { fromFlat[i] = 1.0f; }
                if (flat[i] < low) { fromFlat[i] = 0.0f; }

                if (fromFlat[i] < 0.0f) { fromFlat[i] = 0.0f; }
                if (fromFlat[i] > 1.0f) { fromFlat[i] = 1.0f; }
            });

            return fromFlat;

        }

        /// <summary>
        /// Applies bias and gain to a dataset for fine tuning a range
        /// </summary>
        /// <param name="data"></param>
        /// <param name="bias"></param>
        /// <param name="gain"></param>
        /// <returns></returns>
        public float[] BiasGain2(float[] data, float bias, float gain)
        {
            float[] flat = (float[])data.Clone();
            Parallel.For(0, flat.Length, i =>
            {
                flat[i] *= gain;
                // The subtracted offset mixes both parameters; e.g. bias 0.5 and gain 2 subtract
                // 1.5, turning 0.9 into 1.8 - 1.5 = 0.3, while bias 1 and gain 1 subtract nothing.
                flat[i] -= 2 * (1 - bias) + (gain - 1) * bias;
                if (flat[i] < 0.0f) { flat[i] = 0.0f; }
                if (flat[i] > 1.0f) { flat[i] = 1.0f; }
            });
            return flat;
        }

       

        /// <summary>
        /// Applies bias and gain to a dataset for fine tuning a range
        /// </summary>
        /// <param name="data"></param>
        /// <param name="b"></param>
        /// <param name="gain"></param>
        /// <returns></returns>
        public float[] BiasGain(float[] data, float b, float gain)
        {
            try
            {

                // flat is the caller's array itself but is only read; results go to the separate
                // newDat.
                float[] flat = data;
                float[] newDat = new float[flat.Length];

                // Maps gain from [0,1] to a contrast factor in [0.2,1.8], so 0.5 gives a factor of
                // 1.0 and leaves contrast unchanged.
                gain = (gain * 1.6f) + 0.2f;

                Parallel.For(0, flat.Length, i =>
                {
                    float z = flat[i];
                    float m = gain;
                    // Contrast pivots around 0.5 before b shifts the value; e.g. factor 1 and b
                    // 0.1 move 0.7 to 0.8.
                    z -= 0.5f;
                    z *= m;
                    z += 0.5f + b;
                    z = (float)Math.Min((float)1, z);
                    z = (float)Math.Max((float)0, z);

                    newDat[i] = z;
                });
                return newDat;
            }
            catch (Exception e)
            {
                throw;
            }
        }

        internal bool Invert(ref float[] a)
        {
            try
            {
                // arr refers to the caller's array, so the caller sees the inverted values; there
                // is no clamp, so 1.5 becomes -0.5.
                float[] arr = a;
                Parallel.For(0, arr.Length, i =>
                {
                    arr[i] = 1 - arr[i];
                });
                // Only returns true; failures surface as exceptions instead.
                return true;
            }
            catch(Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Averages each cell with its orthogonal neighbours, repeating smoothIterations times;
        /// zero iterations return the map unchanged.
        /// </summary>
        public float[,] Smooth(float[,] heightMap, int smoothIterations)
        {

            int maxX = heightMap.GetUpperBound(0) + 1;
            int maxY = heightMap.GetUpperBound(1) + 1;

            for (int i = 0; i < smoothIterations; i++)
            {

                for (int y = 0; y < maxY; y++)
                {
                    int endY;
                    int startY;
                    int centerY;

                    // At the first row the window starts on the row itself and at the last row one
                    // row before; centerY + startY is 0 in every branch, so the target is always
                    // row y.
                    if (y == 0)
                    {
                        endY = 2;
                        startY = 0;
                        centerY = 0;
                    }
                    else if (y == maxY - 1)
                    {
                        endY = 2;
                        startY = -1;
                        centerY = 1;
                    }
                    else
                    {
                        endY = 3;
                        startY = -1;
                        centerY = 1;
                    }

                    for (int x = 0; x < maxX; x++)
                    {

                        int endX;
                        int startX;
                        int centerX;

                        if (x == 0)
                        {
                            endX = 2;
                            startX = 0;
                            centerX = 0;
                        }
                        else if (x == maxX - 1)
                        {
                            endX = 2;
                            startX = -1;
                            centerX = 1;
                        }
                        else
                        {
                            endX = 3;
                            startX = -1;
                            centerX = 1;
                        }


                        float sum = 0.0f;
                        int count = 0;
                        // Only cells sharing the centre's row or column count, a plus-shaped
                        // kernel: 5 cells inside, 4 on an edge, 3 at a corner, e.g. [0,0], [1,0]
                        // and [0,1] for (0,0).
                        for (int dy = 0; dy < endY; dy++)
                        {
                            for (int dx = 0; dx < endX; dx++)
                            {
                                //Boxblur function
                                if (dx == centerX || dy == centerY)
                                {
                                    float h = heightMap[x + dx + startX, y + dy + startY];
                                    sum += h;
                                    count++;
                                }
                            }
                        }
                        float avg = sum / count;
                        // Writes at [x, y] in place, so later cells in the same pass read the new
                        // value and the result depends on the scan order, x inner and y outer.
                        heightMap[x + centerX + startX, y + centerY + startY] = avg;

                    }
                }
            }

            // Returns the same array instance that was passed in, now modified.
            return heightMap;
        }
    }
}
