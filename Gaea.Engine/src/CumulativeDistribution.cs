/*
 * Builds a smoothed cumulative distribution of a map's values and uses it to remap maps. Compute
 * bins the samples into resolution slots in parallel, merges the per-worker bins, divides by the
 * sample count and smooths the bins. BuildNormalizedValues then turns them into a running sum
 * rescaled by its end values. ApplyDistribution and MatchHistogram only read NormalizedValues, so
 * Compute must run before either of them, and Create pairs construction with Compute.
 * MatchHistogram takes two distributions and moves one map's values toward the other's by pairing
 * each source bin with the nearest target bin.
 */
using System;
using DalsaTec.Gaea.Engine.Processing;

internal class CumulativeDistribution
{
    /// <summary>
    /// Bin count; it sets the size of both arrays and the index scale used when binning and when
    /// sampling the splines.
    /// </summary>
    private int resolution;
    private int length;
    /// <summary>
    /// Per-bin weights written by Compute; after smoothing they hold smoothed bin values, not a
    /// running sum.
    /// </summary>
    private float[] cumulativeValues;
    /// <summary>
    /// Running sum of CumulativeValues rescaled by its end entries; the spline lookups and
    /// FindNearestIndex read this array.
    /// </summary>
    private float[] normalizedValues;

    public CumulativeDistribution(int resolution)
    {
        this.resolution = resolution;
        length = this.resolution;
        cumulativeValues = new float[this.resolution];
        normalizedValues = new float[this.resolution];
    }

    public int Length
    {
        get => length;
        private set => length = value;
    }

    public float[] CumulativeValues
    {
        get => cumulativeValues;
        private set => cumulativeValues = value;
    }

    public float[] NormalizedValues
    {
        get => normalizedValues;
        private set => normalizedValues = value;
    }

    public void Compute(DalsaTec.Gaea.Engine.Map map)
    {
        // When the map has no data, the arrays keep their current contents, which are zeros for a
        // fresh instance.
        if (map.Data != null)
        {
            // Resolution.Area is the sample count used for normalization, and Area divided by
            // Resolution.Y becomes the partition size, so a zero Y throws on that integer
            // division.
            Compute(map.ToArray(), map.Resolution.Area, map.Resolution.Y);
        }
    }

    private void Compute(float[] data, int area, int width)
    {
        // Clearing first lets Compute run more than once on one instance, because the merge below
        // adds into CumulativeValues rather than assigning.
        Array.Clear((Array)CumulativeValues, ResourceArrays.GetInt32(1), resolution);
        var rangeSize = area / width;
        // Partitioner.Create rejects a range size that is not positive, so area must be at least
        // width.
        var partitioner = System.Collections.Concurrent.Partitioner.Create(ResourceArrays.GetInt32(1), data.Length, rangeSize);
        var partials = new System.Collections.Concurrent.ConcurrentBag<DalsaTec.Gaea.Engine.PoolArray<float>>();
        System.Threading.Tasks.Parallel.ForEach(partitioner, () =>
        {
            var buffer = new DalsaTec.Gaea.Engine.PoolArray<float>(resolution);
            buffer.Clear();
            partials.Add(buffer);
            return buffer;
        }, (range, state, buffer) =>
        {
            for (int i = range.Item1; i < range.Item2; i += ResourceArrays.GetInt32(0))
            {
                // Linear binning: the sample's scaled position lies between bins lower and upper,
                // upper receives fraction (the distance past lower) and lower receives
                // ResourceArrays.GetSingle(1) minus it. Math.Min caps only the high side, so
                // samples are expected to fall in the range that maps onto the bins.
                var position = data[i] * (resolution - ResourceArrays.GetInt32(0));
                var lower = Math.Min((int)position, resolution - ResourceArrays.GetInt32(3));
                var upper = lower + ResourceArrays.GetInt32(0);
                var fraction = position - lower;
                buffer[lower] += ResourceArrays.GetSingle(1) - fraction;
                buffer[upper] += fraction;
            }

            return buffer;
        }, buffer => { });
        // Merges the worker buffers bin by bin; each task writes only its own index, so the
        // additions need no locking.
        System.Threading.Tasks.Parallel.For(ResourceArrays.GetInt32(1), resolution, index =>
        {
            foreach (var partial in partials)
            {
                CumulativeValues[index] += partial[index];
            }
        });

        // Dividing by the sample count turns raw weights into fractions of the map.
        for (var i = ResourceArrays.GetInt32(1); i < resolution; i += ResourceArrays.GetInt32(0))
        {
            CumulativeValues[i] /= area;
        }

        // Buffers go back to the pool only after the merge above has read them.
        foreach (var item in partials)
        {
            item.Dispose();
        }

        // Smoothing alternates between CumulativeValues and this scratch array, blending into
        // smoothed and then back in each iteration, so the result ends in CumulativeValues. The
        // end entries of smoothed are seeded before the passes.
        using var smoothed = new DalsaTec.Gaea.Engine.PoolArray<float>(resolution);
        smoothed[ResourceArrays.GetInt32(1)] = CumulativeValues[ResourceArrays.GetInt32(1)];
        smoothed[smoothed.Length - ResourceArrays.GetInt32(0)] = CumulativeValues[CumulativeValues.Length - ResourceArrays.GetInt32(0)];

        for (int iteration = ResourceArrays.GetInt32(1); iteration < GetSmoothingIterations(resolution); iteration += ResourceArrays.GetInt32(0))
        {
            for (int i = ResourceArrays.GetInt32(0); i < resolution - ResourceArrays.GetInt32(0); i += ResourceArrays.GetInt32(0))
            {
                var previous = Math.Max(i - ResourceArrays.GetInt32(0), ResourceArrays.GetInt32(1));
                var next = Math.Min(i + ResourceArrays.GetInt32(0), resolution - ResourceArrays.GetInt32(0));
                // Three-tap blend: the two neighbours are weighted by ResourceArrays.GetSingle(79)
                // and the centre by GetSingle(80), with Math.Max and Math.Min clamping the
                // neighbour indices.
                smoothed[i] = (CumulativeValues[previous] + CumulativeValues[next]) * ResourceArrays.GetSingle(79) + ResourceArrays.GetSingle(80) * CumulativeValues[i];
            }

            for (int j = ResourceArrays.GetInt32(0); j < resolution - ResourceArrays.GetInt32(0); j += ResourceArrays.GetInt32(0))
            {
                var previous = Math.Max(j - ResourceArrays.GetInt32(0), ResourceArrays.GetInt32(1));
                var next = Math.Min(j + ResourceArrays.GetInt32(0), resolution - ResourceArrays.GetInt32(0));
                CumulativeValues[j] = (smoothed[previous] + smoothed[next]) * ResourceArrays.GetSingle(79) + ResourceArrays.GetSingle(80) * smoothed[j];
            }
        }

        // Runs after smoothing, so the running sum is built from the smoothed bins.
        BuildNormalizedValues();
    }

