/*
 * Turns three per-cell arrays into a biome image one pixel high. GetSplatMap fills the image with
 * a starting colour, then for each cell writes wet[i] into SeaLevel and the scaled source and bias
 * values into HighAltitude and MidAltitude. It jitters them with the fixed-seed Random and walks a
 * chain of altitude and humidity tests that sets the pixel's colour. The flag properties switch
 * whole stages of that chain on or off. GetHVmapColor uses the same 21-entry colour order.
 */
using ImageMagick;
using System;

namespace A
{
    public class HumidityColors
    {
        /// <summary>
        /// Per-cell altitude, scaled by YScale into HighAltitude; it must be at least as long as
        /// wet.
        /// </summary>
        public float[] source { get; set; }
        /// <summary>
        /// Per-cell humidity; its length sets the image width and the loop count, and each value
        /// also becomes that cell's SeaLevel.
        /// </summary>
        public float[] wet { get; set; }
        /// <summary>
        /// Per-cell value scaled by YScale into MidAltitude; it must be at least as long as wet.
        /// </summary>
        public float[] bias { get; set; }

        public bool Jitter { get; set; } = true;
        public bool NotSplat { get; set; } = true;
        public bool IgnoreDeserts { get; set; } = true;
        public bool Water { get; set; } = true;
        public bool Highlands { get; set; } = true;
        public bool Midlands { get; set; } = true;
        public bool Lowlands { get; set; } = true;

        /// <summary>
        /// GetSplatMap overwrites SeaLevel, HighAltitude and MidAltitude for every cell, so after a
        /// call they hold the last cell's values rather than these defaults.
        /// </summary>
        public float SeaLevel { get; set; } = 0.80f;
        public float HighAltitude { get; set; } = 0.6f;
        public float MidAltitude { get; set; } = 0.1f;
        public float LowAltitude { get; set; } = 1.0f;
        /// <summary>
        /// Multiplies source and bias; left at 0, both altitudes start every cell at 0 before
        /// jitter.
        /// </summary>
        public float YScale { get; set; }

        /// <summary>
        /// The order of these colour properties is the index order of GetHVmapColor and
        /// GetSplatMap: Ocean is 0 and TropicalSeasonalForest is 20.
        /// </summary>
        public MagickColor Ocean { get; set; } = new MagickColor("#44447a");
        public MagickColor COAST { get; set; } = new MagickColor("#33335a");
        public MagickColor LAKESHORE { get; set; } = new MagickColor("#225588");
        public MagickColor Lake { get; set; } = new MagickColor("#336699");
        public MagickColor RIVER { get; set; } = new MagickColor("#225588");
        public MagickColor Marsh { get; set; } = new MagickColor("#2f6666");
        public MagickColor Ice { get; set; } = new MagickColor("#99ffff");
        public MagickColor Beach { get; set; } = new MagickColor("#a09077");
        public MagickColor Snow { get; set; } = new MagickColor("#ffffff");
        public MagickColor Tundra { get; set; } = new MagickColor("#bbbbaa");
        public MagickColor Bare { get; set; } = new MagickColor("#888888");
        public MagickColor Scorched { get; set; } = new MagickColor("#555555");
        public MagickColor Taiga { get; set; } = new MagickColor("#99aa77");
        public MagickColor Shrubland { get; set; } = new MagickColor("#889977");
        public MagickColor TemperateDesert { get; set; } = new MagickColor("#c9d29b");
        public MagickColor TemperateRainForest { get; set; } = new MagickColor("#448855");
        public MagickColor TemperateDeciduousForest { get; set; } = new MagickColor("#679459");
        public MagickColor Grassland { get; set; } = new MagickColor("#88aa55");
        public MagickColor SubtropicalDesert { get; set; } = new MagickColor("#d2b98b");
        public MagickColor TropicalRainForest { get; set; } = new MagickColor("#337755");
        public MagickColor TropicalSeasonalForest { get; set; } = new MagickColor("#559944");
        public float Influence { get; set; } = 1.0f;
        /// <summary>
        /// The fixed seed gives each new instance the same jitter sequence, which carries on across
        /// calls, so a second GetSplatMap on the same instance jitters differently.
        /// </summary>
        private readonly Random seed = new Random(564);

        public bool Precise { get; set; }

        public MagickColor GetHVmapColor(int index)
        {
            // Rebuilt on each call, so it reflects colour properties changed since; an index
            // outside 0 to 20 makes the array access throw.
            MagickColor[] colors = { Ocean, COAST, LAKESHORE, Lake, RIVER, Marsh, Ice, Beach, Snow, Tundra, Bare, Scorched,
            Taiga, Shrubland, TemperateDesert, TemperateRainForest, TemperateDeciduousForest, Grassland, SubtropicalDesert, TropicalRainForest,
            TropicalSeasonalForest };

            return colors[index];
        }

