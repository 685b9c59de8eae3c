/*
 * Composites a transformed source height map into a target map, working only on a padded rectangle
 * around the source's rotated footprint, clipped to the target. Apply copies that rectangle of the
 * target and renders the source, with a coverage map, into a buffer of the same size. It can then
 * shift the source by a grounding offset. Next it either lerps through the caller's blend function
 * or, for Harmonic and Contraharmonic modes, builds a per-pixel weight map and merges the two
 * layers through a Laplacian pyramid. Harmonic mode also sharpens weights where the layers'
 * difference changes fast and diffuses the seam afterwards. Every pass runs row by row through
 * Rows, and only covered target pixels are written.
 */
using System;
using System.Numerics;
using System.Threading.Tasks;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Utilities;

namespace DalsaTec.Gaea.Nodes.Fx.GodMode;

/// <summary>
/// Construction integration. Places a transformed source into the target map on its clipped integer footprint, with
/// optional grounding, pyramid-based blending, relaxation and opacity compositing.
/// </summary>
internal static class ConstructionIntegration
{
    /// <summary>
    /// Floats per SIMD vector; each vectorised loop below handles whole chunks of this size and
    /// finishes the row tail with scalar code.
    /// </summary>
    private static readonly int Lanes = Vector<float>.Count;
    private static Vector<float> Clamp01(Vector<float> v) => Vector.Min(Vector<float>.One, Vector.Max(Vector<float>.Zero, v));
    /// <summary>
    /// Smoothstep 3x²−2x³ on inputs clamped to [0,1]; for example 0.75 maps to 0.84375.
    /// </summary>
    private static Vector<float> Ease(Vector<float> x) { x = Clamp01(x); return x * x * (new Vector<float>(3) - new Vector<float>(2) * x); }
    private static Vector<float> Load(float[] data, int i) => new(data, i);
    /// <summary>
    /// Runs action once per row. Regions under 65536 pixels (e.g. 256×255) run sequentially with a
    /// cancellation check before each row; larger ones go through Parallel.For with the same
    /// options, so action must tolerate concurrent calls for different rows.
    /// </summary>
    private static void Rows(int width, int height, ParallelOptions po, Action<int> action)
    {
        if ((long)width * height < 65536)
            for (var y = 0; y < height; ++y)
            {
                po.CancellationToken.ThrowIfCancellationRequested();
                action(y);
            }
        else Parallel.For(0, height, po, action);
    }

    /// <summary>
    /// Smooth union or subtraction of two heights with blend width k. e is how far b rises above a
    /// (union) or sinks below it (subtraction); if it does neither, a is kept, and once e reaches
    /// k, b wins outright. In between the result eases from a to b: a=0, b=1, k=2 with union gives
    /// e=1, Ease(0.5)=0.5, result 0.5.
    /// </summary>
    internal static float BlendGlue(float a, float b, float k, bool union)
    {
        var e = union ? b - a : a - b;
        if (e <= 0f) return a;
        if (k <= 0f || e >= k) return b;
        var s = Ease(e / k);
        return a + (b - a) * s;
    }

    private static float Ease(float x) { x = Math.Clamp(x, 0f, 1f); return x * x * (3f - 2f * x); }

