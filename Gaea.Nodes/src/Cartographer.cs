/*
 * Builds map-styling data and derived maps for terrain rendering: fixed color palettes, contour
 * lines with terrace layers, curvature-based outlines and a tiled grid. A static constructor fills
 * the palette arrays and registers them, in a fixed order, in one list for land and one for water.
 * Contours, Outline and Grid are independent of each other and of the palettes. Each one builds
 * line masks from engine helpers and, for thickness above one, widens the lines by a rectangular
 * dilation followed by posterization.
 */
using System;
using System.Collections.Generic;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Utilities;

namespace DalsaTec.Gaea.Nodes
{
    internal static class Cartographer
    {
        /// <summary>
        /// The land palettes have different lengths (17, 6, 5, 4, 6, 5, 5 and 4 entries), so code
        /// that reads them must not assume a fixed color count.
        /// </summary>
        internal static Color[] landClassic, landMinimal, landGreenRed, landGreenFertile, landRedBlue, landRedYellow, landGreenCool, landGreenSwamp;
        /// <summary>
        /// The water palettes hold 5, 5 and 3 entries.
        /// </summary>
        internal static Color[] waterBlackSea, waterCaribbean, waterClassic;
        /// <summary>
        /// A palette's position in these lists comes from the Add order in the static constructor,
        /// not from this declaration order.
        /// </summary>
        internal static List<Color[]> LandPalettes = new();
        internal static List<Color[]> WaterPalettes = new();

        static Cartographer()
        {
            landClassic = new[]
            {
                new Color(160, 189, 207), new Color(228, 238, 216),
                new Color(221, 202, 169), new Color(225, 173, 143), new Color(156, 107, 97),
                new Color(177, 145, 112), new Color(217, 196, 176), new Color(202, 179, 152),
                new Color(172, 147, 121), new Color(129, 105, 78), new Color(245, 228, 125),
                new Color(156, 204, 163), new Color(88, 169, 118), new Color(69, 151, 166),
                new Color(185, 202, 210), new Color(48, 48, 48),
                new Color(28, 28, 28)
            };

            landMinimal = new[]
            {
                new Color(202, 243, 255), new Color(220, 220, 220),
                new Color(185, 185, 185), new Color(155, 155, 155),
                new Color(39, 206, 219), new Color(63, 63, 63)
            };

            landGreenRed = new[]
            {
                new Color('▀'), new Color('│'),
                new Color('└'), new Color('┌'), new Color('╞')
            };

            landGreenFertile = new[]
            {
                new Color('▬'), new Color('╚'),
                new Color('▚'), new Color('┘')
            };

            landRedBlue = new[]
            {
                new Color('│'), new Color('─'),
                new Color('└'), new Color('┌'), new Color('┴'),
                new Color('╕')
            };

            landRedYellow = new[]
            {
                new Color('■'), new Color('≡'),
                new Color('╚'), new Color('╔'), new Color('╠')
            };

            landGreenCool = new[]
            {
                new Color('█'), new Color('▓'),
                new Color('▒'), new Color('░'), new Color('⋮')
            };

            landGreenSwamp = new[]
            {
                new Color('╜'), new Color('═'),
                new Color('╘'), new Color('╒')
            };

            waterBlackSea = new[]
            {
                new Color('├'), new Color('╤'),
                new Color('▄'), new Color('▐'), new Color('╔')
            };

            waterCaribbean = new[]
            {
                new Color('╦'), new Color('╪'),
                new Color('╟'), new Color('╝'), new Color('˳')
            };

            waterClassic = new[]
            {
                new Color(201, 189, 162), new Color(200, 200, 200),
                new Color(211, 211, 211)
            };

            // The land order here matches the field declarations, so index 0 is landClassic and
            // index 7 is landGreenSwamp.
            LandPalettes.Add(landClassic);
            LandPalettes.Add(landMinimal);
            LandPalettes.Add(landGreenRed);
            LandPalettes.Add(landGreenFertile);
            LandPalettes.Add(landRedBlue);
            LandPalettes.Add(landRedYellow);
            LandPalettes.Add(landGreenCool);
            LandPalettes.Add(landGreenSwamp);

            // Water uses a different order from its declaration: index 0 is waterClassic, 1 is
            // waterBlackSea and 2 is waterCaribbean.
            WaterPalettes.Add(waterClassic);
            WaterPalettes.Add(waterBlackSea);
            WaterPalettes.Add(waterCaribbean);
        }

