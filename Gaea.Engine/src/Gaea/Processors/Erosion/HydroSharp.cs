/*
 * Sharpens a heightmap with a simple water-flow model and returns a modified copy. Each cycle
 * makes three passes over the cells the loops visit. The first adds water and sets a flatness
 * weight r. The second works out the outflow to each of four neighbours. The third updates water
 * depth and velocity and moves height along the local gradient into O. The passes share the
 * working arrays and must run in this order, because each reads what the one before it wrote. O is
 * then added to the heights and cleared.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Gaea.Processors.Erosion
{
    public class HydroSharp
    {
        public HydroSharp() { }

        /// <summary>
        /// sumI is scaled so that 100 becomes sum = 1.0, which gives isum = 1/sqrt(1+48) = 1/7 ≈
        /// 0.143. tiltRange sets how strongly slope lowers r.
        /// </summary>
        public float[] Sharpen(float[] hx, int duration = 200, int tiltRange = 1024, int sumI = 100)
        {
            // Works on a copy, so the caller's array keeps its values.
            var hf = hx.Clone() as float[];

            int s = tiltRange * tiltRange;
            float sum = sumI * 0.01f;
            float isum = (float)(1.0 / Math.Sqrt(1.0 + 48.0 * sum));

            int N;
            int M;   // sizes

            // N is the row stride, taken as the floor of the square root. For example, 262144
            // values give N = M = 512.
            N = (int)Math.Sqrt(hf.Length);
            M = hf.Length / N;

            hf[0] = (hf[1] + hf[N]) / 2.0f; ;

            var water = FloatOps.NewArray(N * M);
            var uold = FloatOps.NewArray(N * M);
            var vold = FloatOps.NewArray(N * M);
            var u = FloatOps.NewArray(N * M);
            var v = FloatOps.NewArray(N * M);

            var O = FloatOps.NewArray(N * M);
            var r = FloatOps.NewArray(N * M);

            var nm = N - 2;
            var mm = M - 2;   // internal points

            for (int cycles = 0; cycles < duration; cycles++)   // number of cycles
            {
                // The loops stop at row M-3 and column N-3, so every n±1 and m±1 index used below
                // stays inside the array.
                for (int n = 1; n < mm; n++)
                {
                    for (int m = 1; m < nm; m++)
                    {
                        float hfa = hf[n * N + m - 1] - hf[n * N + m + 1];
                        float hfb = hf[(n + 1) * N + m] - hf[(n - 1) * N + m];

                        float hfa2 = hfa * hfa;
                        float hfb2 = hfb * hfb;

                        // z is tiltRange/sqrt(slope²+tiltRange²), which lies in (0,1]. On flat
                        // ground z = 1, z2 = sqrt(65024) ≈ 254.998, and r ≈ 0.00196. Steeper
                        // ground gives a smaller z and a smaller r.
                        var z = (float)(tiltRange / Math.Sqrt(hfa2 + hfb2 + s));
                        var z2 = (float)Math.Sqrt(255.0 * 255.0 - z * z);

                        r[n * N + m] = (float)255 - z2;
                        water[n * N + m] = water[n * N + m] + (float)0.01;
                    }
                }
                // Each outflow is half the positive drop in water surface (height + water) to that
                // neighbour: uold goes left, u right, vold to row n-1 and v to row n+1.
                for (int n = 1; n < mm; n++)
                {
                    for (int m = 1; m < nm; m++)
                    {
                        if (water[n * N + m] > 0)
                        {
                            float hfc = hf[n * N + m] + water[n * N + m];

                            float tempD = hfc - (hf[n * N + m - 1] + water[n * N + m - 1]);
                            float tempA = (float)(0.5 * (tempD));
                            uold[n * N + m] = (float)Math.Max(0, tempA);

                            tempD = hfc - (hf[n * N + m + 1] + water[n * N + m + 1]);
                            tempA = (float)(0.5 * (tempD));
                            u[n * N + m] = (float)Math.Max(0, tempA);

                            tempD = hfc - (hf[(n - 1) * N + m] + water[(n - 1) * N + m]);
                            tempA = (float)(0.5 * (tempD));
                            vold[n * N + m] = (float)Math.Max(0, tempA);

                            tempD = hfc - (hf[(n + 1) * N + m] + water[(n + 1) * N + m]);
                            tempA = (float)(0.5 * (tempD));
                            v[n * N + m] = (float)Math.Max(0, tempA);

                            var gv = uold[n * N + m] + u[n * N + m] + vold[n * N + m] + v[n * N + m];

                            // If the total outflow exceeds the water held, all four are scaled to
                            // match. For example, water 0.01 and outflows summing to 0.04 are each
                            // multiplied by 0.25.
                            if (gv > water[n * N + m])
                            {
                                var temp = water[n * N + m] / gv;
                                uold[n * N + m] = uold[n * N + m] * temp;
                                u[n * N + m] = u[n * N + m] * temp;
                                vold[n * N + m] = vold[n * N + m] * temp;
                                v[n * N + m] = v[n * N + m] * temp;
                            }
                        }
                        else
                        {
                            // A dry cell sends nothing, so stale values from earlier cycles are
                            // not reused.
                            uold[n * N + m] = 0;
                            u[n * N + m] = 0;
                            vold[n * N + m] = 0;
                            v[n * N + m] = 0;
                        }
                    }
                }

                for (int n = 1; n < mm; n++)
                {
                    for (int m = 1; m < nm; m++)
                    {
                        // Inflow is what each neighbour sent toward this cell: the left cell's u,
                        // the right cell's uold, vold from row n+1 and v from row n-1.
                        float totalIn = u[n * N + m - 1] + uold[n * N + m + 1] + vold[(n + 1) * N + m] + v[(n - 1) * N + m];
                        var totalOut = uold[n * N + m] + u[n * N + m] + vold[n * N + m] + v[n * N + m];

                        var deltaW = totalIn - totalOut;

                        var curWater = water[n * N + m];
                        water[n * N + m] += deltaW;
                        water[n * N + m] = (float)Math.Max(water[n * N + m], 0.0);

                        var avgWater = (float)(0.5 * (curWater + water[n * N + m]));

                        float velX, velY;

                        // Below 0.001 average depth the velocity is set to zero instead of
                        // dividing by a near-zero depth.
                        if (avgWater < 0.001)
                        {
                            velX = 0;
                            velY = 0;
                        }
                        else
                        {
                            velX = (float)(1.0 * (u[n * N + m - 1] - uold[n * N + m] - uold[n * N + m + 1] + u[n * N + m]) / avgWater);
                            velY = (float)(1.0 * (v[(n - 1) * N + m] - vold[n * N + m] - vold[(n + 1) * N + m] + v[n * N + m]) / avgWater);
                        }
                        // Evaluate tilt-angle weight variable


                        if (velX > 0)
                        {
                            // Each component is pushed away from zero by sum, and a zero component
                            // goes to -sum. With sumI = 100, the speed is therefore at least
                            // sqrt(2) ≈ 1.414.
                            velX = velX + sum;
                        }
                        else
                        {
                            velX = velX - sum;
                        }
                        if (velY > 0)
                        {
                            velY = velY + sum;
                        }
                        else
                        {
                            velY = velY - sum;
                        }

                        // Add displacement weighting

                        var v_mag = (float)Math.Sqrt(velX * velX + velY * velY);

                        // Evaluate major axis


                        var velXa0 = (hf[(n + 1) * N + m - 1] - hf[(n + 1) * N + m + 1] + 2 * (hf[n * N + m - 1] - hf[n * N + m + 1])
                        + hf[(n - 1) * N + m - 1] - hf[(n - 1) * N + m + 1]) / 8;
                        // velXa0 and velYa0 are a Sobel-style 3x3 gradient divided by 8, with the
                        // Y part negated.
                        var velYa0 = -(hf[(n + 1) * N + m - 1] - hf[(n - 1) * N + m - 1] + 2 * (hf[(n + 1) * N + m] - hf[(n - 1) * N + m])
                            + hf[(n + 1) * N + m + 1] - hf[(n - 1) * N + m + 1]) / 8;

                        // The tiny constant keeps the division finite on flat ground before the
                        // direction is normalised to unit length.
                        var velXa0mag = (float)Math.Sqrt(velXa0 * velXa0 + velYa0 * velYa0 + 0.000000001);

                        var velXa = velXa0 / velXa0mag;
                        var velYa = velYa0 / velXa0mag;


                        var velXmag = Math.Abs(velXa);
                        var velYmag = Math.Abs(velYa);

                        var iXmag = 1 - velXmag;
                        var iYmag = 1 - velYmag;

                        // The neighbour column and row are picked by the sign of the direction,
                        // and a zero component picks +1.
                        var nei = velXa < 0 ? m - 1 : m + 1;
                        var nej = velYa < 0 ? n - 1 : n + 1;

                        var HereV = hf[n * N + m];
                        var UpV = hf[nej * N + m];

                        var RightV = hf[n * N + nei];
                        var UpRightV = hf[nej * N + nei];

                        // Bilinear interpolation of height one cell along the direction. A
                        // direction of (1,0) gives NewVWInt = RightV.
                        var RightWInt = iXmag * HereV + velXmag * RightV;
                        var UpWinInt = iXmag * UpV + velXmag * UpRightV;

                        var NewVWInt = iYmag * RightWInt + velYmag * UpWinInt;

                        // The height drop to that point is scaled by speed and isum.
                        var delta_V = (HereV - NewVWInt) * v_mag * isum;

                        // The change is spread over the cell and up to three neighbours with
                        // bilinear weights times each cell's r. It builds up in O so the heights
                        // stay unchanged until the pass ends.
                        O[n * N + m] -= delta_V - delta_V * iXmag * iYmag * r[n * N + m];
                        O[n * N + nei] += delta_V * velXmag * iYmag * r[n * N + nei];
                        O[nej * N + m] += delta_V * velYmag * iXmag * r[nej * N + m];
                        O[nej * N + nei] += delta_V * velXmag * velYmag * r[nej * N + nei];
                    }
                }

                // Each index is read and written by one iteration only, so the nested parallel
                // loops do not overlap. Clearing O prepares it for the next cycle.
                Parallel.For(0, M, m =>
                {
                    Parallel.For(0, N, i =>
                    {
                        hf[m * N + i] += O[m * N + i];
                        O[m * N + i] = 0;
                    });
                });
            }
            return hf;
        }
    }
}