    /// <summary>
    /// Leaves result unchanged when the footprint misses the target; blend is called only in the
    /// non-pyramid path, with base and source heights.
    /// </summary>
    internal static void Apply(Map source, Map result, Map mask, ConstructionTransform t, ConstructionComposition c,
        Vector2 center, Vector2 scale, Func<float, float, float> blend, ConstructionBuildOptions options)
    {
        var dw = result.Resolution.X; var dh = result.Resolution.Y;

        // Skip placements whose rotated footprint lies fully outside the target.
        var theta = t.Rotation % 4096f * Math.PI / 2048.0; var ct = Math.Abs(Math.Cos(theta)); var st = Math.Abs(Math.Sin(theta));
        var rx = source.Resolution.X * Math.Abs(scale.X); var ry = source.Resolution.Y * Math.Abs(scale.Y);
        // Centre in target pixel coordinates, with pixel centres at integer positions.
        var tx = center.X * dw - 0.5; var ty = center.Y * dh - 0.5;
        // Half-extents of the axis-aligned box around the rotated source, with Rotation read as
        // 4096 units per turn: a 100×50 source at scale 1 and rotation 1024 (a quarter turn) gives
        // ex=25, ey=50.
        var ex = (ct * rx + st * ry) * .5; var ey = (st * rx + ct * ry) * .5;
        if (tx + ex < 0 || ty + ey < 0 || tx - ex > dw - 1 || ty - ey > dh - 1) return;

        var blendActive = c.BlendMode is TerrainBlendMode.Contraharmonic or TerrainBlendMode.Harmonic;
        var harmonic = c.BlendMode == TerrainBlendMode.Harmonic;
        // Transition width in pixels, capped at a quarter of the shorter side: 0.1 on a 1024 map
        // gives ceil(102.4)=103.
        var transition = (int)Math.Ceiling(Math.Clamp(c.Transition, 0f, 0.25f) * Math.Min(dw, dh));
        var grounding = t.Grounding == ConstructionGrounding.Distal ? (int)Math.Ceiling(0.017f * Math.Min(dw, dh)) : 0;
        // Padding gives the pyramid blend and the distal grounding blur room beyond the footprint;
        // with transition 103 the rectangle grows by 206 pixels per side before clipping.
        var pad = Math.Max(blendActive ? Math.Max(4, transition * 2) : 0, grounding * 2);
        var x0 = (int)Math.Clamp(Math.Floor(tx - ex) - pad, 0, dw - 1); var x1 = (int)Math.Clamp(Math.Ceiling(tx + ex) + pad, 0, dw - 1);
        var y0 = (int)Math.Clamp(Math.Floor(ty - ey) - pad, 0, dh - 1); var y1 = (int)Math.Clamp(Math.Ceiling(ty + ey) + pad, 0, dh - 1);
        // rw and rh are at least 1, because both ends were clamped into the target and clamping
        // keeps x0 ≤ x1 and y0 ≤ y1.
        var rw = x1 - x0 + 1; var rh = y1 - y0 + 1; var cr = new Resolution(rw, rh);
        var instrument = options.CancellationToken;
        var po = new ParallelOptions { CancellationToken = instrument };

        using var obstruction = new Map(cr, 1);
        // transformed and support start at zero, so pixels the transform leaves untouched have no
        // height and no coverage.
        using var transformed = new Map(cr, 1); transformed.Clear(new float[1]);
        using var support = new Map(cr, 1); support.Clear(new float[1]);
        // obstruction keeps an unchanged copy of the target rectangle as the base layer; result is
        // only written in the final compositing pass.
        Rows(rw, rh, po, y => Array.Copy(result.Data, (y + y0) * dw + x0, obstruction.Data, y * rw, rw));
        // The centre is re-expressed as a fraction of the rectangle so the source lands at the
        // same target position; support is then read as a coverage weight, and only pixels with
        // positive support are changed.
        Transformer.ConstructionTransform(source, transformed, new((float)((tx + .5 - x0) / rw), (float)((ty + .5 - y0) / rh)), scale, t.Rotation, (_, v) => v,
            options.Quality, mask, 1f, options.CancellationToken, support);

        var strength = Math.Clamp(t.GroundingStrength, 0f, 1f);
        if (strength > 0f && t.Grounding != ConstructionGrounding.None)
            Ground(obstruction, transformed, support, result, t, strength, Math.Max(4, (int)Math.Ceiling(0.017f * Math.Min(dw, dh))), po);

        // Without a pyramid blend, or with zero transition, each covered pixel moves from the base
        // toward blend(base, source) by coverage times opacity: coverage 1, opacity 0.5, base 2
        // and blend 4 give 3.
        if (!blendActive || transition == 0)
        {
            var alpha = Math.Clamp(c.Opacity, 0f, 1f);
            var ba = obstruction.Data; var sb = transformed.Data; var cv = support.Data; var dest = result.Data;
            Rows(rw, rh, po, y =>
            {
                // start walks the rectangle buffer while dst walks the matching pixel of the full
                // target row.
                var start = y * rw; var end = start + rw; var dst = (y + y0) * dw + x0;
                for (; start < end; ++start, ++dst)
                {
                    var sv = cv[start] * alpha;
                    if (sv > 0f) dest[dst] = ba[start] + sv * (blend(ba[start], sb[start]) - ba[start]);
                }
            });
            return;
        }

        using var distal = new Map(cr, 1);
        var union = c.Operation == ConstructionBlendOperation.Union;
        var aa = obstruction.Data; var bb = transformed.Data; var cc = support.Data; var ww = distal.Data;
        var half = new Vector<float>(0.5f); var tie = new Vector<float>(120f);
        // Weight is 0.5 where the layers are equal and saturates at a signed difference of ±60
        // height units (raw 30 gives 0.84375). Uncovered pixels get weight 0, and transformed is
        // overwritten with the base there, so the pyramid sees no step at the coverage edge.
        Rows(rw, rh, po, y =>
        {
            var start = y * rw; var end = start + rw;
            for (; start <= end - Lanes; start += Lanes)
            {
                var a = Load(aa, start); var b = Load(bb, start);
                var cov = Vector.GreaterThan(Load(cc, start), Vector<float>.Zero);
                var raw = union ? b - a : a - b;
                Vector.ConditionalSelect(cov, Ease(half + raw / tie), Vector<float>.Zero).CopyTo(ww, start);
                Vector.ConditionalSelect(cov, b, a).CopyTo(bb, start);
            }
            for (; start < end; ++start)
                if (cc[start] <= 0f) { bb[start] = aa[start]; ww[start] = 0f; }
                else ww[start] = Ease(.5f + ((union ? bb[start] - aa[start] : aa[start] - bb[start]) / 120f));
        });
        // Harmonic mode pushes each covered weight toward Ease(weight) by k. k grows with the
        // gradient of the layer difference, taken by central differences, scaled by a quarter of
        // the shorter target side and clamped to 1. A weight of 0.7 with k=1 becomes 0.784; a flat
        // difference leaves it unchanged.
        if (harmonic)
        {
            var factor = new Vector<float>(Math.Min(dw, dh)); var quarter = new Vector<float>(0.25f);
            Rows(rw, rh, po, y =>
            {
                var row = y * rw; var up = Math.Max(0, y - 1) * rw; var down = Math.Min(rh - 1, y + 1) * rw;
                void One(int x)
                {
                    var i = row + x; if (cc[i] <= 0f) return;
                    var left = row + Math.Max(0, x - 1); var right = row + Math.Min(rw - 1, x + 1);
                    var gx = aa[right] - aa[left] - (bb[right] - bb[left]); var gy = aa[down + x] - aa[up + x] - (bb[down + x] - bb[up + x]);
                    var k = Math.Clamp(MathF.Sqrt(gx * gx + gy * gy) * Math.Min(dw, dh) * 0.25f, 0f, 1f);
                    var old = ww[i]; ww[i] = old + (Ease(old) - old) * k;
                }
                // The first column and the tail use scalar code with clamped neighbours; the
                // vector loop starts at 1 and stops a lane short of the last column so i−1 and i+1
                // stay inside the row.
                One(0);
                var x = 1;
                for (; x <= rw - 1 - Lanes; x += Lanes)
                {
                    var i = row + x;
                    var gx = Load(aa, i + 1) - Load(aa, i - 1) - (Load(bb, i + 1) - Load(bb, i - 1));
                    var gy = Load(aa, down + x) - Load(aa, up + x) - (Load(bb, down + x) - Load(bb, up + x));
                    var k = Clamp01(Vector.SquareRoot(gx * gx + gy * gy) * factor * quarter);
                    var old = Load(ww, i);
                    Vector.ConditionalSelect(Vector.GreaterThan(Load(cc, i), Vector<float>.Zero), old + (Ease(old) - old) * k, old).CopyTo(ww, i);
                }
                for (; x < rw; ++x) One(x);
            });
        }

        // Picks the smallest pyramid depth whose scale 2^l reaches the transition width: 103
        // pixels needs 7 levels (128) if the rectangle is large enough.
        var levels = Levels(transition, rw, rh);
        using var distance = Integrate(obstruction, transformed, distal, levels, Math.Clamp(c.DetailPreservation, 0f, 1f), po);
        var ii = distance.Data;
        // Fades the pyramid result back toward the base by coverage, so partially covered pixels
        // keep part of the original.
        Rows(rw, rh, po, y => { var start = y * rw; var end = start + rw; for (; start <= end - Lanes; start += Lanes) { var a = Load(aa, start); (a + Load(cc, start) * (Load(ii, start) - a)).CopyTo(ii, start); } for (; start < end; ++start) ii[start] = aa[start] + cc[start] * (ii[start] - aa[start]); });
        if (harmonic)
            Relax(distance, obstruction, distal, support, Math.Clamp(c.Integration, 0f, 1f), transition, po);

        // Final composite: covered pixels move from the base toward the blended height by opacity;
        // uncovered ones keep the target's current value.
        var opacity = Math.Clamp(c.Opacity, 0f, 1f); var op = new Vector<float>(opacity); var dst = result.Data;
        Rows(rw, rh, po, y =>
        {
            var start = y * rw; var end = start + rw; var d = (y + y0) * dw + x0;
            for (; start <= end - Lanes; start += Lanes, d += Lanes)
            {
                var a = Load(aa, start); var blended = a + op * (Load(ii, start) - a);
                Vector.ConditionalSelect(Vector.GreaterThan(Load(cc, start), Vector<float>.Zero), blended, Load(dst, d)).CopyTo(dst, d);
            }
            for (; start < end; ++start, ++d)
                if (cc[start] > 0f) dst[d] = aa[start] + opacity * (ii[start] - aa[start]);
        });
    }

