/*
 * Turns scalar values into RGB colours by blending linearly between neighbouring entries of an
 * ordered colour list, with a few built-in lists kept as static arrays. The scalar Apply does the
 * lookup for one value. The two bulk overloads run that lookup over every sample in parallel into
 * a temporary Vector3 buffer, then copy the channels out, either as an interleaved float array or
 * as a three-channel Map. The colour lists are shared, writable static arrays, so changing an
 * entry changes every later lookup that uses that list.
 */
using System;
using System.Numerics;
using System.Threading.Tasks;
using System.Text.Json.Serialization;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing.Spline;

namespace DalsaTec.Gaea.Engine.Processing;

public static class Colorize
{
    internal static Vector3[] Spectrum = new Vector3[7]
    {
        new Vector3(1f, 0f, 0f),
        new Vector3(1f, 0f / 255f, 0f),
        new Vector3(1f, 1f, 0f),
        new Vector3(0f, 1f, 0f),
        new Vector3(0f, 0f, 1f),
        new Vector3(224f / 255f, 0f, 225f / 255f),
        new Vector3(128f / 255f, 0f, 1f)
    };
    internal static Vector3[] Palette = new Vector3[9]
    {
        new Color("#65CBA3").ToVector3(),
        new Color("#6298D0").ToVector3(),
        new Color("#6F86C0").ToVector3(),
        new Color("#6C8C63").ToVector3(),
        new Color("#56A8A5").ToVector3(),
        new Color("#52B0B0").ToVector3(),
        new Color("#505A61").ToVector3(),
        new Color("#5DC2D1").ToVector3(),
        new Color("#000000").ToVector3()
    };
    /// <summary>
    /// With two stops, Apply blends straight from the first colour to the second: x = 0.25 gives
    /// 0.75 of the first plus 0.25 of the second.
    /// </summary>
    internal static Vector3[] GrayRed = new Vector3[2]
    {
        new Vector3(49f / 255f),
        new Vector3(1f, 0f, 0f)
    };
    internal static Vector3[] GrayBlue = new Vector3[2]
    {
        new Vector3(49f / 255f),
        new Vector3(0f, 0f, 1f)
    };
    internal static Vector3[] Grayscale = new Vector3[2]
    {
        new Vector3(0f),
        new Vector3(1f)
    };

    /// <summary>
    /// Expects x in 0..1. Both indices are clamped to the list, so x = 1 with 7 colours gives x =
    /// 6, lower = upper = 6 and t = 0, which returns the last colour exactly. For finite x, a
    /// one-colour list returns that colour, and an empty list throws when it is indexed.
    /// </summary>
    internal static Vector3 Apply(float x, ref Vector3[] colors)
    {
        int count = colors.Length;
        // x in 0..1 spans count-1 gaps, e.g. x = 0.5 with 7 colours gives 3.0, which lands exactly
        // on colour 3.
        x *= count - 1;
        int lower = (int)x;
        lower = Math.Max(Math.Min(lower, count - 1), 0);
        int upper = lower + 1;
        upper = Math.Min(upper, count - 1);
        float t = x - lower;
        return Vector3.Lerp(colors[lower], colors[upper], t);
    }

    internal static float[] Apply(float[] map, Vector3[] colors)
    {
        Vector3[] pixels = new Vector3[map.Length];
        Parallel.For(0, map.Length, (i) =>
        {
            pixels[i] = Apply(map[i], ref colors);
        });
        // Output is interleaved R, G, B per sample, so two samples give six floats: R0 G0 B0 R1 G1
        // B1.
        float[] rgb = new float[map.Length * 3];
        int k = 0;
        for (int j = 0; j < map.Length; j += 1)
        {
            rgb[k] = pixels[j].X;
            k += 1;
            rgb[k] = pixels[j].Y;
            k += 1;
            rgb[k] = pixels[j].Z;
            k += 1;
        }

        return rgb;
    }

    /// <summary>
    /// Data is read row-major at index y * width + x, and the colours are written into a
    /// three-channel Map indexed by channel, column and row.
    /// </summary>
    internal static Map Apply(Map map, Vector3[] colors)
    {
        Vector3[] pixels = new Vector3[map.Resolution.Area];
        Parallel.For(0, map.Resolution.Area, (i) =>
        {
            pixels[i] = Apply(map.Data[i], ref colors);
        });
        Map result = new Map(map.Resolution, 3);
        int width = map.Resolution.X;
        Parallel.For(0, map.Resolution.Y, (y) =>
        {
            for (int x = 0; x < map.Resolution.X; x += 1)
            {
                int index = y * width + x;
                result[0, x, y] = pixels[index].X;
                result[1, x, y] = pixels[index].Y;
                result[2, x, y] = pixels[index].Z;
            }
        });

        return result;
    }
}
