/*
 * Builds a wetness map from a square height grid by simulating rain and four-way water flow,
 * adding up each cell's water depth over all the days. On each rain day, every interior cell
 * strictly inside the height band gains one unit. Outflows to the four neighbours are then worked
 * out serially from the current depths, and a parallel pass applies inflow minus outflow and adds
 * the new depth to the running total. Edge cells are never visited and stay 0, and if an exception
 * occurs it is logged and the totals gathered so far are returned unscaled.
 */
using NLog;
using System;

using System.Threading.Tasks;



namespace Gaea.Processors.Erosion

{

    public class Wetmap

    {

        private static Logger logger = LogManager.GetCurrentClassLogger();



        /// <summary>
        /// low and high are thousandths of 65535, so the defaults 0 and 1000 cover the full band;
        /// Duration*Rain*0.001 is the number of rain days, 50 with the defaults.
        /// </summary>
        public float[][] GetWetMap(float[][] HeightMap, int Duration = 200, int Rain = 250, int low = 0, int high = 1000)

        {

            #region HeightMapToFloats



            float timestep;

            float z;

            float max_rain;

            float Min_rain;



            timestep = (float)Duration * (float)Rain * .001f;

            z = (float)high * .001f;

            max_rain = 65535f * z;

            z = (float)low * .001f;

            Min_rain = 65535f * z;



            #endregion



            int size = HeightMap.Length;

            int x = size;

            int y = size;



            float[][] Result;



            // Lower is water depth; Left, Right, Height and Upper are the flows toward column b-1,
            // column b+1, row a-1 and row a+1; Out is the running depth total.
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

            float[][] Out = new float[size][];

            Parallel.For(0, HeightMap.Length, c => { Out[c] = new float[size]; });



            int maxy = y - 1;

            int maxx = x - 1;

            try

            {

                for (int Day = 0; Day < Duration; Day++)

                {

                    #region drop rain



                    // Rain falls only on the first timestep days, or on every day if timestep is
                    // at least Duration.
                    if (Day < timestep)

                    {

                        Parallel.For(1, maxx, (c) =>

                        {

                            Parallel.For(1, maxy, b =>

                            {

                                if (HeightMap[c][b] > Min_rain && HeightMap[c][b] < max_rain)

                                {

                                    Lower[c][b] = Lower[c][b] + 1;

                                }

                            });

                        });

              

                    }



                    #endregion



                    for (int a = 1; a < maxx; a++)

                    {





                        for (int b = 1; b < maxy; b++)

                        {



                            #region adjustwater





                            // A cell holding 0.5 of water or less sends nothing, and its flows are
                            // reset so the previous day's values do not carry over.
                            if (Lower[a][b] > .5)

                            {



                                float surface = HeightMap[a][b] + Lower[a][b];



                                float DeltaH = surface - (HeightMap[a][b - 1] + Lower[a][b - 1]);

                                // A quarter of the surface drop toward each lower neighbour;
                                // uphill neighbours get 0.
                                float newval = .25f * DeltaH;

                                Left[a][b] = Math.Max(0, newval);



                                DeltaH = surface - (HeightMap[a][b + 1] + Lower[a][b + 1]);

                                newval = .25f * DeltaH;

                                Right[a][b] = Math.Max(0f, newval);



                                DeltaH = surface - (HeightMap[a - 1][b] + Lower[a - 1][b]);

                                newval = .25f * DeltaH;

                                Height[a][b] = Math.Max(0f, newval);



                                DeltaH = surface - (HeightMap[a + 1][b] + Lower[a + 1][b]);

                                newval = .25f * DeltaH;

                                Upper[a][b] = Math.Max(0f, newval);



                                float totalh = Left[a][b] + Right[a][b] + Height[a][b] + Upper[a][b];

                                // Scales the outflows so their sum never exceeds the water
                                // present: depth 1 with flows 1, 1, 0, 0 gives a ratio of 0.5.
                                if (totalh > Lower[a][b])

                                {



                                    float ratio = Lower[a][b] / totalh;



                                    Left[a][b] = Left[a][b] * ratio;

                                    Right[a][b] = Right[a][b] * ratio;

                                    Height[a][b] = Height[a][b] * ratio;

                                    Upper[a][b] = Upper[a][b] * ratio;

                                }

                            }

                            else

                            {

                                Left[a][b] = 0;

                                Right[a][b] = 0;

                                Height[a][b] = 0;

                                Upper[a][b] = 0;

                            }

                            #endregion



                        }



                    }

                    Parallel.For(1, maxx, (c) =>

                    {

                        Parallel.For(1, maxy, b =>

                        {

                            // Each cell collects the flow its neighbours aimed at it; the flow
                            // arrays are only read here, and each task writes only its own Lower
                            // and Out entries.
                            float inflow = Right[c][b - 1] + Left[c][b + 1] + Height[c + 1][b] + Upper[c - 1][b];

                            float outflow = Left[c][b] + Right[c][b] + Height[c][b] + Upper[c][b];

                            float deltaflow = inflow - outflow;



                            Lower[c][b] = Lower[c][b] + deltaflow;

                            Lower[c][b] = Math.Max(Lower[c][b], 0);

                            // Summing depth over the days scores cells that stay wet longer
                            // higher; no normalisation is applied afterwards.
                            Out[c][b] = Out[c][b] + Lower[c][b];

                        });

                    }

                    );

                    Gaea.Session.AlertUserProgress.OnPercentage(Day, Duration);

                }

            }

            catch (Exception ex)

            {

                // After logging, the partly filled Out is still returned.
                logger.Error(ex.ToString);

            }



            Result = Out;



            return Result;



        }



    }

}
