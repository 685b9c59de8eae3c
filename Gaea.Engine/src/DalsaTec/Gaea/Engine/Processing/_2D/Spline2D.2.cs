using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace DalsaTec.Gaea.Engine.Processing._2D;

/// <summary>
/// Cubic spline in double-precision space.
/// </summary>
public class Spline2D
{
    /// <summary>
    /// Kept equal to the list length by every mutator; resampling and closest-point loops read this
    /// count.
    /// </summary>
    private int _count;
    private List<_Spline2DSegment> _points;
    private ISplineType _splineType;

    public Spline2D()
    {
        _count = 0;
        _points = new List<_Spline2DSegment>(10);
        _splineType = new CatmullRomSpline();
    }

    public Spline2D(ISplineType spline_type)
    {
        _count = 0;
        _points = new List<_Spline2DSegment>(10);
        _splineType = spline_type;
    }

    /// <summary>
    /// Add a point into the spline.
    /// </summary>
    /// <param name="p"></param>
    public void AddPoint(Vector2 p)
    {
        _points.Add(new _Spline2DSegment(p));
        _count++;
    }

    /// <summary>
    /// Add a range of points into the spline.
    /// </summary>
    /// <param name="points"></param>
    public void AddRange(Vector2[] points)
    {
        _points.AddRange(points.Select(p => new _Spline2DSegment(p)));
        _count += points.Length;
    }

    /// <summary>
    /// Insert a point given its index.
    /// </summary>
    /// <param name="index"></param>
    /// <param name="p"></param>
    public void InsertPoint(int index, Vector2 p)
    {
        _points.Insert(index, new _Spline2DSegment(p));
        _count++;
    }

    /// <summary>
    /// Delete point at index.
    /// </summary>
    /// <param name="index"></param>
    public void DeletePoint(int index)
    {
        _points.RemoveAt(index);
        _count--;
    }

    /// <summary>
    /// Delete a range of points.
    /// </summary>
    /// <param name="index"></param>
    /// <param name="count"></param>
    public void DeletePointRange(int index, int count)
    {
        _points.RemoveRange(index, count);
        _count -= count;
    }

    /// <summary>
    /// Delete all points.
    /// </summary>
    public void Clear()
    {
        _count = 0;
        _points.Clear();
    }

    /// <summary>
    /// Interpolate in interval [0;NumPoints).
    /// </summary>
    /// <param name="p"></param>
    /// <returns></returns>
    public Vector2 Interpolate(float p)
    {
        int intpart = (int)p;
        float fracpart = p - intpart;

        // The integer part picks the segment and the fraction is its local parameter, so p = 2.25
        // evaluates segment 2 at t = 0.25.
        Vector2 interpolation = _points[intpart].Interpolate(fracpart);

        return interpolation;
    }

    private Vector2 InterpolateDerivative(float p)
    {
        int intpart = (int)p;
        float fracpart = p - intpart;

        return _points[intpart].InterpolateDerivative(fracpart);
    }

    private Vector2 InterpolateDerivative2(float p)
    {
        int intpart = (int)p;
        float fracpart = p - intpart;

        return _points[intpart].InterpolateDerivative2(fracpart);
    }

    /// <summary>
    /// Gets point's position.
    /// </summary>
    /// <param name="index"></param>
    /// <returns></returns>
    public Vector2 GetPoint(int index)
    {
        return _points[index].position;
    }

    /// <summary>
    /// Gets point's interpolated position derivative.
    /// </summary>
    /// <param name="index"></param>
    /// <returns></returns>
    public Vector2 GetDerivative(int index)
    {
        // Coefficient C is the segment's tangent at t = 0, so this is the derivative at the point
        // itself.
        return _points[index].CoefficientC;
    }

    /// <summary>
    /// Assigns a value to a point's position.
    /// </summary>
    /// <param name="index"></param>
    /// <param name="value"></param>
    public void SetPoint(int index, Vector2 value)
    {
        _points[index].position = value;
    }

    /// <summary>
    /// Calculate the coefficient for every segment of the spline.
    /// </summary>
    public void CalculateCoefficients()
    {
        // The last point begins no segment, so it gets no coefficients; with fewer than two points
        // nothing is computed.
        for (int i = 0; i < _count - 1; i++)
            _splineType.CalculateCoefficients(i, ref _points);
    }

    /// <summary>
    /// Amount of segments in the spline.
    /// </summary>
    public int SegmentsCount => _count - 1;

    /// <summary>
    /// Amount of points in the spline.
    /// </summary>
    public int PointsCount => _count;

    /// <summary>
    /// Calculate a given segment's coefficient.
    /// </summary>
    /// <param name="segment"></param>
    public void CalculateCoefficients(int segment)
    {
        _splineType.CalculateCoefficients(segment, ref _points);
    }

