/*
 * Generates a tiled rock heightfield in one or more passes. YC turns Size, Density and Octaves
 * into a tile count, a density level and an extra-pass count. GeneratePass layers and cracks
 * noise, adds a rock layer, makes the result wrap with MakeSeamless, repeats it in a grid with
 * TileDownscaled and adds two rotated copies. Later passes use shifted seeds and one more tile
 * each, and are merged into the result with PNE.U. A cancelled run returns false without writing
 * Output.
 */
using System;
using System.Numerics;
using System.Threading.Tasks;
using A;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using ImageMagick;
using NLog;
using static System.Math;

namespace Gaea.Layers.Primitives
{
    [Serializable]
    public class RockNoise : LayerBase
    {
        private int totalPasses;

        public RockNoise()
        {
            Name = "RockNoise";
            NodeType = NodeClass.Primitive;
            Keywords = "rn";
            IsHeavy = true;
        }

        public override void DC()
        {
            Parameters = new ParamList()
            {
                new PInt("Size", 8, 1, 10),
                new PChoice("Density", 3, new[] { "1", "2", "3", "4" }) { IsOpen = true },
                new PChoice("Octaves", 0, new[] { "1", "2", "3", "4" }) { IsOpen = true },
                EZA.O("Seed", 0)
            };
            Ports.U();
            base.DC();
        }

        private void ReportProgress(double percent)
        {
            JAA.FC(percent);
        }

        public override bool YC(FZA context, ref Heightfield[] inputs, ref Heightfield output)
        {
            // Size 1..10 gives 10..1 tiles. The default of 8 gives 3, and GeneratePass adds one
            // more, so the first pass lays a 4×4 grid.
            int tiles = 11 - YM("Size");
            int currentSeed = YM("Seed");
            int density = XM("Density");
            int value = XM("Octaves");
            int extraPasses = value;
            // Octaves choice index 0..3 maps to 0, 1, 3 or 4 extra passes, which is 1, 2, 4 or 5
            // passes in all.
            extraPasses = value switch
            {
                0 => 0,
                1 => 1,
                2 => 3,
                3 => 4,
                _ => extraPasses,
            };
            totalPasses = 1 + extraPasses;
            JAA.WC(totalPasses + 1);
            JAA.JC();
            float[] result = GeneratePass(context, currentSeed, tiles);
            if (JAA.CancellationPending)
            {
                return false;
            }

            ApplyDensity(ref result, density, context.Size.X);
            for (int i = 0; i < extraPasses; i++)
            {
                JAA.JC();
                if (JAA.CancellationPending)
                {
                    return false;
                }

                // Extra pass i uses seed + 1 + i and tiles + 1 + i. With the default Size and
                // Octaves index 1, the two passes tile 4 and 5 times.
                float[] pass = GeneratePass(context, currentSeed + 1 + i, tiles + 1 + i);
                if (JAA.CancellationPending)
                {
                    return false;
                }

                ApplyDensity(ref pass, density, context.Size.X);
                result = PNE.U(result, pass);
            }

            RM(context, "Output", null, QPE.PC(result), output);
            return true;
        }

        /// <summary>
        /// Density indices 3 and above leave the data as it is. Indices 2, 1 and 0 pick levels
        /// 0.35, 0.45 and 0.55 for TNE.M, and each returned array replaces the caller's array
        /// through the ref.
        /// </summary>
        private void ApplyDensity(ref float[] data, int density, int size)
        {
            if (density >= 3)
            {
                return;
            }

            float level = 0f;
            level = density switch
            {
                2 => 0.35f,
                1 => 0.45f,
                0 => 0.55f,
                _ => level,
            };
            data = TNE.S(data, size);
            data = TNE.M(data, level);
            TNE.E(ref data, 0f, 0.01f);
        }

        /// <summary>
        /// Uses seeds seed to seed + 5. The three base noises take seed to seed + 2, the first
        /// crack takes seed + 3, the second crack and the rock layer share seed + 4, and the rock
        /// cracking takes seed + 5.
        /// </summary>
        private float[] GeneratePass(FZA context, int seed, int tiles)
        {
            float[] first = XKE.W(context.Size, FKE.C, 0.5f, 10, 2, 0.5f, 0.05f, 12, seed);
            ReportProgress(5.0);
            seed++;
            float[] second = XKE.W(context.Size, FKE.C, 0.5f, 10, 2, 0.5f, 0.05f, 12, seed);
            ReportProgress(10.0);
            seed++;
            float[] third = XKE.W(context.Size, FKE.E, 0.5f, 10, 2, 0.5f, 0.05f, 12, seed);
            ReportProgress(15.000000953674316);
            seed++;
            float[] combined = PNE.U(PNE.U(ref first, ref second), third);
            UUE breaker = new UUE();
            float[] broken = breaker.U(combined, context.Size.X, Max(1f, EZA.D(0f, 0.01f, 4f) * 0.005f * context.Size.X), 10);
            ReportProgress(20.0);
            float[] cracked = OFE.C(broken, context.Size.X, 0.07f, 0.05f, cracks: true, 0f, OFE.ZFE.C, 0f, 12, 0.5f, shouldTile: true, 32, OFE.TFE.E, OFE.AFE.S, seed, null, 0f, 45f, 0.5f);
            ReportProgress(30.000001907348633);
            seed++;
            float[] blended = PNE.O(PNE.U(combined, cracked), PNE.D(combined, cracked));
            ReportProgress(40.0);
            XXE.U(ref blended, 3, 1f, 0.1f, true);
            ReportProgress(60.000003814697266);
            // cracked is overwritten here, so the first crack result survives only inside blended.
            cracked = OFE.C(blended, context.Size.X, 0.08f, 0.25f, cracks: true, 0f, OFE.ZFE.M, 0.5f, 12, 0.5f, shouldTile: true, 2, OFE.TFE.C, OFE.AFE.S, seed, null, 0f, 45f, 0.5f);
            float[] rocks = XKE.J(context.Size, 0.7f, 2, 5, 2, 0.3f, 0.1f, 10, seed, 0, 0, 1f, 1f, 0.5f);
            seed++;
            rocks = TNE.E(rocks, 0f, 0.16f);
            new YOE().E(rocks, -4.5f, context.Size.X);
            rocks = TNE.E(rocks, 0f, 0.13f);
            ReportProgress(65.0);
            rocks = OFE.C(rocks, context.Size.X, 0.5f, 0.875f, cracks: true, 0f, OFE.ZFE.C, 0f, 12, 0.5f, shouldTile: false, 1, OFE.TFE.S, OFE.AFE.S, seed, null, 0f, 45f, 0.5f);
            float[] merged = PNE.D(ref cracked, ref rocks);
            ReportProgress(70.0);
            float[] seamless = MakeSeamless(merged, context.Size.X);
            ReportProgress(75.0);
            float[] tiled = TileDownscaled(seamless, tiles + 1);
            for (int i = 0; i < tiled.Length; i++)
            {
                tiled[i] *= 4f;
            }

            int size = context.Size.X;
            ReportProgress(82.0);
            float[] rotatedA = EFE.C(tiled, size, 45f, (float)size * 0.5f, (float)size * 0.5f, EFE.CFE.S);
            float[] rotatedB = EFE.C(tiled, size, 213f, (float)size * 0.5f, (float)size * 0.5f, EFE.CFE.S);
            float[] result = PNE.U(PNE.U(rotatedA, rotatedB), tiled);
            ReportProgress(96.0);
            return result;
        }

