using System;
using System.Collections.Generic;
using System.Numerics;

namespace DalsaTec.Gaea.Engine.Processing._1D.Spline;

[Serializable]
internal class Spline1dConstrained : ISplineType
{
	/// <summary>
	/// Computes the cubic for one segment from its start and end points and the points on either
	/// side, using positions as well as values so that spacing can vary.
	/// </summary>
	public void CalculateCoefficients(int segment, ref List<_Spline1dIrregularSegment> segments)
	{
		int num = segments.Count;
		int num2 = segment - ResourceArrays.GetInt32(0);
		int num3 = segment;
		int num4 = segment + ResourceArrays.GetInt32(0);
		int num5 = segment + ResourceArrays.GetInt32(3);
		// Neighbour indices are clamped into the list, so the first and last segments reuse their
		// own endpoints in place of a missing outer neighbour.
		if (num2 < ResourceArrays.GetInt32(1))
		{
			num2 = ResourceArrays.GetInt32(1);
		}
		if (num4 > num - ResourceArrays.GetInt32(0))
		{
			num4 = num - ResourceArrays.GetInt32(0);
		}
		if (num5 > num - ResourceArrays.GetInt32(0))
		{
			num5 = num - ResourceArrays.GetInt32(0);
		}


		Vector2 vector = segments[num2].position;
		Vector2 vector2 = segments[num3].position;
		Vector2 vector3 = segments[num4].position;
		Vector2 vector4 = segments[num5].position;
		_Spline1dIrregularSegment spline1dIrregularSegment = segments[segment];
		double num9;
		double num10;
		if (num > ResourceArrays.GetInt32(3))
		{
			// A slope is kept only where the start point lies strictly between its neighbours. At
			// a local peak, a valley or a flat step, the slope stays at the constant from the else
			// branch, so the curve does not overshoot the control values.
			if (vector2.Y > vector.Y && vector2.Y < vector3.Y || vector2.Y < vector.Y && vector2.Y > vector3.Y)
			{
				// Harmonic-style combination of the two neighbouring gradients, so the smaller
				// gradient dominates. The strict comparisons above ensure neither Y difference is
				// zero.
				num9 = ResourceArrays.GetDouble(10) / (
                    (vector3.X - vector2.X) / (vector3.Y - vector2.Y) +
                    (vector2.X - vector.X) / (vector2.Y - vector.Y)
                    );

	
			}
			else
			{
				num9 = ResourceArrays.GetDouble(7);
			}
			if (vector3.Y > vector2.Y && vector3.Y < vector4.Y || vector3.Y < vector2.Y && vector3.Y > vector4.Y)
			{
                num10 = ResourceArrays.GetDouble(10) / (
                    (vector4.X - vector3.X) / (vector4.Y - vector3.Y) + 
                    (vector3.X - vector2.X) / (vector3.Y - vector2.Y)
                    );
            }
			else
			{
				num10 = ResourceArrays.GetDouble(7);
			}
			// End segments have no outer neighbour, so the outer slope is rebuilt from the
			// segment's own gradient and the inner slope.
			if (segment == 0)
			{
				num9 = ResourceArrays.GetDouble(137) * (vector3.Y - vector2.Y) / (vector3.X - vector2.X) - ResourceArrays.GetDouble(0) * num10;
			}
			if (segment == num - ResourceArrays.GetInt32(3))
			{
				num10 = ResourceArrays.GetDouble(137) * (vector3.Y - vector2.Y) / (vector3.X - vector2.X) - ResourceArrays.GetDouble(0) * num9;
			}
		}
		else
		{
			// With too few points for neighbour slopes, both ends use the chord gradient and the
			// segment is a straight line.
			num9 = (vector3.Y - vector2.Y) / (vector3.X - vector2.X);
			num10 = num9;
		}
		// The start X is passed as the offset from itself, so the coefficients are in coordinates
		// local to the segment start. Evaluation must subtract the start X first.
		var (a, b, c, d) = HermiteCoefficients(vector2.X - vector2.X, vector3.X - vector2.X, vector2.Y, vector3.Y, num9, num10);


		spline1dIrregularSegment.CoefficientA = a;
		spline1dIrregularSegment.CoefficientB = b;
		spline1dIrregularSegment.CoefficientC = c;
		spline1dIrregularSegment.CoefficientD = d;
		// The segment is a value copied out of the list, so it must be written back for the new
		// coefficients to take effect.
		segments[segment] = spline1dIrregularSegment;
	}

	/// <summary>
	/// Returns cubic, quadratic, linear and constant terms for a Hermite segment from a to b with
	/// values c, d and end slopes e, f. b must differ from a.
	/// </summary>
	private static (float, float, float, float) HermiteCoefficients(double a, double b, double c, double d, double e, double f)
	{
		double num = ResourceArrays.GetDouble(2) / (b - a);
		double num2 = num * num;
		double num3 = b * b;
		double num4 = a * a;
		double num5 = ResourceArrays.GetDouble(136) * (f + ResourceArrays.GetDouble(10) * e) * num + ResourceArrays.GetDouble(13) * (d - c) * num2;
		double num6 = ResourceArrays.GetDouble(10) * (ResourceArrays.GetDouble(10) * f + e) * num - ResourceArrays.GetDouble(13) * (d - c) * num2;
		double num7 = (num6 - num5) / ResourceArrays.GetDouble(13) * num;
		double num8 = (b * num5 - a * num6) / ResourceArrays.GetDouble(10) * num;
		double num9 = (d - c - num8 * (num3 - num4) - num7 * (b * num3 - a * num4)) * num;
		double num10 = c - num9 * a - num8 * num4 - num7 * num4 * a;
		return ((float)num7, (float)num8, (float)num9, (float)num10);
	}
	private static float ClampedSlope(float a, float b, float c, float d, float e)
	{
		float num = (d - c) / a;
		float num2 = (e - d) / b;
		// Signs are folded out so the magnitudes can be compared, then restored afterwards.
		float f = ((num <= ResourceArrays.GetSingle(7)) ? ResourceArrays.GetSingle(40) : ResourceArrays.GetSingle(1));
		float f2 = ((num2 <= ResourceArrays.GetSingle(7)) ? ResourceArrays.GetSingle(40) : ResourceArrays.GetSingle(1));
		float num3 = num * f;
		float num4 = num2 * f2;
		if (num3 > num4)
		{
			num3 = Math.Min(num4 * ResourceArrays.GetSingle(31), num3);
			num = num3 * f;
		}
		else
		{
			num4 = Math.Min(num3 * ResourceArrays.GetSingle(31), num4);
			num2 = num4 * f2;
		}
		return ResourceArrays.GetSingle(2) * (num + num2);
	}

	public ISplineType Clone()
	{
		return (ISplineType)MemberwiseClone();
	}
}
