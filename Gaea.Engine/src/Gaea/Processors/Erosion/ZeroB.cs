/*
 * Fades a square height grid to zero at its edges, in place, and returns the same array. A strip
 * Margen cells wide along all four sides is set to 0. The next FallOff cells inward on each side
 * are scaled linearly, from 0 at the strip up toward full height, and the four corner squares of
 * that band are scaled by distance from an inner corner point so the fade is rounded. When Margen
 * or FallOff is 0, the matching loops have empty ranges and do nothing.
 */
using System;

using System.Threading.Tasks;



namespace Gaea.Processors.Erosion

{

    public class ZeroB

    {

        public float[][] ApplyZeroBorders(float[][] HeightMap, int Margen, int FallOff)

        {

            int Size = HeightMap.Length;



            int SizeX = Size;

            int SizeY = Size;



            // The first index w is the row and the second, h, is the column; because the grid is
            // square, the X and Y limits are equal. For example, size 512, Margen 10 and FallOff
            // 20 give BorderY2 = 502, Border1 = 30 and Border1Y2 = 482.
            int BorderY2 = SizeY - Margen;

            int BorderX2 = SizeX - Margen;



            // Border1, Border1Y2 and Border1X2 mark the inner edge of the falloff band, and the
            // side bands use the factor (FallOff - distance to that edge)/FallOff. With Margen 10
            // and FallOff 20, row 10 gets 0, row 29 gets 0.95 and row 30 is left alone.
            int Border1 = Margen + FallOff;

            int Border1Y2 = BorderY2 - FallOff;

            int Border1X2 = BorderX2 - FallOff;





            // Top

            Parallel.For(0, Margen, Helpers.Scheduling.GetParallelOptions(-1), (w) => { Parallel.For(0, Size, (h) => { HeightMap[w][h] = 0; }); });



            // Left

            Parallel.For(Margen, SizeY, Helpers.Scheduling.GetParallelOptions(-1), (w) => { Parallel.For(0, Margen, (h) => { HeightMap[w][h] = 0; }); });



            // Right

            Parallel.For(Margen, SizeY, Helpers.Scheduling.GetParallelOptions(-1), (w) => { Parallel.For(BorderY2, SizeY, (h) => { HeightMap[w][h] = 0; }); });



            // bottom

            Parallel.For(BorderX2, SizeX, Helpers.Scheduling.GetParallelOptions(-1), (w) => { Parallel.For(Margen, BorderY2, (h) => { HeightMap[w][h] = 0; }); });



            // Top falloff left to right

            Parallel.For(Margen, Border1, Helpers.Scheduling.GetParallelOptions(-1), (w) => { Parallel.For(Border1, Border1Y2, (h) => { float dist = (float)Math.Abs(w - Border1); HeightMap[w][h] *= (FallOff - dist) / FallOff; }); });



            // Right falloff top to bottom

            Parallel.For(Border1, Border1X2, Helpers.Scheduling.GetParallelOptions(-1), (w) => { Parallel.For(Border1Y2, BorderY2, (h) => { float dist = (float)Math.Abs(h - Border1Y2); HeightMap[w][h] *= (FallOff - dist) / FallOff; }); });



            // Bottom falloff left to right

            Parallel.For(Border1X2, BorderX2, Helpers.Scheduling.GetParallelOptions(-1), (w) => { Parallel.For(Border1, Border1Y2, (h) => { float dist = (float)Math.Abs(w - Border1X2); HeightMap[w][h] *= (FallOff - dist) / FallOff; }); });



            // Left falloff top to bottom

            Parallel.For(Border1, Border1X2, Helpers.Scheduling.GetParallelOptions(-1), (w) => { Parallel.For(Margen, Border1, (h) => { float dist = (float)Math.Abs(h - Border1); HeightMap[w][h] *= (FallOff - dist) / FallOff; }); });



            // The Cornerbits

            Parallel.For(Margen, Border1, Helpers.Scheduling.GetParallelOptions(-1), (w) =>

            {

                Parallel.For(Margen, Border1, (h) =>

                {

                    // Offsets from the inner corner point (Border1, Border1); they are negative,
                    // but only their squares are used.
                    float dist = w - Border1;

                    float distx = h - Border1;



                    float cornerwh = dist * dist;

                    float cornerwhx = distx * distx;



                    float rd = (float)Math.Sqrt(cornerwh + cornerwhx);

                    // Cells further than FallOff from the corner point are zeroed, which rounds
                    // the corner: with Border1 30 and FallOff 20, the cell w = h = 15 is about
                    // 21.2 away and becomes 0.
                    if (rd > FallOff)

                    {

                        HeightMap[w][h] = 0;

                    }

                    else

                    {

                        // Inside the radius, the same linear factor as the side bands is used,
                        // measured as a straight-line distance.
                        HeightMap[w][h] *= (FallOff - rd) / FallOff;

                    }

                });

            });



            // Corner with rows Margen..Border1 and columns Border1Y2..BorderY2, measured from
            // (Border1, Border1Y2).
            Parallel.For(Margen, Border1, Helpers.Scheduling.GetParallelOptions(-1), (w) =>

            {

                Parallel.For(Border1Y2, BorderY2, (h) =>

                {

                    float dist = w - Border1;

                    float distx = h - Border1Y2;



                    float cornerwh = dist * dist;

                    float cornerwhx = distx * distx;



                    float rd = (float)Math.Sqrt(cornerwh + cornerwhx);

                    if (rd > FallOff)

                    {

                        HeightMap[w][h] = 0;

                    }

                    else

                    {

                        HeightMap[w][h] *= (FallOff - rd) / FallOff;

                    }

                });

            });



            // Corner measured from (Border1X2, Border1Y2), covering the last falloff rows and
            // columns.
            Parallel.For(Border1X2, BorderX2, Helpers.Scheduling.GetParallelOptions(-1), (w) =>

            {

                Parallel.For(Border1Y2, BorderY2, (h) =>

                {

                    float dist = w - Border1X2;

                    float distx = h - Border1Y2;



                    float cornerwh = dist * dist;

                    float cornerwhx = distx * distx;



                    float rd = (float)Math.Sqrt(cornerwh + cornerwhx);

                    if (rd > FallOff)

                    {

                        HeightMap[w][h] = 0;

                    }

                    else

                    {

                        HeightMap[w][h] *= (FallOff - rd) / FallOff;

                    }

                });

            });



            // Corner measured from (Border1X2, Border1), covering the last falloff rows and the
            // first falloff columns.
            Parallel.For(Border1X2, BorderX2, Helpers.Scheduling.GetParallelOptions(-1), (w) =>

            {

                Parallel.For(Margen, Border1, (h) =>

                {

                    float dist = w - Border1X2;

                    float distx = h - Border1;



                    float cornerwh = dist * dist;

                    float cornerwhx = distx * distx;



                    float rd = (float)Math.Sqrt(cornerwh + cornerwhx);

                    if (rd > FallOff)

                    {

                        HeightMap[w][h] = 0;

                    }

                    else

                    {

                        HeightMap[w][h] *= (FallOff - rd) / FallOff;

                    }

                });

            });




            // The same array that was passed in, now changed.
            return HeightMap;

        }





    }

}
