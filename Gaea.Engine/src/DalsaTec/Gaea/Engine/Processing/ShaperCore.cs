/*
 * Provides element-wise arithmetic and an exponential reshaping curve for square heightmaps stored
 * row by row, with each method spreading its rows over Parallel.For. The two-array methods return
 * a new array and leave their inputs unchanged, while Exponental rewrites its input in place.
 */
using System.Numerics;

namespace DalsaTec.Gaea.Engine.Processing;

using System.Threading.Tasks;
using Build = global::BuildOrchestrator;

internal class ShaperCore
{
    /// <summary>
    /// Each row of resolution values is read in chunks of Vector&lt;float&gt;.Count floats. The
    /// arrays hold resolution*resolution values, and resolution is expected to be a multiple of the
    /// chunk width.
    /// </summary>
    internal float[] DifferenceHeightmaps(float[] data1, float[] data2, int resolution)
    {
        float[] result = new float[data1.Length];
        int vectorSize = Vector<float>.Count;
        Parallel.For(0, resolution, new ParallelOptions { MaxDegreeOfParallelism = -1 }, i =>
        {
            for (int j = 0; j < resolution; j += vectorSize)
            {
                var va = new Vector<float>(data1, i * resolution + j);
                var vb = new Vector<float>(data2, i * resolution + j);

                (va - vb).CopyTo(result, i * resolution + j);
            }
        });

        return result;
    }
    /// <summary>
    /// Uses the same row and chunk layout as DifferenceHeightmaps, adding instead of subtracting.
    /// </summary>
    internal float[] SummateHeightmaps(float[] data1, float[] data2, int resolution)
    {
        float[] result = new float[data1.Length];
        int vectorSize = Vector<float>.Count;
        Parallel.For(0, resolution, new ParallelOptions { MaxDegreeOfParallelism = -1 }, i =>
        {
            for (int j = 0; j < resolution; j += vectorSize)
            {
                var va = new Vector<float>(data1, i * resolution + j);
                var vb = new Vector<float>(data2, i * resolution + j);

                (va + vb).CopyTo(result, i * resolution + j);
            }
        });

        return result;
    }

    internal void Exponental(float[] data, float shape, int resolution)
    {
        Adjustments.CalculateFastMinMax(data, resolution, out float max, out float min);

        // run the exponential smoothening

        float normalizer = 1 / ((float)Math.Exp(shape) - 1);
        float multiplier = max - min;
        float premultiplier = 1 / multiplier;

        // exactly flat rpof will crash normalizer with NaN
        if (Math.Abs(max - min) < 0.001f)
            return;

        // a zero shape is the identity curve in the limit, so the data stays as it is
        if (shape == 0)
            return;

        // Each value is normalized to 0..1, mapped through (e^(v·shape)−1)/(e^shape−1) and scaled
        // back, so min and max stay fixed. With shape 1 a midpoint of 0.5 becomes about 0.378;
        // with shape −1 it becomes about 0.622.
        Parallel.For(0, resolution, i =>
        {
            int start = i * resolution;
            for (int j = 0; j < resolution; j++)
            {
                float v = data[start + j] - min;               // first shift to non-negative
                v *= premultiplier;                             // then normalize
                v = ((float)Math.Exp(v * shape) - 1) * normalizer;      // then apply exponential property
                v *= multiplier;                                // shift back and restore values
                data[start + j] = v + min;
            }
        });
    }
}