        /// <summary>
        /// Outputs contours of the specified map
        /// </summary>
        /// <param name="map">map data</param>
        /// <param name="count">amount of lines</param>
        /// <param name="subdiv">number of subsequent smaller lines</param>
        /// <param name="lineIntensity">Intensity of the "main" contour lines</param>
        /// <param name="subIntensity">Intensity of the smaller lines</param>
        /// <param name="accuracy">Used more as an optimization. The higher the accuracy, the more detailed it will be. but it'll take longer to compute (values 0.1-1)</param>
        /// <param name="thickness">Thickness of output lines</param>
        internal static (Map lines, Map terraces, Map subTerraces) Contours(Map map, int count, int subdiv = 5, float accuracy = .7f,
            float lineIntensity = 1, float subIntensity = .25f, int thickness = 1)
        {
            // The upper bound is 1 - 0.5 * (2 - accuracy). For example, accuracy 0.7 gives 0.35,
            // accuracy 1 gives 0.5 and accuracy 0.1 gives 0.05, so a lower accuracy squeezes the
            // heights into a smaller range before terracing.
            map = map.Normalize(0f, 1 - .5f * (2 - accuracy));
            // The fine terraces come first, using count * subdiv steps, for example 10 * 5 = 50,
            // so that the coarse terraces can be derived from them.
            Map subTerraces = Profiles.Terrace(map, count * subdiv, 1f, 1f, 1f, 0);
            Map subLines = CurvatureTools.GetCurvature(subTerraces, 0f, 1f, 1f, CurvatureType.Convex) * subIntensity;
            // Terracing the already stepped subTerraces into count levels keeps the main step
            // edges on fine step edges. This makes main and sub lines coincide instead of running
            // side by side.
            Map terraces = Profiles.Terrace(subTerraces, count, 1f, 1f, 1f, 0);
            // Convex curvature is non-zero only along the step edges of the terraces, which is
            // what turns the terraces into lines.
            Map lines = CurvatureTools.GetCurvature(terraces, 0f, 1f, 1f, CurvatureType.Convex) * lineIntensity;
            // Taking the per-pixel maximum means a sub line at subIntensity (0.25 by default)
            // cannot dim a main line that lies on the same edge.
            lines = Core.Blend.Max(lines, subLines);
            
            // Unlike in Outline and Grid, the dilation here runs even when thickness is 1.
            lines = Functions.Posterize(new Core.MorphologyFilter().RectangleDilate(lines.Data, map.Resolution.X, thickness, thickness));

            return (lines, terraces, subTerraces);
        }

        internal static Map Outline(Map map, float intensity = 1, int thickness = 1)
        {
            Map output = CurvatureTools.GetCurvature(map, 0f, 1f, 1f, CurvatureType.Convex) * intensity;
            // When thickness is 1 or less, the raw curvature map is returned without dilation or
            // posterization.
            if (thickness > 1)
            {
                var dialte = new Core.MorphologyFilter();
                output = Functions.Posterize(dialte.RectangleDilate(output.Data, map.Resolution.X, thickness, thickness));
            }
            return output;
        }

        /// <summary>
        /// Creates a Grid map with the given subdivisions
        /// </summary>
        /// <param name="subdivision">Number of subdivisions</param>
        /// <param name="lineIntensity">Intensity of required Grid Lines</param>
        /// <param name="subIntensity">Intensity of smaller lines</param>
        /// <param name="resolution">Desired output resolution</param>
        internal static Map Grid(Resolution resolution, int subdivision = 2, float lineIntensity = 1, float subIntensity = .25f, int thickness = 1)
        {
            // The grid is drawn at twice the requested width and then resized down.
            Map map = new (resolution.X * 2);
            map.Clear();

            float mainLine = lineIntensity;
            float subLine = subIntensity;
            int width = map.Resolution.X;

            // Example: for resolution X 512 the working width is 1024. That gives a mainSpacing of
            // 512, with major lines at indices 0 and 512 on each axis, and a subSpacing of 1024 /
            // 2 / 11 = 46.
            int mainSpacing = width / 2;
            int subSpacing = mainSpacing / 11;

            map.Clear();
            // Each iteration writes only row i, so the parallel iterations never touch the same
            // cell.
            System.Threading.Tasks.Parallel.For(0, width, i =>
            {
                for (int j = 0; j < width; j++)
                {
                    // A major line takes precedence, so a cell lying on both a major and a sub
                    // line receives mainLine only.
                    int isMajorLine = (i % mainSpacing == 0 || j % mainSpacing == 0) ? 1 : 0;
                    bool isSubLine = (i % subSpacing == 0 || j % subSpacing == 0);

                    if (isMajorLine == 1)
                    {
                        map[i, j] += mainLine;
                    }
                    else if (isSubLine)
                    {
                        map[i, j] += subLine;
                    }
                }
            });

            map = Transformer.Resize(map, resolution);
            Map output = Functions.Tile(map, subdivision, 1);
            map.Dispose();

            // The same width is used for both axes below, which treats the tiled output as square.
            width = output.Resolution.X;
            // Drawing the outer border after tiling frames the whole tiled result at full
            // intensity.
            System.Threading.Tasks.Parallel.For(0, width, i =>
            {
                output[i, 0] += mainLine;
                output[i, width - 1] += mainLine;
            });

            // This loop runs only after the previous loop finishes, and the corner cells are
            // written by both loops, so they receive mainLine twice.
            System.Threading.Tasks.Parallel.For(0, width, j =>
            {
                output[0, j] += mainLine;
                output[width - 1, j] += mainLine;
            });

            if (thickness > 1)
            {
                var dilate = new Core.MorphologyFilter();
                output = Functions.Posterize(dilate.RectangleDilate(output.Data, map.Resolution.X, thickness, thickness));
            }

            return output;
        }
    }
}
