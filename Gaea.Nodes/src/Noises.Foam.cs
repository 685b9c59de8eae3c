/*
 * Shades a square height field as specular highlights: it turns sun azimuth and elevation into a
 * light vector, forms the normalized half-vector between it and a fixed vertical vector, and
 * evaluates each row in parallel into a new array. Each parallel row writes only its own slice of
 * shine, so the rows need no locking. data must hold resolution × resolution values.
 */
using DalsaTec.Gaea.Engine;
using System;
using System.Numerics;
using System.Threading.Tasks;

namespace DalsaTec.Gaea.Nodes;

internal static partial class Noises
{
    internal static float[] Foam(float[] data, int _resolution, float _Brightness, float _SunAzimuth, float _SunElevation)
    {
        _Brightness *= NumberTable.Float(156);
        System.Numerics.Vector3 v0 = System.Numerics.Vector3.Normalize(new System.Numerics.Vector3(MathF.Sin(NumberTable.Float(95) * _SunAzimuth)
            , -MathF.Cos(NumberTable.Float(95) * _SunAzimuth), MathF.Tan(NumberTable.Float(95) * _SunElevation)));

        Vector3 v0_1 = new Vector3(0f, 0f, NumberTable.Float(5));
        float[] shine = new float[data.Length];
        // Scales the height differences by the terrain height and the vertical component by
        // terrain width per cell, so slopes match the session's terrain proportions rather than
        // raw sample units.
        Vector3 normalCoeff = new Vector3(-Session.Terrain.Height, Session.Terrain.Height, Session.Terrain.Width / _resolution);
        Vector3 bisectorVector = System.Numerics.Vector3.Normalize(v0 + v0_1);

        Parallel.For(0, _resolution, row => ShineRow(row, data, _resolution, normalCoeff, bisectorVector, _Brightness, shine));

        return shine;
    }
    // Blinn shine of one row: the normal from central differences (scaled by normalCoeff) dotted with the bisector, times brightness.
    private static void ShineRow(int row, float[] data, int res, Vector3 normalCoeff, Vector3 bisector, float brightness, float[] shine)
    {
        // Rows and columns are clamped at the border, so edges use a one-sided difference; at x =
        // 0, dx is data[row*res+1] - data[row*res].
        int ym = Math.Max(row - 1, 0), yp = Math.Min(row + 1, res - 1);
        for (int x = 0; x < res; x++)
        {
            float dx = data[row * res + Math.Min(x + 1, res - 1)] - data[row * res + Math.Max(x - 1, 0)];
            float dy = data[yp * res + x] - data[ym * res + x];
            var n = Vector3.Normalize(new Vector3(normalCoeff.X * dx, normalCoeff.Y * dy, normalCoeff.Z));
            // Normals facing away from the half-vector give a negative dot product, which is
            // clamped to zero instead of darkening.
            shine[row * res + x] = brightness * MathF.Max(0f, Vector3.Dot(n, bisector));
        }
    }
}
