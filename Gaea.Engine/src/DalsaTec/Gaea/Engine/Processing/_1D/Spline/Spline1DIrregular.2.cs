/*
 * Stores nodes, each an X position and a Y value, in a list and evaluates a piecewise curve
 * through them at a scalar or a SIMD Vector<float> of positions. Polyline1DIrregular blends each
 * node pair through a delegate chosen by InterpolationMethod, while Spline1DIrregular keeps a
 * cubic per node whose coefficients an ISplineType strategy, such as Spline1dCatmullRom, fills
 * from neighbouring nodes. Both keep segmentCount beside the list, grow it in AddNode and reset it
 * in Clear; the Rebuild overloads clear, add, sort when asked, and for the spline then recompute
 * every coefficient. Evaluation returns a bounding node's Y outside the span of two looked-up
 * nodes and otherwise finds the segment by linear or binary search chosen from segmentCount, so
 * nodes must be ascending in X first.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace DalsaTec.Gaea.Engine.Processing._1D.Spline;

/// <summary>
/// Shared contract for both node containers, so callers can fill, reorder and evaluate either one
/// the same way.
/// </summary>
public interface IInterpolator1DIrregular
{
    void AddNode(Vector2 p);
    void AddNodes(ICollection<Vector2> nodes);
    void AddNodes(ICollection<float> positions, ICollection<float> values);
    void AddNodes<T>(ICollection<T> data, Func<T, float> positionExtractor, Func<T, float> valueExtractor);
    void AddNodes<T>(ICollection<float> positions, ICollection<T> values, Func<T, float> valueExtractor);
    void Clear();
    void RebuildFromUnsortedData(ICollection<Vector2> data);
    void RebuildFromUnsortedData(ICollection<float> positions, ICollection<float> values);
    void RebuildFromUnsortedData<T>(ICollection<T> data, Func<T, float> positionExtractor, Func<T, float> valueExtractor);
    void RebuildFromUnsortedData<T>(ICollection<float> positions, ICollection<T> values, Func<T, float> valueExtractor);
    void RebuildFromSortedData(ICollection<Vector2> data);
    void RebuildFromSortedData(ICollection<float> positions, ICollection<float> values);
    void RebuildFromSortedData<T>(ICollection<T> data, Func<T, float> positionExtractor, Func<T, float> valueExtractor);
    void RebuildFromSortedData<T>(ICollection<float> positions, ICollection<T> values, Func<T, float> valueExtractor);
    void SortNodes();
    float Interpolate(float p);
    Vector<float> Interpolate(Vector<float> p);
    Vector2 GetNode(int index);
    void SetNode(int index, Vector2 value);
    int SegmentCount { get; }
    int NodeCount { get; }
    /// <summary>
    /// The default body does nothing, so an implementer without coefficients, such as
    /// Polyline1DIrregular, need not supply it.
    /// </summary>
    void CalculateCoefficients() { }
}

[Serializable]
public partial class Polyline1DIrregular : IInterpolator1DIrregular
{
    /// <summary>
    /// Node counter kept beside the list; AddNode grows it and Clear resets it, and all indexing in
    /// the interpolation code goes through it rather than segments.Count, so both must change
    /// together.
    /// </summary>
    private int segmentCount;
    /// <summary>
    /// Raw nodes, X as position and Y as value; the searches assume ascending X.
    /// </summary>
    private List<Vector2> segments;
    /// <summary>
    /// Per-segment blend chosen by the InterpolationMethod setter; marked null! because the
    /// constructor assigns it through that setter before any use.
    /// </summary>
    private SegmentInterpolator _Interpolate = null!;
    /// <summary>
    /// Starts from a looked-up value; the constructor overwrites it through InterpolationMethod.
    /// </summary>
    private PolylineInterpolationMethod _interpolationMethod = (PolylineInterpolationMethod)ResourceArrays.GetInt32(0);

    /// <summary>
    /// Goes through the property so _Interpolate is set, then starts an empty list with a looked-up
    /// capacity.
    /// </summary>
    public Polyline1DIrregular(PolylineInterpolationMethod interpolationMethod = PolylineInterpolationMethod.Linear)
    {
        InterpolationMethod = interpolationMethod;
        segmentCount = ResourceArrays.GetInt32(1);
        segments = new List<Vector2>(ResourceArrays.GetInt32(2615));
    }

    /// <summary>
    /// Appends without sorting; call SortNodes or use a RebuildFromUnsortedData overload when nodes
    /// may arrive out of order.
    /// </summary>
    public void AddNode(Vector2 p)
    {
        segments.Add(p);
        segmentCount += ResourceArrays.GetInt32(0);
    }

    /// <summary>
    /// Adds in enumeration order through AddNode, so the counter stays in step with the list.
    /// </summary>
    public void AddNodes(ICollection<Vector2> nodes)
    {
        foreach (Vector2 node in nodes)
        {
            AddNode(node);
        }
    }

    /// <summary>
    /// Throws when the counts differ; arrays and List&lt;float&gt; are indexed directly, and any
    /// other collection is copied into a List first so it can be read by index.
    /// </summary>
    public void AddNodes(ICollection<float> positions, ICollection<float> values)
    {
        if (positions.Count != values.Count)
        {
            throw new ArgumentException(ResourceStrings.LookupString(13553));
        }

        float[]? positionArray = positions as float[];
        float[]? valueArray = values as float[];
        List<float>? positionList = positionArray != null ? null : positions as List<float> ?? new List<float>(positions);
        List<float>? valueList = valueArray != null ? null : values as List<float> ?? new List<float>(values);

        int index = ResourceArrays.GetInt32(1);
        // The bound comes from positions alone; the count check above keeps it in step with
        // values.
        while (index < (positionArray != null ? positionArray.Length : positionList!.Count))
        {
            float position = positionArray != null ? positionArray[index] : positionList![index];
            float value = valueArray != null ? valueArray[index] : valueList![index];
            AddNode(new Vector2(position, value));
            index += ResourceArrays.GetInt32(0);
        }
    }

    /// <summary>
    /// Calls both extractors once per item, in enumeration order.
    /// </summary>
    public void AddNodes<T>(ICollection<T> data, Func<T, float> positionExtractor, Func<T, float> valueExtractor)
    {
        foreach (T item in data)
        {
            AddNode(new Vector2(positionExtractor(item), valueExtractor(item)));
        }
    }

    /// <summary>
    /// Pairs positions read by index with values in their enumeration order, after the same
    /// array-or-list handling as the float overload.
    /// </summary>
    public void AddNodes<T>(ICollection<float> positions, ICollection<T> values, Func<T, float> valueExtractor)
    {
        if (positions.Count != values.Count)
        {
            throw new ArgumentException(ResourceStrings.LookupString(13715));
        }

        float[]? positionArray = positions as float[];
        List<float>? positionList = positionArray != null ? null : positions as List<float> ?? new List<float>(positions);

        int index = ResourceArrays.GetInt32(1);
        foreach (T item in values)
        {
            float position = positionArray != null ? positionArray[index] : positionList![index];
            AddNode(new Vector2(position, valueExtractor(item)));
            index += ResourceArrays.GetInt32(0);
        }
    }

    /// <summary>
    /// Resets the counter and empties the list; the list keeps its capacity.
    /// </summary>
    public void Clear()
    {
        segmentCount = ResourceArrays.GetInt32(1);
        segments.Clear();
    }

    /// <summary>
    /// Clear, append, then sort, so input order does not matter; nodes sharing an X are all kept.
    /// </summary>
    public void RebuildFromUnsortedData(ICollection<Vector2> data)
    {
        Clear();
        AddNodes(data);
        SortNodes();
    }

    /// <summary>
    /// Counts are checked before Clear, so a mismatch leaves the current nodes untouched.
    /// </summary>
    public void RebuildFromUnsortedData(ICollection<float> positions, ICollection<float> values)
    {
        if (positions.Count != values.Count)
        {
            throw new ArgumentException(ResourceStrings.LookupString(13625));
        }

        Clear();
        AddNodes(positions, values);
        SortNodes();
    }

    public void RebuildFromUnsortedData<T>(ICollection<T> data, Func<T, float> positionExtractor, Func<T, float> valueExtractor)
    {
        Clear();
        AddNodes(data, positionExtractor, valueExtractor);
        SortNodes();
    }

    public void RebuildFromUnsortedData<T>(ICollection<float> positions, ICollection<T> values, Func<T, float> valueExtractor)
    {
        if (positions.Count != values.Count)
        {
            throw new ArgumentException(ResourceStrings.LookupString(13970));
        }

        Clear();
        AddNodes(positions, values, valueExtractor);
        SortNodes();
    }

    /// <summary>
    /// Skips sorting, so nodes must already be ascending in X or the searches pick wrong segments.
    /// </summary>
    public void RebuildFromSortedData(ICollection<Vector2> data)
    {
        Clear();
        AddNodes(data);
    }

    /// <summary>
    /// Counts are checked before Clear, so a mismatch leaves the current nodes in place.
    /// </summary>
    public void RebuildFromSortedData(ICollection<float> positions, ICollection<float> values)
    {
        if (positions.Count != values.Count)
        {
            throw new ArgumentException(ResourceStrings.LookupString(937));
        }

        Clear();
        AddNodes(positions, values);
    }

    public void RebuildFromSortedData<T>(ICollection<T> data, Func<T, float> positionExtractor, Func<T, float> valueExtractor)
    {
        Clear();
        AddNodes(data, positionExtractor, valueExtractor);
    }

    public void RebuildFromSortedData<T>(ICollection<float> positions, ICollection<T> values, Func<T, float> valueExtractor)
    {
        if (positions.Count != values.Count)
        {
            throw new ArgumentException(ResourceStrings.LookupString(768));
        }

        Clear();
        AddNodes(positions, values, valueExtractor);
    }

    /// <summary>
    /// List.Sort is not stable, so nodes sharing an X may end up in either order.
    /// </summary>
    public void SortNodes()
    {
        segments.Sort((a, b) =>
        {
            if (a.X > b.X)
            {
                return ResourceArrays.GetInt32(0);
            }

            if (a.X < b.X)
            {
                return -1;
            }

            return ResourceArrays.GetInt32(1);
        });
    }

    /// <summary>
    /// For p outside the open range between the two nodes picked by looked-up indices, returns that
    /// bounding node's Y; otherwise searches for the containing segment, switching search kind at a
    /// looked-up node count. An empty list makes the first indexer call throw
    /// ArgumentOutOfRangeException.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float Interpolate(float p)
    {
        if (p > segments[ResourceArrays.GetInt32(1)].X)
        {
            if (p < segments[segmentCount - ResourceArrays.GetInt32(0)].X)
            {
                if (segmentCount < ResourceArrays.GetInt32(31))
                {
                    return InterpolateLinearSearch(p);
                }

                return InterpolateBinarySearch(p);
            }

            return segments[segmentCount - ResourceArrays.GetInt32(0)].Y;
        }

        return segments[ResourceArrays.GetInt32(1)].Y;
    }

    /// <summary>
    /// Walks forward while the next node's X is still below p; the loop has no upper bound and
    /// relies on Interpolate having checked p against the far bounding node.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private float InterpolateLinearSearch(float p)
    {
        int index = ResourceArrays.GetInt32(1);
        while (segments[index + ResourceArrays.GetInt32(0)].X < p)
        {
            index += ResourceArrays.GetInt32(0);
        }

        return _Interpolate(index, p);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    /// <summary>The scalar search applied to each lane.</summary>
    private Vector<float> InterpolateBinarySearch(Vector<float> p)
    {
        // No clamping here; the vector Interpolate clamps every lane before calling.
        Span<float> lanes = stackalloc float[Vector<float>.Count];
        for (int i = 0; i < lanes.Length; i++) lanes[i] = InterpolateBinarySearch(p[i]);
        return new Vector<float>(lanes);
    }

    /// <summary>
    /// Halves the range: p below the middle node's X moves high down, otherwise low moves up, so a
    /// p equal to a node's X settles on the segment starting at that node. The loop ends when
    /// middle equals low, and that index goes to _Interpolate.
    /// </summary>
    private float InterpolateBinarySearch(float p)
    {
        int low = ResourceArrays.GetInt32(1);
        int high = segmentCount - ResourceArrays.GetInt32(0);
        int middle = (low + high) / ResourceArrays.GetInt32(3);
        do
        {
            if (p < segments[middle].X)
            {
                high = middle;
            }
            else
            {
                low = middle;
            }

            middle = (low + high) / ResourceArrays.GetInt32(3);
        } while (middle != low);

        return _Interpolate(middle, p);
    }

    /// <summary>
    /// Clamps every lane into the X span of the two bounding nodes instead of branching per lane,
    /// so out-of-range lanes evaluate at the curve's edge.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Vector<float> Interpolate(Vector<float> p)
    {
        p = Vector.Max(Vector.Min(p, new Vector<float>(segments[segmentCount - ResourceArrays.GetInt32(0)].X)), new Vector<float>(segments[ResourceArrays.GetInt32(1)].X));
        if (segmentCount < ResourceArrays.GetInt32(31))
        {
            return InterpolateLinearSearch(p);
        }

        return InterpolateBinarySearch(p);
    }

    /// <summary>
    /// Steps all lanes together: each pass compares one node's X against every lane and bumps the
    /// segment index only in lanes where that X is still below p.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private Vector<float> InterpolateLinearSearch(Vector<float> p)
    {
        int laneCount = Vector<float>.Count;
        int index = ResourceArrays.GetInt32(1);
        Vector<int> segmentIndices = new Vector<int>(ResourceArrays.GetInt32(1));
        Vector<int> advance;
        do
        {
            // Vector.LessThan yields all bits set, which reads as -1 in an int lane, where true
            // and 0 elsewhere, so Vector.Sum(advance) is minus the number of lanes that moved this
            // pass; ConditionalSelect applies the same mask.
            advance = Vector.LessThan(new Vector<float>(segments[index + ResourceArrays.GetInt32(0)].X), p);
            index += ResourceArrays.GetInt32(0);
            Vector<int> incremented = Vector.Add(segmentIndices, Vector<int>.One);
            segmentIndices = Vector.ConditionalSelect(advance, incremented, segmentIndices);
        } while (Vector.Sum(advance) < ResourceArrays.GetInt32(1));

        // Each lane is evaluated through the scalar delegate; the blend itself is not vectorised.
        float[] results = new float[laneCount];
        for (int lane = ResourceArrays.GetInt32(1); lane < laneCount; lane += ResourceArrays.GetInt32(0))
        {
            results[lane] = _Interpolate(segmentIndices[lane], p[lane]);
        }

        return new Vector<float>(results);
    }

    /// <summary>
    /// The List indexer throws ArgumentOutOfRangeException for an index outside the list.
    /// </summary>
    public Vector2 GetNode(int index)
    {
        return segments[index];
    }

    /// <summary>
    /// Replaces in place without re-sorting or touching segmentCount; keeping X ascending is left
    /// to the caller.
    /// </summary>
    public void SetNode(int index, Vector2 value)
    {
        segments[index] = value;
    }

    /// <summary>
    /// NodeCount less the looked-up step, since each segment spans a node pair.
    /// </summary>
    public int SegmentCount => segmentCount - ResourceArrays.GetInt32(0);

    public int NodeCount => segmentCount;

    public PolylineInterpolationMethod InterpolationMethod
    {
        get => _interpolationMethod;
        // Stores the enum and swaps the delegate; a value outside the three handled cases is
        // stored but keeps the previous delegate.
        set
        {
            _interpolationMethod = value;
            switch (value)
            {
                case PolylineInterpolationMethod.Nearest:
                    _Interpolate = InterpolateNearest;
                    return;
                case PolylineInterpolationMethod.Linear:
                    _Interpolate = InterpolateLinear;
                    return;
                case PolylineInterpolationMethod.Hermite:
                    _Interpolate = InterpolateHermite;
                    return;
                default:
                    return;
            }
        }
    }

    /// <summary>
    /// Cubic ease t*t*(a - b*t) with looked-up a and b, reshaping the fraction before the blend in
    /// InterpolateHermite.
    /// </summary>
    private float SmoothStep(float t)
    {
        return t * t * (ResourceArrays.GetSingle(31) - ResourceArrays.GetSingle(0) * t);
    }

    /// <summary>
    /// Same fraction and blend as InterpolateLinear, with the fraction passed through SmoothStep
    /// first.
    /// </summary>
    private float InterpolateHermite(int index, float position)
    {
        Vector2 start = segments[index];
        Vector2 end = segments[index + ResourceArrays.GetInt32(0)];
        float t = (position - start.X) / (end.X - start.X + ResourceArrays.GetSingle(164));
        t = SmoothStep(t);
        return start.Y * (ResourceArrays.GetSingle(1) - t) + end.Y * t;
    }

    /// <summary>
    /// The fraction is the offset from start.X over the segment width plus a looked-up term; the
    /// result blends start.Y and end.Y by that fraction.
    /// </summary>
    private float InterpolateLinear(int index, float position)
    {
        Vector2 start = segments[index];
        Vector2 end = segments[index + ResourceArrays.GetInt32(0)];
        float t = (position - start.X) / (end.X - start.X + ResourceArrays.GetSingle(164));
        return start.Y * (ResourceArrays.GetSingle(1) - t) + end.Y * t;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private float InterpolateNearest(int index, float position)
    {
        Vector2 start = segments[index];
        Vector2 end = segments[index + ResourceArrays.GetInt32(0)];
        // Compares the fraction with a looked-up threshold; because the test is a negated
        // less-than, a NaN fraction also returns end.Y.
        if (!((position - start.X) / (end.X - start.X + ResourceArrays.GetSingle(164)) < ResourceArrays.GetSingle(2)))
        {
            return end.Y;
        }

        return start.Y;
    }

    /// <summary>
    /// Signature shared by the three blends: index of the segment's start node and the query
    /// position.
    /// </summary>
    private delegate float SegmentInterpolator(int index, float position);
}

/// <summary>
/// A node together with the cubic for the segment that starts at it; the coefficients are derived
/// data, left out of JSON and refilled by CalculateCoefficients.
/// </summary>
[Serializable]
public struct _Spline1dIrregularSegment
{
    public Vector2 position;

    [JsonIgnore]
    public float CoefficientA;

    [JsonIgnore]
    public float CoefficientB;

    [JsonIgnore]
    public float CoefficientC;

    [JsonIgnore]
    public float CoefficientD;

    /// <summary>
    /// Coefficients start at a looked-up value, so a new node is not usable for evaluation until
    /// its spline type fills them.
    /// </summary>
    public _Spline1dIrregularSegment(Vector2 position)
    {
        CoefficientA = ResourceArrays.GetSingle(7);
        CoefficientB = ResourceArrays.GetSingle(7);
        CoefficientC = ResourceArrays.GetSingle(7);
        CoefficientD = ResourceArrays.GetSingle(7);
        this.position = position;
    }

    /// <summary>
    /// Horner form of A*d^3 + B*d^2 + C*d + D, where d is p minus the node's X, so the coefficients
    /// are in segment-local coordinates.
    /// </summary>
    public float Interpolate(float p)
    {
        p -= position.X;
        return ((CoefficientA * p + CoefficientB) * p + CoefficientC) * p + CoefficientD;
    }

    /// <summary>
    /// Derivative of the same cubic using looked-up multipliers; p is used as given, not shifted by
    /// position.X as in Interpolate.
    /// </summary>
    public float InterpolateDerivative(float p)
    {
        return (ResourceArrays.GetSingle(31) * CoefficientA * p + ResourceArrays.GetSingle(0) * CoefficientB) * p + CoefficientC;
    }

    /// <summary>
    /// Second derivative in the same form; p is likewise taken as given.
    /// </summary>
    public float InterpolateDerivative2(float p)
    {
        return ResourceArrays.GetSingle(8) * CoefficientA * p + ResourceArrays.GetSingle(0) * CoefficientB;
    }
}

[Serializable]
public partial class Spline1DIrregular : IInterpolator1DIrregular
{
    /// <summary>
    /// Node counter mirrored against the list under the same rules as in Polyline1DIrregular.
    /// </summary>
    private int segmentCount;
    /// <summary>
    /// One entry per node, holding its position and the cubic for the segment that starts there.
    /// </summary>
    private List<_Spline1dIrregularSegment> segments;
    /// <summary>
    /// Strategy that fills segment coefficients; replacing it through SplineType does not recompute
    /// existing ones.
    /// </summary>
    private ISplineType splineType;

    /// <summary>
    /// Defaults to a Spline1dConstrained strategy.
    /// </summary>
    public Spline1DIrregular() : this(new Spline1dConstrained())
    {
    }

    public Spline1DIrregular(ISplineType splineType)
    {
        segmentCount = ResourceArrays.GetInt32(1);
        segments = new List<_Spline1dIrregularSegment>(ResourceArrays.GetInt32(2615));
        this.splineType = splineType;
    }

    /// <summary>
    /// Adds a node with placeholder coefficients; nothing is recomputed until CalculateCoefficients
    /// runs.
    /// </summary>
    public void AddNode(Vector2 p)
    {
        segments.Add(new _Spline1dIrregularSegment(p));
        segmentCount += ResourceArrays.GetInt32(0);
    }

    public void AddNodes(ICollection<Vector2> nodes)
    {
        foreach (Vector2 node in nodes)
        {
            AddNode(node);
        }
    }

    public void AddNodes(ICollection<float> positions, ICollection<float> values)
    {
        if (positions.Count != values.Count)
        {
            throw new ArgumentException(ResourceStrings.LookupString(13407));
        }

        float[]? positionArray = positions as float[];
        float[]? valueArray = values as float[];
        List<float>? positionList = positionArray != null ? null : positions as List<float> ?? new List<float>(positions);
        List<float>? valueList = valueArray != null ? null : values as List<float> ?? new List<float>(values);

        int index = ResourceArrays.GetInt32(1);
        while (index < (positionArray != null ? positionArray.Length : positionList!.Count))
        {
            float position = positionArray != null ? positionArray[index] : positionList![index];
            float value = valueArray != null ? valueArray[index] : valueList![index];
            AddNode(new Vector2(position, value));
            index += ResourceArrays.GetInt32(0);
        }
    }

    public void AddNodes<T>(ICollection<T> data, Func<T, float> positionExtractor, Func<T, float> valueExtractor)
    {
        foreach (T item in data)
        {
            AddNode(new Vector2(positionExtractor(item), valueExtractor(item)));
        }
    }

    public void AddNodes<T>(ICollection<float> positions, ICollection<T> values, Func<T, float> valueExtractor)
    {
        if (positions.Count != values.Count)
        {
            throw new ArgumentException(ResourceStrings.LookupString(13765));
        }

        float[]? positionArray = positions as float[];
        List<float>? positionList = positionArray != null ? null : positions as List<float> ?? new List<float>(positions);

        int index = ResourceArrays.GetInt32(1);
        foreach (T item in values)
        {
            float position = positionArray != null ? positionArray[index] : positionList![index];
            AddNode(new Vector2(position, valueExtractor(item)));
            index += ResourceArrays.GetInt32(0);
        }
    }

    public void Clear()
    {
        segmentCount = ResourceArrays.GetInt32(1);
        segments.Clear();
    }

    /// <summary>
    /// Clear, add, sort, then recompute; coefficients must come after sorting because each depends
    /// on neighbouring nodes.
    /// </summary>
    public void RebuildFromUnsortedData(ICollection<Vector2> data)
    {
        Clear();
        AddNodes(data);
        SortNodes();
        CalculateCoefficients();
    }

    /// <summary>
    /// Counts are checked before Clear, so a mismatch leaves current nodes and coefficients
    /// untouched.
    /// </summary>
    public void RebuildFromUnsortedData(ICollection<float> positions, ICollection<float> values)
    {
        if (positions.Count != values.Count)
        {
            throw new ArgumentException(ResourceStrings.LookupString(15891));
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
            throw new ArgumentException(ResourceStrings.LookupString(15997));
        }

        Clear();
        AddNodes(positions, values, valueExtractor);
        SortNodes();
        CalculateCoefficients();
    }

    /// <summary>
    /// Assumes ascending X; coefficients are computed over nodes in input order.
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
            throw new ArgumentException(ResourceStrings.LookupString(16311));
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
            throw new ArgumentException(ResourceStrings.LookupString(16154));
        }

        Clear();
        AddNodes(positions, values, valueExtractor);
        CalculateCoefficients();
    }

    public void SortNodes()
    {
        segments.Sort((a, b) =>
        {
            if (a.position.X > b.position.X)
            {
                return ResourceArrays.GetInt32(0);
            }

            if (a.position.X < b.position.X)
            {
                return -1;
            }

            return ResourceArrays.GetInt32(1);
        });
    }

    /// <summary>
    /// Coefficients are not kept with the nodes, so this hook rebuilds them once a serializer that
    /// invokes it has restored the list.
    /// </summary>
    [OnDeserialized]
    internal void RecalculateOnDeserialized(StreamingContext context)
    {
        CalculateCoefficients();
    }

    /// <summary>
    /// Same range test and search choice as Polyline1DIrregular.Interpolate, but each segment
    /// evaluates its own cubic.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float Interpolate(float p)
    {
        if (p > segments[ResourceArrays.GetInt32(1)].position.X)
        {
            if (p < segments[segmentCount - ResourceArrays.GetInt32(0)].position.X)
            {
                if (segmentCount < ResourceArrays.GetInt32(31))
                {
                    return InterpolateLinearSearch(p);
                }

                return InterpolateBinarySearch(p);
            }

            return segments[segmentCount - ResourceArrays.GetInt32(0)].position.Y;
        }

        return segments[ResourceArrays.GetInt32(1)].position.Y;
    }

    /// <summary>
    /// Same unbounded forward walk as the polyline version, relying on the range check in
    /// Interpolate.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private float InterpolateLinearSearch(float p)
    {
        int index = ResourceArrays.GetInt32(1);
        while (segments[index + ResourceArrays.GetInt32(0)].position.X < p)
        {
            index += ResourceArrays.GetInt32(0);
        }

        return segments[index].Interpolate(p);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    /// <summary>The scalar search applied to each lane.</summary>
    private Vector<float> InterpolateBinarySearch(Vector<float> p)
    {
        Span<float> lanes = stackalloc float[Vector<float>.Count];
        for (int i = 0; i < lanes.Length; i++) lanes[i] = InterpolateBinarySearch(p[i]);
        return new Vector<float>(lanes);
    }

    /// <summary>
    /// Same halving search as the polyline version; the cubic of the segment found is evaluated at
    /// p.
    /// </summary>
    private float InterpolateBinarySearch(float p)
    {
        int low = ResourceArrays.GetInt32(1);
        int high = segmentCount - ResourceArrays.GetInt32(0);
        int middle = (low + high) / ResourceArrays.GetInt32(3);
        do
        {
            if (p < segments[middle].position.X)
            {
                high = middle;
            }
            else
            {
                low = middle;
            }

            middle = (low + high) / ResourceArrays.GetInt32(3);
        } while (middle != low);

        return segments[middle].Interpolate(p);
    }

    /// <summary>
    /// Lanes are clamped to the bounding nodes' X span before searching, as in the polyline
    /// version.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Vector<float> Interpolate(Vector<float> p)
    {
        p = Vector.Max(Vector.Min(p, new Vector<float>(segments[segmentCount - ResourceArrays.GetInt32(0)].position.X)), new Vector<float>(segments[ResourceArrays.GetInt32(1)].position.X));
        if (segmentCount < ResourceArrays.GetInt32(31))
        {
            return InterpolateLinearSearch(p);
        }

        return InterpolateBinarySearch(p);
    }

    /// <summary>
    /// Same masked lane stepping as the polyline version; Vector.Sum(advance) is minus the count of
    /// lanes advancing in a pass.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private Vector<float> InterpolateLinearSearch(Vector<float> p)
    {
        int laneCount = Vector<float>.Count;
        int index = ResourceArrays.GetInt32(1);
        Vector<int> segmentIndices = new Vector<int>(ResourceArrays.GetInt32(1));
        Vector<int> advance;
        do
        {
            advance = Vector.LessThan(new Vector<float>(segments[index + ResourceArrays.GetInt32(0)].position.X), p);
            index += ResourceArrays.GetInt32(0);
            Vector<int> incremented = Vector.Add(segmentIndices, Vector<int>.One);
            segmentIndices = Vector.ConditionalSelect(advance, incremented, segmentIndices);
        } while (Vector.Sum(advance) < ResourceArrays.GetInt32(1));

        float[] results = new float[laneCount];
        for (int lane = ResourceArrays.GetInt32(1); lane < laneCount; lane += ResourceArrays.GetInt32(0))
        {
            results[lane] = segments[segmentIndices[lane]].Interpolate(p[lane]);
        }

        return new Vector<float>(results);
    }

    public Vector2 GetNode(int index)
    {
        return segments[index].position;
    }

    /// <summary>
    /// Returns C, the linear term of the local cubic, which is its slope at the node itself because
    /// d is zero there.
    /// </summary>
    public float GetDerivative(int index)
    {
        return segments[index].CoefficientC;
    }

    /// <summary>
    /// Replaces the whole segment and resets its coefficients; this segment and any neighbours
    /// whose strategy reads this node need CalculateCoefficients again.
    /// </summary>
    public void SetNode(int index, Vector2 value)
    {
        segments[index] = new _Spline1dIrregularSegment(value);
    }

    /// <summary>
    /// Runs the strategy once per segment index over a looked-up range below segmentCount; call it
    /// after sorting and after any SetNode.
    /// </summary>
    public void CalculateCoefficients()
    {
        for (int segment = ResourceArrays.GetInt32(1); segment < segmentCount - ResourceArrays.GetInt32(0); segment += ResourceArrays.GetInt32(0))
        {
            splineType.CalculateCoefficients(segment, ref segments);
        }
    }

    public int SegmentCount => segmentCount - ResourceArrays.GetInt32(0);

    public int NodeCount => segmentCount;

    /// <summary>
    /// Recomputes one segment only, for use after a local edit.
    /// </summary>
    public void CalculateCoefficients(int segment)
    {
        splineType.CalculateCoefficients(segment, ref segments);
    }

    public ISplineType SplineType
    {
        get => splineType;
        set => splineType = value;
    }
}

/// <summary>
/// Strategy that writes one segment's coefficients into the list it is handed.
/// </summary>
public interface ISplineType
{
    ISplineType Clone();

    /// <summary>
    /// Does nothing by default; an implementation reads nearby nodes and must store the edited
    /// segment back, since the list holds structs and a changed copy is otherwise lost.
    /// </summary>
    void CalculateCoefficients(int segment, ref List<_Spline1dIrregularSegment> segments) { }
}

/// <summary>
/// Fits each segment a cubic from the four nodes around it, with end slopes built from the secants
/// on both sides of each end node.
/// </summary>
[Serializable]
internal class Spline1dCatmullRom : ISplineType
{
    /// <summary>
    /// Forms curvature-like terms at both ends from the two slopes and the secant, takes the cubic
    /// and quadratic terms from them, then solves the linear and constant terms so the cubic passes
    /// through (x0, y0) and (x1, y1). With x0 = 0, as the caller passes, every x0 term vanishes and
    /// the constant equals y0.
    /// </summary>
    private static (float, float, float, float) ComputeCubicCoefficients(float x0, float x1, float y0, float y1, float slope0, float slope1)
    {
        float inverseWidth = ResourceArrays.GetSingle(1) / (x1 - x0);
        float inverseWidthSquared = inverseWidth * inverseWidth;
        float x1Squared = x1 * x1;
        float x0Squared = x0 * x0;
        float curvatureStart = ResourceArrays.GetSingle(117) * (slope1 + ResourceArrays.GetSingle(0) * slope0) * inverseWidth + ResourceArrays.GetSingle(8) * (y1 - y0) * inverseWidthSquared;
        float curvatureEnd = ResourceArrays.GetSingle(0) * (ResourceArrays.GetSingle(0) * slope1 + slope0) * inverseWidth - ResourceArrays.GetSingle(8) * (y1 - y0) * inverseWidthSquared;
        float cubic = (curvatureEnd - curvatureStart) / ResourceArrays.GetSingle(8) * inverseWidth;
        float quadratic = (x1 * curvatureStart - x0 * curvatureEnd) / ResourceArrays.GetSingle(0) * inverseWidth;
        // Dividing the leftover rise by the width makes P(x1) - P(x0) equal y1 - y0.
        float linear = (y1 - y0 - quadratic * (x1Squared - x0Squared) - cubic * (x1 * x1Squared - x0 * x0Squared)) * inverseWidth;
        // Sets the constant so that P(x0) equals y0.
        float constant = y0 - linear * x0 - quadratic * x0Squared - cubic * x0Squared * x0;
        return (cubic, quadratic, linear, constant);
    }

    /// <summary>
    /// Takes a window of four node indices around segment, clamped into the list so edge segments
    /// reuse their own nodes.
    /// </summary>
    public void CalculateCoefficients(int segment, ref List<_Spline1dIrregularSegment> segments)
    {
        int count = segments.Count;
        int previousIndex = segment - ResourceArrays.GetInt32(0);
        int currentIndex = segment;
        int nextIndex = segment + ResourceArrays.GetInt32(0);
        int nextNextIndex = segment + ResourceArrays.GetInt32(3);
        if (previousIndex < ResourceArrays.GetInt32(1))
        {
            previousIndex = ResourceArrays.GetInt32(1);
        }

        if (nextIndex > count - ResourceArrays.GetInt32(0))
        {
            nextIndex = count - ResourceArrays.GetInt32(0);
        }

        if (nextNextIndex > count - ResourceArrays.GetInt32(0))
        {
            nextNextIndex = count - ResourceArrays.GetInt32(0);
        }

        Vector2 p0 = segments[previousIndex].position;
        Vector2 p1 = segments[currentIndex].position;
        Vector2 p2 = segments[nextIndex].position;
        Vector2 p3 = segments[nextNextIndex].position;
        _Spline1dIrregularSegment target = segments[segment];

        // Widths are floored at a looked-up minimum with Math.Max before serving as divisors in
        // the slope estimates.
        float previousWidth = Math.Max(p1.X - p0.X, ResourceArrays.GetSingle(165));
        float currentWidth = Math.Max(p2.X - p1.X, ResourceArrays.GetSingle(165));
        float nextWidth = Math.Max(p3.X - p2.X, ResourceArrays.GetSingle(165));
        // Each end slope is a looked-up multiple of the sum of the secant slopes on either side of
        // that node.
        float startSlope = ResourceArrays.GetSingle(2) * ((p1.Y - p0.Y) / previousWidth + (p2.Y - p1.Y) / currentWidth);
        float endSlope = ResourceArrays.GetSingle(2) * ((p2.Y - p1.Y) / currentWidth + (p3.Y - p2.Y) / nextWidth);

        (float cubic, float quadratic, float linear, float constant) = ComputeCubicCoefficients(0f, p2.X - p1.X, p1.Y, p2.Y, startSlope, endSlope);
        // Fitted with x0 = 0 and the unfloored width, matching the segment's Interpolate, which
        // subtracts position.X; the tuple maps cubic to A through constant to D.
        target.CoefficientA = cubic;
        target.CoefficientB = quadratic;
        target.CoefficientC = linear;
        target.CoefficientD = constant;
        // The struct was copied out, so it is stored back for the change to persist.
        segments[segment] = target;
    }

    /// <summary>
    /// Shallow copy of the strategy's fields.
    /// </summary>
    public ISplineType Clone()
    {
        return (ISplineType)MemberwiseClone();
    }
}
