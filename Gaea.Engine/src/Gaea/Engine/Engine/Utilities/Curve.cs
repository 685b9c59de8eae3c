/*
 * Reshapes flat float arrays of height values in two independent ways, and each way returns a
 * modified clone while leaving the source untouched. Terrace snaps values into randomly jittered
 * bands spanning 0 to 1. PerformCurve maps each value through a piecewise cubic Hermite curve
 * built from Points, which must be non-empty and sorted by Time before it is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Gaea.Engine.Engine.Utilities
{
	/// <summary>
	/// Class to handle the curve logic
	/// </summary>
	public class Curve
	{
		public List<Point> Points = new List<Point>();
		public Curve() { }

		public float[] Terrace(float[] src, int num, float uniformity, float steepness, float intensity, int seed, bool soft, float[] mod)
		{
			float[] n = src.Clone() as float[];
			float[] heightValues = new float[num];
			Random r = new Random(seed);

			// Needs num of at least 2; for num 5 the step is 0.25, giving starting terraces 0,
			// 0.25, 0.5, 0.75 and 1.
			float avgDist = 1f / (num - 1);

			for (int i = 1; i < heightValues.Length; i++) { heightValues[i] = heightValues[i - 1] + avgDist; }

			// relaxation algorithm - move terraces away from each other
			for (int R = 0; R < 15; R++)
			{
				// The first and last terraces stay at 0 and 1. In each of 15 passes, each inner
				// terrace moves toward a random point between its neighbours: uniformity 1 keeps
				// even spacing and 0 jumps straight to the random point.
				for (int t = 1; t < num - 1; t++)
				{
					float dist = heightValues[t + 1] - heightValues[t - 1];
					float mag = (float)r.NextDouble();
					float change = heightValues[t - 1] + dist * mag;

					heightValues[t] = heightValues[t] * uniformity + change * (1 - uniformity);
				}
			}

			// remap heightMap to values
			System.Threading.Tasks.Parallel.For(0, n.Length, a =>
			{
				float val = n[a];
				// Values at or above 0.999 are left as they are.
				if (val < 0.999)
				{
					int b = 0;
					// Leaves b at the terrace band that contains val, so that heightValues[b] <=
					// val < heightValues[b + 1].
					for (int g = 0; g < num - 1; g++)
					{
						if (heightValues[b + 1] > val || b + 1 == num) { break; }
						b++;
					}

					float height = heightValues[b + 1] - heightValues[b];
					float curveVal = (val - heightValues[b]) / height;
					// Eases the position within the band; this maps 0 to 0 and 1 to 1, and turns
					// 0.5 into 0.3125.
					curveVal = 1.5f * curveVal * curveVal - 0.5f * curveVal * curveVal * curveVal;
					curveVal = (curveVal - 0.5f) * 2;

					bool wasNeg = curveVal < 0;
					curveVal = (float)Math.Abs(curveVal);
					// Raising the magnitude to 2 - steepness pulls values toward the band centre,
					// which makes a flat step. With steepness 0, the eased 0.3125 becomes -0.375,
					// then -0.140625, and ends as 0.4297. In soft mode, mod scales steepness per
					// element and must be at least as long as src.
					if (soft) { curveVal = (float)Math.Pow(curveVal, (2 - (steepness * mod[a]))); }
					else { curveVal = (float)Math.Pow(curveVal, (2 - steepness)); }
					if (wasNeg) { curveVal = -curveVal; }
					curveVal = (curveVal / 2) + 0.5f;

					// intensity 1 gives the full terrace value, and 0 keeps the original value.
					n[a] = (heightValues[b] * (1 - curveVal) + heightValues[b + 1] * curveVal) * intensity + n[a] * (1 - intensity);
				}
			}
			);
			return n;
		}

		public float[] PerformCurve(float[] src)
		{ 
			float[] n = src.Clone() as float[];

			for (int i = 0; i < n.Length; i++) { n[i] = SampleMonotonicInterpolationValue(n[i]); }
			return n;
		}

		/// <summary>
		/// Clamps to the end values outside the range of Points. Throws if Points is empty.
		/// </summary>
		private float SampleMonotonicInterpolationValue(float a)
		{
			if (a <= Points[0].Time) { return Points[0].Val; }
			if (a >= Points[Points.Count - 1].Time) { return Points[Points.Count - 1].Val; }

			for (int i = 0; i < Points.Count - 1; i++)
			{
				if (a > Points[i].Time && a <= Points[i + 1].Time)
				{
					Point leftPoint = Points[i];
					Point rightPoint = Points[i + 1];

					float h = rightPoint.Time - leftPoint.Time;

					float t = ((a - leftPoint.Time) / h);

					float tPow2 = t * t;
					float tPow3 = tPow2 * t;

					float h00 = (2 * tPow3) - (3 * tPow2) + 1;
					float h10 = tPow3 - (2 * tPow2) + t;
					float h01 = tPow3 - tPow2;
					float h11 = (-2 * tPow3) + (3 * tPow2);

					// Hermite weights for the left value, the left OutTangent, the right InTangent
					// and the right value. The tangents are scaled by the segment width h, so
					// slopes stay in value-per-time units.
					return (h00 * leftPoint.Val + h10 * leftPoint.OutTangent * h + h01 * rightPoint.InTangent * h + h11 * rightPoint.Val);
				}
			}
			// Only reached when no segment matches, for example with NaN input or with Points that
			// are not sorted.
			return 1;
		}
	}

	public struct Point
	{
		public float Time;
		public float Val;
		public float InTangent;
		public float OutTangent;
		public Point(float time, float value, float inTangent, float outTangent)
		{
			this.Time = time;
			this.Val = value;
			this.InTangent = inTangent;
			this.OutTangent = outTangent;
		}
	}
}
