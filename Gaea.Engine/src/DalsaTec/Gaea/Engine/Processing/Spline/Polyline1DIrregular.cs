/*
 * Piecewise-linear interpolation through (position, value) nodes, which must be in ascending
 * position order before evaluation. Every loader funnels into AddNode, and the Rebuild methods
 * clear first and sort only when told the input is unsorted. Outside the node range, evaluation
 * clamps to the end values. Inside it, evaluation finds the enclosing segment with a forward scan
 * for fewer than 32 nodes, or a binary search otherwise, then blends that segment's two nodes. The
 * SIMD overloads find a segment for each lane and evaluate the lanes one at a time.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace DalsaTec.Gaea.Engine.Processing.Spline;

[Serializable]
public partial class Polyline1DIrregular : IInterpolator1DIrregular
{
    /// <summary>
    /// Counts nodes, not segments; AddNode and Clear keep it equal to segments.Count.
    /// </summary>
    private int segmentCount;
    private List<Vector2> segments;

    public Polyline1DIrregular()
    {
        segmentCount = 0;
        segments = new List<Vector2>(100);
    }

    public void AddNode(Vector2 p)
    {
        segments.Add(p);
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
        // Arrays and Lists are indexed directly; any other collection is copied into a new List so
        // it can be read by index.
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

    /// <summary>
    /// Pairs the values, in their enumeration order, with the positions by index.
    /// </summary>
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
    }

    public void RebuildFromUnsortedData(ICollection<float> positions, ICollection<float> values)
    {
        // The lengths are checked before Clear, so a mismatch throws while the current nodes are
        // left untouched.
        if (positions.Count != values.Count)
        {
            throw new ArgumentException("Positions and values must have the same length.");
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
            throw new ArgumentException("Positions and values must have the same length.");
        }

        Clear();
        AddNodes(positions, values, valueExtractor);
        SortNodes();
    }

    /// <summary>
    /// Skips sorting, so the caller must already supply ascending positions; otherwise the scan and
    /// the binary search land on the wrong segments.
    /// </summary>
    public void RebuildFromSortedData(ICollection<Vector2> data)
    {
        Clear();
        AddNodes(data);
    }

    public void RebuildFromSortedData(ICollection<float> positions, ICollection<float> values)
    {
        if (positions.Count != values.Count)
        {
            throw new ArgumentException("Positions and values must have the same length.");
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
            throw new ArgumentException("Positions and values must have the same length.");
        }

        Clear();
        AddNodes(positions, values, valueExtractor);
    }
    
    /// <summary>
    /// List.Sort is not stable, so nodes with equal X may end up in either order.
    /// </summary>
    public void SortNodes()
    {
        segments.Sort((a, b) =>
        {
            if (a.X > b.X) return 1;
            if (a.X < b.X) return -1;
            return 0;
        });
    }

    /// <summary>
    /// Needs at least one node, because segments[0] is read first. At or beyond either end node,
    /// that node's Y is returned without blending, so a single node always yields its own Y.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float Interpolate(float p)
    {
        if (p > segments[0].X)
        {
            if (p < segments[segmentCount - 1].X)
            {
                if (segmentCount < 32)
                {
                    return Linear(p);
                }

                return Binary(p);
            }

            return segments[segmentCount - 1].Y;
        }

        return segments[0].Y;
    }

    /// <summary>
    /// Callers guarantee segments[0].X &lt; p &lt; last X, so the scan stops at the first i with
    /// segments[i + 1].X &gt;= p before it runs off the list.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private float Linear(float p)
    {
        int i = 0;

        while (segments[i + 1].X < p)
        {
            i += 1;
        }

        return Interpolate(i, p);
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
    /// Keeps segments[i].X &lt;= p and narrows j toward i until the two are adjacent. With nodes at
    /// x = 0..4 and p = 2.5: k = 2 moves i to 2, k = 3 moves j to 3, then k = 2 equals i and
    /// segment 2 is blended.
    /// </summary>
    private float Binary(float p)
    {
        int i = 0;
        int j = segmentCount - 1;
        int k = (i + j) / 2;
        do
        {
            if (p < segments[k].X)
            {
                j = k;
            }
            else
            {
                i = k;
            }

            k = (i + j) / 2;
        } while (k != i);

        return Interpolate(k, p);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Vector<float> Interpolate(Vector<float> p)
    {
        // Clamping each lane to [first X, last X] takes the place of the scalar end checks and
        // keeps every lane's search inside the list.
        p = Vector.Max(Vector.Min(p, new Vector<float>(segments[segmentCount - 1].X)), new Vector<float>(segments[0].X));

        if (segmentCount == 1)
        {
            return new Vector<float>(segments[0].Y);
        }

        if (segmentCount < 32)
        {
            return Linear(p);
        }
        
        return Binary(p);
    }

    /// <summary>
    /// Each pass compares one more node with all lanes. Vector.LessThan sets true lanes to -1, so
    /// the sum is negative while any lane still lies past that node. Because positions ascend, mask
    /// counts the nodes each lane has passed, which is its segment index. With nodes at x = 0, 1, 2
    /// and lanes 0.5 and 1.5, the first pass gives mask (0, 1), and the second pass finds no lane
    /// past x = 2, which ends the loop.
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
            computation = Vector.LessThan(new Vector<float>(segments[i + 1].X), p);
            i = i + 1;
            Vector<int> m = Vector.Add(mask, Vector<int>.One);
            mask = Vector.ConditionalSelect(computation, m, mask); 
        } while (Vector.Sum(computation) < 0);

        float[] result = new float[w];
        for (int j = 0; j < w; j += 1)
        {
            result[j] = Interpolate(mask[j], p[j]);
        }
    
        return new Vector<float>(result);
    }

    public Vector2 GetNode(int index)
    {
        return segments[index];
    }

    /// <summary>
    /// Does not re-sort, so moving X past a neighbour breaks the ascending order the searches rely
    /// on until SortNodes is called.
    /// </summary>
    public void SetNode(int index, Vector2 value)
    {
        segments[index] = value;
    }

    /// <summary>
    /// Nodes minus one, so an empty list reports -1.
    /// </summary>
    public int SegmentCount => segmentCount - 1;

    public int NodeCount => segmentCount;

    /// <summary>
    /// Blends the nodes at a and a + 1. The 0.0001 added to the gap keeps the divisor nonzero when
    /// both nodes share X. For nodes (0, 0) and (1, 10) at p = 0.5, t = 0.5 / 1.0001 ≈ 0.49995,
    /// giving about 4.9995.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private float Interpolate(int a, float p)
    {
        var p1 = segments[a];
        var p2 = segments[a + 1];
        float t = (p - p1.X) / (p2.X - p1.X + 0.0001f);
        return p1.Y * (1 - t) + p2.Y * t;
    }
}
