using System;
using System.Threading.Tasks;
using Gaea.Processors.General;

namespace Gaea.Processors.Utilities
{
    /// <summary>
    /// Snaps heights onto a set of jittered level steps, using a smooth curve between steps.
    /// </summary>
    public class TerraceProcessor
    {
        public TerraceProcessor()
        {
        }

        /// <summary>
        /// num must be at least 2, since the level spacing divides by num - 1. The same seed always
        /// yields the same levels.
        /// </summary>
        public float[] Terrace(float[] src, int num, float uniformity, float steepness, float intensity, int seed, bool soft = false, bool forceZero = false)
        {
            var heights = PlatformUtilities.CloneFlatArray(src);

            var levels = new float[forceZero ? num + 1 : num];
            var r = new Random(seed);

            //levels from 0-1
            var direct = 1.0f / (num - 1);
            // levels[0] stays 0.
            if (forceZero) levels[1] = 0.001f; //for actual terrace its good to exclude all 0 values so no pixels are lost
            for (var i = forceZero ? 2 : 1; i < levels.Length; i++)
            {
                levels[i] = levels[i - 1] + direct;
            }

            //implement smoother levels, so they dont look so uniform
            for (var its = 0; its < 10; its++)
            {
                // uniformity 1 keeps the steps evenly spaced. uniformity 0 places each inner level
                // at a random point between its neighbours. The first and last levels never move.
                for (var i = 1; i < num - 1; i++)
                {
                    var step = levels[i + 1] - levels[i - 1];
                    var rand = (float) r.NextDouble();
                    var val = levels[i - 1] + step * rand;

                    levels[i] = levels[i] * uniformity + val * (1.0f - uniformity);
                }
            }

            Parallel.For(0, heights.Length, ndx =>
            {
                var v = heights[ndx];
                //cant do 1-0, due to the exponential bias
                // the area most affected gets very small
                if (v < 0.999f)
                {
                    //figure out between which two levels it lies
                    var start = 0;
                    for (var i = 0; i < num - 1; i++)
                    {
                        if (levels[start + 1] > v || start + 1 == num)
                        {
                            break;
                        }

                        start++;
                    }

                    //now the value lies between start and start+1
                    var mid = levels[start + 1] - levels[start];
                    var midslope = (v - levels[start]) / mid;

                    //implement steepness (analytical)
                    var cub = 3 * midslope * midslope - 2 * midslope * midslope * midslope; //cubic curve, smooth in and out
                    cub = (cub - 0.5f) * 2.0f; //gave a weird bend, so scaled it

                    var neg = cub < 0;
                    cub = Math.Abs(cub);
                    //apply steepness
                    if (soft)
                    {
                        // The exponent is 1 - steepness, so steepness 0 keeps the plain cubic and
                        // values near 1 push toward hard steps.
                        cub = (float) Math.Pow(cub, 1 - steepness);
                    }
                    else
                    {
                        cub = (float) Math.Pow(cub, 1 - steepness);
                    }

                    if (neg) cub = -cub;

                    cub = cub / 2 + 0.5f;

                    heights[ndx] = levels[start] * (1 - cub) + levels[start + 1] * cub;
                    //blend it with original data
                    heights[ndx] = heights[ndx] * intensity + src[ndx] * (1 - intensity);
                }
            });
            return heights;
        }
    }
}
