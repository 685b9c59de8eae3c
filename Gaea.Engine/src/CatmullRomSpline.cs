/*
 * Fills in the cubic coefficients of one spline segment from the four surrounding control points.
 * Neighbour indices are clamped at both ends of the list, so edge segments reuse their end points.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using DalsaTec.Gaea.Engine.Processing._2D;

/// <summary>
/// Catmul-Rom cubic spline.
/// </summary>
internal class CatmullRomSpline : ISplineType
{
    public void CalculateCoefficients(int segment, ref List<_Spline2DSegment> segments)
    {
        int segmentCount = segments.Count;

        int i_minus1 = segment - 1;
        int i0 = segment;
        int i1 = segment + 1;
        int i2 = segment + 2;

        // Border conditions.
        if (i_minus1 < 0)
            i_minus1 = 0;

        // Indices past the end are clamped too, so with 3 points and segment 1, i2 = 3 clamps to 2
        // and p2 equals p1.
        if (i1 > segmentCount - 1)
            i1 = segmentCount - 1;

        if (i2 > segmentCount - 1)
            i2 = segmentCount - 1;

        Vector2 p_minus1 = segments[i_minus1].position;
        Vector2 p0 = segments[i0].position;
        Vector2 p1 = segments[i1].position;
        Vector2 p2 = segments[i2].position;

        // The segment is a class, so setting fields on curr updates the list entry in place; the
        // cubic gives p0 at t = 0 and p1 at t = 1.
        _Spline2DSegment curr = segments[segment];
        curr.CoefficientA = 0.5f * (3 * p0 - 3 * p1 + p2 - p_minus1);
        curr.CoefficientB = 0.5f * (2 * p_minus1 - 5 * p0 + 4 * p1 - p2);
        curr.CoefficientC = 0.5f * (p1 - p_minus1);
        curr.CoefficientD = p0;
    }

    public ISplineType Clone() => (CatmullRomSpline)Activator.CreateInstance(GetType())!;
}
