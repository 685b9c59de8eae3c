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
    /// Maps a normalised height x onto an evenly spaced gradient. colors must not be empty.
    /// </summary>
    internal static Vector3 Apply(float x, ref Vector3[] colors)
    {
        int num = colors.Length;
        // x in 0..1 spans num-1 gaps, e.g. x = 0.5 with 7 colours gives 3.0, which lands exactly
        // on colour 3.
        x *= (float)(num - 1);
        int num2 = (int)x;
        // The clamp keeps the index valid when x is 1 or outside 0..1. Below 0 the lerp weight
        // goes negative, so the result extrapolates past the first colour.
        num2 = Math.Max(Math.Min(num2, num - 1), 0);
        int num3 = num2 + 1;
        // At x = 1 both indices point at the last colour, so the lerp returns that colour and
        // never reads past the end.
        num3 = Math.Min(num3, num - 1);
        float x2 = x - (float)num2;
        return Vector3.Lerp(colors[num2], colors[num3], x2);
    }

    internal static float[] Apply(float[] map, Vector3[] colors)
    {
        Vector3[] v = new Vector3[map.Length];
        // Each pixel is coloured independently, so the parallel writes never touch the same slot.
        Parallel.For(0, map.Length, (i) =>
        {
            v[i] = Apply(map[i], ref colors);
        });
        // Output is interleaved RGB, three floats per input value in input order.
        float[] map2 = new float[map.Length * 3];
        int i2 = 0;
        for (int j = 0; j < map.Length; j += 1)
        {
            map2[i2] = v[j].X;
            i2 += 1;
            map2[i2] = v[j].Y;
            i2 += 1;
            map2[i2] = v[j].Z;
            i2 += 1;
        }

        return map2;
    }

    /// <summary>
    /// Data is read row-major at index j * width + i, and the colours are written into a
    /// three-channel Map indexed by channel, column and row.
    /// </summary>
    internal static Map Apply(Map map, Vector3[] colors)
    {
        Vector3[] v = new Vector3[map.Resolution.Area];
        Parallel.For(0, map.Resolution.Area, (i) =>
        {
            v[i] = Apply(map.Data[i], ref colors);
        });
        Map result = new Map(map.Resolution, 3);
        int width = map.Resolution.X;
        // Rows are written in parallel, and each row touches only its own pixels.
        Parallel.For(0, map.Resolution.Y, (j) =>
        {
            int num = 0;

            for (int i = 0; i < map.Resolution.X; i += 1)
            {
                num = j * width + i;
                result[0, i, j] = v[num].X;
                result[1, i, j] = v[num].Y;
                result[2, i, j] = v[num].Z;
            }
        });

        return result;
    }
}