    /// <summary>
    /// Raises the transformed source on covered pixels by strength times an offset. Max uses the
    /// bilinear target height at (t.X, t.Y), AverageVisible the coverage-weighted mean of the base
    /// rectangle, and Distal a per-pixel low-pass of the base. Other kinds leave the offset at 0
    /// and change nothing. Strength 0.5 over a visible mean of 10 lifts covered pixels by 5.
    /// </summary>
    private static void Ground(Map a, Map b, Map coverage, Map result, ConstructionTransform t, float strength, int radius, ParallelOptions po)
    {
        var offset = 0f;
        if (t.Grounding == ConstructionGrounding.Max)
            offset = Sample(result, Math.Clamp(t.X, 0f, 1f) * result.Resolution.X - .5f, Math.Clamp(t.Y, 0f, 1f) * result.Resolution.Y - .5f);
        else if (t.Grounding == ConstructionGrounding.AverageVisible)
        {
            double sum = 0, count = 0;
            for (var y = 0; y < a.Resolution.Y; ++y)
            {
                po.CancellationToken.ThrowIfCancellationRequested();
                for (var x = 0; x < a.Resolution.X; ++x) { var i = y * a.Resolution.X + x; var v = coverage.Data[i]; sum += a.Data[i] * v; count += v; }
            }
            // With no coverage at all the mean is undefined, so the offset stays 0.
            if (count > 0) offset = (float)(sum / count);
        }
        // The Distal blur is owned here and disposed in the finally block even if a row pass
        // throws or is cancelled.
        var distal = t.Grounding == ConstructionGrounding.Distal ? Lowpass(a, Levels(Math.Max(4, radius), a.Resolution.X, a.Resolution.Y), po) : null;
        try
        {
            var bb = b.Data; var cc = coverage.Data; var ll = distal?.Data; var width = a.Resolution.X;
            var st = new Vector<float>(strength); var off = new Vector<float>(offset);
            Rows(width, a.Resolution.Y, po, y =>
            {
                var start = y * width; var end = start + width;
                for (; start <= end - Lanes; start += Lanes)
                {
                    var p = Load(bb, start); var q = p + st * (ll is null ? off : Load(ll, start));
                    Vector.ConditionalSelect(Vector.GreaterThan(Load(cc, start), Vector<float>.Zero), q, p).CopyTo(bb, start);
                }
                for (; start < end; ++start) if (cc[start] > 0f) bb[start] += strength * (ll is null ? offset : ll[start]);
            });
        }
        finally { distal?.Dispose(); }
    }

