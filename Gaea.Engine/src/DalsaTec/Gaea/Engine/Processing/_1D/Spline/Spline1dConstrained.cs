/*
 * Computes constrained-spline cubic coefficients for irregularly spaced segments, where each
 * segment holds a 2D position. Slopes come from the neighbouring positions. The cubic is solved in
 * double precision with x measured from the segment's start X, and the result is written into
 * CoefficientA through CoefficientD. Clone returns a shallow MemberwiseClone; the class has no
 * fields, so the copy carries no state.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace DalsaTec.Gaea.Engine.Processing._1D.Spline;

[Serializable]
internal class Spline1dConstrained : ISplineType
{
	/// <summary>
	/// Neighbour indices are clamped into the list as in the regular spline, so segments at either
	/// end reuse an endpoint as the missing neighbour.
	/// </summary>
	public void CalculateCoefficients(int segment, ref List<_Spline1dIrregularSegment> segments)
	{
		int count = segments.Count;
		int beforeIndex = segment - ResourceArrays.GetInt32(0);
		int startIndex = segment;
		int endIndex = segment + ResourceArrays.GetInt32(0);
		int afterIndex = segment + ResourceArrays.GetInt32(3);
		if (beforeIndex < ResourceArrays.GetInt32(1))
		{
			beforeIndex = ResourceArrays.GetInt32(1);
		}
		if (endIndex > count - ResourceArrays.GetInt32(0))
		{
			endIndex = count - ResourceArrays.GetInt32(0);
		}
		if (afterIndex > count - ResourceArrays.GetInt32(0))
		{
			afterIndex = count - ResourceArrays.GetInt32(0);
		}


		Vector2 before = segments[beforeIndex].position;
		Vector2 start = segments[startIndex].position;
		Vector2 end = segments[endIndex].position;
		Vector2 after = segments[afterIndex].position;
		_Spline1dIrregularSegment spline1dIrregularSegment = segments[segment];
		double startSlope;
		double endSlope;
		if (count > ResourceArrays.GetInt32(3))
		{
			// The slope is the reciprocal of the summed run-over-rise of the two adjacent spans,
			// scaled by a constant. It is only used when start.Y lies strictly between its
			// neighbours, which keeps both rises nonzero.
			if (start.Y > before.Y && start.Y < end.Y || start.Y < before.Y && start.Y > end.Y)
			{
				startSlope = ResourceArrays.GetDouble(10) / (
                    (end.X - start.X) / (end.Y - start.Y) +
                    (start.X - before.X) / (start.Y - before.Y)
                    );

	
			}
			else
			{
				startSlope = ResourceArrays.GetDouble(7);
			}
			if (end.Y > start.Y && end.Y < after.Y || end.Y < start.Y && end.Y > after.Y)
			{
                endSlope = ResourceArrays.GetDouble(10) / (
                    (after.X - end.X) / (after.Y - end.Y) + 
                    (end.X - start.X) / (end.Y - start.Y)
                    );
            }
			else
			{
				endSlope = ResourceArrays.GetDouble(7);
			}
			if (segment == 0)
			{
				// The first and last segments rebuild the outer slope from their own secant and
				// the inner slope.
				startSlope = ResourceArrays.GetDouble(137) * (end.Y - start.Y) / (end.X - start.X) - ResourceArrays.GetDouble(0) * endSlope;
			}
			if (segment == count - ResourceArrays.GetInt32(3))
			{
				endSlope = ResourceArrays.GetDouble(137) * (end.Y - start.Y) / (end.X - start.X) - ResourceArrays.GetDouble(0) * startSlope;
			}
		}
		else
		{
			// Too few nodes: both ends take the secant slope of the segment.
			startSlope = (end.Y - start.Y) / (end.X - start.X);
			endSlope = startSlope;
		}
		// x0 is start.X minus itself, so the coefficients are expressed in terms of distance from
		// start.X, and the width is end.X minus start.X.
		var (cubic, quadratic, linear, constant) = HermiteCoefficients(start.X - start.X, end.X - start.X, start.Y, end.Y, startSlope, endSlope);


		spline1dIrregularSegment.CoefficientA = cubic;
		spline1dIrregularSegment.CoefficientB = quadratic;
		spline1dIrregularSegment.CoefficientC = linear;
		spline1dIrregularSegment.CoefficientD = constant;
		// The segment is a struct copy, so it must be written back into the list for the
		// coefficients to be kept.
		segments[segment] = spline1dIrregularSegment;
	}

	/// <summary>
	/// Returns cubic, quadratic, linear and constant terms for a Hermite segment from x0 to x1 with
	/// values y0, y1 and end slopes slope0, slope1. x1 must differ from x0.
	/// </summary>
	private static (float, float, float, float) HermiteCoefficients(double x0, double x1, double y0, double y1, double slope0, double slope1)
	{
		// The same Hermite construction as the regular spline, done in double precision and
		// narrowed to float only on return.
		double inverseWidth = ResourceArrays.GetDouble(2) / (x1 - x0);
		double inverseWidthSquared = inverseWidth * inverseWidth;
		double x1Squared = x1 * x1;
		double x0Squared = x0 * x0;
		double curvatureStart = ResourceArrays.GetDouble(136) * (slope1 + ResourceArrays.GetDouble(10) * slope0) * inverseWidth + ResourceArrays.GetDouble(13) * (y1 - y0) * inverseWidthSquared;
		double curvatureEnd = ResourceArrays.GetDouble(10) * (ResourceArrays.GetDouble(10) * slope1 + slope0) * inverseWidth - ResourceArrays.GetDouble(13) * (y1 - y0) * inverseWidthSquared;
		double cubic = (curvatureEnd - curvatureStart) / ResourceArrays.GetDouble(13) * inverseWidth;
		double quadratic = (x1 * curvatureStart - x0 * curvatureEnd) / ResourceArrays.GetDouble(10) * inverseWidth;
		double linear = (y1 - y0 - quadratic * (x1Squared - x0Squared) - cubic * (x1 * x1Squared - x0 * x0Squared)) * inverseWidth;
		double constant = y0 - linear * x0 - quadratic * x0Squared - cubic * x0Squared * x0;
		return ((float)cubic, (float)quadratic, (float)linear, (float)constant);
	}
	/// <summary>
	/// Takes the secant slopes on each side and splits each into a sign and a magnitude. A zero
	/// slope falls into the first sign branch. The larger magnitude is capped at a constant
	/// multiple of the smaller one, and the method returns a scaled sum of the two resulting
	/// slopes.
	/// </summary>
	private static float ClampedSlope(float leftWidth, float rightWidth, float previous, float current, float next)
	{
		float leftSlope = (current - previous) / leftWidth;
		float rightSlope = (next - current) / rightWidth;
		float leftSign = ((leftSlope <= ResourceArrays.GetSingle(7)) ? ResourceArrays.GetSingle(40) : ResourceArrays.GetSingle(1));
		float rightSign = ((rightSlope <= ResourceArrays.GetSingle(7)) ? ResourceArrays.GetSingle(40) : ResourceArrays.GetSingle(1));
		float leftMagnitude = leftSlope * leftSign;
		float rightMagnitude = rightSlope * rightSign;
		if (leftMagnitude > rightMagnitude)
		{
			leftMagnitude = Math.Min(rightMagnitude * ResourceArrays.GetSingle(31), leftMagnitude);
			leftSlope = leftMagnitude * leftSign;
		}
		else
		{
			rightMagnitude = Math.Min(leftMagnitude * ResourceArrays.GetSingle(31), rightMagnitude);
			rightSlope = rightMagnitude * rightSign;
		}
		return ResourceArrays.GetSingle(2) * (leftSlope + rightSlope);
	}

	public ISplineType Clone()
	{
		return (ISplineType)MemberwiseClone();
	}
}
