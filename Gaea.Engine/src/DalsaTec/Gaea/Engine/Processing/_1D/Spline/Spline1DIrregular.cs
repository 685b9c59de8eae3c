/*
 * Keeps control points with arbitrary X positions in a list, where each entry also carries the
 * cubic for the span that starts at it, and evaluates the resulting piecewise curve. Nodes are
 * added one at a time or in bulk. The Rebuild methods clear the list, add the nodes, sort them
 * when asked to, and then recompute every span through the ISplineType strategy; that order
 * matters because each span's coefficients read neighbouring nodes by index. Evaluation clamps a
 * query to the first and last node, finds the span that contains it by a linear scan for few nodes
 * or by bisection for many, and lets that entry evaluate itself.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace DalsaTec.Gaea.Engine.Processing._1D.Spline;

[Serializable]
public partial class Spline1DIrregular(ISplineType splineType) : IInterpolator1DIrregular
{
    /// <summary>
    /// Holds the number of nodes, one per entry in segments; SegmentCount is one less than this.
    /// </summary>
    private int segmentCount = 0;
    /// <summary>
    /// Entry i holds node i and, once computed, the cubic for the span from node i to node i+1;
    /// CalculateCoefficients never fills the last entry.
    /// </summary>
    private List<_Spline1dIrregularSegment> segments = new(0b1010_0011_1000);
    private ISplineType splineType = splineType;

    public Spline1DIrregular() : this(new Spline1dConstrained()) { }

    /// <summary>
    /// Add a 1D control point to the spline.
    /// </summary>
    /// <param name="p">Control point.</param>
    public void AddNode(Vector2 p)
    {
        // Neither sorts nor computes coefficients; after adding, call SortNodes if the nodes may
        // be out of order, then CalculateCoefficients.
        segments.Add(new(p));
        segmentCount += 1;
    }

    public void AddNodes(ICollection<Vector2> nodes)
    {
        foreach (Vector2 node in nodes)
            AddNode(node);
    }

    public void AddNodes(ICollection<float> positions, ICollection<float> values)
    {
        if (positions.Count != values.Count)
            throw new ArgumentException("Both collections must have the same number of elements.");
        // Arrays and Lists are read by index directly, and any other collection is copied once
        // into a List; the loop bound can come from positions alone because the two counts were
        // checked equal.
        float[] posArray = positions as float[];
        float[] valArray = values as float[];
        var positionList = posArray is null ? positions as List<float> ?? new(positions) : null;
        var valueList = valArray is null ? values as List<float> ?? new(values) : null;
        for (int i = 0; i < (posArray != null ? posArray.Length : positionList.Count); i++)
        {
            float position = posArray != null ? posArray[i] : positionList[i];
            float value = valArray != null ? valArray[i] : valueList[i];
            AddNode(new(position, value));
        }
    }

    public void AddNodes<T>(ICollection<T> data, Func<T, float> positionExtractor, Func<T, float> valueExtractor)
    {
        foreach (var item in data)
            AddNode(new(
                positionExtractor(item),
                valueExtractor(item)
            ));
    }

    public void AddNodes<T>(ICollection<float> positions, ICollection<T> values, Func<T, float> valueExtractor)
    {
        if (positions.Count != values.Count)
            throw new ArgumentException("Both collections must have the same number of elements.");
        float[] posArray = positions as float[];
        var positionList = posArray is null ? positions as List<float> ?? new(positions) : null;
        // values is enumerated while i indexes positions, so the i-th element of each is paired.
        int i = 0;
        foreach (var item in values)
        {
            float position = posArray != null ? posArray[i] : positionList[i];
            AddNode(new(
                position,
                valueExtractor(item)
            ));
            i++;
        }
    }

    /// <summary>
    /// Clear all nodes, deleting the curve.
    /// </summary>
    public void Clear()
    {
        segmentCount = 0;
        segments.Clear();
    }

    /// <summary>
    /// Sorting must come before the coefficients, since each span's tangents read the nodes at
    /// indices s−1 to s+2.
    /// </summary>
    public void RebuildFromUnsortedData(ICollection<Vector2> data)
    {
        Clear();
        AddNodes(data);
        SortNodes();
        CalculateCoefficients();
    }

    public void RebuildFromUnsortedData(ICollection<float> positions, ICollection<float> values)
    {
        // The counts are checked before Clear, so a mismatch throws and leaves the current curve
        // intact.
        if (positions.Count != values.Count)
            throw new ArgumentException("Both collections must have the same number of elements.");
        Clear();
        AddNodes(positions, values);
        SortNodes();
        CalculateCoefficients();
    }

    public void RebuildFromUnsortedData<T>(ICollection<T> data, Func<T, float> positionExtractor,
        Func<T, float> valueExtractor)
    {
        Clear();
        AddNodes(data, positionExtractor, valueExtractor);
        SortNodes();
        CalculateCoefficients();
    }

    public void RebuildFromUnsortedData<T>(ICollection<float> positions, ICollection<T> values,
        Func<T, float> valueExtractor)
    {
        if (positions.Count != values.Count)
            throw new ArgumentException("Both collections must have the same number of elements.");
        Clear();
        AddNodes(positions, values, valueExtractor);
        SortNodes();
        CalculateCoefficients();
    }

    /// <summary>
    /// There is no sort here, so the data must already be in ascending X or spans will join the
    /// wrong neighbours.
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
            throw new ArgumentException("Both collections must have the same number of elements.");
        Clear();
        AddNodes(positions, values);
        CalculateCoefficients();
    }

    public void RebuildFromSortedData<T>(ICollection<T> data, Func<T, float> positionExtractor,
        Func<T, float> valueExtractor)
    {
        Clear();
        AddNodes(data, positionExtractor, valueExtractor);
        CalculateCoefficients();
    }

    public void RebuildFromSortedData<T>(ICollection<float> positions, ICollection<T> values,
        Func<T, float> valueExtractor)
    {
        if (positions.Count != values.Count)
            throw new ArgumentException("Both collections must have the same number of elements.");
        Clear();
        AddNodes(positions, values, valueExtractor);
        CalculateCoefficients();
    }

    /// <summary>
    /// Call this after bulk adding or removing control points.
    /// </summary>
    public void SortNodes()
    {
        // List.Sort is unstable, so nodes with equal X may come out in either order.
        segments.Sort((a, b) =>
        {
            if (a.position.X > b.position.X)
                return 1;
            if (a.position.X < b.position.X)
                return -1;
            return 0;
        });
    }

    /// <summary>
    /// Called by .NET deserializer when an object of this type is deserialized.
    /// </summary>
    /// <param name="context">Streaming context.</param>
    [OnDeserialized]
    internal void RestoreCoefficients(StreamingContext context)
    {
        CalculateCoefficients();
    }

    /// <summary>
    /// Spline interpolate a value.
    /// </summary>
    /// <param name="p">T to interpolate.</param>
    /// <returns>Interpolated value.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float Interpolate(float p)
    {
        // Needs at least one node. A p at or beyond either end returns that end node's Y, so the
        // searches below only see a p strictly between the first and last X.
        if (p <= segments[0].position.X)
            return segments[0].position.Y;
        if (p >= segments[segmentCount - 1].position.X)
            return segments[segmentCount - 1].position.Y;
        if (segmentCount < 0b1_1110)
            return LinearSearchInterpolate(p);
        return BinarySearchInterpolate(p);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private float LinearSearchInterpolate(float value)
    {
        // Stops at the first index whose next node has X >= value; such a node always exists
        // because values at or past the last X have already returned. Example: X = 0, 2, 5 with
        // value 3 stops at index 1.
        int index = 0;
        while (segments[index + 1].position.X < value) index++;
        return segments[index].Interpolate(value);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private float BinarySearchInterpolate(float place)
    {
        // Keeps X[lo] <= place < X[hi], which the end checks in Interpolate make true at the
        // start, and halves the range until lo and hi are adjacent. Example: X = 0..4 with place
        // 2.5: cur 2 sets lo = 2, cur 3 sets hi = 3, the next cur of 2 equals lo, so span 2 is
        // used.
        int lo = 0;
        int hi = segmentCount - 1;
        int cur = (lo + hi) / 2;
        do
        {
            if (place < segments[cur].position.X)
                hi = cur;
            else
                lo = cur;
            cur = (lo + hi) / 2;
        } while (cur != lo);

        return segments[cur].Interpolate(place);
    }

    /// <summary>
    /// SIMD accelerated spline interpolate.
    /// </summary>
    /// <param name="p">Values to interpolate.</param>
    /// <returns>Interpolated values.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Vector<float> Interpolate(Vector<float> p)
    {
        // Lanes are clamped into the range from the first X to the last X and evaluated there,
        // instead of returning early, so the ends hold flat as they do on the scalar path.
        if (segmentCount == 1)
            return new(segments[0].position.Y);
        p = Vector.Max(Vector.Min(p, new(segments[segmentCount - 1].position.X)), new(segments[0].position.X));
        if (segmentCount < 0b1_1110)
            return LinearSearchInterpolate(p);
        return BinarySearchInterpolate(p);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private Vector<float> LinearSearchInterpolate(Vector<float> value)
    {
        int width = Vector<float>.Count;
        int index = 0;
        Vector<int> vIndex = new(0);
        Vector<int> mask;
        do
        {
            // A true lane has all bits set, which reads as −1 as an int, so Vector.Sum(mask) stays
            // negative while any lane lies past node index+1, and only those lanes advance. Lanes
            // clamped to the last X stop on the final span.
            mask = Vector.LessThan(new Vector<float>(segments[index + 1].position.X), value);
            index++;
            vIndex = Vector.ConditionalSelect(mask, Vector.Add(vIndex, Vector<int>.One), vIndex);
        } while (Vector.Sum(mask) < 0);

        // Lanes may land in different spans, so each lane is evaluated on its own and the results
        // are gathered into one vector.
        float[] res = new float[width];
        for (int i = 0; i < width; i++) res[i] = segments[vIndex[i]].Interpolate(value[i]);

        return new(res);
    }

    /// <summary>
    /// Interpolate derivative. THIS IS NOT BULLETPROOF.
    /// </summary>
    /// <param name="p">Normalized T.</param>
    /// <returns>Derivative.</returns>
    private float GetSplineDerivative(float p)
    {
        int seg = (int)p;
        return segments[seg].InterpolateDerivative(p - seg);
    }

    /// <summary>
    /// Interpolate 2nd derivative. THIS IS NOT BULLETPROOF.
    /// </summary>
    /// <param name="p">Normalized T.</param>
    /// <returns>2nd derivative.</returns>
    private float GetSplineDerivative2(float p)
    {
        int seg = (int)p;
        return segments[seg].InterpolateDerivative2(p - seg);
    }

    /// <summary>
    /// Get the value(control point) at an index.
    /// </summary>
    /// <param name="index">Index.</param>
    /// <returns>Control point.</returns>
    public Vector2 GetNode(int index)
    {
        return segments[index].position;
    }

    /// <summary>
    /// Get this curves derivative at a control point.
    /// </summary>
    /// <param name="index">Index.</param>
    /// <returns>Derivative.</returns>
    public float GetDerivative(int index)
    {
        // The constrained type builds each cubic with x measured from the span's start node, so
        // with that type this linear term equals the tangent at node index.
        return segments[index].LinearTerm;
    }

    public void SetNode(int index, Vector2 value)
    {
        // Neither re-sorts nor recomputes. Changing node k alters spans k−2 through k+1, which
        // read it as a neighbour, so each of those needs CalculateCoefficients.
        segments[index] = new(value);
    }

    /// <summary>
    /// Recalculate internal constants.
    /// </summary>
    public void CalculateCoefficients()
    {
        // Each span depends only on node positions, not on other spans' coefficients, so spans can
        // be computed in any order or one at a time; with fewer than two nodes nothing is
        // computed.
        for (int i = 0; i < segmentCount - 1; i++)
            splineType.CalculateCoefficients(i, ref segments);
    }

    public int SegmentCount => segmentCount - 1;

    public int NodeCount => segmentCount;

    public void CalculateCoefficients(int segment)
    {
        splineType.CalculateCoefficients(segment, ref segments);
    }

    public ISplineType SplineType
    {
        get => splineType;
        // Swapping the strategy keeps the old coefficients until CalculateCoefficients runs.
        set => splineType = value;
    }
}