    /// <summary>
    /// Counts halvings until 2^l reaches radius, stopping at 11 or once both dimensions shrink to 1
    /// under the same rounded-up halving as Down. Radius 4 gives 2, radius 5 gives 3, and radius 0
    /// or 1 gives 0.
    /// </summary>
    private static int Levels(int radius, int w, int h) { var l = 0; while (l < 11 && (1 << l) < radius && (w > 1 || h > 1)) { ++l; w = (w + 1) / 2; h = (h + 1) / 2; } return l; }
    private static float At(Map m, int x, int y) => m[Math.Clamp(x, 0, m.Resolution.X - 1), Math.Clamp(y, 0, m.Resolution.Y - 1)];
    /// <summary>
    /// Bilinear sample at pixel coordinates; the point is clamped into the map and At clamps the +1
    /// neighbours, so the last row and column repeat their edge values.
    /// </summary>
    private static float Sample(Map m, float x, float y)
    {
        x = Math.Clamp(x, 0, m.Resolution.X - 1); y = Math.Clamp(y, 0, m.Resolution.Y - 1);
        var ix = (int)x; var iy = (int)y; var fx = x - ix; var fy = y - iy;
        return (At(m, ix, iy) * (1 - fx) + At(m, ix + 1, iy) * fx) * (1 - fy) + (At(m, ix, iy + 1) * (1 - fx) + At(m, ix + 1, iy + 1) * fx) * fy;
    }

