/*
 * Builds square masks as flat row-major float arrays: a radial falloff peaking at a centre point,
 * and a linear ramp along a compass direction. Rows are filled in parallel, and each row writes
 * only its own slice of the array.
 */
using System;
using System.Threading.Tasks;

namespace Gaea.Processors.Makers
{
    public static class GradientMaker
    {
        public static float[] RadialGradient(int resolution, float radius)
        {
            // Radius is a fraction of the map size: with resolution 512 and radius 1, the centre
            // is (256, 256) and the radius is 256 pixels, so the falloff reaches zero at the edge
            // midpoints.
            return RadialGradient(resolution, resolution / 2f, resolution / 2f, radius / 2f * resolution);
        }

        public static float[] RadialGradient(int resolution, float CenterX, float CenterY, float radius)
        {
            var output = new float[resolution * resolution];
            var scale = 1f / radius;
            Parallel.For(0, resolution, y =>
            {
                for (int x = 0; x < resolution; x++)
                {
                    var offsetx = x - CenterX;
                    var offsety = y - CenterY;
                    var value = 1f - (float)Math.Sqrt(offsetx * offsetx + offsety * offsety) * scale;
                    value = Math.Max(value, 0);
                    // Smoothstep, 3v² − 2v³, eases both ends of the falloff: 0.5 stays 0.5, and
                    // 0.25 becomes 0.15625.
                    value *= value * (3 - 2 * value);
                    output[(y * resolution) + x] = value;
                }
            });
            return output;
        }

        public static float[] LinearGradient(int resolution, float CenterX, float CenterY, float Length, float Azimuth, EdgeBehaviour edgeBehaviour = EdgeBehaviour.Clip)
        {
            var output = new float[resolution * resolution];
            var scale = 1f / Length;
            var cos = -(float)Math.Sin(Azimuth * 0.0174532925f); //Y diangle and X diangle are switched because we want North to be 0.
            var sin = (float)Math.Cos(Azimuth * 0.0174532925f);
            Parallel.For(0, resolution, y =>
            {
                for (int x = 0; x < resolution; x++)
                {
                    var offsetx = x - CenterX;
                    var offsety = y - CenterY;
                    // Projects the offset onto the direction, divides by Length and adds 0.5, so
                    // the centre maps to 0.5. At azimuth 0, a pixel Length/2 rows above the centre
                    // gets 1.
                    var value = -(offsetx * cos + offsety * sin) * scale + 0.5f;

                    switch (edgeBehaviour)
                    {
                        case EdgeBehaviour.Clip:
                            value = Math.Max(value, 0f);
                            value = Math.Min(value, 1f);
                            break;
                        case EdgeBehaviour.Repeat:
                            // Keeps only the fractional part: 1.3 becomes 0.3, and −0.2 becomes
                            // 0.8.
                            value -= (float)Math.Floor(value);
                            break;
                        case EdgeBehaviour.Mirror:
                            // Folds with period 2: 1.3 halves to 0.65, doubles back to 1.3, then
                            // reflects to 0.7.
                            value *= 0.5f;
                            value -= (float)Math.Floor(value);
                            value *= 2f;
                            if (value > 1f)
                            {
                                value = 2f - value;
                            }
                            break;
                    }
                    output[(y * resolution) + x] = value;
                }
            });
            return output;
        }

        /// <summary>
        /// Chooses how LinearGradient maps ramp values that fall outside 0 to 1.
        /// </summary>
        public enum EdgeBehaviour
        {
            Clip,
            Repeat,
            Mirror
        }
    }
}
