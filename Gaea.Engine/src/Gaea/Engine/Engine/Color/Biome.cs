/*
 * Assigns each sample of a square height grid a biome color and renders the grid as an image.
 * GetBiomeColor takes one index and reads the height (source plus optional bias) and the wetness
 * at that index. It picks an altitude band, then a moisture band within it, and very wet cells can
 * be overridden by a water color. GetBiomeImage optionally jitters the heights, runs GetBiomeColor
 * over every index, writes the colors as RGB pixels, and then smooths the result.
 */
using System;
using System.Threading.Tasks;
using ImageMagick;

namespace Gaea.Engine.Engine.Color
{
    public class Biome
    {

        /// <summary>
        /// Replaced by a generator seeded from the argument on each GetBiomeImage call, so this
        /// fixed seed never drives the jitter.
        /// </summary>
        private System.Random rand = new System.Random(2112);

        /// <summary>
        /// Heights per cell in row-major order; wet and bias, when set, are read at the same
        /// indices and must be at least this long.
        /// </summary>
        public float[] source { get; set; }       
        public float[] wet { get; set; }       
        public float[] bias { get; set; }

        public bool Jitter { get; set; } = false;
        public bool NotSplat { get; set; } = false;
        public bool IgnoreDeserts { get; set; } = false;
        public bool Water { get; set; } = true;
        public bool Highlands { get; set; } = true;
        public bool Midlands { get; set; } = true;
        public bool Lowlands { get; set; } = true;

        /// <summary>
        /// Defaults to 0, so the Ocean override applies only to very wet cells whose height is
        /// negative.
        /// </summary>
        public float SeaLevel { get; set; }

        /// <summary>
        /// The band limits are multiplied by YScale before use and compared with a strict
        /// greater-than, so a height exactly at 0.66 falls to the band below.
        /// </summary>
        public float HighAltitude { get; set; } = 0.66f;
        public float MidAltitude { get; set; } = 0.33f;
        public float LowAltitude { get; set; } = 0.00f;

        public float YScale { get; set; } = 1f;

        public MagickColor Ocean { get; set; } = new MagickColor("#301930");
        public MagickColor COAST { get; set; } = new MagickColor("#504050");
        public MagickColor LAKESHORE { get; set; } = new MagickColor("#704870");
        public MagickColor Lake { get; set; } = new MagickColor("#708090");
        public MagickColor RIVER { get; set; } = new MagickColor("#704870");
        public MagickColor Marsh { get; set; } = new MagickColor("#949870");
        public MagickColor Ice { get; set; } = new MagickColor("#a0b0e0");

        public MagickColor Beach { get; set; } = new MagickColor("#e0e0d0");


        public MagickColor Snow { get; set; } = new MagickColor("#e8f0e0");
        public MagickColor Tundra { get; set; } = new MagickColor("#dde8bb");
        public MagickColor Bare { get; set; } = new MagickColor("#bbbbbb");
        public MagickColor Scorched { get; set; } = new MagickColor("#999999");
        public MagickColor Taiga { get; set; } = new MagickColor("#ccd4bb");
        public MagickColor Shrubland { get; set; } = new MagickColor("#c4ccbb");
        public MagickColor TemperateDesert { get; set; } = new MagickColor("#e4e8ca");
        public MagickColor TemperateRainForest { get; set; } = new MagickColor("#a4c4a8");
        public MagickColor TemperateDeciduousForest { get; set; } = new MagickColor("#b4c9a9");
        public MagickColor Grassland { get; set; } = new MagickColor("#c4d4aa");
        public MagickColor SubtropicalDesert { get; set; } = new MagickColor("#e9ddc7");
        public MagickColor TropicalRainForest { get; set; } = new MagickColor("#9cbba9");
        public MagickColor TropicalSeasonalForest { get; set; } = new MagickColor("#a9cca4");

        /// <summary>
        /// Scales bias before it is added to source; it has no effect when bias is null.
        /// </summary>
        public float Influence { get; set; } = 1;
        public bool Precise { get; set; } = false;