    public DalsaTec.Gaea.Engine.Map ApplyDistribution(DalsaTec.Gaea.Engine.Map map)
    {
        var spline = new DalsaTec.Gaea.Engine.Processing._1D.Spline.Spline1DRegular((DalsaTec.Gaea.Engine.Processing._1D.SplineType)ResourceArrays.GetInt32(0));
        spline.Rebuild(NormalizedValues);
        // Each map value is scaled by resolution minus ResourceArrays.GetInt32(0) into bin
        // coordinates and replaced by the spline's normalized cumulative value at that point.
        return DalsaTec.Gaea.Engine.Map.Generate(map, (System.Numerics.Vector<float> position) => spline.Interpolate(position * (float)(resolution - ResourceArrays.GetInt32(0))));
    }

    /// <summary>
    /// Binary search over values, which must be sorted ascending. An exact match returns
    /// immediately. Otherwise the loop ends with high one below low, the two guards handle a target
    /// outside the searched span before values[low] or values[high] is read, and the closer of the
    /// two wins, with ties going to high.
    /// </summary>
    private static int FindNearestIndex(float[] values, float target)
    {
        var low = ResourceArrays.GetInt32(1);
        var high = values.Length - ResourceArrays.GetInt32(0);
        while (low <= high)
        {
            var mid = low + (high - low) / ResourceArrays.GetInt32(3);
            if (values[mid] < target)
            {
                low = mid + ResourceArrays.GetInt32(0);
            }
            else
            {
                if (values[mid] > target)
                {
                    high = mid - ResourceArrays.GetInt32(0);
                }
                else
                {
                    return mid;
                }
            }
        }

        if (high < ResourceArrays.GetInt32(1))
        {
            return ResourceArrays.GetInt32(1);
        }

        if (low >= values.Length)
        {
            return values.Length - ResourceArrays.GetInt32(0);
        }

        if (Math.Abs(values[low] - target) < Math.Abs(values[high] - target))
        {
            return low;
        }

        return high;
    }

    /// <summary>
    /// Constructs and fills a distribution in one step, so the result is ready for
    /// ApplyDistribution or MatchHistogram.
    /// </summary>
    public static CumulativeDistribution Create(DalsaTec.Gaea.Engine.Map map, int resolution)
    {
        var distribution = new CumulativeDistribution(resolution);
        distribution.Compute(map);
        return distribution;
    }

    /// <summary>
    /// The count grows with the base-2 logarithm of the size, divided and offset by table
    /// constants, and Math.Max enforces a floor.
    /// </summary>
    private static int GetSmoothingIterations(int size)
    {
        return Math.Max((int)(Math.Log2((double)size) / ResourceArrays.GetDouble(10)) - ResourceArrays.GetInt32(4), ResourceArrays.GetInt32(1));
    }

