/*
 * Holds a point and four cubic coefficients, and evaluates that cubic and its first and second
 * derivatives at parameter p.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

namespace DalsaTec.Gaea.Engine.Processing._2D;

public class _Spline2DSegment
{
	public Vector2 position;

	public Vector2 CoefficientA;

	public Vector2 CoefficientB;

	public Vector2 CoefficientC;

	public Vector2 CoefficientD;

	public _Spline2DSegment( Vector2 position )
	{
		this.position = position;
	}

	[MethodImpl( MethodImplOptions.AggressiveInlining )]
	public Vector2 Interpolate( float p )
	{
		// Horner form of A·p³ + B·p² + C·p + D; at p = 0 it returns D.
		return ( ( ( ( CoefficientA * p ) + CoefficientB ) * p ) + CoefficientC ) * p + CoefficientD;
	}

	[MethodImpl( MethodImplOptions.AggressiveInlining )]
	public Vector2 InterpolateDerivative( float p )
	{
		// First derivative 3A·p² + 2B·p + C, also in Horner form.
		return ( ( ( 3 * CoefficientA * p ) + ( 2 * CoefficientB ) ) * p ) + CoefficientC;
	}

	[MethodImpl( MethodImplOptions.AggressiveInlining )]
	public Vector2 InterpolateDerivative2( float p )
	{
		// Second derivative 6A·p + 2B.
		return ( 6 * CoefficientA * p ) + ( 2 * CoefficientB );
	}
}
