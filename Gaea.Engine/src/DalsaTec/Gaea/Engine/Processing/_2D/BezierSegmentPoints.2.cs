/*
 * Holds the four control points of one cubic Bézier segment, set in order by the constructor.
 */
#nullable enable
using System.Numerics;

namespace DalsaTec.Gaea.Engine.Processing._2D;

public struct BezierSegmentPoints
{
    public Vector2 P0, P1, P2, P3;

    public BezierSegmentPoints(Vector2 P0, Vector2 P1, Vector2 P2, Vector2 P3)
    {
        this.P0 = P0;
        this.P1 = P1;
        this.P2 = P2;
        this.P3 = P3;
    }
}