    /// <summary>
    /// Doubles the width to width using the even/odd phases of the expansion kernel. Even outputs
    /// are (left + 6·centre + right)/8 and odd outputs the mean of a sample and its right
    /// neighbour, with edges clamped. When width is odd the final odd sample is dropped. The new
    /// map is disposed if a pass throws; otherwise the caller owns it.
    /// </summary>
    private static Map ExpandHorizontal(Map m, int width, ParallelOptions po)
    {
        var sw = m.Resolution.X; var h = m.Resolution.Y; var result = new Map(new(width, h), 1);
        try
        {
            var src = m.Data; var dst = result.Data;
            Rows(width, h, po, y =>
            {
                var r = y * sw; var o = y * width;
                for (var x = 0; x < sw; ++x)
                {
                    var ox = x * 2; var c = src[r + x]; var p = src[r + Math.Min(x + 1, sw - 1)];
                    dst[o + ox] = (src[r + Math.Max(x - 1, 0)] + 6 * c + p) / 8;
                    if (ox + 1 < width) dst[o + ox + 1] = (c + p) / 2;
                }
            });
            return result;
        }
        catch { result.Dispose(); throw; }
    }

    /// <summary>
    /// Row offsets for vertical expansion: output row y reads coarse row y/2 and its clamped
    /// neighbours, so output rows 6 and 7 both centre on coarse row 3.
    /// </summary>
    private static (int Above, int Selected, int Below) ExpansionRows(int y, int width, int height)
    {
        var row = y >> 1;
        return (Math.Max(row - 1, 0) * width, row * width, Math.Min(row + 1, height - 1) * width);
    }

    /// <summary>
    /// Vertical counterpart of ExpandHorizontal's kernel: odd output rows average the selected row
    /// and the one below, even rows use the 1-6-1 weights over 8.
    /// </summary>
    private static Vector<float> ExpandV(float[] src, int x, (int Above, int Selected, int Below) r, bool odd) => odd
        ? (Load(src, r.Selected + x) + Load(src, r.Below + x)) * new Vector<float>(0.5f)
        : (Load(src, r.Above + x) + new Vector<float>(6f) * Load(src, r.Selected + x) + Load(src, r.Below + x)) * new Vector<float>(0.125f);

