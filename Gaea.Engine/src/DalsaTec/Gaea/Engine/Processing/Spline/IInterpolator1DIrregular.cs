/*
 * Contract shared by the polyline and spline interpolators over nodes at irregular positions.
 * Nodes are added or rebuilt from data and kept in ascending position order. They are optionally
 * turned into per-segment coefficients, then evaluated for one value or for a SIMD vector of
 * values.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace DalsaTec.Gaea.Engine.Processing.Spline;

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
    /// <summary>
    /// The default body does nothing, so an implementer without coefficients, such as the polyline,
    /// need not provide one; calls through this interface then have no effect.
    /// </summary>
    public void CalculateCoefficients() { }
    float Interpolate(float p);
    Vector<float> Interpolate(Vector<float> p);
    Vector2 GetNode(int index);
    void SetNode(int index, Vector2 value);
    /// <summary>
    /// Both implementations here return one fewer than NodeCount.
    /// </summary>
    int SegmentCount { get; }
    int NodeCount { get; }
}
