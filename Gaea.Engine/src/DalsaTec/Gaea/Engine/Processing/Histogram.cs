using System;
using System.Collections.Concurrent;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Fx.Containers;
using DalsaTec.Gaea.Engine.Processing.Spline;

namespace DalsaTec.Gaea.Engine.Processing
{
    // A helper class that calculates a histogram of a data array.
    internal class Histogram
    {
        private int _binCount;
        private int _count;
        private float[] _bins;
        private float[] _cdf;

        public Histogram(int bins)
        {
            _binCount = bins;
            _count = _binCount;
            _bins = new float[_binCount];
            _cdf = new float[_binCount];
        }

        public int Count
        {
            get => _count;
            private set => _count = value;
        }

        public float[] Bins
        {
            get => _bins;
            private set => _bins = value;
        }

        public float[] Cdf
        {
            get => _cdf;
            private set => _cdf = value;
        }

        // Compute histogram from map.
        public void Compute(Map input)
        {
            if (input.Data != null) Compute(input.Data, input.Resolution.Area, input.Resolution.Y);
        }

        // Compute histogram.
        private void Compute(float[] data, int elementCount, int width)
        {
            // Reset histogram.
            Array.Clear(Bins, 0, _binCount);

            // Each chunk spans elementCount / width elements, a whole row when the map is square;
            // a width larger than the element count gives a range size of zero, which the
            // partitioner rejects.
            var int32OrderablePartitioner = Partitioner.Create(0, data.Length, elementCount / width);

            // Compute individual histograms and then merge.
            var localHistograms = new ConcurrentBag<PoolArray<float>>();
            Parallel.ForEach(int32OrderablePartitioner,
                () =>
                {
                    // One pooled array per worker, not per chunk. The bag keeps them so they can
                    // be merged after the loop and disposed afterwards.
                    var localHist = new PoolArray<float>(_binCount);
                    localHist.Clear();
                    localHistograms.Add(localHist);
                    return localHist;
                },
                (range, state, hist) =>
                {
                    for (var i = range.Item1; i < range.Item2; i += 1)
                    {
                        // Normalized array index
                        var histogramIndex = (data[i] * (_binCount - 1));
                        // Floor to lower bin by using cast.
                        var index = Math.Min((int)histogramIndex, _binCount - 2);

                        // Actually perform binning with linear interpolation
                        var upperIndex = index + 1;
                        // fractional part
                        var fr = histogramIndex - index;
                        // The weight is split between two neighbouring bins. With 256 bins, 0.5
                        // maps to 127.5 and adds 0.5 to bins 127 and 128.
                        hist[index] += 1.0f - fr;
                        hist[upperIndex] += fr;
                    }

                    return hist;
                },
                localHist => { });
            // Each bin index is written by only one iteration, so the merge needs no locking.
            Parallel.For(0, _binCount, i =>
            {
                foreach (var localHist in localHistograms) Bins[i] += localHist[i];
            });

            // Now normalize histogram
            for (var i = 0; i < _binCount; i += 1) Bins[i] /= elementCount;

            // The local arrays are returned only after the merge has finished reading them.
            foreach (var localHist in localHistograms) localHist.Dispose();

            // Filter histogram.
            // Now smooth the histogram.
            // This is extremely important in artificially minimizing artifacts.
            using var histLerped = new PoolArray<float>(_binCount);
            // The end bins are never filtered. Fixing them in the scratch array keeps the edges
            // unchanged across passes.
            histLerped[0] = Bins[0];
            histLerped[^1] = Bins[^1];

            // Apply low-pass filter.
            for (var iterations = 0; iterations < FilterIterations(_binCount); iterations += 1)
            {
                for (var i = 1; i < _binCount - 1; i += 1)
                {
                    var lower = Math.Max(i - 1, 0);
                    var upper = Math.Min(i + 1, _binCount - 1);
                    // The [0.25, 0.5, 0.25] kernel has weights that sum to 1, so the interior mass
                    // is roughly kept. Each iteration runs two passes, Bins to scratch and back,
                    // so the result ends in Bins.
                    histLerped[i] = (Bins[lower] + Bins[upper]) * 0.25f + 0.5f * Bins[i];
                }

                for (var i = 1; i < _binCount - 1; i += 1)
                {
                    var lower = Math.Max(i - 1, 0);
                    var upper = Math.Min(i + 1, _binCount - 1);
                    Bins[i] = (histLerped[lower] + histLerped[upper]) * 0.25f + 0.5f * histLerped[i];
                }
            }

            // Generate CDF.
            BuildCdf();
        }

        public Map Equalize(Map input)
        {
            // Get the CDF spline.
            // Rebuild on every update
            var cdfSpline = new Spline1DRegular(SplineType.CatmullRom);
            // Each call rebuilds the spline from the current Cdf, so Compute must run before
            // Equalize.
            cdfSpline.Rebuild(Cdf);
            // run transfer function
            return Map.Generate(input, f => cdfSpline.Interpolate(f * (_binCount - 1)));
        }