    private static float ExpandS(float[] src, int x, (int Above, int Selected, int Below) r, bool odd) => odd
        ? (src[r.Selected + x] + src[r.Below + x]) * .5f
        : (src[r.Above + x] + 6f * src[r.Selected + x] + src[r.Below + x]) / 8f;
    /// <summary>
    /// Blurs with the binomial kernel 1-4-6-4-1 over 16 and keeps every second sample, first along
    /// rows into tmp and then along columns, with edges clamped. Output size is the rounded-up
    /// half, so 5×3 becomes 3×2; tmp is always disposed, and the result is handed to the caller.
    /// </summary>
    private static Map Down(Map m, ParallelOptions po)
    {
        var sw = m.Resolution.X; var sh = m.Resolution.Y; var width = (sw + 1) / 2; var h = (sh + 1) / 2;
        using var tmp = new Map(new(width, sh), 1);
        var src = m.Data; var tmp0 = tmp.Data;
        Rows(width, sh, po, y =>
        {
            var r = y * sw; var o = y * width;
            for (var k = 0; k < width; ++k)
            {
                var x = 2 * k;
                tmp0[o + k] = (src[r + Math.Max(0, x - 2)] + 4 * src[r + Math.Max(0, x - 1)] + 6 * src[r + x] + 4 * src[r + Math.Min(sw - 1, x + 1)] + src[r + Math.Min(sw - 1, x + 2)]) / 16;
            }
        });
        var result = new Map(new(width, h), 1);
        try
        {
            var dst = result.Data; var four = new Vector<float>(4f); var six = new Vector<float>(6f); var norm = new Vector<float>(1 / 16f);
            Rows(width, h, po, y =>
            {
                var r = y * 2;
                var a = Math.Max(0, r - 2) * width; var b = Math.Max(0, r - 1) * width; var c = r * width; var d = Math.Min(sh - 1, r + 1) * width; var e = Math.Min(sh - 1, r + 2) * width;
                var o = y * width; int k;
                for (k = 0; k <= width - Lanes; k += Lanes)
                {
                    ((Load(tmp0, a + k) + four * Load(tmp0, b + k) + six * Load(tmp0, c + k) + four * Load(tmp0, d + k) + Load(tmp0, e + k)) * norm).CopyTo(dst, o + k);
                }
                for (; k < width; ++k) dst[o + k] = (tmp0[a + k] + 4 * tmp0[b + k] + 6 * tmp0[c + k] + 4 * tmp0[d + k] + tmp0[e + k]) / 16f;
            });
            return result;
        }
        catch { result.Dispose(); throw; }
    }

    /// <summary>
    /// Blurs by descending levels pyramid steps and expanding back to the input size, each level
    /// roughly doubling the blur scale. Zero levels returns a plain copy. The caller owns and must
    /// dispose the returned map.
    /// </summary>
    private static Map Lowpass(Map m, int levels, ParallelOptions po)
    {
        po.CancellationToken.ThrowIfCancellationRequested(); if (levels == 0) return m.Copy();
        // Maps from the deeper levels are disposed as soon as this level has expanded them.
        using var down = Down(m, po); using var small = Lowpass(down, levels - 1, po);
        var width = m.Resolution.X; var h = m.Resolution.Y; using var horizontal = ExpandHorizontal(small, width, po);
        var result = new Map(m.Resolution, 1);
        try
        {
            var src = horizontal.Data; var dst = result.Data;
            Rows(width, h, po, y =>
            {
                var rows = ExpansionRows(y, width, horizontal.Resolution.Y);
                var odd = (y & 1) != 0; var x = 0; var o = y * width;
                for (; x <= width - Lanes; x += Lanes) ExpandV(src, x, rows, odd).CopyTo(dst, o + x);
                for (; x < width; ++x) dst[o + x] = ExpandS(src, x, rows, odd);
            });
            return result;
        }
        catch { result.Dispose(); throw; }
    }

