/*
 * Interpolates a value along one axis from nodes stored as (position, value) pairs, which must be
 * sorted by position. A scalar query clamps to the end values, then finds the segment whose two
 * nodes enclose the position, by linear scan below 30 nodes and by bisection otherwise. It then
 * hands that index to a blending delegate chosen by InterpolationMethod. The vector overload
 * shares one scan across all lanes.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace DalsaTec.Gaea.Engine.Processing._1D.Spline;

/// <summary>
/// Represents a 1D polyline interpolator, with source points being irregularly distributed across the independent axis.
/// </summary>
[Serializable]
public partial class Polyline1DIrregular : IInterpolator1DIrregular
{
	/// <summary>
	/// Takes the segment's start node index and the query position and returns the blended value.
	/// </summary>
	private delegate float SegmentInterpolator(int p0, float p1);

	//total count of polyline points
	private int segmentCount;

	//list of points
	private List<Vector2> segments;

	//interpolation function
	private SegmentInterpolator _Interpolate;
	private PolylineInterpolationMethod _interpolationMethod = PolylineInterpolationMethod.Linear;

	/// <summary>
	/// Instantiates polyline object
	/// </summary>
	/// <param name="interpolationMethod">Interpolation method which will be used during interpolation requests (Interpolate function)</param>
	public Polyline1DIrregular(PolylineInterpolationMethod interpolationMethod = PolylineInterpolationMethod.Linear)
	{
		// Going through the property binds _Interpolate before the first query.
		InterpolationMethod = interpolationMethod;
		segmentCount = 0;
		segments = new List<Vector2>(0x0A30);
	}

	/// <summary>
	/// Adds interpolation point
	/// </summary>
	/// <param name="p">Point to add</param>
	public void AddNode(Vector2 p)
	{
		//add new point onto the list
		segments.Add(p);

		//update points count
		segmentCount++;
	}

	/// <summary>
	/// Adds a collection of interpolation points ( it is more effective to operate with continous arrays or lists )
	/// </summary>
	/// <param name="points">Points to add</param>
	public void AddNodes(ICollection<Vector2> nodes)
	{
		foreach (var p in nodes)
		{
			AddNode(p);
		}
	}

	/// <summary>
	/// Adds a collection of interpolation points ( it is more effective to operate with continous arrays or lists )
	/// </summary>
	/// <param name="positions">Point positions</param>
	/// <param name="values">Point values</param>
	public void AddNodes(ICollection<float> positions, ICollection<float> values)
	{
		// Counts are checked before anything is added, so a mismatch leaves the nodes unchanged.
		if (positions.Count != values.Count)
			throw new ArgumentException(nameof(positions));

		// positions array:
		float[] positionsArray = positions as float[];
		// Arrays and Lists are indexed directly; any other collection is copied once into a List
		// so it can be indexed.
		List<float> positionsList = (positionsArray is not null) ? null : positions as List<float> ?? new List<float>(positions);

		float[] valuesArray = values as float[];
		List<float> valuesList = (valuesArray is not null) ? null : values as List<float> ?? new List<float>(values);

		for (int i = 0; i < ((positionsArray is not null) ? positionsArray.Length : positionsList.Count); i++)
		{
			float x = positionsArray is not null ? positionsArray[i] : positionsList[i];
			float y = valuesArray is not null ? valuesArray[i] : valuesList[i];

			AddNode(new Vector2(x, y));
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
			throw new ArgumentException("Positions and values collections must have the same length.");

		float[] positionsArray = positions as float[];
		List<float> positionsList = positionsArray is not null ? null : positions as List<float> ?? [.. positions];

		int i = 0;
		foreach (var item in values)
		{
			float x = positionsArray is not null ? positionsArray[i] : positionsList[i];
			AddNode(new Vector2(x, valueExtractor(item)));
			i++;
		}
	}

	/// <summary>
	/// Resets data to default empty state (effectively flushes)
	/// </summary>
	public void Clear()
	{
		//reset segments count
		segmentCount = 0;

		//delete all points
		segments.Clear();
	}

	/// <summary>
	/// Clears all data and sets interpolation points.
	/// </summary>
	/// <param name="points">Source collection of points</param>
	public void RebuildFromUnsortedData(ICollection<Vector2> data)
	{
		Clear();
		AddNodes(data);
		SortNodes();
	}

	/// <summary>
	/// Clears all data and sets interpolation points.
	/// </summary>
	/// <param name="positions">Point positions</param>
	/// <param name="values">Point values</param>
	public void RebuildFromUnsortedData(ICollection<float> positions, ICollection<float> values)
	{
		// Checking before Clear keeps the old nodes when the counts differ.
		if (positions.Count != values.Count)
			throw new ArgumentException(nameof(positions));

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
			throw new ArgumentException("Positions and values collections must have the same length.");

		Clear();
		AddNodes(positions, values, valueExtractor);
		SortNodes();
	}

	/// <summary>
	/// Clears all data and sets interpolation points.
	/// </summary>
	/// <param name="points">
	/// Source collection of points, expected to be sorted ascending by position (such that SortNodes was called after the new 
	/// points were added), otherwise result is undefined. Strict ascending order is still not required.
	/// </param>
	public void RebuildFromSortedData(ICollection<Vector2> data)
	{
		Clear();
		AddNodes(data);
	}

	/// <param name="positions">
	/// Source collection of point positions, expected to be sorted ascending (such that SortNodes was called after the new
	/// points were added), otherwise result is undefined. Strict ascending order is still not required.
	/// </param>
	/// <param name="values">Point values</param>
	public void RebuildFromSortedData(ICollection<float> positions, ICollection<float> values)
	{
		if (positions.Count != values.Count)
			throw new ArgumentException(nameof(positions));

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
			throw new ArgumentException("Positions and values collections must have the same length.");

		Clear();
		AddNodes(positions, values, valueExtractor);
	}

	/// <summary>
	/// Sorts nodes by position, which is necessary for interpolator to work properly
	/// </summary>
	public void SortNodes()
	{
		//sort with Quicksort
		segments.Sort((a, b) =>
		{
			// Orders by position only; equal positions compare as 0, and List.Sort is unstable, so
			// their relative order isn't kept.
			if (a.X > b.X)
				return 1;
			if (a.X < b.X)
				return -1;

			return 0;
		});
	}


	/// <summary>
	/// Performs interpolation
	/// </summary>
	/// <param name="p">Position to do interpolation at</param>
	/// <returns>Interpolation result</returns>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public float Interpolate(float p)
	{
		//special cases
		if (!(p > segments[0].X))
			return segments[0].Y;

		// With the check above, positions at or past either end return that end's value, and the
		// negated comparisons send NaN to the first value; a single node returns its value either
		// way.
		if (!(p < segments[segmentCount - 1].X))
			return segments[segmentCount - 1].Y;

		// After the clamps, first X < p < last X, which both searches rely on to stay in range.
		if (segmentCount < 30)  //the biggest complexity is n for specificly-located dataset (ie [0, 2, 4, 6, 8, ..., 98, 100, ..., 6, 4, 2, 0])
			return ILinear(p);
		else                    //this is much better O(log2(n))
			return IBinary(p);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	float ILinear(float x)
	{
		int i = 0;
		// Advances until the next node is at or past x, so x lies in (X[i], X[i+1]]: nodes at 0,
		// 1, 3, 6 and x = 2 stop at i = 1.
		while (segments[i + 1].X < x)
		{
			i += 1;
		}
		return _Interpolate(i, x);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	float IBinary(float x)
	{
		// Keeps X[from] <= x < X[to] and halves the range until the two are adjacent: nodes at 0,
		// 1, 3, 6, 10 and x = 4 move from to 2, then to to 3, returning segment 2.
		int from = 0, to = segmentCount - 1;
		int found = (from + to) / 2;
		do
		{
			if (x < segments[found].X)
				to = found;
			else
				from = found;

			found = (from + to) / 2;
		} while (found != from);
		return _Interpolate(found, x);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public Vector<float> Interpolate(Vector<float> p)
	{
		// clamp to [first position..last position]
		p = Vector.Max(Vector.Min(p, new Vector<float>(segments[segmentCount - 1].X)), new Vector<float>(segments[0].X));

		// Lanes were clamped into the node range above; the same 30-node threshold as the scalar
		// path picks the search.
		if (segmentCount < 30)
		{
			//linear
			return ILinear(p);
		}
		else
		{
			//binary
			return IBinary(p);
		}
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	Vector<float> ILinear(Vector<float> x)
	{
		int count = Vector<float>.Count;
		// Needs at least two nodes, since the first pass reads segments[1].
		int i = 0;
		// found[k] counts nodes after the first whose position is below lane k's x, which with
		// sorted nodes is that lane's segment start index.
		Vector<int> found = new Vector<int>(0);
		Vector<int> mask;
		do
		{
			// True lanes are all ones (-1), so a nonzero sum means some lane still advanced. Nodes
			// at 0, 1, 3, 6 with lanes 0.5 and 4 end with found 0 and 2.
			mask = Vector.LessThan(new Vector<float>(segments[i + 1].X), x);
			i += 1;
			found = Vector.ConditionalSelect(mask, found + Vector<int>.One, found);
		} while (Vector.Sum(mask) != 0);

		float[] result = new float[count];
		for (int index = 0; index < count; index++)
		{
			// Blending is scalar per lane, through the same delegate as the scalar path.
			result[index] = _Interpolate(found[index], x[index]);
		}

		return new Vector<float>(result);
	}

	public Vector2 GetNode(int index) => segments[index];
	/// <summary>
	/// Doesn't resort, so a changed position must keep the order or be followed by SortNodes.
	/// </summary>
	public void SetNode(int index, Vector2 value) => segments[index] = value;

	public int SegmentCount => segmentCount - 1;
	public int NodeCount => segmentCount;

	/// <summary>
	/// Sets and gets interpolation method of the polyline
	/// </summary>
	public PolylineInterpolationMethod InterpolationMethod { get => _interpolationMethod; set { _interpolationMethod = value; switch (value) { case PolylineInterpolationMethod.Nearest: _Interpolate = INearest; break; case PolylineInterpolationMethod.Linear: _Interpolate = ILinear; break; case PolylineInterpolationMethod.Hermite: _Interpolate = IHermite; break; } } }


	/// <summary>
	/// 3x² - 2x³ maps 0, 0.5 and 1 to themselves with zero slope at both ends; x = 0.25 gives
	/// 0.15625.
	/// </summary>
	private float SmoothStep(float x) => x * x * (3 - 2 * x);

	/// <summary>
	/// Linear blend of the two node values with t eased by SmoothStep, so the values flatten near
	/// each node.
	/// </summary>
	private float IHermite(int index, float x)
	{
		Vector2 prev = segments[index];
		Vector2 next = segments[index + 1];

		// float.Epsilon keeps the denominator nonzero for two nodes at the same position, so x at
		// that position yields t = 0 rather than 0/0.
		float t = (x - prev.X) / (next.X - prev.X + float.Epsilon);

		t = SmoothStep(t);

		return prev.Y * (1f - t) + next.Y * (t);
	}

	private float ILinear(int index, float x)
	{
		Vector2 prev = segments[index];
		Vector2 next = segments[index + 1];

		float t = (x - prev.X) / (next.X - prev.X + float.Epsilon);

		// Nodes (1, 10) and (3, 20) with x = 2 give t = 0.5 and a result of 15.
		return prev.Y * (1f - t) + next.Y * (t);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private float INearest(int index, float x)
	{
		Vector2 prev = segments[index];
		Vector2 next = segments[index + 1];

		float t = (x - prev.X) / (next.X - prev.X + float.Epsilon);

		// A t of exactly 0.5 picks next: x = 2 between nodes at 1 and 3 returns the value at 3.
		return (t < 0.5f) ? prev.Y : next.Y;
	}
}
