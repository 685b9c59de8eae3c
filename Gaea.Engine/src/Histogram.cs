/*
 * Builds a histogram of a map's values, smooths it and turns it into a cumulative curve scaled to
 * [0, 1], then uses that curve to remap maps. AccumulateFromMap or FromMap fills Heights and
 * CumulativeHeights, and both remap methods read only CumulativeHeights, so they need a map with
 * data to have been accumulated first. The static Remap matches each source bin to the target bin
 * with the nearest cumulative value, then smooths that lookup and interpolates it with a spline.
 */
using System.Collections.Concurrent;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Processing;
using DalsaTec.Gaea.Engine.Processing.Spline;

/// <summary>
/// Represents a distribution histogram using 32-bit floating-point precision for its data and interpolation.
/// </summary>
internal class Histogram
{
    /// <summary>
    /// Bin count. Generate needs at least two bins, because each sample is split between index and
    /// index + 1, with index capped at SizeX - 2.
    /// </summary>
    private int SizeX;

    public Histogram(int size)
    {
        SizeX = size;
        Count = SizeX;

        Heights = new float[SizeX];
        CumulativeHeights = new float[SizeX];
    }

    public int Count { get; private set; }

    public float[] Heights { get; private set; }

    public float[] CumulativeHeights { get; private set; }

    /// <summary>
    /// Each call replaces the previous contents, since Generate clears Heights first. With null
    /// Data, both arrays keep their earlier values.
    /// </summary>
    public void AccumulateFromMap(Map map) 
    {
        if (map.Data != null)
        {
            Generate(map.ToArray(), map.Resolution.Area, map.Resolution.Y);
        }
    }

    private void Generate(float[] data, int normalize, int height)
    {
        Array.Clear(Heights, 0, SizeX);

        // normalize is the map area and height its row count, so each partition covers one row.
        var chunkSize = normalize / height;

        var rangePartitioner = Partitioner.Create(0, data.Length, chunkSize);
        var bags = new ConcurrentBag<PoolArray<float>>();

        // Each worker gets its own bins, recorded in bags. The final delegate does nothing because
        // the bags are merged after the loop.
        Parallel.ForEach(rangePartitioner, () =>
        {
            // Each worker has its own histogram bag in order to make this thread safe.
            var bag = new PoolArray<float>(SizeX);
            bag.Clear();
            bags.Add(bag);

            return bag;
        },
        (range, loopState, histogram) =>
        {
            for (var i = range.Item1; i < range.Item2; i++)
            {
                // Values in [0, 1] are split linearly between neighbouring bins. With 256 bins,
                // 0.5 gives 127.5, so bins 127 and 128 get 0.5 each. A value of 1.0 is capped at
                // index 254 with frac 1, so bin 255 gets all of it.
                var val = data[i] * (SizeX - 1);
                var index = Math.Min((int) val, SizeX - 2);
                var indexNext = index + 1;
                var frac = val - index;

                histogram[index] += 1 - frac;
                histogram[indexNext] += frac;
            }
            return histogram;
        }, (m) => { });

        // Each iteration writes only its own bin, so the merge needs no locks.
        Parallel.For(0, SizeX, x =>
        {
            foreach (var histogram in bags)
            {
                Heights[x] += histogram[x]; // Merge all histograms back into the main one.
            }
        });

        // Every sample added a total weight of 1, so dividing by the area makes the bins sum to 1.
        for (var i = 0; i < SizeX; i++)
        {
            Heights[i] /= normalize;
        }

        foreach (var bag in bags)
        {
            bag.Dispose();
        }

        // Both sweeps cover only 1..SizeX-2, so the end bins keep their binned values and the left
        // and right clamps never take effect.
        using var pool = new PoolArray<float>(SizeX);

        pool[0] = Heights[0];
        pool[^1] = Heights[^1];

        // Each pass goes through pool and back with weights 0.4/0.2/0.4, which sum to 1, and
        // leaves the result in Heights.
        for (var i = 0; i < ComputeLogarithmic(SizeX); i++)
        {
            for (var x = 1; x < SizeX - 1; x++)
            {
                var left = Math.Max(x - 1, 0);
                var right = Math.Min(x + 1, SizeX - 1);

                pool[x] = (Heights[left] + Heights[right]) * 0.4f + 0.2f * Heights[x];
            }

            for (var x = 1; x < SizeX - 1; x++)
            {
                var left = Math.Max(x - 1, 0);
                var right = Math.Min(x + 1, SizeX - 1);

                Heights[x] = (pool[left] + pool[right]) * 0.4f + 0.2f * pool[x];
            }
        }

        ToCdf();
    }