    /// <summary>
    /// Creates a new spline whose segments are composed of evenly spaced points.
    /// </summary>
    /// <param name="rate"></param>
    /// <returns></returns>
    public Spline2D CreateEvenSpline(float rate)
    {
        // A fresh clone keeps the new spline from sharing the coefficient strategy with this one.
        var spline = new Spline2D(SplineType.Clone());
        float dynamic_rate;

        // Sampling starts at 1.5 and stops before the last segment index; the final control point
        // is appended after the loop.
        for (float i = 1.5f; i < SegmentsCount;)
        {
            spline.AddPoint(Interpolate(i));
            Vector2 derivative = InterpolateDerivative(i);
            // Dividing the step by the tangent length gives roughly equal arc distance per sample;
            // at speed 4 with rate 1, the next sample is 0.25 parameter units ahead.
            dynamic_rate = rate / derivative.Length();
            i += dynamic_rate;
        }

        // Adding the end point keeps the resampled spline ending where this one ends.
        spline.AddPoint(GetPoint(SegmentsCount));
        spline.CalculateCoefficients();

        return spline;
    }

    /// <summary>
    /// Creates a new spline whose segments are composed of evenly spaced points, and the spacing adheres to a reference spline.
    /// </summary>
    /// <param name="rate"></param>
    /// <returns></returns>
    public Spline2D CreateEvenSpline(float rate, ref Spline2D reference)
    {
        var spline = new Spline2D();
        float dynamic_rate;

        // The derivative comes from the reference spline, so spacing follows its speed rather than
        // this spline's.
        for (float i = 1.5f; i < SegmentsCount;)
        {
            spline.AddPoint(Interpolate(i));
            Vector2 derivative = reference.InterpolateDerivative(i);
            dynamic_rate = rate / derivative.Length();
            i += dynamic_rate;
        }

        spline.AddPoint(GetPoint(SegmentsCount));
        spline.CalculateCoefficients();

        return spline;
    }

    /// <summary>
    /// Works on the original (segment/array) basis and returns a near-match. (Very fast).
    /// </summary>
    /// <param name="point"></param>
    /// <param name="rate"></param>
    /// <param name="distance2"></param>
    /// <returns></returns>
    public float FindClosestPointCoarseUneven(Vector2 point, float rate, out float distance2)
    {
        float dynamic_rate;
        Vector2 derivative;
        float distance2_now;

        float closest_point = 0;
        distance2 = float.MaxValue;

        // Coarse search: only the sampled parameters are compared, so the result is within one
        // step of the true closest parameter.
        for (float i = 1.5f; i < SegmentsCount;)
        {
            distance2_now = Vector2.DistanceSquared(Interpolate(i), point);

            if (distance2_now < distance2)
            {
                distance2 = distance2_now;
                closest_point = i;
            }

            // The step shrinks where the curve moves fast, which keeps samples about the same
            // distance apart.
            derivative = InterpolateDerivative(i);
            dynamic_rate = rate / derivative.Length();
            i += dynamic_rate;
        }

        return closest_point;
    }

    /// <summary>
    /// Returns the index of the segment whose first point is the closest to a given 2D point, and returns the distance.
    /// </summary>
    /// <param name="point"></param>
    /// <param name="distance2_min"></param>
    /// <returns></returns>
    public int FindClosestSegment(Vector2 point, out float distance2_min)
    {
        int count = PointsCount;
        distance2_min = float.MaxValue;
        // Stays -1 when the spline has no points.
        int closest_segment = -1;

        for (int i = 0; i < count; i++)
        {
            float distance2 = Vector2.DistanceSquared(GetPoint(i), point);

            // Strict comparison keeps the first index when two points are equally close.
            if (distance2_min > distance2)
            {
                distance2_min = distance2;
                closest_segment = i;
            }
        }

        return closest_segment;
    }

    /// <summary>
    /// Returns the bezier segment corresponding to the spline index.
    /// </summary>
    /// <param name="index"></param>
    /// <returns></returns>
    public BezierSegmentPoints GetBezierSegment(int index)
    {
        int next = index + 1;
        Vector2 origin = GetPoint(index);

        Vector2 anchor1, anchor2, derivative1, derivative2, fulcrum2;

        // The last point has no following point, so a degenerate segment made of the same point
        // repeated is returned.
        if (next > _count - 1)
        {
            // Spline doesn't work like that, copy the same point.
            anchor1 = origin;
            anchor2 = origin;
            fulcrum2 = origin;
            fulcrum2 = origin;

            return new BezierSegmentPoints(origin, anchor1, anchor2, fulcrum2);
        }

        derivative1 = GetDerivative(index);
        derivative2 = next == _count - 1 ? _points[index].InterpolateDerivative(1f) : GetDerivative(next);
        fulcrum2 = GetPoint(next);

        // 3 is the bezier constant
        anchor1 = origin + (derivative1 / 3);
        anchor2 = fulcrum2 - (derivative2 / 3);

        return new BezierSegmentPoints(origin, anchor1, anchor2, fulcrum2);
    }

    /// <summary>
    /// Gets or sets the way coefficients are calculated for every segment.
    /// </summary>
    public ISplineType SplineType
    {
        get => _splineType;
        set => _splineType = value;
    }
}