        MagickColor thisBiome;
        public MagickColor GetBiomeColor(int i)
        {
            MagickColor thisBiome;
            float val;
            // Example: source 0.5, bias 0.2, Influence 1 gives val 0.7, which is above high 0.66
            // with YScale 1; with wet 0.4 the cell becomes Tundra.
            if (bias != null)
            {
                val = source[i] + (bias[i] * Influence);
            }
            else
            {
                val = source[i];
            }
            float wet = this.wet[i];
            float high = HighAltitude;
            float mid = MidAltitude;
            float low = LowAltitude;

            high *= YScale;
            mid *= YScale;
            low *= YScale;

            if (IgnoreDeserts)
            {
                // Raising wet to at least 0.3 keeps it above 0.16, so the driest choice in each
                // band (Scorched or a desert) is never reached.
                wet = (float)Math.Max(wet, .3f);
            }
            // Highlands
            if (val > high && Highlands)
            {

                if (wet > 0.66f)
                {
                    thisBiome = Snow;
                }
                else if (wet > 0.33f)
                {
                    thisBiome = Tundra;
                }
                else if (wet > 0.16f)
                {
                    thisBiome = Taiga;
                }
                else if (wet > 0.50f)
                {
                    thisBiome = Bare;
                }
                else
                {
                    thisBiome = Scorched;
                }
            }
            // Midlands
            else if (val > mid && Midlands)
            {

                if (wet > 0.50f)
                {
                    thisBiome = Tundra;
                }
                else if (wet > 0.33f)
                {
                    thisBiome = Taiga;
                }
                else if (wet > 0.16f)
                {
                    thisBiome = Shrubland;
                }
                else
                {
                    thisBiome = TemperateDesert;
                }
            }
            // Lowlands
            else if (val > low && Lowlands)
            { 
                if (wet > 0.66f)
                {
                    thisBiome = TemperateRainForest;
                }
                else if (wet > 0.33f)
                {
                    thisBiome = TemperateDeciduousForest;
                }
                else if (wet > 0.16f)
                {
                    thisBiome = Grassland;
                }
                else
                {
                    thisBiome = TemperateDesert;
                }
            }
            else
            {
                if (wet > 0.66f)
                {
                    thisBiome = TropicalRainForest;
                }
                else if (wet > 0.33f)
                {
                    thisBiome = TropicalSeasonalForest;
                }
                else if (wet > 0.16)
                {
                    thisBiome = Grassland;
                }
                else
                {
                    thisBiome = SubtropicalDesert;
                }
            }

            // This runs after the band choice and replaces it. Example: wet 0.97, val 0.7 and
            // SeaLevel 0.5 give Lake, while val 0.9 gives Ice.
            if (wet > 0.95f && Water)
            {

                if (val < 0.15f)
                {
                    thisBiome = Marsh;
                }
                else if (val > 0.80f)
                {
                    thisBiome = Ice;
                }
                else if (val < SeaLevel)
                {
                    thisBiome = Ocean;
                }
                else
                {
                    thisBiome = Lake;
                }
            }

            return thisBiome;
        }

        public MagickImage GetBiomeImage(int seed)
        {
            // The side length is the square root of the sample count, e.g. 262144 samples give 512
            // by 512. The Ocean fill is overwritten by the pixel write below.
            MagickImage result = new MagickImage(Ocean, (int)Math.Sqrt(source.Length), (int)Math.Sqrt(source.Length));

            rand = new System.Random(seed);

            // Changes source in place, so a second call jitters the already jittered heights
            // again.
            if (Jitter)
            {
                for (int i = 0; i < source.Length; i += 10)
                {
                    // Next(-16, 16) returns -16 to 15, so every tenth height moves by between
                    // -0.0078125 and about 0.0073.
                    source[i] += rand.Next(-16, 16) / 2048.0f;
                }
            }

            MagickColor[] colors = new MagickColor[source.Length];
            // Both paths give the same colors, because GetBiomeColor only reads shared state and
            // each index fills only its own slot.
            if (Precise)
            {
                for (int i = 0; i < source.Length; i += 1)
                {
                    colors[i] = GetBiomeColor(i);
                }
            }
            else
            {
                Parallel.For(0, source.Length, i =>
                {
                    colors[i] = GetBiomeColor(i);
                });
            }


            // Interleaves the R, G and B values of each color as they are held in MagickColor,
            // three floats per pixel in grid order.
            float[] vals = new float[source.Length * 3];
            Parallel.For(0, source.Length, i =>
            {
                int ind = i * 3;
                vals[ind] = colors[i].R;
                vals[ind + 1] = colors[i].G;
                vals[ind + 2] = colors[i].B;
            });

            // Alpha is turned off before the pixel write, so each pixel takes the three values above.
            result.Alpha(AlphaOption.Off);
            using (IPixelCollection pixels = result.GetPixelsUnsafe())
            {
                pixels.SetPixels(vals);
            }
            // Two despeckle passes and a wavelet denoise soften isolated pixels left by the hard
            // moisture and altitude thresholds and by the jitter.
            result.Despeckle();
            result.Despeckle();
            result.WaveletDenoise(3, 1);

            return result;
        }          
    }
}