    public Map RemapMap(Map input)
    {
        // Input values in [0, 1] are scaled to bin indices, so each value maps to the share of
        // mass at or below it.
        var spline = new Spline1DRegular(SplineType.CatmullRom);
        spline.Rebuild(CumulativeHeights);

        return Map.Generate(input, v => spline.Interpolate(v * (SizeX - 1)));
    }

    /// <summary>
    /// Binary search over an ascending array. It returns an exact match, or else the nearer of the
    /// two entries around x, clamped to the ends. For [0, 0.3, 0.7, 1] and x = 0.4 the loop ends
    /// with low = 2 and high = 1, and index 1 is nearer. Ties go to high.
    /// </summary>
    private static int Find(float[] values, float x)
    {
        var low = 0;
        var high = values.Length - 1;

        while (low <= high)
        {
            var mid = low + (high - low) / 2;

            if (values[mid] < x)
            {
                low = mid + 1;
            }
            else if (values[mid] > x)
            {
                high = mid - 1;
            }
            else
            {
                return mid;
            }
        }

        if (high < 0)
        {
            return 0;
        }

        if (low >= values.Length)
        {
            return values.Length - 1;
        }

        return Math.Abs(values[low] - x) < Math.Abs(values[high] - x) ? low : high;
    }

    public static Histogram FromMap(Map map, int size)
    {
        var histogram = new Histogram(size);
        histogram.AccumulateFromMap(map);

        return histogram;
    }

    /// <summary>
    /// Number of smoothing passes, at least 1. For 256 bins, 8 / 2 - 5 = -1, which is raised to 1;
    /// 65536 bins give 3.
    /// </summary>
    private static int ComputeLogarithmic(int count) => Math.Max((int) ( Math.Log2(count) / 2f ) - 5, 1);

    public static Map Remap(Map input, Histogram source, Histogram target)
    {
        using PoolArray<float> lookup = new(source.Count);
        
        // Stores the nearest target bin for each source bin as a float, so the lookup can be
        // smoothed and interpolated.
        _ = Parallel.For(0, source.Count, index =>
        {
            var cdfValue = source.CumulativeHeights[index];
            var lookupIndex = Find(target.CumulativeHeights, cdfValue);

            lookup[index] = lookupIndex;
        });            

        using var bakedLut = new PoolArray<float>(source.Count);

        bakedLut[0] = lookup[0];
        bakedLut[^1] = lookup[^1];

        for (var i = 0; i < ComputeLogarithmic(source.Count); i++)
        {
            for (var x = 1; x < source.Count - 1; x++)
            {
                var left = Math.Max(x - 1, 0);
                var right = Math.Min(x + 1, source.Count - 1);

                bakedLut[x] = (lookup[left] + lookup[right]) * 0.4f + 0.2f * lookup[x];
            }

            for (var x = 1; x < source.Count - 1; x++)
            {
                var left = Math.Max(x - 1, 0);
                var right = Math.Min(x + 1, source.Count - 1);

                lookup[x] = (bakedLut[left] + bakedLut[right]) * 0.4f + 0.2f * bakedLut[x];
            }
        }

        var splineLut = new Spline1DRegular(SplineType.CatmullRom);
        splineLut.Rebuild(lookup);

        // Dividing the target bin index by the target's last index returns the value to [0, 1].
        // Source and target may have different bin counts.
        return Map.Generate(input, v => splineLut.Interpolate(v * (lookup.Length - 1))/ (target.CumulativeHeights.Length - 1));
    }

    private void ToCdf()
    {
        // A running sum followed by min-max scaling, so the curve runs from 0 to 1.
        CumulativeHeights[0] = Heights[0];

        for (var x = 1; x < SizeX; x++)
        {
            CumulativeHeights[x] = CumulativeHeights[x - 1] + Heights[x];
        }

        var min = CumulativeHeights[0];
        var max = CumulativeHeights[SizeX - 1];

        for (var i = 0; i < SizeX; i++)
        {
            CumulativeHeights[i] = (CumulativeHeights[i] - min) / (max - min);
        }
    }
}
