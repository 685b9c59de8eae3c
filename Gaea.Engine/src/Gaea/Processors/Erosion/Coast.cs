/*
 * Flattens heights lying just above a sea level and reshapes the band above that toward the sea
 * level, then blends the result with the original height by strength. Apply wraps the arguments in
 * a ShoreState and runs ProcessCell in parallel over indices up to heights.Length. Input and
 * output are the same array, and each call reads and writes only its own index, so the heights are
 * rewritten in place.
 */
using System;
using A;

namespace Gaea.Processors.Erosion
{
    public class Coast
    {
        public Coast()
        {
        }

        /// <summary>
        /// mask must be at least as long as heights; its value at each cell steers that cell's
        /// shore band width.
        /// </summary>
        internal void Apply(float[] heights, float strength, float seaLevel, float shoreOffset, float baseWidth, float maskedWidth, float[] mask)
        {
            try
            {
                var file = new ShoreState
                {
                    Input = heights,
                    Mask = mask,
                    Strength = strength,
                    Output = heights
                };
                file.SeaLevel = seaLevel;
                // For example, sea level 0.2 and offset 0.05 give ShoreStart 0.25, so heights
                // strictly between 0.2 and 0.25 become 0.2. A negative offset puts ShoreStart
                // below sea level and leaves no flattened band.
                file.ShoreStart = seaLevel + shoreOffset;
                file.BaseWidth = baseWidth;
                file.MaskedWidth = maskedWidth;

                System.Threading.Tasks.Parallel.For(A.KYU.D(21432), file.Input.Length, file.ProcessCell);
            }
            catch (Exception ex)
            {
                A.IDU.I(ex, this, heights, strength, seaLevel, shoreOffset, baseWidth, maskedWidth, mask);
                throw;
            }
        }

        private sealed class ShoreState
        {
            public float[] Input;
            public float SeaLevel;
            public float ShoreStart;
            public float[] Mask;
            public float BaseWidth;
            public float MaskedWidth;
            public float Strength;
            public float[] Output;
            public ShoreState()
            {
            }

            internal void ProcessCell(int index)
            {
                float height = default, result = default, maskValue = default, width = default, t = default;
                try
                {
                    height = Input[index];
                    result = height;
                    if (height > SeaLevel && height < ShoreStart)
                    {
                        result = SeaLevel;
                    }
                    maskValue = Mask[index];
                    // The band width mixes BaseWidth and MaskedWidth, with MaskedWidth weighted by
                    // the mask value.
                    width = BaseWidth * (A.KYU.dld(93608) - maskValue) + MaskedWidth * maskValue;
                    if (height >= ShoreStart && height <= ShoreStart + width)
                    {
                        // t is the height's position inside the band, square-rooted before the
                        // polynomial; for example, ShoreStart 0.25, width 0.1 and height 0.3 give
                        // t = 0.5, which becomes about 0.707.
                        t = (height - ShoreStart) / width;
                        t = (float)Math.Sqrt(t);
                        t = A.KYU.dld(93612) * t * t - A.KYU.dld(93616) * t * t * t;
                        result = SeaLevel * (A.KYU.dld(93620) - t) + height * t;
                    }

                    // Strength weights the shaped value against the original height.
                    result = result * Strength + height * (A.KYU.dld(93624) - Strength);
                    Output[index] = result;
                }
                catch (Exception ee)
                {
                    A.IDU.N(ee, this, index, height, result, maskValue, width, t);
                    throw;
                }
            }
        }
    }
}