    /// <summary>
    /// Laplacian-pyramid blend of a and b with weight w. At the coarsest level it is a plain lerp.
    /// Above it, the coarse blended result is expanded, and the band-pass details of a and b are
    /// mixed by k and added back; each detail is a level minus its own expanded coarse version.
    /// Smooth content thus follows blurred weights while fine detail follows k.
    /// </summary>
    private static Map Integrate(Map a, Map b, Map w, int levels, float detail, ParallelOptions po)
    {
        var width = a.Resolution.X; var h = a.Resolution.Y; var result = new Map(a.Resolution, 1);
        try
        {
            var aa = a.Data; var bb = b.Data; var ww = w.Data; var dst = result.Data;
            if (levels == 0)
            {
                Rows(width, h, po, y => { var s = y * width; var e = s + width; for (; s <= e - Lanes; s += Lanes) { var p = Load(aa, s); (p + Load(ww, s) * (Load(bb, s) - p)).CopyTo(dst, s); } for (; s < e; ++s) dst[s] = aa[s] + ww[s] * (bb[s] - aa[s]); });
                return result;
            }
            using var da = Down(a, po); using var db = Down(b, po); using var dw = Down(w, po); using var coarse = Integrate(da, db, dw, levels - 1, detail, po); using var ua = ExpandHorizontal(da, width, po); using var ub = ExpandHorizontal(db, width, po); using var uw = ExpandHorizontal(dw, width, po); using var uc = ExpandHorizontal(coarse, width, po);
            // detail chooses the weight for each band: 0 uses the expanded coarse weight, 1 the
            // full-resolution weight; coarse 0.4 and fine 1 with detail 0.5 give 0.7.
            var ea = ua.Data; var eb = ub.Data; var ew = uw.Data; var ec = uc.Data; var dv = new Vector<float>(detail);
            Rows(width, h, po, y =>
            {
                var rows = ExpansionRows(y, width, ua.Resolution.Y);
                var odd = (y & 1) != 0; var x = 0;
                var o = y * width;
                for (; x <= width - Lanes; x += Lanes)
                {
                    var p = ExpandV(ew, x, rows, odd); var k = p + (Load(ww, o + x) - p) * dv;
                    var na = Load(aa, o + x) - ExpandV(ea, x, rows, odd); var nb = Load(bb, o + x) - ExpandV(eb, x, rows, odd);
                    (ExpandV(ec, x, rows, odd) + na + (nb - na) * k).CopyTo(dst, o + x);
                }
                for (; x < width; ++x)
                {
                    var i = o + x; var p = ExpandS(ew, x, rows, odd); var k = p + (ww[i] - p) * detail;
                    var na = aa[i] - ExpandS(ea, x, rows, odd); var nb = bb[i] - ExpandS(eb, x, rows, odd);
                    dst[i] = ExpandS(ec, x, rows, odd) + na + (nb - na) * k;
                }
            });
            return result;
        }
        catch { result.Dispose(); throw; }
    }

