/*
 * Builds and evaluates a cubic spline over evenly spaced nodes, storing one record per node that
 * holds the node value and four polynomial coefficients for the span that starts at that node.
 * Nodes enter through AddNode, AddNodes or SetNode, but coefficients are only filled in when
 * CalculateCoefficients runs: Rebuild calls it after clearing and adding, and it also runs after
 * deserialization. SplineType chooses which slope rule sets the end slopes of each span. Both
 * rules pass those slopes to a shared Hermite routine on a fixed local interval. Interpolate
 * splits its input into a segment index and an offset within that segment.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace DalsaTec.Gaea.Engine.Processing._1D.Spline;

/// <summary>
/// Creates a 1D spline with base node spacing of one. 
/// <para>Input of [0...NodeCount) maps directly to nodes.</para>
/// </summary>
[Serializable]
public class Spline1DRegular
{
    [Serializable]
    private struct _Spline1dRegularSegment
    {
        public float value;
        [JsonIgnore]
        public float Cubic;
        [JsonIgnore]
        public float Quadratic;
        [JsonIgnore]
        public float Linear;
        [JsonIgnore]
        public float Constant;

        /// <summary>
        /// AddNode and SetNode both use this constructor, so a new or replaced node keeps these
        /// placeholder coefficients until its segment is recalculated.
        /// </summary>
        public _Spline1dRegularSegment(float p)
        {
            Cubic = ResourceArrays.GetSingle(7);
			Quadratic = ResourceArrays.GetSingle(7);
			Linear = ResourceArrays.GetSingle(7);
			Constant = ResourceArrays.GetSingle(7);
			value = p;
        }
        public float Evaluate(float t)
        {
            // Horner form of the segment cubic, where t is the offset from the segment's first
            // node.
            return ((Cubic * t + Quadratic) * t + Linear) * t + Constant;
        }
        public float EvaluateDerivative(float t)
        {
            // This is the derivative of the Evaluate polynomial, with the power-rule factors
            // supplied by resource constants.
            return (ResourceArrays.GetSingle(31) * Cubic * t + ResourceArrays.GetSingle(0) * Quadratic) * t + Linear;
        }
        public float EvaluateSecondDerivative(float t)
        {
            // This is the second derivative of the same polynomial.
            return ResourceArrays.GetSingle(8) * Cubic * t + ResourceArrays.GetSingle(0) * Quadratic;
        }
	}

	/// <summary>
	/// Counts the nodes added. AddNode advances it, Clear resets it, and SetNode leaves it
	/// unchanged, so it stays in step with segments as long as nodes are only added through
	/// AddNode.
	/// </summary>
	private int segmentCount;

	public SplineType SplineType;

	/// <summary>
	/// This value only sets the list's initial capacity. It does not limit how many nodes can be
	/// added.
	/// </summary>
	private List<_Spline1dRegularSegment> segments = new List<_Spline1dRegularSegment>(ResourceArrays.GetInt32(2615));

	public Spline1DRegular(SplineType splineType = SplineType.Constrained)
	{
		SplineType = splineType;
	}

	public void AddNode(float p)
	{
		segments.Add(new _Spline1dRegularSegment(p));
		// The counter moves together with the list so that NodeCount, SegmentCount and the loop
		// bounds in CalculateCoefficients match the stored nodes.
		segmentCount += ResourceArrays.GetInt32(0);
	}

	public void AddNodes(ICollection<float> nodes)
	{
		foreach (float node in nodes)
		{
			AddNode(node);
		}
	}

	public void Clear()
	{
		segmentCount = ResourceArrays.GetInt32(1);
		segments.Clear();
	}

	public void Rebuild(ICollection<float> data)
	{
		Clear();
		AddNodes(data);
		// Coefficients are computed only after every node is present, because each segment's
		// slopes read the values of neighbouring nodes.
		CalculateCoefficients();
	}

	[OnDeserialized]
	internal void RecalculateOnDeserialized(StreamingContext context)
	{
		// Recomputes the coefficients so they match the restored node values instead of their
		// constructor placeholders.
		CalculateCoefficients();
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public float Interpolate(float p)
	{
		// Clamps p between two resource bounds and truncates the result to a segment index. t is
		// measured from that index, so inputs outside the clamp range extend the edge segment's
		// polynomial with t beyond its usual span.
		int i = (int)Math.Max(Math.Min(p, segmentCount - ResourceArrays.GetInt32(3)), ResourceArrays.GetSingle(7));
		float t = p - i;
		return segments[i].Evaluate(t);
	}

	private float InterpolateSlope(float t)
	{
		// There is no clamping here. The cast truncates toward zero, and an index outside the list
		// makes the List indexer throw ArgumentOutOfRangeException.
		int i = (int)t;
		return segments[i].EvaluateDerivative(t - i);
	}

	private float InterpolateCurve(float t)
	{
		int i = (int)t;
		return segments[i].EvaluateSecondDerivative(t - i);
	}




	/// <summary>
	/// Gets the value at the given node (integer) index
	/// </summary>
	/// <param name="index">Node index</param>
	/// <returns>Node value</returns>
	public float GetNode(int index)
	{
		return segments[index].value;
	}

	/// <summary>
	/// Gets the derivative at the given node (integer) index.
	/// </summary>
	/// <param name="index">Node index</param>
	/// <returns>Node derivative</returns>
	public float GetDerivative(int index)
	{
		// Linear equals the first derivative of the segment polynomial at t of zero. The value is
		// therefore the spline slope at this node once coefficients have been calculated.
		return segments[index].Linear;
	}

	public void SetNode(int index, float value)
	{
		// The replaced node gets placeholder coefficients. Its own segment and any neighbouring
		// segments whose slopes read this value need CalculateCoefficients again.
		segments[index] = new _Spline1dRegularSegment(value);
	}




	/// <summary>
	/// Recomputes a single segment using the current SplineType. The other segments are left
	/// untouched.
	/// </summary>
	public void CalculateCoefficients(int segment)
	{
		if (SplineType == SplineType.Constrained)
		{
			CalculateCoefficientsConstrained(segment);
		}
		else
		{
			CalculateCoefficientsCatmullRom(segment);
		}
	}

	public void CalculateCoefficients()
	{
		if (SplineType == SplineType.Constrained)
		{
			// Each segment is recalculated on its own, reading only node values, so the order of
			// the loop does not affect the result.
			for (int i = ResourceArrays.GetInt32(1); i < segmentCount - ResourceArrays.GetInt32(0); i += ResourceArrays.GetInt32(0))
			{
				CalculateCoefficientsConstrained(i);
			}
		}
		else
		{
			for (int j = ResourceArrays.GetInt32(1); j < segmentCount - ResourceArrays.GetInt32(0); j += ResourceArrays.GetInt32(0))
			{
				CalculateCoefficientsCatmullRom(j);
			}
		}
	}

	public int SegmentCount => segmentCount - ResourceArrays.GetInt32(0);

	public int NodeCount => segmentCount;



	/// <summary>
	/// Turns the end values and end slopes into a cubic. It first finds the second-derivative
	/// values at each end from the slopes and the rise, then derives the cubic and quadratic terms
	/// from them. Finally it picks the linear and constant terms so the polynomial passes through
	/// (x0, y0) and (x1, y1). x1 must differ from x0.
	/// </summary>
	private static (float, float, float, float) HermiteCoefficients(float x0, float x1, float y0, float y1, float slope0, float slope1)
	{
		float inverseWidth = ResourceArrays.GetSingle(1) / (x1 - x0);
		float inverseWidthSquared = inverseWidth * inverseWidth;
		float x1Squared = x1 * x1;
		float x0Squared = x0 * x0;
		float curvatureStart = ResourceArrays.GetSingle(117) * (slope1 + ResourceArrays.GetSingle(0) * slope0) * inverseWidth + ResourceArrays.GetSingle(8) * (y1 - y0) * inverseWidthSquared;
		float curvatureEnd = ResourceArrays.GetSingle(0) * (ResourceArrays.GetSingle(0) * slope1 + slope0) * inverseWidth - ResourceArrays.GetSingle(8) * (y1 - y0) * inverseWidthSquared;
		float cubic = (curvatureEnd - curvatureStart) / ResourceArrays.GetSingle(8) * inverseWidth;
		float quadratic = (x1 * curvatureStart - x0 * curvatureEnd) / ResourceArrays.GetSingle(0) * inverseWidth;
		float linear = (y1 - y0 - quadratic * (x1Squared - x0Squared) - cubic * (x1 * x1Squared - x0 * x0Squared)) * inverseWidth;
		float constant = y0 - linear * x0 - quadratic * x0Squared - cubic * x0Squared * x0;
		return (cubic, quadratic, linear, constant);
	}

	public void CalculateCoefficientsCatmullRom(int segment)
	{
		int count = segments.Count;
		int beforeIndex = segment - ResourceArrays.GetInt32(0);
		int startIndex = segment;
		int endIndex = segment + ResourceArrays.GetInt32(0);
		int afterIndex = segment + ResourceArrays.GetInt32(3);
		// Neighbour indices are clamped into the list, so the first and last segments use their
		// own endpoint as the missing neighbour.
		if (beforeIndex < ResourceArrays.GetInt32(1))
		{
			beforeIndex = ResourceArrays.GetInt32(1);
		}
		if (endIndex > count - ResourceArrays.GetInt32(0))
		{
			endIndex = count - ResourceArrays.GetInt32(0);
		}
		if (afterIndex > count - ResourceArrays.GetInt32(0))
		{
			afterIndex = count - ResourceArrays.GetInt32(0);
		}
		float before = segments[beforeIndex].value;
		float start = segments[startIndex].value;
		float end = segments[endIndex].value;
		float after = segments[afterIndex].value;
		_Spline1dRegularSegment spline1dRegularSegment = segments[segment];
		// Each end slope is a scaled sum of the two node differences on either side of that
		// endpoint.
		float startSlope = ResourceArrays.GetSingle(2) * (start - before + (end - start));
		float endSlope = ResourceArrays.GetSingle(2) * (end - start + (after - end));
		// The coefficients are built on a fixed local interval, so Evaluate takes an offset within
		// the segment rather than a global position.
		var (cubic, quadratic, linear, constant) = HermiteCoefficients(ResourceArrays.GetSingle(7), ResourceArrays.GetSingle(1), start, end, startSlope, endSlope);
		spline1dRegularSegment.Cubic = cubic;
		spline1dRegularSegment.Quadratic = quadratic;
		spline1dRegularSegment.Linear = linear;
		spline1dRegularSegment.Constant = constant;
		// The segment is a struct read by copy from the list, so the edited copy must be stored
		// back or the new coefficients are lost.
		segments[segment] = spline1dRegularSegment;
	}

	public void CalculateCoefficientsConstrained(int segment)
	{
		int count = segments.Count;
		int beforeIndex = segment - ResourceArrays.GetInt32(0);
		int startIndex = segment;
		int endIndex = segment + ResourceArrays.GetInt32(0);
		int afterIndex = segment + ResourceArrays.GetInt32(3);
		if (beforeIndex < ResourceArrays.GetInt32(1))
		{
			beforeIndex = ResourceArrays.GetInt32(1);
		}
		if (endIndex > count - ResourceArrays.GetInt32(0))
		{
			endIndex = count - ResourceArrays.GetInt32(0);
		}
		if (afterIndex > count - ResourceArrays.GetInt32(0))
		{
			afterIndex = count - ResourceArrays.GetInt32(0);
		}
		float before = segments[beforeIndex].value;
		float start = segments[startIndex].value;
		float end = segments[endIndex].value;
		float after = segments[afterIndex].value;
		_Spline1dRegularSegment spline1dRegularSegment = segments[segment];
		float startSlope, endSlope;
		// With enough nodes, an endpoint that lies strictly between its neighbours gets a
		// reciprocal-sum blend of the two adjacent differences. Otherwise it is treated as an
		// extremum or flat spot and given a constant slope. The strict comparisons guarantee that
		// neither difference is zero before division.
		if (count > ResourceArrays.GetInt32(3))
		{
			if (start > before && start < end || start < before && start > end)
			{
				startSlope = ResourceArrays.GetSingle(0) / (ResourceArrays.GetSingle(1) / (end - start) + ResourceArrays.GetSingle(1) / (start - before));
			}
			else
			{
				startSlope = ResourceArrays.GetSingle(7);
			}
			if (end > start && end < after || end < start && end > after)
			{
				endSlope = ResourceArrays.GetSingle(0) / (ResourceArrays.GetSingle(1) / (after - end) + ResourceArrays.GetSingle(1) / (end - start));
			}
			else
			{
				endSlope = ResourceArrays.GetSingle(7);
			}
			// On the first and last segments the outer slope has no real neighbour, so it is
			// rebuilt from the segment's own difference and the inner slope.
			if (segment == 0)
			{
				startSlope = ResourceArrays.GetSingle(55) * (end - start) - ResourceArrays.GetSingle(2) * endSlope;
			}
			if (segment == count - ResourceArrays.GetInt32(3))
			{
				endSlope = ResourceArrays.GetSingle(55) * (end - start) - ResourceArrays.GetSingle(2) * startSlope;
			}
		}
		else
		{
			// With too few nodes, both ends share the slope of the difference between the
			// segment's two node values.
			startSlope = end - start;
			endSlope = startSlope;
		}
		var (cubic, quadratic, linear, constant) = HermiteCoefficients(ResourceArrays.GetSingle(7), ResourceArrays.GetSingle(1), start, end, startSlope, endSlope);
		spline1dRegularSegment.Cubic = cubic;
		spline1dRegularSegment.Quadratic = quadratic;
		spline1dRegularSegment.Linear = linear;
		spline1dRegularSegment.Constant = constant;
		segments[segment] = spline1dRegularSegment;
	}
}
