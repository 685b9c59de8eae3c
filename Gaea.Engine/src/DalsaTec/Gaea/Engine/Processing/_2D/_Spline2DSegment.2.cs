/*
 * Stores one control point and the coefficients of the cubic A·t³ + B·t² + C·t + D for the segment
 * starting there. Its three methods evaluate that cubic, its first derivative and its second
 * derivative at t.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

namespace DalsaTec.Gaea.Engine.Processing._2D;

/// <summary>
/// Represent a segment of the cubic spline.
/// CoefficientA, CoefficientB, CoefficientC, CoefficientD are coefficients of the cubic polynomial.
/// </summary>
public class _Spline2DSegment
{
    /// <summary>
    /// Coefficients stay zero until a spline type sets them, so evaluating before then returns the
    /// zero vector.
    /// </summary>
    public Vector2 position, CoefficientA, CoefficientB, CoefficientC, CoefficientD;

    public _Spline2DSegment(Vector2 position)
    {
        this.position = position;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Vector2 Interpolate(float p)
    {
        return (((CoefficientA * p) + CoefficientB) * p + CoefficientC) * p + CoefficientD;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Vector2 InterpolateDerivative(float p)
    {
        return ((3 * CoefficientA * p) + (2 * CoefficientB)) * p + CoefficientC;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Vector2 InterpolateDerivative2(float p)
    {
        return (6 * CoefficientA * p) + (2 * CoefficientB);
    }
}
