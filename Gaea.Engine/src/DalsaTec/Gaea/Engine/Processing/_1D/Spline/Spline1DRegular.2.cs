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
        /// <summary>
        /// Coefficients are not serialized. They are rebuilt after deserialization from the node
        /// values alone.
        /// </summary>
        [JsonIgnore]
        public float Cubic;
        [JsonIgnore]
        public float Quadratic;
        [JsonIgnore]
        public float Linear;
        [JsonIgnore]
        public float Constant;

        /// <summary>
        /// Coefficients start at the constant from ResourceArrays, so the segment is not usable
        /// until CalculateCoefficients runs.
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
            return ((Cubic * t + Quadratic) * t + Linear) * t + Constant;
        }
        public float EvaluateDerivative(float t)
        {
            return (ResourceArrays.GetSingle(31) * Cubic * t + ResourceArrays.GetSingle(0) * Quadratic) * t + Linear;
        }
        public float EvaluateSecondDerivative(float t)
        {
            return ResourceArrays.GetSingle(8) * Cubic * t + ResourceArrays.GetSingle(0) * Quadratic;
        }
	}

	private int segmentCount;

	public SplineType SplineType;

	private List<_Spline1dRegularSegment> segments = new List<_Spline1dRegularSegment>(ResourceArrays.GetInt32(2615));

	public Spline1DRegular(SplineType splineType = SplineType.Constrained)
	{
		SplineType = splineType;
	}

	public void AddNode(float p)
	{
		segments.Add(new _Spline1dRegularSegment(p));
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
		// The node count and the list are reset together, because evaluation indexes the list
		// using segmentCount.
		segmentCount = ResourceArrays.GetInt32(1);
		segments.Clear();
	}

	public void Rebuild(ICollection<float> data)
	{
		Clear();
		AddNodes(data);
		// Nodes are only stored by AddNodes. This call is what makes Interpolate return a curve
		// through them.
		CalculateCoefficients();
	}

	/// <summary>
	/// Restores the coefficients that JsonIgnore drops from the serialized data.
	/// </summary>
	[OnDeserialized]
	internal void RecalculateOnDeserialized(StreamingContext context)
	{
		CalculateCoefficients();
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public float Interpolate(float p)
	{
		// The position is clamped so the segment index always falls inside the list. Positions
		// outside the range extrapolate the first or last segment's cubic rather than throwing.
		int i = (int)Math.Max(Math.Min(p, segmentCount - ResourceArrays.GetInt32(3)), ResourceArrays.GetSingle(7));
		float t2 = p - i;
		return segments[i].Evaluate(t2);
	}

	private float InterpolateSlope(float t)
	{
		// Unlike Interpolate, there is no clamping here, so t must already lie within the segment
		// range.
		int num = (int)t;
		return segments[num].EvaluateDerivative(t - num);
	}

	private float InterpolateCurve(float t)
	{
		int num = (int)t;
		return segments[num].EvaluateSecondDerivative(t - num);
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
		return segments[index].Linear;
	}

	public void SetNode(int index, float value)
	{
		// Replacing the node discards its coefficients. Call CalculateCoefficients afterwards,
		// including for the neighbouring segments whose slopes depend on this value.
		segments[index] = new _Spline1dRegularSegment(value);
	}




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
			// Every segment is rebuilt independently from the node values, so the iteration order
			// does not matter.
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

	/// <summary>
	/// There is one segment between each pair of adjacent nodes, so the count is one less than the
	/// node count.
	/// </summary>
	public int SegmentCount => segmentCount - ResourceArrays.GetInt32(0);

	public int NodeCount => segmentCount;



	/// <summary>
	/// Same Hermite solve as the irregular version, but in float. Callers pass the segment as
	/// running from 0 to 1, so t in Evaluate is the fraction between nodes.
	/// </summary>
	private static (float, float, float, float) HermiteCoefficients(float a, float b, float c, float d, float e, float f)
	{
		float num = ResourceArrays.GetSingle(1) / (b - a);
		float num2 = num * num;
		float num3 = b * b;
		float num4 = a * a;
		float num5 = ResourceArrays.GetSingle(117) * (f + ResourceArrays.GetSingle(0) * e) * num + ResourceArrays.GetSingle(8) * (d - c) * num2;
		float num6 = ResourceArrays.GetSingle(0) * (ResourceArrays.GetSingle(0) * f + e) * num - ResourceArrays.GetSingle(8) * (d - c) * num2;
		float num7 = (num6 - num5) / ResourceArrays.GetSingle(8) * num;
		float num8 = (b * num5 - a * num6) / ResourceArrays.GetSingle(0) * num;
		float num9 = (d - c - num8 * (num3 - num4) - num7 * (b * num3 - a * num4)) * num;
		float num10 = c - num9 * a - num8 * num4 - num7 * num4 * a;
		return (num7, num8, num9, num10);
	}

	public void CalculateCoefficientsCatmullRom(int segment)
	{
		int num = segments.Count;
		int num2 = segment - ResourceArrays.GetInt32(0);
		int num3 = segment;
		int num4 = segment + ResourceArrays.GetInt32(0);
		int num5 = segment + ResourceArrays.GetInt32(3);
		if (num2 < ResourceArrays.GetInt32(1))
		{
			num2 = ResourceArrays.GetInt32(1);
		}
		if (num4 > num - ResourceArrays.GetInt32(0))
		{
			num4 = num - ResourceArrays.GetInt32(0);
		}
		if (num5 > num - ResourceArrays.GetInt32(0))
		{
			num5 = num - ResourceArrays.GetInt32(0);
		}
		float value = segments[num2].value;
		float value2 = segments[num3].value;
		float value3 = segments[num4].value;
		float value4 = segments[num5].value;
		_Spline1dRegularSegment spline1dRegularSegment = segments[segment];
		// Catmull-Rom slope: a scaled sum of the differences on either side of the node, with
		// spacing taken as one. Clamped neighbours make the end differences zero.
		float num6 = ResourceArrays.GetSingle(2) * (value2 - value + (value3 - value2));
		float num7 = ResourceArrays.GetSingle(2) * (value3 - value2 + (value4 - value3));
		var (a, b, c, d) = HermiteCoefficients(ResourceArrays.GetSingle(7), ResourceArrays.GetSingle(1), value2, value3, num6, num7);
		spline1dRegularSegment.Cubic = a;
		spline1dRegularSegment.Quadratic = b;
		spline1dRegularSegment.Linear = c;
		spline1dRegularSegment.Constant = d;
		segments[segment] = spline1dRegularSegment;
	}

	public void CalculateCoefficientsConstrained(int segment)
	{
		int num = segments.Count;
		int num2 = segment - ResourceArrays.GetInt32(0);
		int num3 = segment;
		int num4 = segment + ResourceArrays.GetInt32(0);
		int num5 = segment + ResourceArrays.GetInt32(3);
		if (num2 < ResourceArrays.GetInt32(1))
		{
			num2 = ResourceArrays.GetInt32(1);
		}
		if (num4 > num - ResourceArrays.GetInt32(0))
		{
			num4 = num - ResourceArrays.GetInt32(0);
		}
		if (num5 > num - ResourceArrays.GetInt32(0))
		{
			num5 = num - ResourceArrays.GetInt32(0);
		}
		float value = segments[num2].value;
		float value2 = segments[num3].value;
		float value3 = segments[num4].value;
		float value4 = segments[num5].value;
		_Spline1dRegularSegment spline1dRegularSegment = segments[segment];
		float num9, num10;
		if (num > ResourceArrays.GetInt32(3))
		{
			// Zero slope at local extrema and flats keeps the curve monotone between nodes. The
			// strict comparisons ensure no division by zero below.
			if (value2 > value && value2 < value3 || value2 < value && value2 > value3)
			{
				num9 = ResourceArrays.GetSingle(0) / (ResourceArrays.GetSingle(1) / (value3 - value2) + ResourceArrays.GetSingle(1) / (value2 - value));
			}
			else
			{
				num9 = ResourceArrays.GetSingle(7);
			}
			if (value3 > value2 && value3 < value4 || value3 < value2 && value3 > value4)
			{
				num10 = ResourceArrays.GetSingle(0) / (ResourceArrays.GetSingle(1) / (value4 - value3) + ResourceArrays.GetSingle(1) / (value3 - value2));
			}
			else
			{
				num10 = ResourceArrays.GetSingle(7);
			}
			// End segments derive their outer slope from the chord and the inner slope, since no
			// outer neighbour exists.
			if (segment == 0)
			{
				num9 = ResourceArrays.GetSingle(55) * (value3 - value2) - ResourceArrays.GetSingle(2) * num10;
			}
			if (segment == num - ResourceArrays.GetInt32(3))
			{
				num10 = ResourceArrays.GetSingle(55) * (value3 - value2) - ResourceArrays.GetSingle(2) * num9;
			}
		}
		else
		{
			// With too few nodes to estimate slopes, the segment falls back to a straight line.
			num9 = value3 - value2;
			num10 = num9;
		}
		var (a, b, c, d) = HermiteCoefficients(ResourceArrays.GetSingle(7), ResourceArrays.GetSingle(1), value2, value3, num9, num10);
		spline1dRegularSegment.Cubic = a;
		spline1dRegularSegment.Quadratic = b;
		spline1dRegularSegment.Linear = c;
		spline1dRegularSegment.Constant = d;
		// Write-back is required because the list holds structs and the changes were made to a
		// copy.
		segments[segment] = spline1dRegularSegment;
	}
}
