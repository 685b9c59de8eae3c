/*
 * Builds tangents for the cubic between two nodes by taking the nodes on either side, shortening
 * whichever neighbour lies farther from the centre node, and scaling the span across it.
 * CalculateCoefficients clamps a four-node window as Spline1dCatmullRom does, constrains around
 * each end of the segment in turn, and forms A to D from the two nodes and the two tangents.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Numerics;
using DalsaTec.Gaea.Engine.Processing._2D;

internal class Spline1dConstrained2 : ISplineType
{
    /// <summary>
    /// Scales vector down to limit's length while keeping its direction; comparing squared lengths
    /// avoids a square root unless scaling is needed.
    /// </summary>
    private Vector2 ClampLength(Vector2 vector, Vector2 limit)
    {
        float vectorLengthSquared = Vector2.Dot(vector, vector);
        float limitLengthSquared = Vector2.Dot(limit, limit);
        if (vectorLengthSquared > limitLengthSquared)
        {
            vector *= (float)Math.Sqrt(limitLengthSquared / vectorLengthSquared);
        }

        return vector;
    }

    /// <summary>
    /// The farther neighbour's offset from current is clamped to a looked-up multiple of the nearer
    /// one's; on a tie, next is the one clamped.
    /// </summary>
    private void ConstrainNeighbours(ref Vector2 previous, ref Vector2 current, ref Vector2 next)
    {
        float previousDistanceSquared = Vector2.Dot(current - previous, current - previous);
        float nextDistanceSquared = Vector2.Dot(current - next, current - next);
        if (previousDistanceSquared > nextDistanceSquared)
        {
            previous = current + ClampLength(previous - current, ResourceArrays.GetSingle(55) * (next - current));
            return;
        }

        next = current + ClampLength(next - current, ResourceArrays.GetSingle(55) * (previous - current));
    }

    public void CalculateCoefficients(int segment, ref List<_Spline2DSegment> segments)
    {
        int count = segments.Count;
        int previousIndex = segment - ResourceArrays.GetInt32(0);
        int currentIndex = segment;
        int nextIndex = segment + ResourceArrays.GetInt32(0);
        int nextNextIndex = segment + ResourceArrays.GetInt32(3);
        if (previousIndex < ResourceArrays.GetInt32(1))
        {
            previousIndex = ResourceArrays.GetInt32(1);
        }

        if (nextIndex > count - ResourceArrays.GetInt32(0))
        {
            nextIndex = count - ResourceArrays.GetInt32(0);
        }

        if (nextNextIndex > count - ResourceArrays.GetInt32(0))
        {
            nextNextIndex = count - ResourceArrays.GetInt32(0);
        }

        Vector2 p0 = segments[previousIndex].position;
        Vector2 p1 = segments[currentIndex].position;
        Vector2 p2 = segments[nextIndex].position;
        Vector2 p3 = segments[nextNextIndex].position;
        _Spline2DSegment target = segments[segment];

        Vector2 previous = p0;
        Vector2 current = p1;
        Vector2 next = p2;
        Vector2 nextNext = p3;
        // Skipped when a neighbour coincides with the centre node.
        if (previous != current && current != next)
        {
            ConstrainNeighbours(ref previous, ref current, ref next);
        }

        Vector2 startTangent = ResourceArrays.GetSingle(2) * (next - previous);

        // Reset to the unconstrained node; the second call may also shorten current, which is
        // restored after the end tangent.
        next = p2;
        if (current != next && next != nextNext)
        {
            ConstrainNeighbours(ref current, ref next, ref nextNext);
        }

        Vector2 endTangent = ResourceArrays.GetSingle(2) * (nextNext - current);
        current = p1;

        target.CoefficientA = ResourceArrays.GetSingle(117) * next + ResourceArrays.GetSingle(0) * current + endTangent + startTangent;
        target.CoefficientB = ResourceArrays.GetSingle(31) * next - ResourceArrays.GetSingle(31) * current - endTangent - ResourceArrays.GetSingle(0) * startTangent;
        target.CoefficientC = startTangent;
        target.CoefficientD = current;
    }

    /// <summary>
    /// Creates a fresh instance of the runtime type rather than copying, so that type needs a
    /// parameterless constructor.
    /// </summary>
    public ISplineType Clone()
    {
        return (Spline1dConstrained2)Activator.CreateInstance(GetType())!;
    }
}
