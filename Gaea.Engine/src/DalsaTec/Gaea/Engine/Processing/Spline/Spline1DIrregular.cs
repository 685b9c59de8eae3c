/*
 * Piecewise cubic interpolation through (position, value) nodes, each stored with the cubic
 * coefficients of the segment that starts at it. Loading, sorting and segment search follow the
 * polyline interpolator, but evaluation runs the segment's cubic. The coefficients come from a
 * pluggable ISplineType, which CalculateCoefficients calls once per segment. AddNode and SetNode
 * do not recompute coefficients; the Rebuild methods and deserialization do, and any other change
 * needs a CalculateCoefficients call before interpolating.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace DalsaTec.Gaea.Engine.Processing.Spline;

/// <summary>
/// Holds a node position plus cubic coefficients in the local coordinate u = p - position.X. Only
/// the position is written to JSON; a, b, c and d are skipped and have to be recomputed after
/// loading.
/// </summary>
[Serializable]
public struct _Spline1dIrregularSegment
{
    public Vector2 position;
    [JsonIgnore] public float a;
    [JsonIgnore] public float b;
    [JsonIgnore] public float c;
    [JsonIgnore] public float d;

    /// <summary>
    /// Coefficients start at zero, so an uncalculated segment evaluates to 0 everywhere.
    /// </summary>
    public _Spline1dIrregularSegment(Vector2 position)
    {
        a = 0f;
        b = 0f;
        c = 0f;
        d = 0f;
        this.position = position;
    }

    /// <summary>
    /// Horner form of a·u³ + b·u² + c·u + d.
    /// </summary>
    public float Interpolate(float p)
    {
        p -= position.X;
        return ((a * p + b) * p + c) * p + d;
    }

    /// <summary>
    /// Unlike Interpolate, this method and InterpolateDerivative2 take the local coordinate u
    /// directly rather than a position.
    /// </summary>
    public float InterpolateDerivative(float p) => ((3f * a * p) + 2f * b) * p + c;

    public float InterpolateDerivative2(float p) => 6f * a * p + 2f * b;
}

[Serializable]
public partial class Spline1DIrregular : IInterpolator1DIrregular
{
    /// <summary>
    /// Counts nodes, kept equal to segments.Count by AddNode and Clear.
    /// </summary>
    private int segmentCount;
    private List<_Spline1dIrregularSegment> segments;
    private ISplineType splineType;

    public Spline1DIrregular() : this(new Spline1dConstrained())
    {
    }

    public Spline1DIrregular(ISplineType splineType)
    {
        segmentCount = 0;
        segments = new List<_Spline1dIrregularSegment>(100);
        this.splineType = splineType;
    }

    public void AddNode(Vector2 p)
    {
        segments.Add(new _Spline1dIrregularSegment(p));
        segmentCount = segmentCount + 1;
    }

    public void AddNodes(ICollection<Vector2> nodes)
    {
        foreach (var node in nodes)
        {
            AddNode(node);
        }
    }

    public void AddNodes(ICollection<float> positions, ICollection<float> values)
    {
        if (positions.Count != values.Count)
        {
            throw new ArgumentException("Positions and values must have the same length.");
        }

        float[] positionsArray = positions as float[];
        float[] valuesArray = values as float[];
        List<float> positionsList = positionsArray != null ? null : positions as List<float> ?? new List<float>(positions);
        List<float> valuesList = valuesArray != null ? null : values as List<float> ?? new List<float>(values);

        for (int i = 0; i < (positionsArray != null ? positionsArray.Length : positionsList.Count); i++)
        {
            float position = positionsArray != null ? positionsArray[i] : positionsList[i];
            float value = valuesArray != null ? valuesArray[i] : valuesList[i];

            AddNode(new Vector2(position, value));
        }
    }
    
    public void AddNodes<T>(ICollection<T> data, Func<T, float> positionExtractor, Func<T, float> valueExtractor)
    {
        foreach (var item in data)
        {
            AddNode(new Vector2(positionExtractor(item), valueExtractor(item)));
        }
    }

    public void AddNodes<T>(ICollection<float> positions, ICollection<T> values, Func<T, float> valueExtractor)
    {
        if (positions.Count != values.Count)
        {
            throw new ArgumentException("Positions and values must have the same length.");
        }

        float[] positionsArray = positions as float[];
        List<float> positionsList = positionsArray != null ? null : positions as List<float> ?? new List<float>(positions);

        int index = 0;
        foreach (var value in values)
        {
            float position = positionsArray != null ? positionsArray[index] : positionsList[index];
            AddNode(new Vector2(position, valueExtractor(value)));
            ++index;
        }
    }

    public void Clear()
    {
        segmentCount = 0;
        segments.Clear();
    }

    public void RebuildFromUnsortedData(ICollection<Vector2> data)
    {
        Clear();
        AddNodes(data);
        SortNodes();
        CalculateCoefficients();
    }

    public void RebuildFromUnsortedData(ICollection<float> positions, ICollection<float> values)
    {
        // Checked before Clear, so a mismatch leaves the current nodes and coefficients in place.
        if (positions.Count != values.Count)
        {
            throw new ArgumentException("Positions and values must have the same length.");
        }

        Clear();
        AddNodes(positions, values);
        SortNodes();
        CalculateCoefficients();
    }

    public void RebuildFromUnsortedData<T>(ICollection<T> data, Func<T, float> positionExtractor, Func<T, float> valueExtractor)
    {
        Clear();
        AddNodes(data, positionExtractor, valueExtractor);
        SortNodes();
        CalculateCoefficients();
    }

    public void RebuildFromUnsortedData<T>(ICollection<float> positions, ICollection<T> values, Func<T, float> valueExtractor)
    {
        if (positions.Count != values.Count)
        {
            throw new ArgumentException("Positions and values must have the same length.");
        }

        Clear();
        AddNodes(positions, values, valueExtractor);
        SortNodes();
        CalculateCoefficients();
    }

    /// <summary>
    /// Skips sorting, so positions must already ascend; the coefficients are still recomputed.
    /// </summary>
    public void RebuildFromSortedData(ICollection<Vector2> data)
    {
        Clear();
        AddNodes(data);
        CalculateCoefficients();
    }

    public void RebuildFromSortedData(ICollection<float> positions, ICollection<float> values)
    {
        if (positions.Count != values.Count)
        {
            throw new ArgumentException("Positions and values must have the same length.");
        }

        Clear();
        AddNodes(positions, values);
        CalculateCoefficients();
    }

    public void RebuildFromSortedData<T>(ICollection<T> data, Func<T, float> positionExtractor, Func<T, float> valueExtractor)
    {
        Clear();
        AddNodes(data, positionExtractor, valueExtractor);
        CalculateCoefficients();
    }

    public void RebuildFromSortedData<T>(ICollection<float> positions, ICollection<T> values, Func<T, float> valueExtractor)
    {
        if (positions.Count != values.Count)
        {
            throw new ArgumentException("Positions and values must have the same length.");
        }

        Clear();
        AddNodes(positions, values, valueExtractor);
        CalculateCoefficients();
    }

    public void SortNodes()
    {
        segments.Sort((a, b) =>
        {
            if (a.position.X > b.position.X) return 1;
            if (a.position.X < b.position.X) return -1;
            return 0;
        });
    }

    /// <summary>
    /// Recomputes the coefficients that JSON skips, for serializers that invoke OnDeserialized
    /// callbacks.
    /// </summary>
    [OnDeserialized]
    internal void OnDeserialized(StreamingContext context)
    {
        CalculateCoefficients();
    }

    /// <summary>
    /// Needs at least one node. At or beyond either end, it returns that end node's Y directly
    /// rather than a cubic value.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float Interpolate(float p)
    {
        if (p > segments[0].position.X)
        {
            if (p < segments[segmentCount - 1].position.X)
            {
                if (segmentCount < 32)
                {
                    return Linear(p);
                }

                return Binary(p);
            }

            return segments[segmentCount - 1].position.Y;
        }

        return segments[0].position.Y;
    }

    /// <summary>
    /// Same forward scan as the polyline, but the found segment evaluates its own cubic at p.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private float Linear(float p)
    {
        int i = 0;

        while (segments[i + 1].position.X < p)
        {
            i += 1;
        }

        return segments[i].Interpolate(p);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    /// <summary>The scalar search applied to each lane.</summary>
    private Vector<float> Binary(Vector<float> p)
    {
        Span<float> lanes = stackalloc float[Vector<float>.Count];
        for (int i = 0; i < lanes.Length; i++) lanes[i] = Binary(p[i]);
        return new Vector<float>(lanes);
    }

    /// <summary>
    /// Same binary search as the polyline, ending with segments[k].X &lt;= p; segment k then
    /// evaluates its cubic.
    /// </summary>
    private float Binary(float p)
    {
        int i = 0;
        int j = segmentCount - 1;
        int k = (i + j) / 2;
        do
        {
            if (p < segments[k].position.X)
            {
                j = k;
            }
            else
            {
                i = k;
            }

            k = (i + j) / 2;
        } while (k != i);

        return segments[k].Interpolate(p);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Vector<float> Interpolate(Vector<float> p)
    {
        // Clamping to the end positions keeps each lane's segment index within 0 to NodeCount - 2,
        // so the last node's coefficients are never evaluated.
        p = Vector.Max(Vector.Min(p, new Vector<float>(segments[segmentCount - 1].position.X)), new Vector<float>(segments[0].position.X));

        if (segmentCount < 32)
        {
            return Linear(p);
        }
        
        return Binary(p);
    }

    /// <summary>
    /// Same per-lane pass counting as the polyline: mask ends as the index of the segment holding
    /// each lane, and that segment's cubic then evaluates the lane.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private Vector<float> Linear(Vector<float> p)
    {
        int w = Vector<float>.Count;
        int i = 0;
        Vector<int> mask = new Vector<int>(0);
        Vector<int> computation;
        do
        {
            computation = Vector.LessThan(new Vector<float>(segments[i + 1].position.X), p);
            i = i + 1;
            Vector<int> m = Vector.Add(mask, Vector<int>.One);
            mask = Vector.ConditionalSelect(computation, m, mask);
        } while (Vector.Sum(computation) < 0);

        float[] result = new float[w];
        for (int j = 0; j < w; j += 1)
        {
            result[j] = segments[mask[j]].Interpolate(p[j]);
        }

        return new Vector<float>(result);
    }

    /// <summary>
    /// Reads p as a segment index plus a fraction, not as a position: p = 2.25 evaluates segment 2
    /// at u = 0.25, giving 3a·u² + 2b·u + c.
    /// </summary>
    private float InterpolateDerivative(float p)
    {
        var a = (int) p;
        return segments[a].InterpolateDerivative(p - a);
    }

    /// <summary>
    /// Uses the same index-plus-fraction reading as InterpolateDerivative and returns 6a·u + 2b.
    /// </summary>
    private float InterpolateDerivative2(float p)
    {
        var a = (int) p;
        return segments[a].InterpolateDerivative2(p - a);
    }

    public Vector2 GetNode(int index)
    {
        return segments[index].position;
    }

    /// <summary>
    /// c is the cubic's slope at u = 0, so this returns the first derivative where the segment
    /// starting at index begins.
    /// </summary>
    public float GetDerivative(int index)
    {
        return segments[index].c;
    }

    /// <summary>
    /// Replaces the node with a fresh segment whose coefficients are all zero, without re-sorting.
    /// The segment starting here evaluates to 0 until its coefficients are recalculated.
    /// </summary>
    public void SetNode(int index, Vector2 value)
    {
        segments[index] = new _Spline1dIrregularSegment(value);
    }

    /// <summary>
    /// Covers segments 0 to NodeCount - 2 and hands the strategy the whole list by reference; the
    /// last node gets no coefficients of its own.
    /// </summary>
    public void CalculateCoefficients()
    {
        for (int i = 0; i < segmentCount - 1; i += 1)
        {
            splineType.CalculateCoefficients(i, ref segments);
        }
    }

    /// <summary>
    /// Nodes minus one, so an empty list reports -1.
    /// </summary>
    public int SegmentCount => segmentCount - 1;

    public int NodeCount => segmentCount;

    public void CalculateCoefficients(int segment)
    {
        splineType.CalculateCoefficients(segment, ref segments);
    }

    /// <summary>
    /// Setting a new strategy does not recompute the existing coefficients.
    /// </summary>
    public ISplineType SplineType
    {
        get => splineType;
        set => splineType = value;
    }
}

public interface ISplineType
{
    ISplineType Clone();

    /// <summary>
    /// The default body leaves the coefficients as they are, so fresh segments stay at zero. The
    /// list arrives by ref, so an implementation can read every node, not just the segment it
    /// fills.
    /// </summary>
    public void CalculateCoefficients(int segment, ref List<_Spline1dIrregularSegment> segments)
    {
    }
}
