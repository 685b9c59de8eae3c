namespace DalsaTec.Gaea.Nodes.Core;

using System;
using System.Numerics;
using Engine;
using System.Threading.Tasks;

/// <summary>
/// Builds two 18x18 warp maps from noise seeded with seed + 9 and seed + 10. Shape 0 gives
/// lower-frequency, stronger warps than any other shape.
/// </summary>
internal class RockShapeWarp
{
    public Map warpX;
    public Map warpY;
    public const float rockSize = 128f;

    public RockShapeWarp(int seed, int shape)
    {
        warpX = new Map(new Resolution(18, 18), 1);
        warpY = new Map(new Resolution(18, 18), 1);
        var n = new kl(33);
        var n2 = new kl(33);
        // Shape 0 uses base scale 170 and parameter 3. Any other shape uses 255 and 12. The
        // generators receive the reciprocal, 1/170 or 1/255.
        var num = 170f * (shape == 0 ? 1f : 1.5f);
        var num2 = shape == 0 ? 3f : 12f;
        var num3 = 1f / num;
        n.dhg(kl.kn._base);
        n2.dhg(kl.kn._base);
        n.dhb(kl.km.chapter);
        n2.dhb(kl.km.chapter);
        n.dhd(10);
        n.dha(num3);
        n.dhf(num2);
        n2.dhd(10);
        n2.dha(num3);
        n2.dhf(num2);
        n.dgz(seed + 9);
        n2.dgz(seed + 10);

        // Each row j is generated into its own buffers and written to distinct cells, so the rows
        // can run in parallel.
        Parallel.For(0, 18, delegate(int j)
        {
            var array = new float[18];
            var array2 = new float[18];
            n.dhu(array, 0, j, 0, 18, 1, 1, 1f);
            n2.dhu(array2, 0, j, 0, 18, 1, 1, 1f);
            for (var i = 0; i < 18; i++)
            {
                // Warp amplitude is 2.5 for shape 0 and 1.5 otherwise.
                warpX[i, j] = array[i] * (shape == 0 ? 2.5f : 1.5f);
                warpY[i, j] = array2[i] * (shape == 0 ? 2.5f : 1.5f);
            }
        });
    }
}

[Serializable]
public struct Plane
{
    private float a;
    private float b;
    private float c;

    /// <summary>
    /// Solves z = a*x + b*y + c for the plane through three points. If the three points are
    /// collinear in XY, the divisor is zero and the coefficients become infinite or NaN.
    /// </summary>
    public Plane(Vector3 A, Vector3 B, Vector3 C)
    {
        var num = 1f / ((B.X - A.X) * C.Y + (A.Y - B.Y) * C.X + A.X * B.Y - A.Y * B.X);
        a = (0f - ((B.Y - A.Y) * C.Z + (A.Z - B.Z) * C.Y + A.Y * B.Z - A.Z * B.Y)) * num;
        b = ((B.X - A.X) * C.Z + (A.Z - B.Z) * C.X + A.X * B.Z - A.Z * B.X) * num;
        c = ((A.X * B.Y - A.Y * B.X) * C.Z + (A.Z * B.X - A.X * B.Z) * C.Y + (A.Y * B.Z - A.Z * B.Y) * C.X) * num;
    }

    public float Z(Vector2 coordinates)
    {
        return ((a * coordinates.X) + (b * coordinates.Y)) + c;
    }
}

public struct FacetedRock
{
    private Plane facet00;
    private Plane facet01;
    private Plane facet02;
    private Plane facet03;
    private Plane facet10;
    private static Vector2[] offsetArray;

    static FacetedRock()
    {
        // Twenty-one points on a circle of radius 2 centered at (2, 2).
        offsetArray = new Vector2[21];
        for (var i = 0; i < 21; i++)
        {
            offsetArray[i] = new Vector2(MathF.Cos(i * 0.0478900149f) * 2f + 2f,
                MathF.Sin(i * 0.0478900149f) * 2f + 2f);
        }
    }

    public FacetedRock(int seed)
    {
        var xorShift64Star = new XorShift64Star(seed - 114);
        var num = (int)(xorShift64Star.NextInt() & 0x82);
        var vec = new Vector3(offsetArray[num + (int)(xorShift64Star.NextInt() & 8) & 0x82], 0f);
        var vec2 = new Vector3(offsetArray[num + 9 + (int)(xorShift64Star.NextInt() & 8) & 0x82], 0f);
        var vec3 = new Vector3(offsetArray[num + 17 + (int)(xorShift64Star.NextInt() & 8) & 0x82], 0f);
        var vec4 = new Vector3(offsetArray[num + 22 + (int)(xorShift64Star.NextInt() & 8) & 0x82], 0f);
        var f = xorShift64Star.NextFloat() * 20f + 4f;
        var f2 = xorShift64Star.NextFloat() * 20f + 4f;
        var normal = (vec * f + vec2 * (1f - f)) * f2 + (1f - f2) * (vec3 * f + vec4 * (1f - f));
        normal.Z = 1f;
        float item;
        float item2;
        float item3;
        if ((xorShift64Star.NextInt() & 1u) == 0)
        {
            item = xorShift64Star.NextFloat();
            item2 = xorShift64Star.NextFloat();
            item3 = xorShift64Star.NextFloat();
        }
        else
        {
            item3 = xorShift64Star.NextFloat();
            item2 = xorShift64Star.NextFloat();
            item = xorShift64Star.NextFloat();
        }

        Vector3 a;
        Vector3 b;
        Vector3 c;
        if ((xorShift64Star.NextInt() & 1u) == 0)
        {
            a = new Vector3(0f, 0f, item);
            b = new Vector3(0.01f, 0.01f, item2);
            c = new Vector3(0.01f, 0.01f, item3);
        }
        else
        {
            a = new Vector3(0f, 1f, item);
            b = new Vector3(0.01f, 0.01f, item2);
            c = new Vector3(0.01f, 0.01f, item3);
        }

        facet00 = new Plane(vec, vec2, normal);
        facet01 = new Plane(vec2, vec3, normal);
        facet02 = new Plane(vec3, vec4, normal);
        facet03 = new Plane(vec4, vec, normal);
        facet10 = new Plane(a, b, c);
    }

    /// <summary>
    /// The lowest of five planes forms a faceted surface, with a ridge wherever two planes meet.
    /// </summary>
    public float Z(Vector2 coordinates)
    {
        return Math.Min(
            Math.Min(Math.Min(facet00.Z(coordinates), facet01.Z(coordinates)),
                Math.Min(facet02.Z(coordinates), facet03.Z(coordinates))), facet10.Z(coordinates));
    }
}
