/*
 * Stores an ordered list of 2D control points, each owning one cubic segment whose coefficients
 * come from a swappable ISplineType. After adding or editing points, callers run
 * CalculateCoefficients, because evaluation, even resampling, closest-point search and Bezier
 * export all read the stored coefficients. A parameter p picks segment (int)p and evaluates it at
 * the fractional remainder.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace DalsaTec.Gaea.Engine.Processing._2D;

/// <summary>
/// Implements a basic i-curve (catmull-rom spline) 2D interpolator, 
/// supporting sub-segment interpolation, inversion, and re-parameterization
/// </summary>
public class Spline2D
{
	//total count of spline points
	private int spline_points_count;

	//list of points
	private List<_Spline2DSegment> spline_points;

	//interpolation algorithm type
	private ISplineType spline_type;

	public Spline2D()
	{
		//count of points in spline
		spline_points_count = 0;

		//list of points
		spline_points = new List<_Spline2DSegment>(0x0A30);

		//spline algorithm
		spline_type = new UniformSplineType();
	}

	public Spline2D(ISplineType spline_type)
	{
		//count of points in spline
		spline_points_count = 0;

		//list of points
		spline_points = new List<_Spline2DSegment>(0x0A30);

		//spline algorithm
		this.spline_type = spline_type;
	}

	//add new point
	public void AddPoint(Vector2 p)
	{
		//add new point onto the list
		spline_points.Add(new _Spline2DSegment(p));

		//update points count
		spline_points_count++;
	}

	//add range of points (much faster than manual list addition)
	public void AddRange(Vector2[] points)
	{
		// The count grows by the array length so it keeps matching the list count.
		spline_points.AddRange(points.Select(a => new _Spline2DSegment(a)));
		spline_points_count += points.Length;
	}

	//insert point
	public void InsertPoint(int index, Vector2 p)
	{
		//insert new point into the list
		spline_points.Insert(index, new _Spline2DSegment(p));

		//update points count
		spline_points_count++;
	}

	//delete point
	public void DeletePoint(int index)
	{
		//delete the point
		spline_points.RemoveAt(index);

		//update points count
		spline_points_count--;
	}

	//delete range of points
	public void DeletePointRange(int index, int count)
	{
		//delete the points
		spline_points.RemoveRange(index, count);

		//update points count
		spline_points_count -= count;
	}

	//clear all points
	public void Clear()
	{
		//reset segments count
		spline_points_count = 0;

		//delete all points
		spline_points.Clear();
	}

	//interpolate timed position
	public Vector2 Interpolate(float p)
	{
		// Truncation picks the segment and the remainder is the local parameter inside it: p =
		// 2.75 evaluates segment 2 at 0.75.
		int t = (int)p;
		return spline_points[t].Interpolate(p - t);
	}

	//interpolate timed derivative
	private Vector2 _InterpolateDerivative(float p)
	{
		int t = (int)p;
		return spline_points[t].InterpolateDerivative(p - t);
	}

	//interpolate timed 2nd derivative
	private Vector2 _InterpolateDerivative2(float p)
	{
		int t = (int)p;
		return spline_points[t].InterpolateDerivative2(p - t);
	}

	//get point at index
	public Vector2 GetPoint(int index) => spline_points[index].position;

	//get derivative at index
	public Vector2 GetDerivative(int index) => spline_points[index].CoefficientC;

	//set position
	public void SetPoint(int index, Vector2 value) => spline_points[index].position = value;

	//calculate all coefficients
	public void CalculateCoefficients()
	{
		// Each segment's coefficients read points index-1 to index+2, so moving point k changes
		// segments k-2 to k+1.
		for (int i = 0; i < spline_points_count - 1; i++)
		{
			//calculate spline coeff
			spline_type.CalculateCoefficients(i, ref spline_points);
		}
	}

	public int SegmentsCount => spline_points_count - 1;
	public int PointsCount => spline_points_count;

	//calculate one coefficient
	public void CalculateCoefficients(int segment) => spline_type.CalculateCoefficients(segment, ref spline_points);

	//create a spline with approximately even point speed, by providing point density rate
	public Spline2D CreateEvenSpline(float rate)
	{
		// Clones this spline's tangent rule, so the result interpolates the same way.
		Spline2D new_spline = new Spline2D(SplineType.Clone());

		float deriv_length, step_delta;

		//start creating a new spline scheme with step-by-step velocity computation
		for (float t = 0f; t < SegmentsCount; t += step_delta)
		{
			new_spline.AddPoint(Interpolate(t));
			Vector2 d = _InterpolateDerivative(t);
			deriv_length = d.Length();
			// Wanted distance over local speed gives the parameter step that covers about rate
			// units of arc length: speed 4 and rate 1 advance t by 0.25. A zero speed gives an
			// infinite step and ends the loop.
			step_delta = rate / deriv_length;
		}

		// Appending the final control point makes the resampled curve end exactly where this one
		// does.
		new_spline.AddPoint(GetPoint(SegmentsCount));
		new_spline.CalculateCoefficients();

		return new_spline;
	}

	//create a spline with approximately even point speed, by providing point density rate
	//and using another spline as a rate reference. May accelerate process
	public Spline2D CreateEvenSpline(float rate, ref Spline2D reference)
	{
		// Starts with the default UniformSplineType, not a clone of this spline's rule.
		Spline2D new_spline = new Spline2D();

		float deriv_length, step_delta;

		//start creating a new spline scheme with step-by-step velocity computation
		for (float t = 0f; t < SegmentsCount; t += step_delta)
		{
			new_spline.AddPoint(Interpolate(t));
			// Positions come from this spline but the step size comes from the reference spline's
			// speed at the same parameter.
			Vector2 d = reference._InterpolateDerivative(t);
			deriv_length = d.Length();
			step_delta = rate / deriv_length;
		}

		new_spline.AddPoint(GetPoint(SegmentsCount));
		new_spline.CalculateCoefficients();

		return new_spline;
	}

	//find closest point to "point" on the spline, increment spline positin by rate
	public float FindClosestPointCoarseUneven(Vector2 point, float rate, out float distance2)
	{
		float deriv_length, step_delta;

		//calculate rough method steps
		float t = 0f, t_min = -1f;
		float curr_distance2;

		int p_count = SegmentsCount;
		distance2 = float.MaxValue;

		while (t < p_count)
		{
			curr_distance2 = Vector2.DistanceSquared(Interpolate(t), point);

			if (curr_distance2 < distance2)
			{
				distance2 = curr_distance2;
				t_min = t;
			}

			//compute next integration step
			Vector2 d = _InterpolateDerivative(t);
			deriv_length = d.Length();
			// Stepping by rate over speed samples at roughly even arc length, so the result is
			// only as precise as rate.
			step_delta = rate / deriv_length;

			t += step_delta;
		}

		return t_min;
	}

	//find closest segment to point
	public int FindClosestSegment(Vector2 point, out float distance2_min)
	{
		//count of segments
		int count = PointsCount;
		distance2_min = float.MaxValue;
		int min_index = -1;

		// Compares control point positions only, not the curve between them; the strict comparison
		// keeps the first of equal distances, and an empty spline returns -1 with float.MaxValue.
		for (int i = 0; i < count; i++)
		{
			float d = Vector2.DistanceSquared(GetPoint(i), point);

			if (distance2_min > d)
			{
				distance2_min = d;
				min_index = i;
			}
		}

		return min_index;
	}

	public BezierSegmentPoints GetBezierSegment(int index)
	{
		// The last point has no following point, so it yields a degenerate segment of four copies
		// of itself.
		int next_index = index + 1;
		Vector2 P0 = GetPoint(index);

		//are we going over the limit?
		if (next_index > spline_points_count - 1)
			return new BezierSegmentPoints(P0, P0, P0, P0);

		Vector2 S0 = GetDerivative(index);
		Vector2 S3 = next_index == spline_points_count - 1 ? spline_points[index].InterpolateDerivative(1f) : GetDerivative(next_index);
		Vector2 P3 = GetPoint(next_index);

		// Stored C coefficients act as tangents; a cubic with end tangents S0 and S3 has inner
		// Bezier handles a third of each tangent from its end point, which 0.333 approximates.
		Vector2 P1 = P0 + S0 * 0.333f;
		Vector2 P2 = P3 - S3 * 0.333f;

		return new BezierSegmentPoints(P0, P1, P2, P3);
	}

	public ISplineType SplineType { get => spline_type; set => spline_type = value; }
}
