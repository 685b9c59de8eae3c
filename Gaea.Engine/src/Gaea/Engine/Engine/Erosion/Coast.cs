/*
 * Flattens heights between sea level and sea level plus breach depth down to sea level, then
 * blends heights just above that band back to their own values over a per-cell width. Thresholds
 * are divided by the maximum height first, and results overwrite the input.
 */
using System;
using System.Threading.Tasks;

namespace Gaea.Engine.Engine.Erosion
{
    public class Coast
    {
        internal void ExecuteOperation(float[] heightmap, float strength, float seaLevel, float breachDepth,
            float wavelength, float ruffleWavelength, float[] ruffleMap)
        {
            float maxHeight = 0;
            for (int i = 0; i < heightmap.Length; i++)
            {
                maxHeight = Math.Max(maxHeight, heightmap[i]);
            }

            // output is the same array as heightmap, so each parallel iteration reads its own cell
            // and then overwrites it.
            float[] output = heightmap;
            float[] slopes = new float[heightmap.Length];

            float breachBottom = seaLevel / maxHeight;
            float breachTop = (seaLevel + breachDepth) / maxHeight;

            float rippleWidth = wavelength / maxHeight;
            float rippleDelta = ruffleWavelength / maxHeight;

            //Run erosion in parallel
            Parallel.For(0, heightmap.Length, (i) =>
            {
                float h = heightmap[i];
                float height = h;

                if (h > breachBottom && h < breachTop)
                {
                    height = breachBottom;
                }

                float slope = 0.0f;
                if (h <= breachTop)
                {
                    slope = 0.5f;
                }

                float localRippleSize = ruffleMap[i];
                // The ruffle map value blends the band width from wavelength at 0 to
                // ruffleWavelength at 1, both scaled by the maximum height.
                float delta = rippleWidth * (1.0f - localRippleSize) + localRippleSize * rippleDelta;
                if (h >= breachTop && h <= breachTop + delta)
                {
                    float a = (h - breachTop) / delta;
                    // Use a cubic curve between breachBottom and the original height
                    a = (float)Math.Sqrt((double)(a));
                    // Smoothstep of the square root: a = 0.25 becomes 0.5, giving a height halfway
                    // between breachBottom and h; at h = breachTop, a = 0 meets the flattened
                    // band.
                    a = 3.0f * a * a - 2.0f * a * a * a;
                    height = breachBottom * (1.0f - a) + h * a;
                    slope = 1.0f - a;
                }

                // A strength of 1 keeps the carved height, and 0 keeps the original.
                height = height * strength + h * (1.0f - strength);
                output[i] = height;
                slopes[i] = slope;
            });
        }
    }
}