    public static DalsaTec.Gaea.Engine.Map MatchHistogram(DalsaTec.Gaea.Engine.Map map, CumulativeDistribution source, CumulativeDistribution target)
    {
        // Holds a target bin index for each source bin as a float so it can be smoothed and
        // splined; it is pooled and released in the finally block even if a parallel step throws.
        var mapping = new DalsaTec.Gaea.Engine.PoolArray<float>(source.Length);

        try
        {
            // Each source bin independently looks up the target bin with the closest normalized
            // cumulative value; FindNearestIndex only reads, so the loop runs in parallel.
            System.Threading.Tasks.Parallel.For(ResourceArrays.GetInt32(1), source.Length, index =>
            {
                var value = source.NormalizedValues[index];
                var nearest = FindNearestIndex(target.NormalizedValues, value);
                mapping[index] = nearest;
            });
            // The same two-pass smoothing as in Compute, applied here to the index mapping to even
            // out steps between neighbouring bins.
            using var smoothed = new DalsaTec.Gaea.Engine.PoolArray<float>(source.Length);
            smoothed[ResourceArrays.GetInt32(1)] = mapping[ResourceArrays.GetInt32(1)];
            smoothed[smoothed.Length - ResourceArrays.GetInt32(0)] = mapping[mapping.Length - ResourceArrays.GetInt32(0)];
            for (var iteration = ResourceArrays.GetInt32(1); iteration < GetSmoothingIterations(source.Length); iteration += ResourceArrays.GetInt32(0))
            {
                for (var i = ResourceArrays.GetInt32(0); i < source.Length - ResourceArrays.GetInt32(0); i += ResourceArrays.GetInt32(0))
                {
                    var previous = Math.Max(i - ResourceArrays.GetInt32(0), ResourceArrays.GetInt32(1));
                    var next = Math.Min(i + ResourceArrays.GetInt32(0), source.Length - ResourceArrays.GetInt32(0));
                    smoothed[i] = (mapping[previous] + mapping[next]) * ResourceArrays.GetSingle(79) + ResourceArrays.GetSingle(80) * mapping[i];
                }

                for (var j = ResourceArrays.GetInt32(0); j < source.Length - ResourceArrays.GetInt32(0); j += ResourceArrays.GetInt32(0))
                {
                    var previous = Math.Max(j - ResourceArrays.GetInt32(0), ResourceArrays.GetInt32(1));
                    var next = Math.Min(j + ResourceArrays.GetInt32(0), source.Length - ResourceArrays.GetInt32(0));
                    mapping[j] = (smoothed[previous] + smoothed[next]) * ResourceArrays.GetSingle(79) + ResourceArrays.GetSingle(80) * smoothed[j];
                }
            }

            var spline = new DalsaTec.Gaea.Engine.Processing._1D.Spline.Spline1DRegular((DalsaTec.Gaea.Engine.Processing._1D.SplineType)ResourceArrays.GetInt32(0));
            spline.Rebuild(mapping);
            // The spline returns a fractional target bin for each scaled map value, and dividing
            // by the target's length minus ResourceArrays.GetInt32(0) brings it back to the value
            // range the bins were built over.
            return DalsaTec.Gaea.Engine.Map.Generate(map, (System.Numerics.Vector<float> position) => spline.Interpolate(position * (float)(mapping.Length - ResourceArrays.GetInt32(0))) / (float)(target.NormalizedValues.Length - ResourceArrays.GetInt32(0)));
        }
        finally
        {
            if (mapping != null)
            {
                mapping.Dispose();
            }
        }
    }

    /// <summary>
    /// Builds a running sum, then rescales it by its end entries instead of scanning for extremes;
    /// these are the true extremes only when no bin is negative. If all bins are zero, max equals
    /// min and the float division yields NaN instead of throwing.
    /// </summary>
    private void BuildNormalizedValues()
    {
        NormalizedValues[ResourceArrays.GetInt32(1)] = CumulativeValues[ResourceArrays.GetInt32(1)];
        for (var i = ResourceArrays.GetInt32(0); i < resolution; i += ResourceArrays.GetInt32(0))
        {
            NormalizedValues[i] = NormalizedValues[i - ResourceArrays.GetInt32(0)] + CumulativeValues[i];
        }

        var min = NormalizedValues[ResourceArrays.GetInt32(1)];
        var max = NormalizedValues[resolution - ResourceArrays.GetInt32(0)];
        for (var i = ResourceArrays.GetInt32(1); i < resolution; i += ResourceArrays.GetInt32(0))
        {
            NormalizedValues[i] = (NormalizedValues[i] - min) / (max - min);
        }
    }
}