        /// <summary>
        /// This is a binary search for an ascending array. It returns an exact match or the nearer
        /// neighbour, and clamps to 0 or Length - 1 when the target lies outside the array.
        /// </summary>
        private static int SearchClosestValueInArray(float[] input, float target)
        {
            var low = 0;
            var high = input.Length - 1;

            while (low <= high)
            {
                var mid = low + (high - low) / 2;

                if (input[mid] < target)
                    low = mid + 1;
                else if (input[mid] > target)
                    high = mid - 1;
                else
                    return mid;
            }

            // If the target is not found, find the closest value
            // The closest value will be either at 'low' or 'high'
            // Compare the differences and return the index of the closer one
            if (high < 0) return 0;

            if (low >= input.Length) return input.Length - 1;

            if (Math.Abs(input[low] - target) < Math.Abs(input[high] - target))
                return low;

            return high;
        }

        public static Histogram Of(Map map, int bins)
        {
            var result = new Histogram(bins);
            result.Compute(map);
            return result;
        }

        /// <summary>
        /// Applies a low pass filter a number of times proportionate to the array length
        /// </summary>
        /// <param name="size"></param>
        /// <returns></returns>
        private static int FilterIterations(int size)
        {
            // Dividing by Log2(2) = 1 leaves floor(log2(size)) - 2. For 256 bins that gives 6
            // iterations; sizes below 8 give none.
            return Math.Max((int)(Math.Log2(size) / Math.Log2(2)) - 2, 0);
        }

        public static Map HistogramMatch(Map source, Histogram sourceHistogram, Histogram referenceHistogram)
        {
            using var match = new PoolArray<float>(sourceHistogram.Count);
            // match[i] holds the reference bin index whose CDF value is closest to the source CDF
            // at bin i. The indices are stored as floats so they can be smoothed and splined.
            Parallel.For(0, sourceHistogram.Count, i =>
            {
                // Lookup sourceCdf CDF value in source CDF to find pixel value to match
                var value = sourceHistogram.Cdf[i];
                // This assumes the reference Cdf is non-decreasing, which BuildCdf gives because
                // the bins are non-negative.
                var matchIndex = SearchClosestValueInArray(referenceHistogram.Cdf, value);
                match[i] = matchIndex;
            });

            // Optionally, match could be blurred (or transformed to CDF then blurred then back to matching intensities)
            // for smoother results, or more randomized replacement pixel values.
            using (var histLerped = new PoolArray<float>(sourceHistogram.Count))
            {
                // Apply low-pass filter.
                histLerped[0] = match[0];
                histLerped[^1] = match[^1];

                for (var iterations = 0; iterations < FilterIterations(sourceHistogram.Count); iterations += 1)
                {
                    for (var i = 1; i < sourceHistogram.Count - 1; i += 1)
                    {
                        var lower = Math.Max(i - 1, 0);
                        var upper = Math.Min(i + 1, sourceHistogram.Count - 1);
                        histLerped[i] = (match[lower] + match[upper]) * 0.25f + 0.5f * match[i];
                    }

                    for (var i = 1; i < sourceHistogram.Count - 1; i += 1)
                    {
                        var lower = Math.Max(i - 1, 0);
                        var upper = Math.Min(i + 1, sourceHistogram.Count - 1);
                        match[i] = (histLerped[lower] + histLerped[upper]) * 0.25f + 0.5f * histLerped[i];
                    }
                }
            }

            var matchSpline = new Spline1DRegular(SplineType.CatmullRom);
            matchSpline.Rebuild(match);
            // The source value is scaled to a bin position, the matched bin index is interpolated,
            // and the result is divided by the reference bin count - 1 to bring it back to [0, 1].
            return Map.Generate(source, f => matchSpline.Interpolate(f * (match.Length - 1)) / (referenceHistogram.Cdf.Length - 1));
        }

        // Build the CDF from the data
        private void BuildCdf()
        {
            Cdf[0] = Bins[0];
            // Summing
            for (var i = 1; i < _binCount; i += 1) Cdf[i] = Cdf[i - 1] + Bins[i];

            // Normalization

            var vmin = Cdf[0];
            // If all the mass sits in bin 0, then vmax equals vmin and the division produces NaN.
            var vmax = Cdf[_binCount - 1];

            // This rescales the CDF so that Cdf[0] = 0 and Cdf[^1] = 1. Equalize and
            // HistogramMatch both rely on this [0, 1] range.
            for (var i = 0; i < _binCount; i += 1) Cdf[i] = (Cdf[i] - vmin) / (vmax - vmin);
        }
    }
}
