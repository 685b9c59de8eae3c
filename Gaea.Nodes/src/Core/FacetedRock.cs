/*
 * Builds procedural rock shapes. RockShapeWarp fills two 18 by 18 maps, warpX and warpY, from two
 * kl instances that are set up the same way except for their seeds, and scales the values by
 * shape. FacetedRock takes a seeded XorShift64Star and picks four corners from a fixed table of
 * points on a circle, plus a raised apex. It turns them into four sloping Plane facets and one
 * extra plane. Z returns the lowest of the five plane heights at a point, so the shape is the
 * region under all the planes.
 */
namespace DalsaTec.Gaea.Nodes.Core;

using System;
using System.Numerics;
using Engine;
using System.Threading.Tasks;

internal class RockShapeWarp
{
    public Map warpX;
    public Map warpY;
    public const float rockSize = 128f;

    public RockShapeWarp(int seed, int shape)
    {
        warpX = new Map(new Resolution(18, 18), 1);
        warpY = new Map(new Resolution(18, 18), 1);
        var noiseX = new kl(33);
        var noiseY = new kl(33);
        // Shape 0 uses base scale 170 and gain 3. Any other shape uses 255 and 12. The
        // generators receive the reciprocal, 1/170 or 1/255.
        var baseScale = 170f * (shape == 0 ? 1f : 1.5f);
        var gain = shape == 0 ? 3f : 12f;
        var frequency = 1f / baseScale;
        noiseX.dhg(kl.kn._base);
        noiseY.dhg(kl.kn._base);
        noiseX.dhb(kl.km.chapter);
        noiseY.dhb(kl.km.chapter);
        noiseX.dhd(10);
        noiseX.dha(frequency);
        noiseX.dhf(gain);
        noiseY.dhd(10);
        noiseY.dha(frequency);
        noiseY.dhf(gain);
        // The seeds differ by one, so warpX and warpY hold different fields. All configuration
        // calls above are made before the parallel fill reads from either instance.
        noiseX.dgz(seed + 9);
        noiseY.dgz(seed + 10);

        // Each iteration fills row j using its own row buffers and writes only cells whose second
        // index is j, so no two iterations touch the same cell.
        Parallel.For(0, 18, delegate(int j)
        {
            var rowX = new float[18];
            var rowY = new float[18];
            noiseX.dhu(rowX, 0, j, 0, 18, 1, 1, 1f);
            noiseY.dhu(rowY, 0, j, 0, 18, 1, 1, 1f);
            for (var i = 0; i < 18; i++)
            {
                warpX[i, j] = rowX[i] * (shape == 0 ? 2.5f : 1.5f);
                warpY[i, j] = rowY[i] * (shape == 0 ? 2.5f : 1.5f);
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
    /// Solves z = a·x + b·y + c through the three points by Cramer's rule. The XY projections of A,
    /// B and C must not be collinear, or the reciprocal determinant is infinite. Example:
    /// A=(0,0,0), B=(1,0,1), C=(0,1,0) give determinant 1, a=1, b=0 and c=0, so Z returns x.
    /// </summary>
    public Plane(Vector3 A, Vector3 B, Vector3 C)
    {
        var inverseDeterminant = 1f / ((B.X - A.X) * C.Y + (A.Y - B.Y) * C.X + A.X * B.Y - A.Y * B.X);
        a = (0f - ((B.Y - A.Y) * C.Z + (A.Z - B.Z) * C.Y + A.Y * B.Z - A.Z * B.Y)) * inverseDeterminant;
        b = ((B.X - A.X) * C.Z + (A.Z - B.Z) * C.X + A.X * B.Z - A.Z * B.X) * inverseDeterminant;
        c = ((A.X * B.Y - A.Y * B.X) * C.Z + (A.Z * B.X - A.X * B.Z) * C.Y + (A.Y * B.Z - A.Z * B.Y) * C.X) * inverseDeterminant;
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
        // Places 21 points at equal angular steps from angle 0 on a circle of radius 2 centred at
        // (2,2). Every FacetedRock picks its corners from this shared table.
        offsetArray = new Vector2[21];
        for (var i = 0; i < 21; i++)
        {
            offsetArray[i] = new Vector2(MathF.Cos(i * 0.0478900149f) * 2f + 2f,
                MathF.Sin(i * 0.0478900149f) * 2f + 2f);
        }
    }

    public FacetedRock(int seed)
    {
        // All values are drawn in a fixed order from one generator, so reordering or adding a draw
        // shifts every later value and changes the rock.
        var xorShift64Star = new XorShift64Star(seed - 114);
        // Indices wrap around the 21 points, so every one stays inside offsetArray.
        var start = (int)(xorShift64Star.NextInt() % 21);
        // Each corner index adds 0 or 8 (NextInt() & 8) to a base offset of 0, 9, 17 or 22 from
        // start, which spaces the four corners around the table.
        var corner1 = new Vector3(offsetArray[(start + (int)(xorShift64Star.NextInt() & 8)) % 21], 0f);
        var corner2 = new Vector3(offsetArray[(start + 9 + (int)(xorShift64Star.NextInt() & 8)) % 21], 0f);
        var corner3 = new Vector3(offsetArray[(start + 17 + (int)(xorShift64Star.NextInt() & 8)) % 21], 0f);
        var corner4 = new Vector3(offsetArray[(start + 22 + (int)(xorShift64Star.NextInt() & 8)) % 21], 0f);
        var blend = xorShift64Star.NextFloat() * 20f + 4f;
        var blend2 = xorShift64Star.NextFloat() * 20f + 4f;
        // Mixes the corners bilinearly: blend weights corner1 against corner2 and corner3 against
        // corner4, and blend2 weights the two results. The apex then gets height 1, while the
        // corners stay at 0.
        var apex = (corner1 * blend + corner2 * (1f - blend)) * blend2 + (1f - blend2) * (corner3 * blend + corner4 * (1f - blend));
        apex.Z = 1f;
        float heightA;
        float heightB;
        float heightC;
        // Both branches draw exactly three floats, so the swap only changes which height receives
        // which value, and later draws stay aligned.
        if ((xorShift64Star.NextInt() & 1u) == 0)
        {
            heightA = xorShift64Star.NextFloat();
            heightB = xorShift64Star.NextFloat();
            heightC = xorShift64Star.NextFloat();
        }
        else
        {
            heightC = xorShift64Star.NextFloat();
            heightB = xorShift64Star.NextFloat();
            heightA = xorShift64Star.NextFloat();
        }

        Vector3 a;
        Vector3 b;
        Vector3 c;
        // The two choices differ only in where point a sits, (0,0) or (0,1); b and c are the same
        // in both.
        if ((xorShift64Star.NextInt() & 1u) == 0)
        {
            a = new Vector3(0f, 0f, heightA);
            b = new Vector3(0.01f, 0.01f, heightB);
            c = new Vector3(0f, 0.01f, heightC);
        }
        else
        {
            a = new Vector3(0f, 1f, heightA);
            b = new Vector3(0.01f, 0.01f, heightB);
            c = new Vector3(0f, 0.01f, heightC);
        }

        facet00 = new Plane(corner1, corner2, apex);
        facet01 = new Plane(corner2, corner3, apex);
        facet02 = new Plane(corner3, corner4, apex);
        facet03 = new Plane(corner4, corner1, apex);
        facet10 = new Plane(a, b, c);
    }

    public float Z(Vector2 coordinates)
    {
        // The minimum means the lowest facet defines the surface at each point, so facet10 clips
        // the four pyramid facets wherever it lies below them.
        return Math.Min(
            Math.Min(Math.Min(facet00.Z(coordinates), facet01.Z(coordinates)),
                Math.Min(facet02.Z(coordinates), facet03.Z(coordinates))), facet10.Z(coordinates));
    }
}
