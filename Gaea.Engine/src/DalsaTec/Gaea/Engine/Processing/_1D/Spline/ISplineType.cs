/*
 * Defines the strategy that computes one span's cubic, with two implementations that differ only
 * in how they choose the tangents at the span's ends. Each takes the nodes at s−1 to s+2,
 * repeating the first or last node at the ends of the list. It then derives tangents at nodes s
 * and s+1, turns them into cubic coefficients with a Hermite solve, and writes the updated entry
 * back into the list.
 */
using System.Numerics;

namespace DalsaTec.Gaea.Engine.Processing._1D.Spline;

public interface ISplineType
{
    public void CalculateCoefficients(int segment, ref List<_Spline1dIrregularSegment> segments)
    {
    }

    ISplineType Clone();
}
/// <summary>
/// Catmull-Rom
/// </summary>
[Serializable]
internal class Spline1dCatmullRom : ISplineType
{
    /// <summary>
    /// Solves y = a1·x³ + a2·x² + a3·x + a4 through (x0,y0) and (x1,y1) with slopes d0 and d1. b1
    /// and b2 are the second derivatives at the two ends, the constant third derivative gives a1,
    /// the linear second derivative gives a2, and the end values give a3 and a4. Example: y from 0
    /// to 1 over x from 0 to 1 with d0 = d1 = 1 gives b1 = b2 = 0 and the line y = x.
    /// </summary>
    private static (float, float, float, float) FindCoefficients(float x0, float x1, float y0, float y1, float d0,
        float d1)
    {
        float temp1 = 1.0F / (x1 - x0);
        float temp2 = temp1 * temp1;
        float x0Squared = x1 * x1;
        float x1Squared = x0 * x0;
        float b1 = -2.0F * (d1 + 2.0F * d0) * temp1 + 6.0F * (y1 - y0) * temp2;
        float b2 = 2.0F * (2.0F * d1 + d0) * temp1 - 6.0F * (y1 - y0) * temp2;
        float a1 = (b2 - b1) / 6.0F * temp1;
        float a2 = (x1 * b1 - x0 * b2) / 2.0F * temp1;
        float a3 = (y1 - y0 - a2 * (x0Squared - x1Squared) - a1 * (x1 * x0Squared - x0 * x1Squared)) * temp1;
        float a4 = y0 - a3 * x0 - a2 * x1Squared - a1 * x1Squared * x0;
        return (a1, a2, a3, a4);
    }

    public void CalculateCoefficients(int s, ref List<_Spline1dIrregularSegment> segments)
    {
        int nv = segments.Count;
        int s0 = s - 1;
        int s1 = s;
        int s2 = s + 1;
        int s3 = s + 2;
        if (s0 < 0) s0 = 0;
        if (s2 > nv - 1) s2 = nv - 1;
        if (s3 > nv - 1) s3 = nv - 1;
        Vector2 p0 = segments[s0].position;
        Vector2 p1 = segments[s1].position;
        Vector2 p2 = segments[s2].position;
        Vector2 p3 = segments[s3].position;
        var seg = segments[s];
        float a1, b1;
        // Widths are floored at a tiny value so that repeated end nodes don't divide by zero.
        // Their numerator is zero too, so that term drops out and the end tangent becomes half the
        // one real secant slope.
        float div1 = Math.Max(p1.X - p0.X, 0.0000001f);
        float div2 = Math.Max(p2.X - p1.X, 0.0000001f);
        float div3 = Math.Max(p3.X - p2.X, 0.0000001f);
        // Each tangent is the mean of the secant slopes on either side of its node. Example: nodes
        // (0,0), (1,1) and (3,5) give 0.5·(1 + 2) = 1.5 at the middle node.
        a1 = 0.5F * ((p1.Y - p0.Y) / div1 + (p2.Y - p1.Y) / div2);
        b1 = 0.5F * ((p2.Y - p1.Y) / div2 + (p3.Y - p2.Y) / div3);
        (seg.CubicTerm, seg.QuadraticTerm, seg.LinearTerm, seg.ConstantTerm) = FindCoefficients(p1.X - p1.X, p2.X - p1.X, p1.Y, p2.Y, a1, b1);
        segments[s] = seg;
    }

    public ISplineType Clone() => (ISplineType)MemberwiseClone();
}

