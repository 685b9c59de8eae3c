/*
 * One cubic piece measured from position.X: Interpolate shifts p to its offset from that start and
 * evaluates by Horner's rule, while both derivative methods apply their formulas to p as passed.
 */
using System;
using System.Numerics;
using System.Text.Json.Serialization;

namespace DalsaTec.Gaea.Engine.Processing._1D.Spline;

//this is a segment, with a start point that can independently define y starting position at x
[Serializable]
public struct _Spline1dIrregularSegment
{
	public Vector2 position;

	[JsonIgnore]
	public float CubicTerm, QuadraticTerm, LinearTerm, ConstantTerm;

	public _Spline1dIrregularSegment(Vector2 position)
	{
		CubicTerm = QuadraticTerm = LinearTerm = ConstantTerm = 0;
		this.position = position;
	}

	public float Interpolate(float p)
	{
		p -= position.X;
		// Terms 1, 0, 0, 2 at offset 2 give ((1*2+0)*2+0)*2+2 = 10.
		return ((CubicTerm * p + QuadraticTerm) * p + LinearTerm) * p + ConstantTerm;
	}

	public float InterpolateDerivative(float p)
	{
		return (3 * CubicTerm * p + 2 * QuadraticTerm) * p + LinearTerm;
	}

	public float InterpolateDerivative2(float p)
	{
		return 6 * CubicTerm * p + 2 * QuadraticTerm;
	}
}
