/*
 * Maps scalar values onto a color gradient: each value is scaled across the gradient's stops,
 * blended linearly between the two nearest stops in parallel, then flattened into one interleaved
 * RGB float array.
 */
using System;
using System.Numerics;
using System.Threading.Tasks;

namespace Gaea.Processors.Color;

public static class Colorize
{
    /// <summary>
    /// Example: with 5 stops and position 0.6, the scaled position is 2.4, so stops 2 and 3 are
    /// blended with amount 0.4; position 1.0 clamps both indices to the last stop.
    /// </summary>
    internal static Vector3 SampleGradient(float position, ref Vector3[] gradient)
    {
        int lastIndex = gradient.Length - 1;
        position *= lastIndex;
        int lower = (int)position;
        lower = Math.Max(Math.Min(lower, lastIndex), 0);
        int upper = lower + 1;
        upper = Math.Min(upper, lastIndex);
        float amount = position - lower;
        return Vector3.Lerp(gradient[lower], gradient[upper], amount);
    }

    internal static float[] GradientToRgb(float[] values, Vector3[] gradient)
    {
        var sampler = new GradientSampler();
        sampler.Values = values;
        sampler.Gradient = gradient;
        sampler.Results = new Vector3[sampler.Values.Length];
        // Each index writes only its own slot in Results, so the parallel samples need no locking.
        Parallel.For(0, sampler.Values.Length, sampler.Sample);
        // Value i lands at indices 3i, 3i+1 and 3i+2.
        float[] rgb = new float[sampler.Values.Length*3];
        int k = 0;
        for (int i = 0; i < sampler.Values.Length; i++)
        {
            rgb[k] = sampler.Results[i].X;
            k++;
            rgb[k] = sampler.Results[i].Y;
            k++;
            rgb[k] = sampler.Results[i].Z;
            k++;
        }

        return rgb;
    }

    private sealed class GradientSampler
    {
        public Vector3[] Results;
        public float[] Values;
        public Vector3[] Gradient;

        internal void Sample(int index)
        {
            Results[index] = SampleGradient(Values[index], ref Gradient);
        }
    }
}
