/*
 * Builds a per-cell flow-speed map from a square height grid by simulating rain that runs
 * downhill. A first pass gives each cell a rain weight, which is larger the further its slope
 * faces from the given angle, and which is non-zero only inside a height band. A daily loop adds
 * that rain, works out how much water each cell sends to its four neighbours, moves the water in a
 * parallel step and adds up each cell's speed. The total is smoothed and scaled to 0..65534, and
 * cells outside the chosen speed band are marked -1; cancelling at either check returns null.
 */
using System;

using System.Threading.Tasks;



namespace Gaea.Processors.Erosion

{

    public class VelocityMap

    {

        /// <summary>
        /// The grid is treated as square, with side HeightMap.Length; low/high and Velow/Vehigh are
        /// thousandths of 65535, and Dangle is in degrees.
        /// </summary>
        public float[][] GetVelocityMap(float[][] HeightMap, int Duration = 200, float Rain = 250, int low = 0, int high = 1000, int Velow = 0, int Vehigh = 1000, float Dangle = 180)

        {



            #region HeightMapToFloats



            // Number of days, from the start, on which rain falls: the defaults give 200*250*0.001
            // = 50, and a value at or above Duration means rain on every day.
            float timestep = (float)Duration * (float)Rain * .001f;

            float z = (float)high * .001f;

            // With high = 1000 this is 65535, so by default no height lies above the band.
            float max_rain = 65535f * z;



            z = (float)low * .001f;

            float Min_rain = 65535f * z;



            z = (float)Velow * .001f;

            float MinVelocity = 65535f * z;

            z = (float)Vehigh * .001f;

            // Velocity band in scaled units: Velow = 200 gives a MinVelocity of 13107, so scaled
            // speeds below that become -1.
            float MaxVelocity = 65535f * z;



            // Converts degrees to radians and folds the angle into [-pi, pi) to match Atan2's
            // range; for example, 270 becomes -90 degrees, about -1.5708.
            float fangle = (float)(((float)Dangle < 180f) ? ((float)Dangle * 0.0174533f) : (((float)Dangle - 360f) * 0.0174533f));





            #endregion



            int size = HeightMap.Length;

            int x = size;

            int y = size;



            float[][] Result;



            // Lower holds water depth; Left, Right, Height and Upper hold the flow sent this day
            // toward column b-1, column b+1, row a-1 and row a+1; Vel sums speed, deposit holds
            // the rain weight and Out holds the smoothed result.
            float[][] Lower = new float[size][];

            Parallel.For(0, HeightMap.Length, c => { Lower[c] = new float[size]; });

            float[][] Right = new float[size][];

            Parallel.For(0, HeightMap.Length, c => { Right[c] = new float[size]; });

            float[][] Left = new float[size][];

            Parallel.For(0, HeightMap.Length, c => { Left[c] = new float[size]; });

            float[][] Upper = new float[size][];

            Parallel.For(0, HeightMap.Length, c => { Upper[c] = new float[size]; });

            float[][] Height = new float[size][];

            Parallel.For(0, HeightMap.Length, c => { Height[c] = new float[size]; });

            float[][] Vel = new float[size][];

            Parallel.For(0, HeightMap.Length, c => { Vel[c] = new float[size]; });

            float[][] deposit = new float[size][];

            Parallel.For(0, HeightMap.Length, c => { deposit[c] = new float[size]; });

            float[][] Out = new float[size][];

            Parallel.For(0, HeightMap.Length, c => { Out[c] = new float[size]; });


            int maxy = y - 1;

            int maxx = size - 1;

            // Here and in every later pass only interior cells are visited, so edge cells never
            // get rain, water or speed and stay 0.
            for (int a = 1; a < maxx; a++)

            {


                for (int b = 1; b < maxy; b++)

                {



                    // Column differences (b-1 minus b+1) on three rows, combined 1-2-1 below into
                    // a Sobel-style gradient along b; the next three lines do the same across rows
                    // for dy.
                    float dzdx = HeightMap[a + 1][b - 1] - HeightMap[a + 1][b + 1];

                    float dzdy = HeightMap[a][b - 1] - HeightMap[a][b + 1];

                    float dzdx2 = HeightMap[a - 1][b - 1] - HeightMap[a - 1][b + 1];



                    float dzdy2 = HeightMap[a + 1][b - 1] - HeightMap[a - 1][b - 1];

                    float dzdx3 = HeightMap[a + 1][b] - HeightMap[a - 1][b];

                    float dzdy3 = HeightMap[a + 1][b + 1] - HeightMap[a - 1][b + 1];



                    float dx = (float)((dzdx + 2 * dzdy + dzdx2) * .25);

                    float dy = (float)(-(dzdy2 + 2 * dzdx3 + dzdy3) * .25);



                    // The constant 100 acts as a fixed vertical term; it does not change the angle
                    // Atan2 returns, because both of its arguments share the same positive
                    // divisor.
                    float lenxy = (float)System.Math.Sqrt((dx * dx) + (dy * dy) + 100f);

                    float cosxy = dx / lenxy;

                    // The raw difference from fangle can reach 2*pi, and the fold below brings it
                    // into [0, pi].
                    float rxy = System.Math.Abs(((float)System.Math.Atan2(dy / lenxy, cosxy)) - fangle);

                    if (rxy > (float)System.Math.PI)

                    {

                        rxy = (float)(2 * System.Math.PI) - rxy;

                    }



                    if (HeightMap[a][b] > Min_rain && HeightMap[a][b] < max_rain)

                    {

                        // Dividing the squared angle by about pi squared maps it to 0..1: 0 when
                        // the slope faces fangle, 1 when it faces the opposite way, 0.25 at a
                        // quarter turn; a flat cell uses |fangle| as its angle.
                        deposit[a][b] = rxy * rxy / 9.869605f;

                    }



                }


            }



            if (Gaea.Session.UI.IsProcessAborted())

            {

                Gaea.Session.AlertUserProgress.OnCancelProcess(); return null;

            }



            for (int Day = 0; Day < Duration; Day++)

            {



                // Rain is added only on the first timestep days; after that the water just drains.
                if (Day < (timestep))

                {

                    Parallel.For(1, maxx, c =>

                    {

                        Parallel.For(1, maxy, b => { Lower[c][b] += deposit[c][b]; });

                    }

                    );

                }



                // Flows are computed serially from the current depths before any depth changes, so
                // the parallel pass below only reads the four flow arrays.
                for (int a = 1; a < maxx; a++)

                {



                    for (int b = 1; b < maxy; b++)

                    {



                        // Cells holding 0.5 of water or less send nothing, and their flows are
                        // reset so the previous day's values are not reused.
                        if (Lower[a][b] > .5)

                        {

                            #region adjustwater



                            float surface = HeightMap[a][b] + Lower[a][b];



                            float DeltaH = surface - (HeightMap[a][b - 1] + Lower[a][b - 1]);

                            // Each side gets a quarter of the water-surface drop toward that
                            // neighbour; uphill neighbours get 0.
                            float newval = .25f * DeltaH;

                            Left[a][b] = (float)Math.Max(0d, newval);



                            DeltaH = surface - (HeightMap[a][b + 1] + Lower[a][b + 1]);

                            newval = .25f * DeltaH;

                            Right[a][b] = (float)Math.Max(0d, newval);



                            DeltaH = surface - (HeightMap[a - 1][b] + Lower[a - 1][b]);

                            newval = .25f * DeltaH;

                            Height[a][b] = (float)Math.Max(0d, newval);



                            DeltaH = surface - (HeightMap[a + 1][b] + Lower[a + 1][b]);

                            newval = .25f * DeltaH;

                            Upper[a][b] = (float)Math.Max(0d, newval);



                            float totalh = Left[a][b] + Right[a][b] + Height[a][b] + Upper[a][b];

                            // Outflow is capped at the water present: with depth 2 and flows 1, 1,
                            // 1, 0 the ratio is 2/3 and each flow becomes about 0.667.
                            if (totalh > Lower[a][b])

                            {



                                float ratio = Lower[a][b] / totalh;



                                Left[a][b] = Left[a][b] * ratio;

                                Right[a][b] = Right[a][b] * ratio;

                                Height[a][b] = Height[a][b] * ratio;

                                Upper[a][b] = Upper[a][b] * ratio;

                            }

                            #endregion



                        }

                        else

                        {

                            Left[a][b] = 0;

                            Right[a][b] = 0;

                            Height[a][b] = 0;

                            Upper[a][b] = 0;

                        }



                    }


                }

                Parallel.For(1, maxx, c =>

                {

                    Parallel.For(1, maxy, b =>

                    {

                        // Each cell collects the flow its neighbours aimed at it, for example the
                        // Right flow of the cell at b-1; each task writes only its own Lower and
                        // Vel entries.
                        float inflow = Right[c][b - 1] + Left[c][b + 1] + Height[c + 1][b] + Upper[c - 1][b];

                        float outflow = Left[c][b] + Right[c][b] + Height[c][b] + Upper[c][b];

                        float deltaflow = inflow - outflow;



                        float startheight = Lower[c][b];

                        Lower[c][b] = Lower[c][b] + deltaflow;

                        Lower[c][b] = (float)Math.Max(Lower[c][b], 0);



                        float avewater = (float)(.5 * (startheight + Lower[c][b]));



                        float dxdir;

                        float dydir;

                        // Speed is taken as zero for a near-dry cell, which also avoids dividing
                        // by a near-zero depth.
                        if (avewater < .005)

                        {

                            dxdir = dydir = 0;

                        }

                        else

                        {

                            // Net flow across the left edge plus net flow across the right edge;
                            // halving it and dividing by the mean depth gives the speed along b,
                            // and dyVol does the same along a.
                            float dxVol = (Right[c][b - 1] - Left[c][b] - Left[c][b + 1] + Right[c][b]);

                            float dyVol = (Upper[c - 1][b] - Height[c][b] - Height[c + 1][b] + Upper[c][b]);



                            dxdir = .5f * (dxVol / avewater);

                            dydir = .5f * (dyVol / avewater);



                        }



                        float vel = (float)Math.Sqrt((dxdir * dxdir) + (dydir * dydir));



                        // Speeds are summed over the days, not averaged.
                        Vel[c][b] = Vel[c][b] + vel;



                    });

                }

                    );

                // Cancellation is checked once per day and returns null instead of a partial map.
                if (Gaea.Session.UI.IsProcessAborted())

                {

                    Gaea.Session.AlertUserProgress.OnCancelProcess(); return null;

                }

                Gaea.Session.AlertUserProgress.OnPercentage(Day, Duration);

            }



            for (int a = 1; a < maxx; a++)

            {


                for (int b = 1; b < maxy; b++)

                {



                    float Central = Vel[a][b];

                    float NWc = Vel[a + 1][b - 1];

                    float North = Vel[a + 1][b];

                    float NEc = Vel[a + 1][b + 1];

                    float East = Vel[a][b + 1];

                    float SEc = Vel[a - 1][b + 1];

                    float South = Vel[a - 1][b];

                    float SWc = Vel[a - 1][b - 1];

                    float West = Vel[a][b - 1];



                    // Weighted 3x3 average: the centre has weight 2 and the eight neighbours
                    // weight 1, for a total of 10, hence the factor 0.1.
                    Out[a][b] = (float)(((2 * Central) + NWc + North + NEc + East + SEc + South + SWc + West) * .1);



                }


            }



            Result = Out;







            #region FloatstoImage



            // Both start at 0, and since the summed speeds are never negative, minh stays 0.
            float minh = 0;

            float maxh = 0;

            object rangeLock = new object();

            // The outer loop is serial and the inner loop parallel; the lock keeps the shared min
            // and max updates consistent.
            for (int a = 0; a < x; a++) Parallel.For(0, y, b => { lock (rangeLock) { minh = Math.Min(minh, Result[a][b]); maxh = Math.Max(maxh, Result[a][b]); } });



            // If every value is equal, the factor is 0 and every cell scales to 0.
            float InverseRange = (maxh > minh) ? (float)(65534d / (maxh - minh)) : 0f;

            for (int a = 0; a < x; a++) Parallel.For(0, y, b =>

            {

                float val = (Result[a][b] - minh) * InverseRange;

                // With the default band of 0..65535 no cell is marked.
                if (val < MinVelocity || val > MaxVelocity)

                {

                    Result[a][b] = -1;

                }

                else

                {

                    Result[a][b] = val;

                }

            }

            );



            return Result;

            #endregion

        }

    }

}
