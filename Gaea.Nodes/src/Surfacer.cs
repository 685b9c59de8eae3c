/*
 * Turns a height map into surface-curvature masks. Harsh takes finite differences of the
 * normalised height values over a clamped 3×3 window, scores each pixel with a horizontal,
 * vertical or averaged curvature term, and maps that score to a mask that is softened by a blur.
 * Rocky instead scales heights by the session terrain height and works on a fixed cell spacing of
 * m_cellLength. It turns the minimal principal curvature, built from the mean and Gaussian
 * curvature, into a falloff mask. Rocky writes the static fields that GetHeight reads, so they are
 * shared by every call.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

internal static class Surfacer
{
    private const float m_limit = 10000.0f;
    /// <summary>
    /// Set by Rocky to the map's row count.
    /// </summary>
    private static int m_height;
    private static int m_cellLength = 6;
    /// <summary>
    /// Written by Rocky before its loop; GetHeight multiplies every sample by it, so heights are in
    /// terrain units only after Rocky has run.
    /// </summary>
    private static int m_terrainHeight;

    internal static Map Harsh(Map heights, float strength, int type = 0)
    {
        // Example: strength 1 gives max 4, falloffMax 4.01 and maxFactor about 0.01, a very narrow
        // linear ramp above max.
        var max = strength/0.25f;
        var falloffMax = max + 0.01f;
        var maxFactor = falloffMax - max;

        var width = heights.Resolution.X;
        var height = heights.Resolution.Y;
        var curveMap = new Map(heights.Resolution);

        var choice = type;

        // The grid spacing is taken over a unit square, so the derivatives below are per unit of
        // map extent, not per pixel.
        var ux = 1.0f / (width - 1);
        var uy = 1.0f / (height - 1);

        Parallel.For(0, height, y =>
        {
            for (var x = 0; x < width; x++)
            {
                // At the borders the missing neighbour is replaced by the centre pixel, so the
                // central difference there uses only one side.
                var xp1 = x == width - 1 ? x : x + 1;
                var xm1 = x == 0 ? x : x - 1;
                var yp1 = y == height - 1 ? y : y + 1;
                var ym1 = y == 0 ? y : y - 1;

                var z11 = heights.Data[x + y*width];

                var z01 = heights.Data[xm1 + y*width];
                var z21 = heights.Data[xp1 + y*width];
                var z10 = heights.Data[x + ym1*width];
                var z12 = heights.Data[x + yp1*width];
                var z00 = heights.Data[xm1 + ym1*width];
                var z02 = heights.Data[xm1 + yp1*width];
                var z20 = heights.Data[xp1 + ym1*width];
                var z22 = heights.Data[xp1 + yp1*width];

                var dx = (z21 - z01)/(2.0f*ux);
                var dy = (z12 - z10)/(2.0f*uy);
                var dxx = (z21 - 2.0f*z11 + z01)/(ux*ux);
                var dyy = (z12 - 2.0f*z11 + z10)/(uy*uy);
                var dxy = (z22 - z20 - z02 + z00)/(4.0f*ux*uy);

                // Any type other than 0, 1 or 2 scores 0.
                var t = choice switch
                {
                    0 => Horizontal(dx, dy, dxx, dyy, dxy),
                    1 => Vertical(dx, dy, dxx, dyy, dxy),
                    2 => Average(dx, dy, dxx, dyy, dxy),
                    _ => 0.0f
                };

                // These tests run in order and a later match overwrites an earlier one. The last
                // line inverts whatever value was written, and a pixel that matched none of them
                // becomes 1.
                if (t >= 90 && t <= max)
                    curveMap[x, y] = 1.0f;
                if (t > max && t < falloffMax)
                    curveMap[x, y] = 1.0f - (t - max)/maxFactor;
                if (t < 90 && t > -82)
                    curveMap[x, y] = (t + 82)/113;

                curveMap[x, y] = 1.0f - curveMap[x, y];
            }
        });

        // The smoothing radius scales with width: 1024 pixels give 7.168.
        return Blends.Blend(curveMap, MapTools2.Smooth(curveMap, 0.007f*curveMap.Resolution.X), 2);
    }

    private static float Horizontal(float dx, float dy, float dxx, float dyy, float dxy)
    {
        // Combines the gradient and second derivatives weighted by the direction perpendicular to
        // the gradient, then divides by the squared gradient length.
        var result = 162.0f * (dy * dy * dxx + dx * dx * dyy - dx * dy * dxy);
        result /= dx * dx + dy * dy;
        // A flat pixel with zero gradient gives 0/0; it is forced to 0 and so comes out as 0.5.
        if (float.IsInfinity(result) || float.IsNaN(result))
            result = 0.0f;
        if (result < -500.0f)
            result = -500.0f;
        if (result > 500.0f)
            result = 500.0f;
        // Clamping to ±500 and rescaling maps the score into 0..1. Example: 250 becomes 0.5 and
        // then 0.75.
        result /= 500.0f;
        result = result * 0.5f + 0.5f;

        return result;
    }

    private static float Vertical(float dx, float dy, float dxx, float dyy, float dxy)
    {
        // Same normalisation as Horizontal, but the second derivatives are weighted along the
        // gradient direction.
        var result = 162.0f * (dx * dx*dxx + dy * dy*dyy + dx*dy*dxy);
        result /= dx * dx + dy * dy;
        if (float.IsInfinity(result) || float.IsNaN(result))
            result = 0.0f;
        if (result < -500.0f)
            result = -500.0f;
        if (result > 500.0f)
            result = 500.0f;
        result /= 500.0f;
        result = result * 0.5f + 0.5f;

        return result;
    }

    private static float Average(float dx, float dy, float dxx, float dyy, float dxy)
    {
        var h = Horizontal(dx, dy, dxx, dyy, dxy);
        var v = Vertical(dx, dy, dxx, dyy, dxy);

        return (h + v) * 0.5f;
    }

    internal static Map Rocky(this Map heights, float falloff = 5f, float density = 0.0f)
    {
        m_terrainHeight = (int) Session.Terrain.Height;

        // Example with falloff 5: curves in 0..0.01 score 1, -2.5 scores (−2.5+5)/5 = 0.5, and
        // 2.51 scores 1 − 2.5/5 = 0.5; anything beyond ±5 keeps the cleared 0.
        var falloffMax = 0.01f + falloff;
        var falloffMin = 0.0f - falloff;

        var minFactor = 0.0f - falloffMin;
        var maxFactor = falloffMax - 0.01f;

        m_height = heights.Resolution.Y;

        var width = heights.Resolution.X;
        var height = heights.Resolution.Y;
        var curveMap = new Map(heights.Resolution);
        curveMap.Clear(0);

        // The outer ring of pixels is skipped because GetDerivatives reads x±1 and y±1 without
        // clamping, so the border stays 0 from Clear.
        Parallel.For(1, height - 1, y =>
        {
            for (var x = 1; x < width - 1; x++)
            {
                GetDerivatives(ref heights, x, y, out var d1, out var d2);
                var curve = MinimalCurvature(d1.X, d1.Y, d2.X, d2.Y, d2.Z);
                if (curve >= 0.0f && curve <= 0.01f)
                    curveMap[x, y] = 1.0f;
                else if (curve < 0.0f && curve > falloffMin)
                    curveMap[x, y] = (curve - falloffMin)/minFactor;
                else if (curve > 0.01f && curve < falloffMax)
                    curveMap[x, y] = 1.0f - (curve - 0.01f)/maxFactor;
                else curveMap[x, y] = curveMap[x, y];
            }
        });

        if (density != 0)
            curveMap = MapExtensions.Densify(curveMap, density);

        return curveMap;
    }

    private static float MeanCurvature(float zx, float zy, float zxx, float zyy, float zxy)
    {
        var zx2 = zx * zx;
        var zy2 = zy * zy;
        var zxy1 = zx2 + zy2;

        // Mean curvature of a height field z(x,y): the numerator from the first and second
        // partials over 2(1+zx²+zy²)^1.5.
        var numerator = (1 + zy2) * zxx - 2 * zxy * zx * zy + (1 + zx2) * zyy;
        var denominator = 2 * MathF.Pow(zxy1 + 1, 1.5f);
        return SafeMath.Div(numerator, denominator);
    }

    private static float GaussianCurvature(float zx, float zy, float zxx, float zyy, float zxy)
    {
        var zx2 = zx * zx;
        var zy2 = zy * zy;
        var zxy1 = zx2 + zy2;

        // Gaussian curvature: the Hessian determinant over (1+zx²+zy²)².
        var numerator = zxx * zyy - zxy * zxy;
        var denominator = MathF.Pow(zxy1 + 1, 2);
        return SafeMath.Div(numerator, denominator);
    }

    private static float MinimalCurvature(float zx, float zy, float zxx, float zyy, float zxy)
    {
        var mc = MeanCurvature(zx, zy, zxx, zyy, zxy);
        var gc = GaussianCurvature(zx, zy, zxx, zyy, zxy);

        // The smaller principal curvature, H − √(H² − K), where H is the mean and K the Gaussian
        // curvature.
        var tc = mc * mc - gc;
        var ts = SafeMath.Sqrt(tc);
        return mc - ts;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float GetHeight(ref Map data, int x, int y)
    {
        return data[x, y] * m_terrainHeight;
    }

    private static void GetDerivatives(ref Map data, int x, int y, out Vector2 d1, out Vector3 d2)
    {
        var h = (float) m_cellLength;
        var h2 = h * h;
        
        // The nine samples are laid out as rows m n o at y+1, i j k at y, and a b c at y−1.
        var m = GetHeight(ref data, x-1, y+1);
        var n = GetHeight(ref data, x, y+1);
        var o = GetHeight(ref data, x+1, y+1);
        var i = GetHeight(ref data, x-1, y);
        var j = GetHeight(ref data, x, y);
        var k = GetHeight(ref data, x+1, y);
        var a = GetHeight(ref data, x-1, y-1);
        var b = GetHeight(ref data, x, y-1);
        var c = GetHeight(ref data, x+1, y-1);
        
        // Averages three central differences across a span of 2h, hence the 6·h divisor (3 rows ×
        // 2h).
        var Dh = (o+k+c-m-i-a) / (6 * h);
        var Dv = (m+n+o-a-b-c) / (6 * h);
        // Second differences: the outer columns minus twice the centre column, and the outer rows
        // minus twice the centre row, each summed over three lines and divided by 6h².
        var Dxx = (m+i+a+k+o+c-2*(n+j+b)) / (6*h2);
        var Dyy = (m+n+o+a+b+c-2*(i+j+k)) / (6*h2);
        // Cross derivative taken from the four corners over 4h².
        var Dxy = (o+a-m-c) / (4*h2);

        // All derivatives are negated before they are returned, which flips the sign of the
        // curvature that Rocky tests.
        d1 = new Vector2(-Dh, -Dv);
        d2 = new Vector3(-Dxx, -Dyy, -Dxy);
    }
}
