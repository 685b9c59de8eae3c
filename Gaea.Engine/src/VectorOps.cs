/*
 * Applies element-wise operations to flat float arrays stored row by row. Add and Subtract treat
 * the arrays as count rows of count columns and process rows in parallel using Vector<float>
 * lanes. ApplySigmoid rescales a width-by-width grid to its own range, bends it with an
 * exponential curve and maps it back. Rows are disjoint slices, so parallel rows never write the
 * same element.
 */
using System;
using DalsaTec.Gaea.Engine.Processing;

internal class VectorOps
{
    internal float[] Subtract(float[] left, float[] right, int count)
    {
        var result = new float[left.Length];
        var stride = System.Numerics.Vector<float>.Count;

        // Each row starts at row·count and advances Vector<float>.Count columns per step; the
        // Vector<float>(array, index) constructor reads a full vector, so both inputs and result
        // need that many elements past each step's start.
        System.Threading.Tasks.Parallel.For(ResourceArrays.GetInt32(1), count, BuildOrchestrator.ParallelismSettings.CreateParallelOptions(-1), row =>
        {
            for (var column = ResourceArrays.GetInt32(1); column < count;)
            {
                var first = new System.Numerics.Vector<float>(left, row * count + column);
                var second = new System.Numerics.Vector<float>(right, row * count + column);
                (first - second).CopyTo(result, row * count + column);
                column += stride;
            }
        });
        return result;
    }

    internal float[] Add(float[] left, float[] right, int count)
    {
        var result = new float[left.Length];
        var stride = System.Numerics.Vector<float>.Count;

        // The same row layout and stepping as Subtract, with addition instead.
        System.Threading.Tasks.Parallel.For(ResourceArrays.GetInt32(1), count, BuildOrchestrator.ParallelismSettings.CreateParallelOptions(-1), row =>
        {
            for (var column = ResourceArrays.GetInt32(1); column < count;)
            {
                var first = new System.Numerics.Vector<float>(left, row * count + column);
                var second = new System.Numerics.Vector<float>(right, row * count + column);
                (first + second).CopyTo(result, row * count + column);
                column += stride;
            }
        });
        return result;
    }

    internal void ApplySigmoid(float[] data, float exponent, int width)
    {
        // Values are moved by min and scale, passed through (e^(v·exponent) −
        // ResourceArrays.GetSingle(1))·factor, then multiplied by range and shifted back by min.
        MapExtensions.ComputeRangeByRows(data, width, out var max, out var min);
        var factor = ResourceArrays.GetSingle(1) / ((float)Math.Exp((double)exponent) - ResourceArrays.GetSingle(1));
        var range = max - min;
        var scale = ResourceArrays.GetSingle(1) / range;
        // A grid with near-zero spread is left untouched; factor and scale are computed before
        // this check but used only after it.
        if (Math.Abs(max - min) < ResourceArrays.GetDouble(27))
        {
            return;
        }

        // Runs in parallel over rows, and each task writes only its own slice starting at
        // row·width.
        System.Threading.Tasks.Parallel.For(ResourceArrays.GetInt32(1), width, row =>
        {
            int offset = (row * width);
            for (int column = ResourceArrays.GetInt32(1); column < width; column += ResourceArrays.GetInt32(0))
            {
                var value = data[offset + column] - min;
                value *= scale;
                value = ((float)Math.Exp((double)(value * exponent)) - ResourceArrays.GetSingle(1)) * factor;
                value *= range;
                data[offset + column] = value + min;
            }
        });
    }
}
