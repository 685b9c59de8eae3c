/*
 * Parallel element-wise operations on square float grids stored row by row. Addition and
 * subtraction write new arrays, and an exponential curve is applied in place that keeps a map's
 * minimum and maximum.
 */
using System.Numerics;

internal class ArrayBlender
{
    /// <summary>
    /// Treats the arrays as size × size, with one iteration per row. size must be a multiple of
    /// Vector&lt;float&gt;.Count, or the last vector runs past the array end and throws.
    /// </summary>
    internal float[] SubtractArrays(float[] data, float[] applied, int size)
    {
        var step = Vector<float>.Count;

        var output = new float[data.Length];

        Parallel.For(0, size, BuildOrchestrator.ParallelSettings.CreateParallelOptions(4), stripe =>
        {
            for (var x = 0; x < size; x += step)
            {
                Vector<float> dataV = new(data, stripe * size + x);
                Vector<float> appliedV = new(applied, stripe * size + x);

                (dataV - appliedV).CopyTo(output, stripe * size + x);
            }
        });

        return output;
    }

    internal float[] AddArrays(float[] data, float[] subtract, int size)
    {
        var step = Vector<float>.Count;

        var output = new float[data.Length];

        Parallel.For(0, size, BuildOrchestrator.ParallelSettings.CreateParallelOptions(4), stripe =>
        {
            for (var x = 0; x < size; x += step)
            {
                Vector<float> dataV = new(data, stripe * size + x);
                Vector<float> subtractV = new(subtract, stripe * size + x);

                (dataV + subtractV).CopyTo(output, stripe * size + x);
            }
        });

        return output;
    }

    internal void ScaleExpInPlace(float[] input, float exp, int size)
    {
        DalsaTec.Gaea.Engine.Adjustments.CalculateFastMinMax(input, size, out float max, out float min);

        // Normalized t maps to (e^(t·exp) - 1)/(e^exp - 1), which keeps 0 and 1 fixed. With exp =
        // 1, t = 0.5 becomes about 0.38.
        var factor = 1f / ((float) Math.Exp(exp) - 1f);
        var range = max - min;
        var invRange = 1f / range;

        // A flat map has no range to normalize, so it is returned unchanged.
        if (Math.Abs(max - min) < 1e-6)
        {
            return;
        }

        Parallel.For(0, size, stripe =>
        {
            var tmp = stripe * size;

            for (var i = 0; i < size; i += 1)
            {
                var x = input[tmp + i] - min;
                x *= invRange;
                x = ((float) Math.Exp(x * exp) - 1) * factor;
                x *= range;
                input[tmp + i] = x + min;
            }
        });
    }
}