    /// <summary>
    /// Smooths the blended heights along the seam by gated diffusion. A detail map marks pixels
    /// whose selection weight is mid-transition (4c(1−c) peaks at 1 for c=0.5) or jumps against the
    /// right or lower neighbour. It is scaled by how far the result departs from the original,
    /// reaching full effect at 0.01. That map is blurred, multiplied by coverage and used as a
    /// per-pixel gate.
    /// </summary>
    private static void Relax(Map m, Map original, Map selection, Map coverage, float strength, int radius, ParallelOptions po)
    {
        if (strength <= 0f) return;
        var width = m.Resolution.X; var height = m.Resolution.Y;
        using var detail = new Map(m.Resolution, 1); var mm = m.Data; var orig = original.Data; var ss = selection.Data; var sd = detail.Data;
        var four = new Vector<float>(4f); var hundred = new Vector<float>(100f);
        Rows(width, height, po, y =>
        {
            var row = y * width; var down = Math.Min(y + 1, height - 1) * width; var x = 0;
            // The vector loop stops a lane short of the last column so i+1 stays in the row; the
            // scalar tail clamps the right neighbour instead.
            for (; x <= width - 1 - Lanes; x += Lanes)
            {
                var i = row + x; var center = Load(ss, i);
                var edge = Vector.Max(Vector.Abs(center - Load(ss, i + 1)), Vector.Abs(center - Load(ss, down + x)));
                (Vector.Max(four * center * (Vector<float>.One - center), edge) * Clamp01(Vector.Abs(Load(mm, i) - Load(orig, i)) * hundred)).CopyTo(sd, i);
            }
            for (; x < width; ++x)
            {
                var i = row + x; var center = ss[i];
                var edge = Math.Max(Math.Abs(center - ss[row + Math.Min(x + 1, width - 1)]), Math.Abs(center - ss[down + x]));
                sd[i] = Math.Max(4f * center * (1f - center), edge) * Math.Clamp(Math.Abs(mm[i] - orig[i]) * 100f, 0f, 1f);
            }
        });
        // Blur depth follows half the transition; after the next pass the gate values live in
        // scale's buffer, while gated only supplies the second ping-pong buffer.
        using var scale = Lowpass(detail, Levels(Math.Max(2, radius / 2), width, height), po);
        using var gated = new Map(m.Resolution, 1);
        var gate = scale.Data; var cov = coverage.Data;
        Rows(width, height, po, y =>
        {
            var start = y * width; var end = start + width;
            for (; start <= end - Lanes; start += Lanes) (Load(gate, start) * Load(cov, start)).CopyTo(gate, start);
            for (; start < end; ++start) gate[start] *= cov[start];
        });
        // Differences smaller than threshold are ignored, so small steps are not flattened; a
        // 1024-wide map gives a threshold of about 0.000244.
        var threshold = 0.25f / Math.Max(width, height); var step = 0.015f * strength;
        var tv = new Vector<float>(threshold); var sv = new Vector<float>(step);
        // Iteration count is a quarter of the transition, clamped to 2..13: transition 103 gives
        // 13.
        var iterations = Math.Clamp(radius / 4, 2, 13); var src = mm; var dst = gated.Data;
        for (var iteration = 0; iteration < iterations; ++iteration)
        {
            Rows(width, height, po, y =>
            {
                var y0 = y; var row = y0 * width;
                void One(int x)
                {
                    var i = row + x; var a = src[i]; var z = gate[i]; var delta = 0f;
                    if (z > 0f)
                    {
                        void Neighbor(int j)
                        {
                            var o = src[j] - a;
                            // The shared gate is the smaller of the two pixels' gates, so nothing
                            // flows between a gated and an ungated pixel.
                            delta += Math.Min(z, gate[j]) * MathF.CopySign(Math.Max(0f, Math.Abs(o) - threshold), o);
                        }
                        if (x > 0) Neighbor(i - 1); if (x + 1 < width) Neighbor(i + 1); if (y0 > 0) Neighbor(i - width); if (y0 + 1 < height) Neighbor(i + width);
                    }
                    dst[i] = a + step * delta;
                }
                Vector<float> OneWide(int j, Vector<float> a, Vector<float> z)
                {
                    var o = Load(src, j) - a;
                    var limited = Vector.Max(Vector<float>.Zero, Vector.Abs(o) - tv);
                    var signed = Vector.ConditionalSelect(Vector.LessThan(o, Vector<float>.Zero), -limited, limited);
                    return Vector.Min(z, Load(gate, j)) * signed;
                }
                One(0);
                var x = 1;
                for (; x <= width - 1 - Lanes; x += Lanes)
                {
                    var i = row + x; var a = Load(src, i); var z = Load(gate, i);
                    // Chunks with no positive gate are copied unchanged, matching what the scalar
                    // path writes for them.
                    if (Vector.LessThanOrEqualAll(z, Vector<float>.Zero)) { a.CopyTo(dst, i); continue; }
                    var delta = OneWide(i - 1, a, z) + OneWide(i + 1, a, z);
                    if (y0 > 0) delta += OneWide(i - width, a, z);
                    if (y0 + 1 < height) delta += OneWide(i + width, a, z);
                    Vector.ConditionalSelect(Vector.GreaterThan(z, Vector<float>.Zero), a + sv * delta, a).CopyTo(dst, i);
                }
                for (; x < width; ++x) One(x);
            });
            (dst, src) = (src, dst);
        }
        // Buffers swap after each sweep; with an odd iteration count the final values sit in
        // gated's buffer and are copied back into m.
        if (!ReferenceEquals(src, mm)) Array.Copy(src, mm, m.Resolution.Area);
    }
}
