/*
 * Computes Catmull-Rom cubic coefficients for one segment from the four surrounding points,
 * clamping neighbor indices at both ends so the first and last points stand in for missing
 * neighbors.
 */
using System.Collections.Generic;
using System.Numerics;

namespace DalsaTec.Gaea.Engine.Processing._2D;

internal class UniformSplineType : ISplineType
{
	public void CalculateCoefficients(int index, ref List<_Spline2DSegment> spline_points)
	{
		int spline_points_count = spline_points.Count;

		//compute borders
		int index_minus_one = index - 1;
		int index_curr = index;
		int index_plus_one = index + 1;
		int index_plus_two = index + 2;
		// Clamping duplicates an end point: for segment 0, pre equals curr, so the start tangent
		// becomes 0.5 * (post - curr).
		if (index_minus_one < 0) index_minus_one = 0;
		if (index_plus_one > spline_points_count - 1) index_plus_one = spline_points_count - 1;
		if (index_plus_two > spline_points_count - 1) index_plus_two = spline_points_count - 1;

		//extract points
		Vector2 pre = spline_points[index_minus_one].position;
		Vector2 curr = spline_points[index_curr].position;
		Vector2 post = spline_points[index_plus_one].position;
		Vector2 post2 = spline_points[index_plus_two].position;

		//coefficients computation with Catmull-Rom interpolation (c = 0.5 there)
		_Spline2DSegment spline_segment = spline_points[index];
		// D equals curr and A+B+C+D equals post, so the cubic runs from curr to post, and C is the
		// tangent at curr.
		spline_segment.CoefficientA = 0.5f * (3f * curr - 3f * post + post2 - pre);
		spline_segment.CoefficientB = 0.5f * (2f * pre - 5f * curr + 4f * post - post2);
		spline_segment.CoefficientC = 0.5f * (post - pre);
		spline_segment.CoefficientD = curr;
	}

	public ISplineType Clone()
	{
		return (UniformSplineType)System.Activator.CreateInstance(GetType());
	}
}