/// <summary>
/// Gradient constrained spline.
/// </summary>
[Serializable]
internal class Spline1dConstrained : ISplineType
{
    private static (float, float, float, float) FindCoefficients(double x0, double x1, double y0, double y1,
        double d0, double d1)
    {
        double temp1 = 1 / (x1 - x0);
        double temp2 = temp1 * temp1;
        double x0Squared = x1 * x1;
        double x1Squared = x0 * x0;
        double b1 = -2.0 * (d1 + 2.0 * d0) * temp1 + 6.0 * (y1 - y0) * temp2;
        double b2 = 2.0 * (2.0 * d1 + d0) * temp1 - 6.0 * (y1 - y0) * temp2;
        double a1 = (b2 - b1) / 6 * temp1;
        double a2 = (x1 * b1 - x0 * b2) / 2 * temp1;
        double a3 = (y1 - y0 - a2 * (x0Squared - x1Squared) - a1 * (x1 * x0Squared - x0 * x1Squared)) * temp1;
        double a4 = y0 - a3 * x0 - a2 * x1Squared - a1 * x1Squared * x0;
        return ((float)a1, (float)a2, (float)a3, (float)a4);
    }

    private static float FindD(float dXBack, float dXFront, float yBack, float yFront, float d)
    {
        float slopeBack = (d - yBack) / dXBack;
        float slopeFront = (yFront - d) / dXFront;
        var signBack = slopeBack <= 0.0f ? -1 : 1;
        var signFront = slopeFront <= 0.0f ? -1 : 1;
        float backPart = slopeBack * signBack;
        float frontPart = slopeFront * signFront;
        if (backPart > frontPart)
        {
            backPart = Math.Min(frontPart * 3, backPart);
            slopeBack = backPart * signBack;
        }
        else
        {
            frontPart = Math.Min(backPart * 3, frontPart);
            slopeFront = frontPart * signFront;
        }

        return 0.5f * (slopeBack + slopeFront);
    }

    public void CalculateCoefficients(int s, ref List<_Spline1dIrregularSegment> segments)
    {
        int nv = segments.Count;
        int s0 = s - 1;
        int s1 = s;
        int s2 = s + 1;
        int s3 = s + 2;
        if (s0 < 0) s0 = 0;
        if (s2 > nv - 1) s2 = nv - 1;
        if (s3 > nv - 1) s3 = nv - 1;
        Vector2 p0 = segments[s0].position;
        Vector2 p1 = segments[s1].position;
        Vector2 p2 = segments[s2].position;
        Vector2 p3 = segments[s3].position;
        var seg = segments[s];
        double a1, b1;
        // A flag is true only where its node lies strictly between its neighbours in Y. At a peak,
        // a trough or a flat step the tangent is zero, so the curve cannot overshoot there.
        bool slope1 = p1.Y > p0.Y && p1.Y < p2.Y || p1.Y < p0.Y && p1.Y > p2.Y;
        bool slope2 = p2.Y > p1.Y && p2.Y < p3.Y || p2.Y < p1.Y && p2.Y > p3.Y;
        if (nv > 2)
        {
            // This is the harmonic mean of the two adjacent slopes, written as run over rise; the
            // flags guarantee that both rises are nonzero and share a sign. Example: slopes 1 and
            // 2 give 2 / (1 + 0.5) ≈ 1.33.
            a1 = slope1 ? 2.0 / ((p2.X - p1.X) / (p2.Y - p1.Y) + (p1.X - p0.X) / (p1.Y - p0.Y)) : 0.0;
            b1 = slope2 ? 2.0 / ((p3.X - p2.X) / (p3.Y - p2.Y) + (p2.X - p1.X) / (p2.Y - p1.Y)) : 0.0;
            // End spans have no real neighbour beyond the end, so the outer tangent is 1.5·secant
            // − 0.5·inner tangent. Example: a secant of 2 and an inner tangent of 1 give 2.5.
            if (s == 0)
                a1 = 3.0 / 2 * (p2.Y - p1.Y) / (p2.X - p1.X) - 1.0 / 2 * b1;
            if (s == nv - 2)
                b1 = 3.0 / 2 * (p2.Y - p1.Y) / (p2.X - p1.X) - 1.0 / 2 * a1;
        }
        else
        {
            // With only two nodes both tangents equal the secant slope, which zeroes the cubic and
            // quadratic terms and makes the span a straight line.
            a1 = (p2.Y - p1.Y) / (p2.X - p1.X);
            b1 = a1;
        }

        (seg.CubicTerm, seg.QuadraticTerm, seg.LinearTerm, seg.ConstantTerm) = FindCoefficients(p1.X - p1.X, p2.X - p1.X, p1.Y, p2.Y, a1, b1);
        segments[s] = seg;
    }

    public ISplineType Clone() => (ISplineType)MemberwiseClone();
}
