/*
 * Generates procedural height maps by chaining engine gradient, terrace, warp, curvature and
 * reposition calls. Crest warps the small map from GetHoleySlope along a linear gradient,
 * repositions it to the requested resolution and keeps its convex curvature. GetHoles stamps one
 * sharpened radial gradient at every cell center of a grid on a zeroed single-channel map.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Utilities;
using DalsaTec.Gaea.Nodes.Core;
using DalsaTec.Gaea.Nodes.Modifiers;
using static DalsaTec.Gaea.Nodes.Noises;
using System.Numerics;

namespace DalsaTec.Gaea.Nodes.Families;

static class Geomorphometrics
{
    internal static Map Crest(Resolution resolution, float curveScale = 0.1f, float crestWide = 0.1f, int offset = 256, int seed = 0)
    {
        // Work runs at about a third of the width: X = 1024 gives 345 here, and GetHoleySlope
        // shrinks 345 again to 116 before repositioning back to 345.
        var scale = (int)(resolution.X * 0.337f);

        var diagonalSlope = GetHoleySlope(new Resolution(scale), curveScale, offset, seed);

        var directionMap = Gradients.LinearGradient(scale, new Resolution(scale),
            new Resolution(scale), scale * curveScale, offset + 341,
            GradientEdgeBehaviour.Offset).Multiply(crestWide * 2.3f);
        var crestMap = Transformer.Reposition(Warps.DirectionWarp(diagonalSlope,
                directionMap,
                Noise.Fasten(crestWide * 0.05f),
                offset + 341, EdgeBehaviour.Wrap), scale / 3, scale / 3,
            resolution);

        return HeightCurve.GetCurvature(crestMap, 0f, 0.5f, 0.5f, CurvatureType.Convex);
    }

    internal static Map GetHoleySlope(Resolution scale, float width = 0.1f, int cape = 256, int seed = 0)
    {
        int _scale = (int)(scale.X * 0.337f);

        var gradient = Gradients.LinearGradient(_scale, new Resolution(_scale), new Resolution(_scale), (float)_scale, (float)seed, GradientEdgeBehaviour.Offset);
        // Math.Min caps this Terrace argument at the working size; with cape 256 and _scale 116,
        // 116 is passed.
        var terraced = Profiles.Terrace(gradient, Math.Min(_scale, cape), 1f, 1f, 1f, 0, false);
        var curvature = HeightCurve.GetCurvature(terraced, 0f, 1f, 1f, CurvatureType.Convex);

        return Transformer.Reposition(curvature, _scale / 3, _scale / 3, scale);
    }

    internal static Map GetHoles(Resolution resolution, float size = 0.1f, float sharpness = 0.01f, bool stagger = true)
    {
        int width = resolution.X;
        int tileSize = (int)(resolution.X * size);

        var hole = HeightCurve.Sharpen(Gradients.RadialGradient(tileSize, new Resolution(tileSize), new Resolution(tileSize), new Resolution(tileSize), 1f), sharpness);
        var holes = new Map(new Resolution(width), 1);
        // Starts at zero so pixels that no hole reaches stay zero under the Max inserts below.
        holes.Clear(new float[1]);

        // Rounding up covers the full width: width 1024 and size 0.1 give tileSize 102 and 11
        // cells, so centers sit 1/11 apart (about 93 pixels) and neighbouring holes overlap.
        int tile = (int)Math.Ceiling((double)width / tileSize);
        List<Vector2> tilePositions = new List<Vector2>(tile * tile);
        var offset = 0.0f;
        bool step = false;
        for (var y = 0; y < tile; y += 1)
        {
            for (var x = 0; x < tile; x += 1)
            {
                // With stagger, the offset toggles after each row, so odd rows shift half a cell
                // and their last center lands at (10 + 0.5 + 0.5) / 11 = 1, the right edge.
                var cord = new Vector2((x + 0.5f + offset) / tile, (y + 0.5f) / tile);
                tilePositions.Add(cord);
            }

            if (stagger)
            {
                step = !step;
                if (step)
                {
                    offset = 0.5f;
                }
                else
                {
                    offset = 0.0f;
                }
            }
        }

        foreach (var tilePosition in tilePositions)
            Transformer.Insert(hole, holes, tilePosition, Transformer.BlendMode.Max, null, Transformer.AnchorPosition.Center);

        return holes;
    }
}
