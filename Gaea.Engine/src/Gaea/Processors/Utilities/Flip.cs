/*
 * Mirrors a square grid into a new array along the first index, the second index, or both, leaving
 * the input unchanged. The size comes only from the first dimension, so the second must be at
 * least as long.
 */
namespace Gaea.Processors.Utilities
{
    public class Flip
    {
        /// <summary>
        /// Reverses the first index: for size 4, a[0, 2] lands at result[3, 2].
        /// </summary>
        public float[,] FlipX(float[,] a)
        {
            //flip n flop

            var upbound = a.GetUpperBound(0) + 1;

            var result = new float[upbound, upbound];

            for (var x = 0; x < upbound; x++)
            {
                for (var y = 0; y < upbound; y++)
                {
                    result[upbound - 1 - y, x] = a[y, x];
                }
            }

            return result;
        }

        public float[,] FlipY(float[,] a)
        {
            //flip n flop

            var upbound = a.GetUpperBound(0) + 1;

            var result = new float[upbound, upbound];

            for (var y = 0; y < upbound; y++)
            {
                for (var x = 0; x < upbound; x++)
                {
                    result[x, upbound - 1 - y] = a[x, y];
                }
            }

            return result;
        }

        /// <summary>
        /// Reverses both indices, a half-turn: for size 4, a[0, 2] lands at result[3, 1].
        /// </summary>
        public float[,] FlipXy(float[,] a)
        {
            //flip n flop

            var upbound = a.GetUpperBound(0) + 1;

            var result = new float[upbound, upbound];

            for (var x = 0; x < upbound; x++)
            {
                for (var y = 0; y < upbound; y++)
                {
                    result[upbound - 1 - y, upbound - 1 - x] = a[y, x];
                }
            }

            return result;
        }
    }
}
