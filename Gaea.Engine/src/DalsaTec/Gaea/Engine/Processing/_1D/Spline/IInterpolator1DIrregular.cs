/*
 * Defines the contract for 1D interpolators over nodes whose X is a position and whose Y is a
 * value. The Add methods append in the given order, and Interpolate needs the nodes sorted by
 * position. Callers either call SortNodes after adding or use RebuildFromUnsortedData, which
 * clears, adds and sorts. RebuildFromSortedData skips the sort. CalculateCoefficients does nothing
 * by default.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace DalsaTec.Gaea.Engine.Processing._1D.Spline;
public interface IInterpolator1DIrregular
{
	/// <summary>
	/// Adds interpolation point
	/// </summary>
	/// <param name="p">Point to add</param>
	public void AddNode(Vector2 p);

	/// <summary>
	/// Adds a collection of interpolation points ( it is more effective to operate with continous arrays or lists )
	/// </summary>
	/// <param name="points">Points to add</param>
	public void AddNodes(ICollection<Vector2> nodes);

	/// <summary>
	/// Adds a collection of interpolation points ( it is more effective to operate with continous arrays or lists )
	/// </summary>
	/// <param name="positions">Point positions</param>
	/// <param name="values">Point values</param>
	public void AddNodes(ICollection<float> positions, ICollection<float> values);

	/// <summary>
	/// Each item gives one node, with X from positionExtractor and Y from valueExtractor.
	/// </summary>
	public void AddNodes<T>(ICollection<T> data, Func<T, float> positionExtractor, Func<T, float> valueExtractor);

	/// <summary>
	/// The i-th position pairs with the value extracted from the i-th item, so both collections
	/// need the same count.
	/// </summary>
	public void AddNodes<T>(ICollection<float> positions, ICollection<T> values, Func<T, float> valueExtractor);

	/// <summary>
	/// Resets data to default empty state (effectively flushes)
	/// </summary>
	public void Clear();

	/// <summary>
	/// Clears all data and sets interpolation points.
	/// </summary>
	/// <param name="points">Source collection of points</param>
	public void RebuildFromUnsortedData(ICollection<Vector2> data);

	/// <param name="positions">Point positions</param>
	/// <param name="values">Point values</param>
	public void RebuildFromUnsortedData(ICollection<float> positions, ICollection<float> values);

	/// <summary>
	/// Extractor form of the unsorted rebuild: clears, adds and sorts.
	/// </summary>
	public void RebuildFromUnsortedData<T>(ICollection<T> data, Func<T, float> positionExtractor, Func<T, float> valueExtractor);

	public void RebuildFromUnsortedData<T>(ICollection<float> positions, ICollection<T> values, Func<T, float> valueExtractor);

	/// <summary>
	/// Clears all data and sets interpolation points.
	/// </summary>
	/// <param name="points">
	/// Source collection of points, expected to be sorted ascending by position (such that SortNodes was called after the new 
	/// points were added), otherwise result is undefined. Strict ascending order is still not required.
	/// </param>
	public void RebuildFromSortedData(ICollection<Vector2> data);

	/// <param name="positions">
	/// Source collection of point positions, expected to be sorted ascending (such that SortNodes was called after the new
	/// points were added), otherwise result is undefined. Strict ascending order is still not required.
	/// </param>
	/// <param name="values">Point values</param>
	public void RebuildFromSortedData(ICollection<float> positions, ICollection<float> values);

	/// <summary>
	/// Extractor form of the sorted rebuild; the data must already be in ascending position order.
	/// </summary>
	public void RebuildFromSortedData<T>(ICollection<T> data, Func<T, float> positionExtractor, Func<T, float> valueExtractor);

	public void RebuildFromSortedData<T>(ICollection<float> positions, ICollection<T> values, Func<T, float> valueExtractor);

	/// <summary>
	/// Sorts nodes by position, which is necessary for interpolator to work properly
	/// </summary>
	public void SortNodes();

	/// <summary>
	/// Returns the value at position p from the sorted nodes; Polyline1DIrregular clamps positions
	/// outside the node range to the end values.
	/// </summary>
	float Interpolate(float p);

	/// <summary>
	/// Evaluates each lane of p on its own.
	/// </summary>
	Vector<float> Interpolate(Vector<float> p);

	/// <summary>
	/// Returns node position at specified array index
	/// </summary>
	/// <param name="index">Array index of the node</param>
	public Vector2 GetNode(int index);

	/// <summary>
	/// Sets node position at specified array index
	/// </summary>
	/// <param name="index">Array index of the node</param>
	/// <param name="value">New node position</param>
	public void SetNode(int index, Vector2 value);

	/// <summary>
	/// One less than NodeCount, since each segment spans two neighboring nodes.
	/// </summary>
	public int SegmentCount { get; }
	public int NodeCount { get; }

	/// <summary>
	/// Performs optional pre-computations.
	/// </summary>
	public void CalculateCoefficients() { }
}