        /// <summary>
        /// Shrinks the square source to width / tiles and stamps it onto a black width×width canvas
        /// at grid positions -1 to tiles on each axis, which is tiles + 2 stamps per side. This
        /// covers the pixels left over by integer division: width 1000 with 3 tiles gives 333-pixel
        /// stamps, and the one placed at 999 fills the last column.
        /// </summary>
        private float[] TileDownscaled(float[] source, int tiles)
        {
            float[] copy = QPE.MC(source);
            using (MagickImage magickImage = TVE.CS(copy))
            {
                int width = magickImage.Width;
                magickImage.Resize(magickImage.Width / tiles, magickImage.Width / tiles);
                magickImage.Alpha(AlphaOption.Off);
                magickImage.ColorType = ColorType.Grayscale;
                magickImage.ColorSpace = ColorSpace.LinearGray;
                using (MagickImage canvas = new MagickImage(MagickColors.Black, width, width))
                {
                    for (int i = -1; i < tiles + 1; i++)
                    {
                        for (int j = -1; j < tiles + 1; j++)
                        {
                            canvas.Composite(magickImage, j * magickImage.Width, i * magickImage.Height);
                        }
                    }

                    canvas.Alpha(AlphaOption.Off);
                    canvas.ColorType = ColorType.Grayscale;
                    canvas.ColorSpace = ColorSpace.LinearGray;
                    return TVE.MS(canvas);
                }
            }
        }

        /// <summary>
        /// Blends each pixel with the one half a map away, first along rows and then along columns.
        /// For size 1024 the offset is (int)(0.5 + 1023 × 0.5 + 0.5) = 512 and blend becomes 2, so
        /// the weight is 1 across the middle half and falls to 0 at the edges. Column 0 therefore
        /// takes column 512, and column 1023 takes almost only column 511, so opposite edges join
        /// like neighbouring columns.
        /// </summary>
        private float[] MakeSeamless(float[] source, int size)
        {
            float blend = 0.5f;
            blend = Max(blend, 0.01f);
            int offsetX = (int)(0.5f + (float)(size - 1) * (1f - blend) + 0.5f);
            int offsetY = (int)(0.5f + (float)(size - 1) * (1f - blend) + 0.5f);
            blend = 1f / blend;
            float[] horizontal = new float[size * size];
            float[] result = new float[size * size];
            int half = size >> 1;
            // Each row iteration writes only its own row, and the column pass starts only after
            // every row of horizontal is done.
            Parallel.For(0, size, delegate (int row)
            {
                for (int j = 0; j < size; j++)
                {
                    float weight = 1f - (float)Abs(half - j) / (float)half;
                    weight = Min(weight * blend, 1f);
                    weight = SmootherStep(weight);
                    int column = (j + offsetX) % size;
                    int index = size * row + j;
                    int otherIndex = size * row + column;
                    horizontal[index] = Lerp(source[index], source[otherIndex], weight);
                }
            });
            Parallel.For(0, size, delegate (int row)
            {
                float weight = 1f - (float)Abs(half - row) / (float)half;
                weight = Min(weight * blend, 1f);
                weight = SmootherStep(weight);
                int otherRow = (row + offsetY) % size;
                for (int j = 0; j < size; j++)
                {
                    result[size * row + j] = Lerp(horizontal[size * row + j], horizontal[size * otherRow + j], weight);
                }
            });
            return result;
        }

        /// <summary>
        /// t weights a, so t = 1 keeps a and t = 0 gives b. MakeSeamless relies on this to keep the
        /// original pixel where the weight is 1.
        /// </summary>
        private float Lerp(float a, float b, float t)
        {
            return (a * t) + (b * (1f - t));
        }

        /// <summary>
        /// 6t⁵ − 15t⁴ + 10t³ maps 0, 0.5 and 1 to themselves, with zero slope at both ends.
        /// </summary>
        private float SmootherStep(float t)
        {
            return (t * (t * t)) * ((6f * (t * t)) - (15f * t) + 10f);
        }
    }
}
