/* Map operations and session reads that Compare, gr, LineNoise, RockMap, Sediments, TriplanarDisplacement and Accumulator call. */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing;

namespace DalsaTec.Gaea.Nodes;

internal static partial class MapTools
{
    // The map coloured by a ramp of evenly spaced colours.
    internal static Map ColorizeWith(this Map map, Color[] colors) => Cluter.Colorize(map, colors);

    // Lowers the map by its own minimum, in place, so its darkest value is 0.
    internal static Map RemoveHaze(this Map map)
    {
        map.GetMinMax(out float min, out _);
        return map.Each(v => v - min);
    }

    // A copy with the detail finer than scale pixels removed (Gaussian low pass).
    internal static Map RemoveScaled(this Map map, float scale) => map.GaussianBlur(MathF.Abs(scale));

    // Remaps the map's range onto the range of the reference heightfield.
    internal static Map RelevelToHeightfield(this Map map, Map reference)
    {
        map.GetMinMax(out float min, out float max);
        reference.GetMinMax(out float newMin, out float newMax);
        return map.Remap(min, max, newMin, newMax);
    }

    // Histogram equalization per tile of an 8 x 8 grid, blended bilinearly between neighbouring tiles.
    internal static Map EqualizeAdaptiveHistogram(this Map map, int tiles = 8, int bins = 256)
    {
        var result = map.Copy();
        int w = map.Width, h = map.Height, tw = Math.Max(1, w / tiles), th = Math.Max(1, h / tiles), nx = (w + tw - 1) / tw, ny = (h + th - 1) / th;
        for (int c = 0; c < map.NumberOfChannels; c++)
        {
            var d = map[c].Data;
            float min = d.Take(w * h).Min(), range = MathF.Max(d.Take(w * h).Max() - min, 1e-6f);
            int Bin(float v) => Math.Clamp((int)((v - min) / range * (bins - 1)), 0, bins - 1);
            var cdf = new float[nx * ny, bins];
            for (int ty = 0; ty < ny; ty++)
                for (int tx = 0; tx < nx; tx++)
                {
                    int t = ty * nx + tx, count = 0;
                    for (int y = ty * th; y < Math.Min(h, ty * th + th); y++)
                        for (int x = tx * tw; x < Math.Min(w, tx * tw + tw); x++) { cdf[t, Bin(d[y * w + x])]++; count++; }
                    for (int b = 1; b < bins; b++) cdf[t, b] += cdf[t, b - 1];
                    for (int b = 0; b < bins; b++) cdf[t, b] /= Math.Max(1, count);
                }
            var r = result[c].Data;
            Parallel.For(0, h, y =>
            {
                float fy = Math.Clamp((y + 0.5f) / th - 0.5f, 0f, ny - 1);
                int y0 = (int)fy, y1 = Math.Min(y0 + 1, ny - 1);
                for (int x = 0; x < w; x++)
                {
                    float fx = Math.Clamp((x + 0.5f) / tw - 0.5f, 0f, nx - 1);
                    int x0 = (int)fx, x1 = Math.Min(x0 + 1, nx - 1), b = Bin(d[y * w + x]);
                    float top = cdf[y0 * nx + x0, b] + (cdf[y0 * nx + x1, b] - cdf[y0 * nx + x0, b]) * (fx - x0);
                    float bottom = cdf[y1 * nx + x0, b] + (cdf[y1 * nx + x1, b] - cdf[y1 * nx + x0, b]) * (fx - x0);
                    r[y * w + x] = top + (bottom - top) * (fy - y0);
                }
            });
        }
        return result;
    }

    // Modulates the map by a value noise on an 8-cell lattice that wraps at the map edges, seeded by a draw in 0..1.
    internal static Map TileableNoise(this Map map, float seed, int cells = 8)
    {
        var rand = new Random((int)(seed * int.MaxValue));
        var lattice = new float[cells * cells];
        for (int i = 0; i < lattice.Length; i++) lattice[i] = (float)rand.NextDouble();
        int w = map.Width, h = map.Height;
        var noise = new float[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float fx = (float)x / w * cells, fy = (float)y / h * cells;
                int x0 = (int)fx, y0 = (int)fy, x1 = (x0 + 1) % cells, y1 = (y0 + 1) % cells;
                float sx = (fx - x0).Ease(), sy = (fy - y0).Ease();
                float top = lattice[y0 * cells + x0] + (lattice[y0 * cells + x1] - lattice[y0 * cells + x0]) * sx;
                float bottom = lattice[y1 * cells + x0] + (lattice[y1 * cells + x1] - lattice[y1 * cells + x0]) * sx;
                noise[y * w + x] = top + (bottom - top) * sy;
            }
        for (int c = 0; c < map.NumberOfChannels; c++)
        {
            var d = map[c].Data;
            for (int i = 0; i < w * h; i++) d[i] *= noise[i];
        }
        return map;
    }

    // Rock mask: 1 on the steepest Coverage share of the terrain, fuller for positive Density, thinner for negative.
    internal static Map Cliffy(this Map map, float coverage, float density)
    {
        int w = map.Width, h = map.Height;
        var d = map[0].Data;
        var slope = SlopeOf(d, w, h);
        for (int i = 0; i < slope.Length; i++) slope[i] = slope[i] * w * 0.5f;
        var sorted = (float[])slope.Clone();
        Array.Sort(sorted);
        float threshold = sorted[(int)((1f - Math.Clamp(coverage, 0f, 1f)) * (sorted.Length - 1))];
        float top = MathF.Max(sorted[^1] - threshold, 1e-6f), power = MathF.Pow(4f, -density);
        var result = new Map(map.Resolution, 1);
        var r = result[0].Data;
        for (int i = 0; i < r.Length && i < slope.Length; i++)
            r[i] = slope[i] > threshold || coverage >= 1f ? MathF.Pow(Math.Clamp((slope[i] - threshold) / top, 0f, 1f), power) : 0f;
        return result;
    }

    // A colour map becomes one height channel by its BT.709 luminance; a height map passes unchanged.
    internal static Map TransformStructuredColor(this Map map) => map.IsColor() ? map.ToGray(GrayscaleConversion.BT709) : map;

    // The first (height) channel alone.
    internal static Map Channels(this Map map) => map.NumberOfChannels > 1 ? new Map(map[0]) : map;

    internal static Map Max(this Map map, Map other) => Blends.Max(map, other);

    extension(Project)
    {
        // A node's cached map on the given port, as the editor shows it.
        internal static Cache GetUserInterfaceData(int node, string port) => NodeCache.Get(node, port);
    }

    // The node's port of that name, or null when it has none.
    internal static Port? ContainsNameTaggedPort(this Node node, string name) => node.GetPort(name);
}
