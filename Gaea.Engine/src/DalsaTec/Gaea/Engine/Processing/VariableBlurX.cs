/*
 * Blurs a square heightfield using a per-pixel radius map, averaging over rectangles read from a
 * summed-area table. BuildSummedAreaTable fills the shared sat field. Both blur methods then query
 * it through SampleSummedArea, which interpolates between entries so rectangle edges can fall
 * between pixels. RadialBlur averages several direction-shaped rectangles per pixel, while BoxBlur
 * uses one square and repeats the build-and-filter cycle. The fields hold per-call state, so an
 * instance should run one blur at a time.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace DalsaTec.Gaea.Engine.Processing
{
    internal partial class VariableBlurX
    {
        /// <summary>
        /// sat is the finished table. sat0 is the scratch input of a summing pass and is cleared
        /// after the build.
        /// </summary>
        private double[]? sat;

        private double[]? sat0;

        private double[]? h0_;

        private double[]? h1_;

        int resolution;

        int radius;

        float fract;

        float supplement;

        private float[]? h0;

        private float[]? h1;

        public float[] RadialBlur(float[] origin, float[] radius, int resolution, float radiusMultiplier = 1.0f, int quality = 24)
        {
            if (quality < 1)
                return (origin.Clone() as float[])!;

            // These are unit direction vectors at quality angles between 0 and 90 degrees. With
            // quality 2, t is 0 and then 0.5, giving angles of 22.5 and 67.5 degrees.
            double[] vx = new double[quality];
            double[] vy = new double[quality];

            for (int r = 0; r < quality; r++)
            {
                // t blends a cubic easing of r/quality with r/quality itself. The cubic is flat at
                // its midpoint, so the angles lie closer together near 45 degrees.
                double t = (double)r / quality;
                t -= 0.5;
                t *= 2;
                t *= t * t;
                t = (t * 0.5 + 0.5) * 0.5 + 0.5 * ((double)r / quality);
                vx[r] = Math.Cos((1.0 / (quality * 2) + t) * 3.1415926 * 0.5);
                vy[r] = Math.Sin((1.0 / (quality * 2) + t) * 3.1415926 * 0.5);
            }

            this.resolution = resolution;
            this.h0_ = Array.ConvertAll(origin, x => (double)x);
            this.h1 = new float[resolution * resolution];

            BuildSummedAreaTable(this.h0_);

            Parallel.For(0, resolution,
                y =>
                {
                    for (int x = 0; x < resolution; x++)
                    {
                        // A radius of zero copies the source pixel, and any other radius is
                        // widened by 0.5.
                        double effectiveRadius = radius[y * resolution + x] * radiusMultiplier;
                        if (effectiveRadius == 0)
                        {
                            h1![y * resolution + x] = origin[y * resolution + x];
                            continue;
                        }
                        effectiveRadius += 0.5;
                        double sum = 0;
                        double divide = 0;
                        for (int k = 0; k < quality; k++)
                        {
                            // Each direction gives a rectangle vx*r wide and vy*r tall on each
                            // side of the pixel, clamped to the image. Its sum comes from four
                            // corner lookups and its area is added to divide, so the result is an
                            // area-weighted mean over all rectangles.
                            double tLeft = x - vx[k] * effectiveRadius;
                            double tRight = x + vx[k] * effectiveRadius;
                            double tDown = y - vy[k] * effectiveRadius;
                            double tUp = y + vy[k] * effectiveRadius;
                            tLeft = Math.Max(tLeft, 0);
                            tRight = Math.Min(tRight, resolution - 1);
                            tDown = Math.Max(tDown, 0);
                            tUp = Math.Min(tUp, this.resolution - 1);
                            sum += SampleSummedArea(tRight, tUp) + SampleSummedArea(tLeft, tDown) - SampleSummedArea(tLeft, tUp) - SampleSummedArea(tRight, tDown);
                            divide += (tRight - tLeft) * (tUp - tDown);
                        }
                        sum /= divide;
                        // Adding 0.5 restores the offset that SumColumn subtracts from every
                        // value.
                        h1![y * resolution + x] = (float)sum + 0.5f;
                    }
                });

            return h1!;
        }

        /// <summary>
        /// integral is the number of passes, and each pass rebuilds the table from the previous
        /// pass's output. Zero-radius pixels take their value from h on every pass, so they stay at
        /// the input value.
        /// </summary>
        public float[] BoxBlur(float[] h, float[] radius, int resolution, float radiusMultiplier = 1.0f, int integral = 5)
        {
            this.resolution = resolution;
            this.h0_ = Array.ConvertAll(h, x => (double)x);
            this.h1 = new float[resolution * resolution];

            for (int iteration = 0; iteration < integral; iteration++)
            {
                BuildSummedAreaTable(this.h0_);

                Parallel.For(0, resolution,
                    y =>
                    {
                        for (int x = 0; x < resolution; x++)
                        {
                            double effectiveRadius = radius[y * resolution + x] * radiusMultiplier;
                            if (effectiveRadius == 0)
                            {
                                h1![y * resolution + x] = h[y * resolution + x];
                                continue;
                            }
                            effectiveRadius += 0.5;
                            double tLeft = x - effectiveRadius;
                            double tRight = x + effectiveRadius;
                            double tDown = y - effectiveRadius;
                            double tUp = y + effectiveRadius;
                            tLeft = Math.Max(tLeft, 0);
                            tRight = Math.Min(tRight, resolution - 1);
                            tDown = Math.Max(tDown, 0);
                            tUp = Math.Min(tUp, this.resolution - 1);

                            double d = SampleSummedArea(tRight, tUp) + SampleSummedArea(tLeft, tDown)
                                                         - SampleSummedArea(tLeft, tUp) - SampleSummedArea(tRight, tDown);
                            d /= (tRight - tLeft) * (tUp - tDown);
                            h1![y * resolution + x] = (float)(d + 0.5);
                        }
                    }
                );
                // The pass result becomes the next input. h1 can be reused because every element
                // is rewritten on each pass.
                this.h0_ = Array.ConvertAll(h1!, x => (double)x);
            }

            return h1!;
        }

        /// <summary>
        /// Bilinear lookup in which subtracting 0.5 puts each entry at a pixel centre. Below 0.5
        /// the int cast truncates toward zero, so the fraction is negative and the entries are
        /// extrapolated.
        /// </summary>
        private double SampleSummedArea(double x, double y)
        {
            x -= 0.5;
            y -= 0.5;

            int int1 = (int)x;
            int int2 = (int)y;
            double fract1 = x - int1;
            double fract2 = y - int2;
            return (
                sat![int2 * resolution + int1] * (1 - fract1) +
                sat![int2 * resolution + int1 + 1] * (fract1)
                ) * (1 - fract2) + (
                sat![(int2 + 1) * resolution + int1] * (1 - fract1) +
                sat![(int2 + 1) * resolution + int1 + 1] * (fract1)
                ) * fract2;
        }

        /// <summary>
        /// After two swaps the clone holds the finished table: the first pass writes into the
        /// scratch array and the second writes back into the clone.
        /// </summary>
        private void BuildSummedAreaTable(double[] where)
        {
            sat0 = new double[resolution * resolution];
            sat = where.Clone() as double[];
            SumPass();
            SumPass();
            sat0 = null;
        }

        private void SumPass()
        {
            // Swapping makes the previous result the input and reuses the other array as output.
            var temp = sat0;
            sat0 = sat;
            sat = temp;
            Parallel.For(0, this.resolution, SumColumn);
        }

        /// <summary>
        /// Reads row i of sat0 and writes its running sums down column i, so the first pass
        /// transposes and the second restores, giving a 2-D prefix sum. Subtracting 0.5 in the
        /// second pass adds only a per-row term, which cancels in the four-corner difference, so
        /// queries return sums of value minus 0.5.
        /// </summary>
        private void SumColumn(int i)
        {
            double sum = 0;
            for (int j = 0; j < this.resolution; j++)
            {
                sum += sat0![this.resolution * i + j] - 0.5;
                sat![j * resolution + i] = sum;
            }
        }
    }
}