        /// <summary>
        /// Classifies each cell by altitude and humidity into a biome color.
        /// </summary>
        /// <param name="index">Index of the starting color</param>
        /// <returns>An image of the splat map</returns>
        public MagickImage GetSplatMap(int index)
        {
            MagickColor[] colors = { Ocean, COAST, LAKESHORE, Lake, RIVER, Marsh, Ice, Beach, Snow, Tundra, Bare, Scorched,
            Taiga, Shrubland, TemperateDesert, TemperateRainForest, TemperateDeciduousForest, Grassland, SubtropicalDesert, TropicalRainForest,
            TropicalSeasonalForest };

            // One pixel per cell in a single row, pre-filled with the starting colour; cells that
            // reach no SetPixel keep it.
            MagickImage primary = new MagickImage(colors[index], (uint)wet.Length, 1);
            using IPixelCollection<byte> pixels = primary.GetPixels();

            int smoother = 0;

            bool deserted = false;
            for (int i = 0; i < wet.Length; i++)
            {
                SeaLevel = wet[i];
                HighAltitude = source[i] * YScale;
                MidAltitude = bias[i] * YScale;

                // Ci(0.01f) lies in [0, 0.01), so HighAltitude drops by up to 0.01.
                HighAltitude += Ci(0.01f) - 0.01f;
                // Drawn once per cell: a shifts MidAltitude by [-0.5, 0.5), then, doubled to [0,
                // 2), weights the humidity curve below.
                float a = Ci(1.0f);
                MidAltitude += a - 0.5f;
                a *= 2;

                // smoother is only incremented after this read, so it equals i here and hu is
                // wet[i].
                var hu = wet[smoother >= wet.Length ? i : smoother];

                // deserted is declared outside the loop and assigned only here; with IgnoreDeserts
                // true it stays false and the Lowlands desert branch never runs.
                if (!IgnoreDeserts) { deserted = HighAltitude > 0.05f && HighAltitude < 0.95f; }
                smoother++;

                if (Water)
                {
                    // Land below MidAltitude counts as water; without Precise it becomes Ocean.
                    if (HighAltitude < MidAltitude)
                    {
                        if (Precise && HighAltitude < MidAltitude)
                        {
                            // Depth bands relative to SeaLevel. Example: SeaLevel 0.6 and
                            // HighAltitude 0.25 is not below 0.2 but is below 0.3, so COAST.
                            if (HighAltitude < SeaLevel / 3)
                            {
                                pixels.SetPixel(i, 0, Ocean);
                            }
                            else if (HighAltitude < SeaLevel / 2)
                            {
                                pixels.SetPixel(i, 0, COAST);
                            }
                            else if (HighAltitude < SeaLevel * 2 / 3)
                            {
                                pixels.SetPixel(i, 0, LAKESHORE);
                            }
                            else if (hu < 0.5)
                            {
                                pixels.SetPixel(i, 0, Lake);
                            }
                            else if (hu < 0.95)
                            {
                                pixels.SetPixel(i, 0, RIVER);
                            }
                            else if (MidAltitude > 0.9)
                            {
                                pixels.SetPixel(i, 0, Marsh);
                            }
                            else if (MidAltitude < 0.1)
                            {
                                pixels.SetPixel(i, 0, Ice);
                            }
                            else
                            { 
                                pixels.SetPixel(i, 0, Lake);
                            }
                            continue;
                        }

                        pixels.SetPixel(i, 0, Ocean);
                        continue;
                    }
                }
                else if (HighAltitude < MidAltitude)
                {
                    continue;
                }

                if (Midlands)
                {
                    // MidAltitude under 0.16 after jitter gives Beach.
                    if (MidAltitude < 0.16f)
                    { 
                        pixels.SetPixel(i, 0, Beach);
                        continue; 
                    }
                }

                if (Highlands)
                {
                    // Above 0.5 a cell becomes Snow past 0.83 and Tundra otherwise, and the loop
                    // moves on.
                    if (MidAltitude > 0.50f)
                    {
                        if (MidAltitude > 0.83f)
                        {
                            pixels.SetPixel(i, 0, Snow);
                        }
                        else if (MidAltitude > 0.50f)// sub-nival/glacial zone
                        {
                            pixels.SetPixel(i, 0, Tundra);
                        }
                        else //subalpine
                        {
                            var mHUt = hu;

                            if (mHUt > 0.95f)
                            {
                                pixels.SetPixel(i, 0, Grassland);
                            }

                            mHUt += 0.5f;
                            mHUt *= a;
                            mHUt = a * -(mHUt * (1 - mHUt));
                            mHUt += 0.5f;

                            if (mHUt > 0.95f)
                            {
                                pixels.SetPixel(i, 0, Taiga);
                            }
                            if (mHUt < 0.05f)
                            {
                                pixels.SetPixel(i, 0, Snow);
                            }
                            else
                            {
                                pixels.SetPixel(i, 0, Taiga);
                            }
                        }
                        continue;
                    }
                }

                if (Lowlands)
                {
                    // Lowland desert bands: under 0.33 SubtropicalDesert, under 0.40 Grassland,
                    // otherwise TemperateDeciduousForest.
                    if (MidAltitude < 0.5f && deserted)
                    {
                        if (MidAltitude < 0.33f)// lowland/Basal Zone
                        {
                            pixels.SetPixel(i, 0, SubtropicalDesert);
                        }
                        else if (MidAltitude < 0.40f)// montane zone
                        {
                            pixels.SetPixel(i, 0, Grassland);
                        }
                        else //foothill
                        {
                            pixels.SetPixel(i, 0, TemperateDeciduousForest);
                        }
                        continue;
                    }
                }

                // mHU = 0.5 - a*x*(1-x) with x = (hu + 0.5) * a. Example: hu 0.5 and a 0.5 give x
                // 0.5, a*x*(1-x) 0.125, mHU 0.375.
                var mHU = hu;
                mHU += 0.5f;
                mHU *= a;
                mHU = a * -(mHU * (1 - mHU));
                mHU += 0.5f;

                // mHU rises above 0.5 only when x lies outside [0, 1], where x*(1-x) turns
                // negative; exactly 1 gives TropicalRainForest.
                if (mHU == 1)
                {
                    pixels.SetPixel(i, 0, TropicalRainForest);
                    continue;
                }
                if (mHU < 0.05f)
                {
                    pixels.SetPixel(i, 0, TemperateRainForest);
                    continue;
                }

                // Here mHUt repeats the mHU formula with the same hu and a, so its tests settle
                // the final colour and overwrite the one set just above.
                if (MidAltitude < 0.55f)
                {
                    if (mHU < 0.95f)
                    {
                        pixels.SetPixel(i, 0, TemperateDeciduousForest);
                    }

                    var mHUt = hu;
                    mHUt += 0.5f;
                    mHUt *= a;
                    mHUt = a * -(mHUt * (1 - mHUt));
                    mHUt += 0.5f;

                    if (mHUt == 1)
                    {
                        pixels.SetPixel(i, 0, TropicalRainForest);
                    }
                    else if (mHUt > 0.95f)
                    {
                        pixels.SetPixel(i, 0, TropicalSeasonalForest);
                    }
                    else
                    {
                        pixels.SetPixel(i, 0, TemperateDeciduousForest);
                    }
                    continue;
                }
                // Bands by mHU: 0.6 gives Bare and 0.8 Tundra; 0.9 and up is Scorched unless above
                // 0.95, which the next test turns to Snow.
                if (mHU < 0.5f)
                {
                    pixels.SetPixel(i, 0, Scorched);
                }
                else if (mHU < 0.70f)
                {
                    pixels.SetPixel(i, 0, Bare);
                }
                else if (mHU < 0.9f)
                {
                    pixels.SetPixel(i, 0, Tundra);
                }
                else
                {
                    pixels.SetPixel(i, 0, Scorched);
                }
                if (mHU > 0.95f)
                {
                    pixels.SetPixel(i, 0, Snow);
                }
                continue;
            }

            return primary;

            // Each call advances the shared seed; Next returns a non-negative int below
            // int.MaxValue, so n lies in [0, 1) and the result in [0, u).
            float Ci(float u)
            {
                double n = seed.Next();
                n = Math.Min(Math.Abs(n), int.MaxValue) / int.MaxValue;
                return (float)(n * u);
            }
        }
    }

    /// <summary>
    /// Paints the pixel at x, y with a colour (its first Channels bytes, RGBA order), as
    /// GetSplatMap does for each cell.
    /// </summary>
    internal static class HumidityColorsImageExtensions
    {
        /// <summary>
        /// Takes the colour's bytes from the start up to the image's channel count, so a
        /// three-channel image gets red, green and blue without alpha.
        /// </summary>
        internal static void SetPixel(this IPixelCollection<byte> pixels, int x, int y, MagickColor color)
        {
            pixels.SetPixel(x, y, color.ToByteArray().AsSpan(0, (int)pixels.Channels));
        }
    }
}
