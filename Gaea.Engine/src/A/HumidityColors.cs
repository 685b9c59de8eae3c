using ImageMagick;
using System;

namespace A
{
    public class HumidityColors
    {
        public float[] source { get; set; }
        public float[] wet { get; set; }
        public float[] bias { get; set; }

        public bool Jitter { get; set; } = true;
        public bool NotSplat { get; set; } = true;
        public bool IgnoreDeserts { get; set; } = true;
        public bool Water { get; set; } = true;
        public bool Highlands { get; set; } = true;
        public bool Midlands { get; set; } = true;
        public bool Lowlands { get; set; } = true;

        public float SeaLevel { get; set; } = 0.80f;
        public float HighAltitude { get; set; } = 0.6f;
        public float MidAltitude { get; set; } = 0.1f;
        public float LowAltitude { get; set; } = 1.0f;
        public float YScale { get; set; }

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
        /// A fixed seed gives the same jitter sequence on every run for each instance, but the
        /// sequence carries on across calls.
        /// </summary>
        private readonly Random seed = new Random(564);

        public bool Precise { get; set; }

        /// <summary>
        /// The order here must match the array in GetSplatMap. Indices 0 to 20 are valid; anything
        /// else throws.
        /// </summary>
        public MagickColor GetHVmapColor(int index)
        {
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

            // A one-row image with one pixel per wet entry. wet, source and bias must be at least
            // as long as wet, or indexing throws.
            MagickImage primary = new MagickImage(colors[index], (uint)wet.Length, 1);

            int smoother = 0;

            bool deserted = false;
            for (int i = 0; i < wet.Length; i++)
            {
                // These overwrite the public settings on every cell, so after a call SeaLevel,
                // HighAltitude and MidAltitude hold the last cell's values.
                SeaLevel = wet[i];
                HighAltitude = source[i] * YScale;
                MidAltitude = bias[i] * YScale;

                // HighAltitude only moves down, by 0 to 0.01. MidAltitude moves by ±0.5, and a is
                // then doubled to a value from 0 to 2.
                HighAltitude += Ci(0.01f) - 0.01f;
                float a = Ci(1.0f);
                MidAltitude += a - 0.5f;
                a *= 2;

                // smoother grows along with i, so this always reads wet[i].
                var hu = wet[smoother >= wet.Length ? i : smoother];

                // deserted is set only while deserts are not ignored. Otherwise it keeps its
                // starting false value, and the lowland branch never runs.
                if (!IgnoreDeserts) { deserted = HighAltitude > 0.05f && HighAltitude < 0.95f; }
                smoother++;

                if (Water)
                {
                    if (HighAltitude < MidAltitude)
                    {
                        if (Precise && HighAltitude < MidAltitude)
                        {
                            if (HighAltitude < SeaLevel / 3)
                            {
                                // Each SetPixels call repaints the whole image, so whichever
                                // branch runs last decides the colour of every pixel.
                                primary.SetPixels((x, y) => Ocean);
                            }
                            else if (HighAltitude < SeaLevel / 2)
                            {
                                primary.SetPixels((x, y) => COAST);
                            }
                            else if (HighAltitude < SeaLevel * 2 / 3)
                            {
                                primary.SetPixels((x, y) => LAKESHORE);
                            }
                            else if (hu < 0.5)
                            {
                                primary.SetPixels((x, y) => Lake);
                            }
                            else if (hu < 0.95)
                            {
                                primary.SetPixels((x, y) => RIVER);
                            }
                            else if (MidAltitude > 0.9)
                            {
                                primary.SetPixels((x, y) => Marsh);
                            }
                            else if (MidAltitude < 0.1)
                            {
                                primary.SetPixels((x, y) => Ice);
                            }
                            else
                            { 
                                primary.SetPixels((x, y) => Lake);
                            }
                            // The Precise check repeats the outer comparison, so it depends only
                            // on Precise.
                            continue;
                        }

                        primary.SetPixels((x, y) => Ocean);
                        continue;
                    }
                }
                else if (HighAltitude < MidAltitude)
                {
                    continue;
                }

                if (Midlands)
                {
                    if (MidAltitude < 0.16f)
                    { 
                        primary.SetPixels((x, y) => Beach);
                        continue; 
                    }
                }

                if (Highlands)
                {
                    if (MidAltitude > 0.50f)
                    {
                        if (MidAltitude > 0.83f)
                        {
                            primary.SetPixels((x, y) => Snow);
                        }
                        else if (MidAltitude > 0.50f)// sub-nival/glacial zone
                        {
                            primary.SetPixels((x, y) => Tundra);
                        }
                        else //subalpine
                        {
                            var mHUt = hu;

                            if (mHUt > 0.95f)
                            {
                                primary.SetPixels((x, y) => Grassland);
                            }

                            mHUt += 0.5f;
                            mHUt *= a;
                            // Folded form: mHU = -a² (h + 0.5)(1 - a(h + 0.5)) + 0.5. Example: h =
                            // 0.5 and a = 1 give 0.5.
                            mHUt = a * -(mHUt * (1 - mHUt));
                            mHUt += 0.5f;

                            if (mHUt > 0.95f)
                            {
                                primary.SetPixels((x, y) => Taiga);
                            }
                            if (mHUt < 0.05f)
                            {
                                primary.SetPixels((x, y) => Snow);
                            }
                            else
                            {
                                primary.SetPixels((x, y) => Taiga);
                            }
                        }
                        continue;
                    }
                }

                if (Lowlands)
                {
                    if (MidAltitude < 0.5f && deserted)
                    {
                        if (MidAltitude < 0.33f)// lowland/Basal Zone
                        {
                            primary.SetPixels((x, y) => SubtropicalDesert);
                        }
                        else if (MidAltitude < 0.40f)// montane zone
                        {
                            primary.SetPixels((x, y) => Grassland);
                        }
                        else //foothill
                        {
                            primary.SetPixels((x, y) => TemperateDeciduousForest);
                        }
                        continue;
                    }
                }

                var mHU = hu;
                mHU += 0.5f;
                mHU *= a;
                mHU = a * -(mHU * (1 - mHU));
                mHU += 0.5f;

                // An exact float comparison; only specific values of a and hu reach exactly 1.
                if (mHU == 1)
                {
                    primary.SetPixels((x, y) => TropicalRainForest);
                    continue;
                }
                if (mHU < 0.05f)
                {
                    primary.SetPixels((x, y) => TemperateRainForest);
                    continue;
                }

                if (MidAltitude < 0.55f)
                {
                    if (mHU < 0.95f)
                    {
                        primary.SetPixels((x, y) => TemperateDeciduousForest);
                    }

                    var mHUt = hu;
                    mHUt += 0.5f;
                    mHUt *= a;
                    mHUt = a * -(mHUt * (1 - mHUt));
                    mHUt += 0.5f;

                    if (mHUt == 1)
                    {
                        primary.SetPixels((x, y) => TropicalRainForest);
                    }
                    else if (mHUt > 0.95f)
                    {
                        primary.SetPixels((x, y) => TropicalSeasonalForest);
                    }
                    else
                    {
                        primary.SetPixels((x, y) => TemperateDeciduousForest);
                    }
                    continue;
                }
                if (mHU < 0.5f)
                {
                    primary.SetPixels((x, y) => Scorched);
                }
                else if (mHU < 0.70f)
                {
                    primary.SetPixels((x, y) => Bare);
                }
                else if (mHU < 0.9f)
                {
                    primary.SetPixels((x, y) => Tundra);
                }
                else
                {
                    primary.SetPixels((x, y) => Scorched);
                }
                // This check runs after the chain above, so Snow takes priority over those
                // colours.
                if (mHU > 0.95f)
                {
                    primary.SetPixels((x, y) => Snow);
                }
                continue;
            }

            return primary;

            float Ci(float u)
            {
                // Next never returns a negative number, so n stays in [0, 1) and Ci returns a
                // value in [0, u).
                double n = seed.Next();
                n = Math.Min(Math.Abs(n), int.MaxValue) / int.MaxValue;
                return (float)(n * u);
            }
        }
    }

    /// <summary>
    /// The SetPixels overload HumidityColors calls, which no Magick.NET version has: paints every
    /// pixel with the colour given for its x, y (the colour's first ChannelCount bytes, RGBA order).
    /// </summary>
    internal static class HumidityColorsImageExtensions
    {
        internal static void SetPixels(this MagickImage image, Func<int, int, MagickColor> color)
        {
            using IPixelCollection<byte> pixels = image.GetPixels();
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                    pixels.SetPixel(x, y, color(x, y).ToByteArray().AsSpan(0, (int)image.ChannelCount));
        }
    }
}
