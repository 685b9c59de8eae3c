/*
 * Resamples, places and blends Map grids. ConstructionTransform and both MultiTransform overloads
 * work backwards from each destination pixel: they undo the rotation and scale to find a source
 * coordinate, sample there, and mix the sample into the destination. Insert copies an unrotated,
 * unscaled rectangle. Rotate returns a new rotated map. The Resize family shrinks or grows maps by
 * repeated doubling or halving, finishes with a bilinear pass, or uses two passes of a cubic
 * kernel. The resize methods and the kernel table are static and are set up in the static
 * constructor. Helpers return new maps that the caller must dispose, and a High-quality
 * MultiTransform may dispose the source and mask it is given.
 */
using System;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using DalsaTec.Gaea.Engine;
using static ResourceArrays;
using static ResourceStrings;

#pragma warning disable CS1574, CS1591

// ReSharper disable PossiblyImpureMethodCallOnReadonlyVariable
// ReSharper disable AccessToModifiedClosure
// ReSharper disable SuggestBaseTypeForParameter
// ReSharper disable UnusedMember.Global
// ReSharper disable MemberCanBePrivate.Global
// ReSharper disable UnusedType.Global

namespace DalsaTec.Gaea.Engine.Utilities
{
    public static partial class Transformer
    {
        /// <summary>
        /// Resize(map, resolution, method) sends LinearFast to ResizeLinear, HighQuality to the
        /// doubling/halving chain in ResizeInternal, and OverSmooth to two separable passes of the
        /// cubic Mitchell kernel.
        /// </summary>
        public enum ResizeMethod
        {
            LinearFast,
            HighQuality,
            OverSmooth,
        }

        /// <summary>
        /// ConstructionTransform: Draft takes the nearest pixel, Medium samples bilinearly, and
        /// High first box-averages the source down to its on-screen size and then samples
        /// bicubically. MultiTransform: Draft is nearest and Medium and High are bilinear, with
        /// High resizing the source before sampling.
        /// </summary>
        public enum TransformQuality
        {
            Draft,
            Medium,
            High,
        }

        /// <summary>
        /// Produces a kernel weight table; it runs once, inside the ResizeKernel constructor.
        /// </summary>
        private delegate float[] KernelFactory();

        /// <summary>
        /// Resize(map, resolution) picks one of these two fields by channel count; the static
        /// constructor sets both to HighQuality.
        /// </summary>
        private static ResizeMethod _singleChannelResizeMethod;
        private static ResizeMethod _multiChannelResizeMethod;

        /// <summary>
        /// Number of intervals in a kernel weight table; CubicTable uses it to size and space its
        /// samples, and ResizeAxis uses it to turn a normalised distance into a table index.
        /// </summary>
        private static readonly int TextureSize;

        /// <summary>
        /// Kernel used only by ResizeOverSmooth, built from CubicTable(1, 0) with a radius of 2
        /// source pixels.
        /// </summary>
        private static ResizeKernel Mitchell;

        /// <summary>
        /// A precomputed kernel. weights holds TextureSize + 1 samples over distances 0 to 2, plus
        /// one trailing zero slot. radius is how far the kernel reaches, in source pixels, at scale
        /// 1.
        /// </summary>
        private class ResizeKernel
        {
            public bool useFloatSize;
            public float radius;
            public float[] weights;

            public ResizeKernel(KernelFactory factory, float radius, bool useFloatSize = false)
            {
                weights = factory();
                this.radius = radius;
                this.useFloatSize = useFloatSize;
            }
        }

        /// <summary>
        /// Box-filter footprint of one target pixel along one axis. It covers source indices Start
        /// (inclusive) to End (exclusive). The first and last pixels are weighted by how much of
        /// each lies inside the footprint, and inner pixels count fully. TotalWeight is the
        /// footprint length, so the weighted sum divided by it is an area average.
        /// </summary>
        private readonly record struct WeightRange(int Start, int End, double StartWeight, double EndWeight, double TotalWeight)
        {
            /// <summary>
            /// When the footprint touches a single pixel (Start == End - 1), that pixel gets
            /// StartWeight, because the Start test is checked first.
            /// </summary>
            public double WeightAt(int index)
            {
                if (index == Start)
                    return StartWeight;
                if (index == End - 1)
                    return EndWeight;
                return 1.0;
            }
        }

        /// <summary>
        /// The order of these steps matters. TextureSize must be assigned before Mitchell is built,
        /// because CubicTable sizes its array and spaces its samples by TextureSize.
        /// </summary>
        static Transformer()
        {
            _singleChannelResizeMethod = ResizeMethod.HighQuality;
            _multiChannelResizeMethod = ResizeMethod.HighQuality;
            TextureSize = GetInt32(24);
            Mitchell = new ResizeKernel(() => CubicTable(1f, 0f), 2f, false);
        }

        /// <summary>
        /// Transform a source map onto a destination map.
        /// </summary>
        /// <param name="source">The source map to be transformed.</param>
        /// <param name="destination">The destination map that the source will be placed on.</param>
        /// <param name="position">The position to move the source map on the destination map (starts at center [0.5, 0.5], the top left corner of the destination map).</param>
        /// <param name="scaleFactor">Sclaing of the source map on the destination map.</param>
        /// <param name="rotationAngle">Angle of rotation of the source map. Rotates around the center of the source map.</param>
        /// <param name="blend">Function to use when combining the transformed source with the destination map.</param>
        /// <param name="quality">Quality of the transformation. Should only be used for optimization.</param>
        /// <param name="mask">Map to mask the effect of the transformation.</param>
        /// <param name="opacity">Opacity of the transformed source map.</param>
        /// <param name="cancellationToken">Cancellation token to abort the function.</param>
        /// <param name="coverage">Map to store how much each pixel in the destination map is affected by the transformation. Mask and opacity will be accounted for. Only use if down the line another transformation with the residue map as mask is desired.</param>
        public static void ConstructionTransform(Map source, Map destination, Vector2 position, Vector2 scaleFactor, float rotationAngle, Func<float, float, float> blend, TransformQuality quality, Map? mask = null, float opacity = 1, CancellationToken cancellationToken = default, Map? coverage = null)
        {
            // All validation happens before any pixel is touched. blend, source and destination
            // must be non-null. Coverage, if given, must be a separate single-channel map with the
            // destination's resolution, because it is written row by row in parallel alongside the
            // destination.
            ArgumentNullException.ThrowIfNull(source, LookupString(30084));
            ArgumentNullException.ThrowIfNull(destination, LookupString(30115));
            ArgumentNullException.ThrowIfNull(blend, LookupString(30192));

            if (coverage is not null)
            {
                if (coverage.NumberOfChannels != 1 || coverage.Resolution != destination.Resolution || ReferenceEquals(coverage, destination) || ReferenceEquals(coverage, source) || ReferenceEquals(coverage, mask))
                    throw new ArgumentException(LookupString(29975));
            }

            if (ReferenceEquals(source, destination) || ReferenceEquals(mask, destination)) //  memory locations must differ to avoid MT race conditions
                throw new ArgumentException(LookupString(30020));
            // Every map must be single-channel. The mask must match the source resolution, because
            // it is sampled at the same source coordinates and resampled with the same axis
            // weights.
            if (source.NumberOfChannels != 1 || destination.NumberOfChannels != 1 || (mask is not null && (mask.NumberOfChannels != 1 || !mask.Resolution.Equals(source.Resolution))))
                throw new ArgumentException(LookupString(30344));
            // Position, scale, angle and opacity must all be finite, and neither scale component
            // may be zero, because the inverse mapping divides by the scale. Negative scales pass
            // and mirror the source; the extents below use Abs.
            if ((!float.IsFinite(position.X) || !float.IsFinite(position.Y)) ||
                !(float.IsFinite(scaleFactor.X) && float.IsFinite(scaleFactor.Y) && (scaleFactor.X != 0 && scaleFactor.Y != 0)) ||
                (!float.IsFinite(rotationAngle) || !float.IsFinite(opacity)))
            {
                throw new ArgumentOutOfRangeException(LookupString(30458), LookupString(30432));
            }

            // Rejects integer values cast into TransformQuality that name none of its three
            // members.
            if (quality is not (TransformQuality.Draft or TransformQuality.Medium or TransformQuality.High))
                throw new ArgumentOutOfRangeException(LookupString(30265));

            cancellationToken.ThrowIfCancellationRequested();

            // Opacity is limited to [0, 1]. At 0 the method returns before writing anything, so
            // neither the destination nor the coverage map is touched.
            opacity = Math.Clamp(opacity, 0f, 1f);

            if (opacity == 0f)
                return;

            int sourceWidth = source.Resolution.X;
            int sourceHeight = source.Resolution.Y;
            int destWidth = destination.Resolution.X;
            int destinationHeight = destination.Resolution.Y;

            if (sourceWidth <= 0 || sourceHeight <= 0 || destWidth <= 0 || destinationHeight <= 0)
                throw new ArgumentException(LookupString(30257));

            // The angle is wrapped with GetSingle(38) and multiplied by GetDouble(15), giving the
            // argument passed to Cos and Sin.
            double rotationRadians = rotationAngle % GetSingle(38) * GetDouble(15);
            double cosAngle = Math.Cos(rotationRadians);
            double sinAngle = Math.Sin(rotationRadians);

            // target center in destination coordinates
            double originX = position.X * (double)destWidth - 0.5;
            // Subtracting 0.5 moves the target into pixel-centre coordinates. For example,
            // position.Y 0.5 on a 256-row map gives 127.5, midway between rows 127 and 128.
            double translateY = position.Y * (double)destinationHeight - 0.5;

            // The source's size once scaled, in destination pixels. Abs keeps it positive for
            // mirrored scales.
            double extentU = sourceWidth * Math.Abs((double)scaleFactor.X);
            double extentV = sourceHeight * Math.Abs((double)scaleFactor.Y);
            // Half-size of the axis-aligned box around the rotated rectangle. Example: a 100×50
            // source at scale 1 rotated so that cos is 0 and |sin| is 1 gives halfWidth 25 and
            // halfHeight 50.
            double halfWidth = ((Math.Abs(cosAngle) * extentU) + (Math.Abs(sinAngle) * extentV)) * 0.5;
            double halfHeight = ((Math.Abs(sinAngle) * extentU) + (Math.Abs(cosAngle) * extentV)) * 0.5;

            // AABB safety skip
            if (originX + halfWidth < 0.0 || translateY + halfHeight < 0.0 ||
                originX - halfWidth > destWidth - 1 || translateY - halfHeight > destinationHeight - 1)
            {
                // The whole box lies outside the destination, so no pixel can change.
                return;
            }

            // Floor and Ceiling keep partly covered edge pixels, and the results are clamped to
            // valid destination indices. These four bounds drive the row range and the per-row
            // column range below.
            int minX = (int)Math.Max(0.0, Math.Floor(originX - halfWidth));
            int maxX = (int)Math.Min((double)(destWidth - 1), Math.Ceiling(originX + halfWidth));
            int minimumYAffected = (int)Math.Max(0.0, Math.Floor(translateY - halfHeight));
            int maximumYAffected = (int)Math.Min((double)(destinationHeight - 1), Math.Ceiling(translateY + halfHeight));

            // The token travels inside the options, so Parallel.For stops scheduling rows and
            // throws OperationCanceledException when it is cancelled.
            ParallelOptions parallelOptions = new ParallelOptions { CancellationToken = cancellationToken };

            bool isDraftQuality = quality == TransformQuality.Draft;
            bool isHighQuality = quality == TransformQuality.High;

            // Only High resamples. The target size is the on-screen extent rounded up and clamped
            // to [1, source size], so it can only shrink. Example: a 1024-wide source at scale
            // 0.25 becomes 256 wide; at scale 2 it stays 1024.
            int resampledWidth = isHighQuality ? (int)Math.Clamp(Math.Ceiling(extentU), 1.0, (double)sourceWidth) : sourceWidth;
            int resampledHeight = isHighQuality ? (int)Math.Clamp(Math.Ceiling(extentV), 1.0, (double)sourceHeight) : sourceHeight;

            bool resampled = resampledWidth != sourceWidth || resampledHeight != sourceHeight;

            // A weight cache is built only for an axis that actually shrinks; null means that axis
            // passes through unchanged in CreateTransformedSource.
            WeightRange[]? xWeights = resampledWidth != sourceWidth ? CreateAxisCache(sourceWidth, resampledWidth) : null;
            WeightRange[]? yWeights = resampledHeight != sourceHeight ? CreateAxisCache(sourceHeight, resampledHeight) : null;

            // The resampled source is owned here and released by the outer finally, and the
            // resampled mask by the inner one. The nesting makes sure the source copy is released
            // even if resampling the mask throws.
            Map? transformedSourceMap = resampled ? CreateTransformedSource(source, resampledWidth, resampledHeight, xWeights, yWeights, parallelOptions) : null;
            try
            {
                Map? transformedMask = mask != null && resampled
                    ? CreateTransformedSource(mask, resampledWidth, resampledHeight, xWeights, yWeights, parallelOptions)
                    : null;

                try
                {
                    // From here on, sampling reads the resampled maps when they exist and the
                    // caller's maps otherwise. Their sizes are resampledWidth × resampledHeight in
                    // both cases.
                    float[] sourceData = (transformedSourceMap ?? source).Data;
                    float[] destinationData = destination.Data;
                    float[]? maskData = mask is null ? null : (transformedMask ?? mask).Data;
                    float[]? coverageData = coverage?.Data;

                    // Converts original source coordinates into the resampled grid; both ratios
                    // are 1 when nothing was resampled.
                    double scaleRatioX = (double)resampledWidth / (double)sourceWidth;
                    double scaleRatioY = (double)resampledHeight / (double)sourceHeight;
                    // How much sourceU and sourceV change per destination pixel along x. This is
                    // the x-derivative of the sourceU/sourceV formulas below, so the inner loop
                    // can add a step instead of recomputing.
                    double stepX = cosAngle / scaleFactor.X;
                    double stepY = -sinAngle / scaleFactor.Y;

                    // Width of the band near the source edges where the stepped values are
                    // replaced by exact ones. It is built from the largest offset inside the
                    // affected box times the per-pixel steps, plus the source size, and scaled by
                    // GetDouble(17).
                    double marginX = GetDouble(17) * (Math.Max(Math.Abs(minX - originX), Math.Abs(maxX - originX)) * Math.Abs(stepX) + Math.Max(Math.Abs(minimumYAffected - translateY), Math.Abs(maximumYAffected - translateY)) * Math.Abs(sinAngle / scaleFactor.X) + sourceWidth + 1.0);
                    double marginY = GetDouble(17) * (Math.Max(Math.Abs(minX - originX), Math.Abs(maxX - originX)) * Math.Abs(stepY) + Math.Max(Math.Abs(minimumYAffected - translateY), Math.Abs(maximumYAffected - translateY)) * Math.Abs(cosAngle / scaleFactor.Y) + sourceHeight + 1.0);

                    // Each row body writes only to its own destination row and, if given, its own
                    // coverage row, so parallel rows never write the same cell.
                    ParallelFor(minimumYAffected, maximumYAffected + 1, maxX - minX + 1, parallelOptions, row =>
                    {
                        double destinationY = row - translateY;
                        int destinationRowOffset = row * destWidth;

                        // Each block of GetInt32(74) columns starts from an exactly computed
                        // source coordinate and then steps. Restarting at every block limits how
                        // far repeated additions can drift.
                        for (int blockStart = minX; blockStart <= maxX; blockStart += GetInt32(74))
                        {
                            double destinationX = blockStart - originX;
                            // Inverse mapping: rotate the destination offset back by the angle,
                            // divide by the scale, and add half the source size. This gives
                            // coordinates in original source pixels, with 0 at the left and top
                            // edges.
                            double sourceU = ((destinationX * cosAngle) + (destinationY * sinAngle)) / scaleFactor.X + (sourceWidth * 0.5);
                            double sourceV = ((-destinationX * sinAngle) + (destinationY * cosAngle)) / scaleFactor.Y + (sourceHeight * 0.5);

                            int blockEnd = Math.Min(maxX + 1, blockStart + GetInt32(74));
                            for (int x = blockStart; x < blockEnd; x++, sourceU += stepX, sourceV += stepY)
                            {
                                // recompute exactly near the source edges to avoid accumulated round-off
                                if (isDraftQuality || Math.Abs(sourceU) <= marginX || Math.Abs(sourceU - sourceWidth) <= marginX)
                                {
                                    // Draft always takes this exact recomputation, so its
                                    // coordinates never depend on stepping.
                                    sourceU = ((x - originX) * cosAngle + destinationY * sinAngle) / scaleFactor.X + sourceWidth * 0.5;
                                }

                                if (isDraftQuality || Math.Abs(sourceV) <= marginY || Math.Abs(sourceV - sourceHeight) <= marginY)
                                {
                                    sourceV = (-(x - originX) * sinAngle + destinationY * cosAngle) / scaleFactor.Y + sourceHeight * 0.5;
                                }

                                // Pixels whose coordinate falls outside the half-open source
                                // rectangle keep their destination value. The half-open test means
                                // truncating the coordinate later always gives a valid index.
                                if (sourceU < 0.0 || sourceU >= sourceWidth || sourceV < 0.0 || sourceV >= sourceHeight)
                                    continue;

                                // Outside Draft, the coordinate is scaled into the resampled grid
                                // and shifted by half a pixel so that whole numbers land on pixel
                                // centres. Example: sourceU 100 at ratio 0.25 gives 24.5, blending
                                // resampled columns 24 and 25 equally. Draft keeps the raw
                                // coordinate, so truncation picks the pixel that contains it.
                                float clampedU = Math.Clamp((float)(isDraftQuality ? sourceU : sourceU * scaleRatioX - 0.5), 0f, resampledWidth - 1f);
                                float clampedV = Math.Clamp((float)(isDraftQuality ? sourceV : sourceV * scaleRatioY - 0.5), 0f, resampledHeight - 1f);

                                // Truncation acts as a floor here because the values were clamped
                                // to be non-negative. The remainders clampedU - ux and clampedV -
                                // vy become the interpolation fractions.
                                int ux = (int)clampedU;
                                int vy = (int)clampedV;
                                int sourceSampleIndex = (vy * resampledWidth) + ux;

                                float pixelOpacity = opacity;
                                // The mask scales the opacity and is clamped to [0, 1]. Draft
                                // reads the mask at the nearest pixel; Medium and High read it
                                // bilinearly, never bicubically.
                                if (maskData is not null)
                                    pixelOpacity *= Math.Clamp(isDraftQuality ? maskData[sourceSampleIndex] : Interpolate(maskData, resampledWidth, resampledHeight, ux, vy, clampedU - ux, clampedV - vy), 0f, 1f);

                                // skip processing if mask or opacity zeros the effect
                                if (pixelOpacity <= 0f)
                                    continue;

                                // Draft reads the nearest pixel, High samples bicubically on the
                                // box-shrunk grid, and Medium samples bilinearly on the original
                                // grid.
                                float sampledValue = isDraftQuality ? sourceData[sourceSampleIndex] : isHighQuality ? BicubicInterpolate(sourceData, resampledWidth, resampledHeight, ux, vy, clampedU - ux, clampedV - vy) : Interpolate(sourceData, resampledWidth, resampledHeight, ux, vy, clampedU - ux, clampedV - vy);

                                int destinationIndex = destinationRowOffset + x;

                                // When a coverage map is given, the raw sample is written without
                                // calling blend or mixing by opacity, and the effective opacity is
                                // stored in coverage for a later pass to use.
                                if (coverageData is not null)
                                {
                                    destinationData[destinationIndex] = sampledValue;
                                    coverageData[destinationIndex] = pixelOpacity;
                                    continue;
                                }

                                // Otherwise blend(old destination, sample) is mixed with the old
                                // value by pixelOpacity. At full opacity the mix is skipped and
                                // the blended value is written directly.
                                float backgroundValue = destinationData[destinationIndex];
                                float blendedValue = blend(backgroundValue, sampledValue);
                                destinationData[destinationIndex] = pixelOpacity >= 1f ? blendedValue : (backgroundValue * (1f - pixelOpacity)) + (blendedValue * pixelOpacity);
                            }
                        }
                    });
                }
                finally
                {
                    // Released here so the resampled mask is freed before the outer finally
                    // releases the resampled source.
                    transformedMask?.Dispose();
                }
            }
            finally
            {
                transformedSourceMap?.Dispose();
            }
        }

        /// <summary>
        /// Jobs where rows × row length is below GetInt32(77) run inline on the calling thread,
        /// checking cancellation before each row. The product is taken in long so large maps cannot
        /// overflow int. Larger jobs go to Parallel.For, which observes the token in the options.
        /// </summary>
        private static void ParallelFor(int fromInclusive, int toExclusive, int rowLength, ParallelOptions parallelOptions, Action<int> body)
        {
            if ((long)(toExclusive - fromInclusive) * (long)rowLength < GetInt32(77))
            {
                for (int i = fromInclusive; i < toExclusive; i++)
                {
                    parallelOptions.CancellationToken.ThrowIfCancellationRequested();
                    body(i);
                }
                return;
            }

            Parallel.For(fromInclusive, toExclusive, parallelOptions, body);
        }

        /// <summary>
        /// Builds one WeightRange per target pixel. Target pixel i covers source interval [i·ratio,
        /// (i+1)·ratio). Example: source 5 to target 2 gives ratio 2.5. Pixel 0 gets indices 0 to 2
        /// with weights 1, 1 and 0.5; pixel 1 gets indices 2 to 4 with weights 0.5, 1 and 1. Both
        /// totals equal 2.5.
        /// </summary>
        private static WeightRange[] CreateAxisCache(int sourceSize, int targetSize)
        {
            WeightRange[] ranges = new WeightRange[targetSize];
            double ratio = (double)sourceSize / (double)targetSize;
            for (int i = 0; i < targetSize; i++)
            {
                double start = i * ratio;
                double end = (i + 1) * ratio;
                // first is the pixel holding the interval start. last is one past the pixel
                // holding the end, capped at sourceSize so rounding in end cannot index past the
                // row.
                int first = (int)start;
                int last = Math.Min(sourceSize, (int)Math.Ceiling(end));
                // The length of each end pixel that lies inside [start, end). For an interval
                // inside a single pixel, firstWeight is the whole interval length.
                double firstWeight = Math.Min(end, first + 1.0) - Math.Max(start, (double)first);
                int lastIndex = last - 1;
                double lastWeight = Math.Min(end, lastIndex + 1.0) - Math.Max(start, (double)lastIndex);
                ranges[i] = new WeightRange(first, last, firstWeight, lastWeight, ratio);
            }
            return ranges;
        }

        /// <summary>
        /// Box-averages a single-channel map to width × height in two separable passes. Each row is
        /// first shrunk to width columns, then rows are combined into height rows, and each pass is
        /// skipped when its weight array is null. The returned map is new and owned by the caller;
        /// the horizontal intermediate is released in finally once the vertical pass exists.
        /// </summary>
        private static Map CreateTransformedSource(Map source, int width, int height, WeightRange[]? xWeights, WeightRange[]? yWeights, ParallelOptions parallelOptions)
        {
            Map? horizontal = null;
            Map? vertical = null;
            try
            {
                int stride = source.Resolution.X;
                int sourceHeight = source.Resolution.Y;
                Map current = source;
                // Horizontal pass: each output column averages its footprint along one source row.
                if (xWeights != null)
                {
                    horizontal = new Map(new Resolution(width, sourceHeight), 1);
                    float[] rowSource = source.Data;
                    float[] rowDest = horizontal.Data;
                    ParallelFor(0, sourceHeight, width, parallelOptions, row =>
                    {
                        // Source rows are read with the original width as their stride, and output
                        // rows are width long.
                        int sourceOffset = row * stride;
                        int destOffset = row * width;
                        for (int x = 0; x < width; x++)
                        {
                            WeightRange range = xWeights[x];
                            double sum = 0.0;
                            for (int k = range.Start; k < range.End; k++)
                                sum += rowSource[sourceOffset + k] * range.WeightAt(k);
                            rowDest[destOffset + x] = (float)(sum / range.TotalWeight);
                        }
                    });
                    current = horizontal;
                }

                // With no vertical pass, the horizontal map is returned, and its local is cleared
                // so finally won't dispose it. If neither pass ran, a copy is returned so the
                // caller can always dispose the result.
                if (yWeights == null)
                {
                    Map result = horizontal ?? source.Copy();
                    horizontal = null;
                    return result;
                }

                // Vertical pass: reads current, which is the horizontal result, or the source when
                // x was not resampled. In that case width equals the source width, so row k always
                // starts at k·width.
                vertical = new Map(new Resolution(width, height), 1);
                float[] sourceData = current.Data;
                float[] destData = vertical.Data;
                ParallelFor(0, height, width, parallelOptions, row =>
                {
                    WeightRange range = yWeights[row];
                    int rowOffset = row * width;
                    int x = 0;
                    // The SIMD path handles Vector<float>.Count adjacent columns at a time. Each
                    // float vector is widened into two double vectors so it accumulates in double
                    // like the scalar loop, then narrowed back. Example: 8 lanes and width 20
                    // cover columns 0 to 15 in vectors; the scalar loop does 16 to 19.
                    int vectorWidth = Vector<float>.Count;
                    Vector<double> total = new Vector<double>(range.TotalWeight);
                    if (Vector.IsHardwareAccelerated)
                    {
                        for (; x <= width - vectorWidth; x += vectorWidth)
                        {
                            Vector<double> low = Vector<double>.Zero;
                            Vector<double> high = Vector<double>.Zero;
                            for (int k = range.Start; k < range.End; k++)
                            {
                                // Loads the lanes of source row k starting at column x, then adds
                                // them with that row's footprint weight.
                                Vector.Widen(new Vector<float>(sourceData, k * width + x), out Vector<double> lowValues, out Vector<double> highValues);
                                Vector<double> weight = new Vector<double>(range.WeightAt(k));
                                low += lowValues * weight;
                                high += highValues * weight;
                            }
                            Vector<float> narrowed = Vector.Narrow(low / total, high / total);
                            narrowed.CopyTo(destData, rowOffset + x);
                        }
                    }

                    // Finishes the columns the vector loop left, or every column when vectors
                    // aren't hardware-accelerated.
                    for (; x < width; x++)
                    {
                        double sum = 0.0;
                        for (int k = range.Start; k < range.End; k++)
                            sum += sourceData[k * width + x] * range.WeightAt(k);
                        destData[rowOffset + x] = (float)(sum / range.TotalWeight);
                    }
                });
                // The local is cleared so the finally block leaves the returned map alone.
                Map resized = vertical;
                vertical = null;
                return resized;
            }
            finally
            {
                horizontal?.Dispose();
                vertical?.Dispose();
            }
        }

        /// <summary>
        /// Bilinear blend of the 2×2 cell at (x, y). The right and lower neighbours are clamped, so
        /// the last column and row blend with themselves. Example: fractionX 0.25 and fractionY 0
        /// gives 0.75·left + 0.25·right.
        /// </summary>
        private static float Interpolate(float[] data, int width, int height, int x, int y, float fractionX, float fractionY)
        {
            int x1 = Math.Min(x + 1, width - 1);
            int y1 = Math.Min(y + 1, height - 1);
            int row0 = y * width;
            int row1 = y1 * width;
            return (data[row0 + x] * (1f - fractionX) + data[row0 + x1] * fractionX) * (1f - fractionY) + (data[row1 + x] * (1f - fractionX) + data[row1 + x1] * fractionX) * fractionY;
        }

        /// <summary>
        /// Catmull-Rom across each of four rows of a 4×4 neighbourhood, with indices clamped at the
        /// map edges, then down the four row results. The result is clamped between the lowest and
        /// highest of the four nearest samples, so it never goes beyond the 2×2 cell that holds the
        /// point.
        /// </summary>
        private static float BicubicInterpolate(float[] data, int width, int height, int x, int y, float fractionX, float fractionY)
        {
            int x0 = Math.Max(x - 1, 0);
            int x2 = Math.Min(x + 1, width - 1);
            int x3 = Math.Min(x + 2, width - 1);
            int row0 = Math.Max(y - 1, 0) * width;
            int row1 = y * width;
            int row2 = Math.Min(y + 1, height - 1) * width;
            int row3 = Math.Min(y + 2, height - 1) * width;
            float topLeft = data[row1 + x];
            float topRight = data[row1 + x2];
            float bottomLeft = data[row2 + x];
            float bottomRight = data[row2 + x2];
            float column0 = CatmullRom(data[row0 + x0], data[row0 + x], data[row0 + x2], data[row0 + x3], fractionX);
            float column1 = CatmullRom(data[row1 + x0], topLeft, topRight, data[row1 + x3], fractionX);
            float column2 = CatmullRom(data[row2 + x0], bottomLeft, bottomRight, data[row2 + x3], fractionX);
            float column3 = CatmullRom(data[row3 + x0], data[row3 + x], data[row3 + x2], data[row3 + x3], fractionX);
            return Math.Clamp(CatmullRom(column0, column1, column2, column3, fractionY), Math.Min(Math.Min(topLeft, topRight), Math.Min(bottomLeft, bottomRight)), Math.Max(Math.Max(topLeft, topRight), Math.Max(bottomLeft, bottomRight)));
        }

        /// <summary>
        /// Cubic in t whose coefficients mix GetSingle constants. At t = 0 every t term vanishes
        /// and the result is exactly p1.
        /// </summary>
        private static float CatmullRom(float p0, float p1, float p2, float p3, float t)
        {
            return p1 + 0.5f * t * (p2 - p0 + t * (2f * p0 - GetSingle(39) * p1 + GetSingle(20) * p2 - p3 + t * (GetSingle(31) * (p1 - p2) + p3 - p0)));
        }

        /// <summary>
        /// Insert subtracts half the source size when Center is chosen. MultiTransform, whose
        /// default is Center, adds half the scaled size when TopLeft is chosen.
        /// </summary>
        public enum AnchorPosition
        {
            TopLeft,
            Center,
        }

        /// <summary>
        /// None and Blend are handled inside Insert and MultiTransform. Every other mode becomes a
        /// func(destination, source) lambda; for example, Subtract gives destination minus source
        /// and Screen gives 1 − (1 − a)(1 − b).
        /// </summary>
        public enum BlendMode
        {
            None,
            Blend,
            Add,
            Subtract,
            Difference,
            Multiply,
            Screen,
            Max,
            Min,
        }

        /// <summary>
        /// Insert one map into another.
        /// </summary>
        /// <param name="source">The map to insert.</param>
        /// <param name="destination">The map to insert into.</param>
        /// <param name="position">The position to insert the map into the other map.</param>
        /// <param name="mode">The blend mode to use when combining the maps.</param>
        /// <param name="mask">Single-channel map or constant to mask the effect of the insertion.</param>
        /// <param name="anchorPosition">The anchor position to use for the insertion.</param>
        public static void Insert(Map source, Map destination, Vector2 position, BlendMode mode = BlendMode.Blend, Map? mask = null, AnchorPosition anchorPosition = AnchorPosition.TopLeft)
        {
            // Each arithmetic mode is turned into a lambda and passed to the func overload, which
            // does the work and returns. Only None and Blend fall through to the copy below.
            switch (mode)
            {
                case BlendMode.None:
                    // None drops the mask, so the source overwrites the destination outright.
                    mask = null;
                    break;
                case BlendMode.Add:
                    Insert(source, destination, position, (a, b) => a + b, mask, anchorPosition);
                    return;
                case BlendMode.Subtract:
                    Insert(source, destination, position, (a, b) => a - b, mask, anchorPosition);
                    return;
                case BlendMode.Difference:
                    Insert(source, destination, position, (a, b) => Math.Abs(a - b), mask, anchorPosition);
                    return;
                case BlendMode.Multiply:
                    Insert(source, destination, position, (a, b) => a * b, mask, anchorPosition);
                    return;
                case BlendMode.Screen:
                    Insert(source, destination, position, (a, b) => 1 - (1 - a) * (1 - b), mask, anchorPosition);
                    return;
                case BlendMode.Max:
                    Insert(source, destination, position, (a, b) => a > b ? a : b, mask, anchorPosition);
                    return;
                case BlendMode.Min:
                    Insert(source, destination, position, (a, b) => a < b ? a : b, mask, anchorPosition);
                    return;
            }

            // The mask is indexed with source coordinates, so its size must equal the source's.
            if (mask != null)
                CheckSameSizes(source, mask);

            // The position is given as fractions of the destination and is turned into destination
            // pixels here.
            position *= new Vector2(destination.Resolution.X, destination.Resolution.Y);

            // Loops over the larger channel count; the smaller map reuses its last channel. For
            // example, a one-channel source inserted into a three-channel destination is written
            // into all three channels.
            for (var c = 0; c < Math.Max(source.NumberOfChannels, destination.NumberOfChannels); c++)
            {
                var maskToUse = mask;
                var sourceChannel = source[Math.Min(c, source.NumberOfChannels - 1)];
                var destChannel = destination[Math.Min(c, destination.NumberOfChannels - 1)];
                var min = position;
                if (anchorPosition == AnchorPosition.Center)
                    min -= new Vector2(source.Resolution.X, source.Resolution.Y) * 0.5f;
                var max = min + new Vector2(source.Resolution.X, source.Resolution.Y);
                // The destination rectangle the source would cover, clamped to valid rows and
                // columns.
                var startY = Math.Min(Math.Max((int)min.Y, 0), destination.Resolution.Y - 1);
                var endY = Math.Min(Math.Max((int)max.Y - 1, 0), destination.Resolution.Y - 1);
                var destX0 = Math.Min(Math.Max((int)min.X, 0), destination.Resolution.X - 1);
                var destX1 = Math.Min(Math.Max((int)max.X - 1, 0), destination.Resolution.X - 1);
                // Offsets from a destination index to the source index. Example: min.X −10 gives
                // destX0 0 and offsetX 10, so destination column 0 reads source column 10. min.X 5
                // gives offsetX −5, so column 5 reads source column 0.
                var offsetX = -destX0 - Math.Min((int)min.X, 0);
                var offsetY = -startY - Math.Min((int)min.Y, 0);
                // Without a mask the source is copied. With one, the mask value, used as given
                // without clamping, mixes the old destination value toward the source value.
                if (maskToUse == null)
                    Parallel.For(startY, endY + 1, i =>
                    {
                        for (var j = destX0; j <= destX1; j++)
                        {
                            destChannel[j, i] = sourceChannel[j + offsetX, i + offsetY];
                        }
                    });
                else
                    Parallel.For(startY, endY + 1, i =>
                    {
                        for (var j = destX0; j <= destX1; j++)
                        {
                            var opacity = maskToUse[j + offsetX, i + offsetY];
                            destChannel[j, i] = destChannel[j, i] * (1f - opacity) + opacity * sourceChannel[j + offsetX, i + offsetY];
                        }
                    });
            }
        }

        /// <summary>
        /// Insert one map into another.
        /// </summary>
        /// <param name="source">The map to insert.</param>
        /// <param name="destination">The map to insert into.</param>
        /// <param name="position">The position to insert the map into the other map.</param>
        /// <param name="func">The function to use when combining the maps.</param>
        /// <param name="mask">Single-channel map or constant to mask the effect of the insertion.</param>
        /// <param name="anchorPosition">The anchor position to use for the insertion.</param>
        public static void Insert(Map source, Map destination, Vector2 position, Func<float, float, float> func, Map? mask = null, AnchorPosition anchorPosition = AnchorPosition.TopLeft)
        {
            // The mask is indexed with source coordinates, so its size must equal the source's.
            // The placement below matches the BlendMode overload; only the per-pixel combine
            // differs.
            if (mask != null)
                CheckSameSizes(source, mask);

            var maxChannels = Math.Max(source.NumberOfChannels, destination.NumberOfChannels);
            position *= new Vector2(destination.Resolution.X, destination.Resolution.Y);
            for (var c = 0; c < maxChannels; c++)
            {
                var maskToUse = mask;
                var sourceChannel = source[Math.Min(c, source.NumberOfChannels - 1)];
                var destChannel = destination[Math.Min(c, destination.NumberOfChannels - 1)];
                var min = position;
                if (anchorPosition == AnchorPosition.Center)
                    min -= new Vector2(source.Resolution.X, source.Resolution.Y) * 0.5f;
                var max = min + new Vector2(source.Resolution.X, source.Resolution.Y);
                var startY = Math.Min(Math.Max((int)min.Y, 0), destination.Resolution.Y - 1);
                var endY = Math.Min(Math.Max((int)max.Y - 1, 0), destination.Resolution.Y - 1);
                var destX0 = Math.Min(Math.Max((int)min.X, 0), destination.Resolution.X - 1);
                var destX1 = Math.Min(Math.Max((int)max.X - 1, 0), destination.Resolution.X - 1);
                var offsetX = -destX0 - Math.Min((int)min.X, 0);
                var offsetY = -startY - Math.Min((int)min.Y, 0);
                if (maskToUse == null)
                    Parallel.For(startY, endY + 1, i =>
                    {
                        for (var j = destX0; j <= destX1; j++)
                        {
                            // func receives the current destination value first and the source
                            // value second.
                            destChannel[j, i] = func(destChannel[j, i], sourceChannel[j + offsetX, i + offsetY]);
                        }
                    });
                else
                    Parallel.For(startY, endY + 1, i =>
                    {
                        for (var j = destX0; j <= destX1; j++)
                        {
                            var opacity = maskToUse[j + offsetX, i + offsetY];
                            // The mask mixes the old destination value toward func's result rather
                            // than toward the raw source.
                            destChannel[j, i] = destChannel[j, i] * (1f - opacity) + opacity * func(destChannel[j, i], sourceChannel[j + offsetX, i + offsetY]);
                        }
                    });
            }
        }

        /// <summary>
        /// Rotate a map.
        /// </summary>
        /// <param name="map">The map to rotate.</param>
        /// <param name="angle">The angle to rotate the map by.</param>
        /// <param name="enlargeCanvas">Should the canvas fit the maximum rotation range exactly?</param>
        /// <param name="edgeBehaviour">How should edges be transformed?</param>
        /// <param name="clockwise">Is the rotation in clockwise direction?</param>
        /// <returns>The rotated map.</returns>
        public static Map Rotate(Map map, float angle, bool enlargeCanvas, EdgeBehaviour edgeBehaviour = EdgeBehaviour.Edge, bool clockwise = true)
        {
            // center2 is the input map's centre, which every output pixel is mapped back around.
            // pivot is the output centre; it differs from center2 only when the canvas is
            // enlarged.
            var center2 = new Vector2(map.Resolution.X, map.Resolution.Y) * 0.5f;
            var pivot = center2;
            // Clockwise rotation is done by negating the angle.
            if (clockwise)
                angle *= -1;
            // The angle is multiplied by GetSingle(41) before Cos and Sin.
            var angleRadians = angle * GetSingle(41);
            var cos = (float)Math.Cos(angleRadians);
            var sin = (float)Math.Sin(angleRadians);
            Resolution outputResolution;
            // Rotates the four corners around the centre and takes their bounding box; the output
            // is sized to cover it, plus one pixel on each axis.
            if (enlargeCanvas)
            {
                var corners = new[]
                {
                    new Vector2(0f, 0f),
                    new Vector2(1f, 0f),
                    new Vector2(0f, 1f),
                    new Vector2(1f, 1f),
                };
                // Starting values for the running minimum and maximum that the corner loop
                // narrows.
                var minimumX = GetInt32(90);
                var minimumY = GetInt32(90);
                var maximumX = GetInt32(109);
                var maximumY = GetInt32(109);
                for (var i = 0; i < corners.Length; i++)
                {
                    var corner = corners[i] * (Vector2)map.Resolution;
                    corner -= center2;
                    corners[i] = new Vector2(corner.X * cos - corner.Y * sin + center2.X, corner.X * sin + corner.Y * cos + center2.Y);
                    minimumX = Math.Min(minimumX, (int)corners[i].X);
                    minimumY = Math.Min(minimumY, (int)corners[i].Y);
                    maximumX = Math.Max(maximumX, (int)Math.Ceiling(corners[i].X));
                    maximumY = Math.Max(maximumY, (int)Math.Ceiling(corners[i].Y));
                }

                outputResolution = new Resolution(maximumX - minimumX + 1, maximumY - minimumY + 1);
                // The pivot moves to the centre of the new canvas, so the rotated image sits in
                // the middle of it.
                pivot = new Vector2(outputResolution.X, outputResolution.Y) * 0.5f;
            }
            else
                outputResolution = map.Resolution;
            var result = new Map(outputResolution, map.NumberOfChannels);
            for (var channelIndex = 0; channelIndex < map.NumberOfChannels; channelIndex++)
            {
                // Each output pixel is mapped back into the input around its centre and sampled
                // bilinearly; positions outside the input are handled by edgeBehaviour.
                Parallel.For(0, outputResolution.Y, i =>
                {
                    for (var j = 0; j < outputResolution.X; j++)
                    {
                        var translatedX = j - pivot.X;
                        var translatedY = i - pivot.Y;
                        var newCoordinate = new Vector2(translatedX * cos - translatedY * sin + center2.X, translatedX * sin + translatedY * cos + center2.Y);
                        result[channelIndex, j, i] = map[channelIndex].InterpolateBilinear(newCoordinate, edgeBehaviour);
                    }
                });
            }
            return result;
        }

        /// <summary>
        /// Copies a size-sized block starting at (offsetX, offsetY) into a new map. The caller must
        /// keep the block inside the source, because no bounds are checked here.
        /// </summary>
        internal static Map CropMap(Map source, int offsetX, int offsetY, Resolution size)
        {
            Map croppedMap = new Map(size, source.NumberOfChannels);
            for (var c = 0; c < source.NumberOfChannels; c++)
            {
                var sourceChannel = source[Math.Min(c, source.NumberOfChannels - 1)];
                var destChannel = croppedMap[Math.Min(c, croppedMap.NumberOfChannels - 1)];
                Parallel.For(0, size.Y, i =>
                {
                    for (var j = 0; j < size.X; j++)
                    {
                        destChannel[j, i] = sourceChannel[j + offsetX, i + offsetY];
                    }
                });
            }
            return croppedMap;
        }

        /// <summary>
        /// Transform a source map onto a destination map with local copying for a lot of memory-hungry iterations.
        /// </summary>
        /// <param name="source">The source map to be transformed.</param>
        /// <param name="destination">The destination map that the source will be placed on.</param>
        /// <param name="position">The position to move the source map on the destination map (starts at center [0.5, 0.5], the top left corner of the destination map).</param>
        /// <param name="scaleFactor">Sclaing of the source map on the destination map.</param>
        /// <param name="rotationAngle">Angle of rotation of the source map. Rotates around the center of the source map.</param>
        /// <param name="multiplier">Multiplier of the transformed source map.</param>
        /// <param name="mode">Blend mode to use when combining the transformed source with the destination map.</param>
        /// <param name="quality">Quality of the transformation. Should only be used for optimization. Can significantly slow the function down.</param>
        /// <param name="mask">Single-channel map or constant to mask the effect of the transformation.</param>
        /// <param name="clockwiseRotation">Sets the direction of the rotation angle.</param>
        /// <param name="anchorPosition">Pivot position for the transformation.</param>
        public static void MultiTransform(Map source, Map destination, Vector2 position, Vector2 scaleFactor, float rotationAngle, float multiplier = 1f, BlendMode mode = BlendMode.Blend, TransformQuality quality = TransformQuality.Medium, Map? mask = null, bool clockwiseRotation = true, AnchorPosition anchorPosition = AnchorPosition.Center)
        {
            // Arithmetic modes are turned into lambdas for the func overload. None and Blend fall
            // through, and for them the sample overwrites the destination or is mixed in by the
            // mask.
            switch (mode)
            {
                case BlendMode.None:
                    // None drops the mask, so samples overwrite the destination outright.
                    mask = null;
                    break;
                case BlendMode.Add:
                    MultiTransform(source, destination, position, scaleFactor, rotationAngle, multiplier, (a, b) => a + b, quality, mask, clockwiseRotation, anchorPosition);
                    return;
                case BlendMode.Subtract:
                    MultiTransform(source, destination, position, scaleFactor, rotationAngle, multiplier, (a, b) => a - b, quality, mask, clockwiseRotation, anchorPosition);
                    return;
                case BlendMode.Difference:
                    MultiTransform(source, destination, position, scaleFactor, rotationAngle, multiplier, (a, b) => Math.Abs(a - b), quality, mask, clockwiseRotation, anchorPosition);
                    return;
                case BlendMode.Multiply:
                    MultiTransform(source, destination, position, scaleFactor, rotationAngle, multiplier, (a, b) => a * b, quality, mask, clockwiseRotation, anchorPosition);
                    return;
                case BlendMode.Screen:
                    MultiTransform(source, destination, position, scaleFactor, rotationAngle, multiplier, (a, b) => 1 - (1 - a) * (1 - b), quality, mask, clockwiseRotation, anchorPosition);
                    return;
                case BlendMode.Max:
                    MultiTransform(source, destination, position, scaleFactor, rotationAngle, multiplier, (a, b) => a > b ? a : b, quality, mask, clockwiseRotation, anchorPosition);
                    return;
                case BlendMode.Min:
                    MultiTransform(source, destination, position, scaleFactor, rotationAngle, multiplier, (a, b) => a < b ? a : b, quality, mask, clockwiseRotation, anchorPosition);
                    return;
            }

            // Position measured from the middle of the destination in fractional units. It is
            // rotated below and used only to place the High-quality crop.
            Vector2 center = position - new Vector2(0.5f);
            // Size of the scaled source in destination pixels.
            Vector2 sourceResolution = (Vector2)source.Resolution * scaleFactor;
            position *= new Vector2(destination.Resolution.X, destination.Resolution.Y);
            // With TopLeft, the position is moved by half the scaled size so that it marks the
            // corner. Subtracting 0.5 then puts it on pixel centres.
            if (anchorPosition == AnchorPosition.TopLeft)
                position += sourceResolution * 0.5f;
            position -= new Vector2(0.5f, 0.5f);

            if (clockwiseRotation)
                rotationAngle *= -1;

            // Source pixels per destination pixel. Example: scaleFactor 2 gives 0.5.
            Vector2 scale = (Vector2)source.Resolution / sourceResolution;

            float rotationRadians = rotationAngle * GetSingle(41);

            float cos = MathF.Cos(rotationRadians);
            float sin = MathF.Sin(rotationRadians);

            // The opposite rotation, used to carry source corners forward onto the destination
            // when bounding the affected area.
            float inverseCos = MathF.Cos(-rotationRadians);
            float inverseSin = MathF.Sin(-rotationRadians);

            center = new Vector2(center.X * cos - center.Y * sin, center.X * sin + center.Y * cos);
            Vector2 cutoutOffset = Vector2.Zero;

            if (quality == TransformQuality.High)
            {
                // When the scaled source is larger than the destination on both axes, only a
                // window of the source is cropped and enlarged, not the whole map. Otherwise the
                // whole source is resized to its on-screen size.
                if (sourceResolution.X > destination.Resolution.X && sourceResolution.Y > destination.Resolution.Y)
                {
                    Vector2 cutoutCenter = new Vector2(source.Resolution.X, source.Resolution.Y) * 0.5f;
                    Resolution originalSourceResolution = source.Resolution;
                    // Rotation-dependent factor built from GetSingle(42) and GetSingle(43). It
                    // shrinks the rotated centre and enters the choice of enlargement below.
                    float expansionFactor = GetSingle(42) * MathF.Max(MathF.Abs(MathF.Cos(rotationRadians + GetSingle(43))), MathF.Abs(MathF.Sin(rotationRadians + GetSingle(43)))) * MathF.Sqrt(2f);

                    center /= expansionFactor;

                    // A power-of-two scale. Example: if 1 / (scale.X · expansionFactor) is 4,
                    // desiredScale.X is 0.5 / 4 = 0.125. The crop is then a quarter of the source
                    // width, and it is enlarged eightfold.
                    Vector2 desiredScale = new Vector2(0.5f / MathF.Pow(2f, MathF.Floor(MathF.Log2(1f / scale.X / expansionFactor))), 0.5f / MathF.Pow(2f, MathF.Floor(MathF.Log2(1f / scale.Y / expansionFactor))));

                    Vector2 reducedResolution = (Vector2)source.Resolution * desiredScale * 2f;

                    // locate the center of the cutout such that the cutout doesn't exceed bounds
                    cutoutOffset = -center * (Vector2)source.Resolution;
                    // When the crop would span the whole source, the offset becomes zero, so the
                    // crop stays centred and covers the full map.
                    cutoutOffset *= (int)reducedResolution.X >= source.Resolution.X ? Vector2.Zero : desiredScale * 2f;
                    cutoutCenter += cutoutOffset;
                    // Clamps the crop centre so the crop window stays inside the original source.
                    cutoutCenter.X = Math.Max(cutoutCenter.X, reducedResolution.X / 2f);
                    cutoutCenter.X = Math.Min(cutoutCenter.X, originalSourceResolution.X - reducedResolution.X / 2f);
                    cutoutCenter.Y = Math.Max(cutoutCenter.Y, reducedResolution.Y / 2f);
                    cutoutCenter.Y = Math.Min(cutoutCenter.Y, originalSourceResolution.Y - reducedResolution.Y / 2f);
                    int cropMinX = Math.Max(0, (int)(cutoutCenter.X - reducedResolution.X / 2f));
                    int cropMinY = Math.Max(0, (int)(cutoutCenter.Y - reducedResolution.Y / 2f));
                    int cropMaxX = Math.Min(source.Resolution.X, (int)Math.Ceiling((double)(cutoutCenter.X + reducedResolution.X / 2f)));
                    int cropMaxY = Math.Min(source.Resolution.Y, (int)Math.Ceiling((double)(cutoutCenter.Y + reducedResolution.Y / 2f)));

                    Map hold = source;
                    // On this path the caller's source, and mask if given, are disposed and
                    // replaced by crops, so neither may be used after a High-quality call. The
                    // crops are released once resized, and the resized maps at the end of the method.
                    source = CropMap(source, cropMinX, cropMinY, new Resolution(cropMaxX - cropMinX, cropMaxY - cropMinY));
                    hold.Dispose();
                    if (mask != null)
                    {
                        hold = mask;
                        mask = CropMap(mask, cropMinX, cropMinY, new Resolution(cropMaxX - cropMinX, cropMaxY - cropMinY));
                        hold.Dispose();
                    }

                    hold = source;
                    // Enlarges the crop by 1/desiredScale with the doubling chain, resized to the
                    // exact size. The mask is then resized to the same resolution.
                    source = ResizeInternal(source, new Resolution((int)(source.Resolution.X / desiredScale.X), (int)(source.Resolution.Y / desiredScale.Y)), true);
                    hold.Dispose();
                    if (mask != null)
                    {
                        hold = mask;
                        mask = ResizeInternal(mask, source.Resolution, true);
                        hold.Dispose();
                    }
                    // The sampling scale and the crop offset are converted into units of the
                    // enlarged crop.
                    scale /= desiredScale;
                    cutoutOffset /= desiredScale;
                }
                else
                {
                    // Resizes to the on-screen size without forcing an exact size, then recomputes
                    // scale from the size actually produced. The caller's maps stay alive here;
                    // only these resized copies are released at the end.
                    source = ResizeInternal(source, new Resolution((int)sourceResolution.X, (int)sourceResolution.Y), false);
                    if (mask != null)
                        mask = ResizeInternal(mask, new Resolution((int)sourceResolution.X, (int)sourceResolution.Y), false);
                    scale = (Vector2)source.Resolution / sourceResolution;
                }
            }

            // translate is the source point that lands on position. Subtracting cutoutOffset moves
            // it onto the cropped region when a crop was taken.
            Vector2 translate = new Vector2(source.Resolution.X, source.Resolution.Y) * 0.5f - cutoutOffset;
            Vector2 offset = Vector2.Zero;

            // Carries the four source corners forward onto the destination and takes their
            // bounding box, so only pixels that can be hit are visited.
            Vector2[] rotatedCorners = { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), };
            int minX = GetInt32(90);
            int minimumY = GetInt32(90);
            int maxX = GetInt32(109);
            int maximumY = GetInt32(109);

            for (int i = 0; i < rotatedCorners.Length; i++)
            {
                Vector2 coordinate = rotatedCorners[i] * (Vector2)source.Resolution;
                coordinate -= translate;
                coordinate /= scale;
                Vector2 newCoordinate = new Vector2(coordinate.X * inverseCos - coordinate.Y * inverseSin, coordinate.X * inverseSin + coordinate.Y * inverseCos);
                newCoordinate += position;
                rotatedCorners[i] = newCoordinate + offset;
                minX = Math.Min(minX, (int)rotatedCorners[i].X);
                minimumY = Math.Min(minimumY, (int)rotatedCorners[i].Y);
                maxX = Math.Max(maxX, (int)Math.Ceiling(rotatedCorners[i].X));
                maximumY = Math.Max(maximumY, (int)Math.Ceiling(rotatedCorners[i].Y));
            }

            // The bounding box is clamped to valid destination indices.
            minX = Math.Min(Math.Max(minX, 0), destination.Resolution.X - 1);
            maxX = Math.Min(Math.Max(maxX, 0), destination.Resolution.X - 1);
            minimumY = Math.Min(Math.Max(minimumY, 0), destination.Resolution.Y - 1);
            maximumY = Math.Min(Math.Max(maximumY, 0), destination.Resolution.Y - 1);

            // Loops over the destination's channels; the source reuses its last channel when it
            // has fewer.
            for (int c = 0, channels = destination.NumberOfChannels; c < channels; c++)
            {
                Map.Channel sourceChannel = source[Math.Min(c, source.NumberOfChannels - 1)];
                Map.Channel destinationChannel = destination[Math.Min(c, destination.NumberOfChannels - 1)];
                // Draft samples the nearest pixel. Other qualities fall through to bilinear
                // sampling after this block.
                if (quality == TransformQuality.Draft)
                {
                    // performance optimized
                    if (mask == null)
                        Parallel.For(minimumY, maximumY + 1, y =>
                        {
                            for (int x = minX; x <= maxX; x++)
                            {
                                Vector2 centerToCorner = new Vector2(x - offset.X, y - offset.Y);
                                centerToCorner -= position;
                                Vector2 coordinate = new Vector2(centerToCorner.X * cos - centerToCorner.Y * sin, centerToCorner.X * sin + centerToCorner.Y * cos);
                                coordinate *= scale;
                                coordinate += translate;
                                if (coordinate.X < 0f || coordinate.X >= sourceChannel.Resolution.X || coordinate.Y < 0f || coordinate.Y >= sourceChannel.Resolution.Y)
                                    continue;
                                // The coordinate already passed the half-open bounds test, so
                                // truncation picks the containing pixel; the clamps are a second
                                // guard.
                                int sampleX = Math.Max(Math.Min((int)coordinate.X, sourceChannel.Resolution.X - 1), 0);
                                int sampleY = Math.Max(Math.Min((int)coordinate.Y, sourceChannel.Resolution.Y - 1), 0);
                                destinationChannel[x, y] = sourceChannel[sampleX, sampleY] * multiplier;
                            }
                        });
                    else
                        Parallel.For(minimumY, maximumY + 1, y =>
                        {
                            for (int x = minX; x <= maxX; x++)
                            {
                                Vector2 centerToCorner = new Vector2(x - offset.X, y - offset.Y);
                                centerToCorner -= position;
                                Vector2 coordinate = new Vector2(centerToCorner.X * cos - centerToCorner.Y * sin, centerToCorner.X * sin + centerToCorner.Y * cos);
                                coordinate *= scale;
                                coordinate += translate;
                                if (coordinate.X < 0f || coordinate.X >= sourceChannel.Resolution.X || coordinate.Y < 0f || coordinate.Y >= sourceChannel.Resolution.Y)
                                    continue;
                                int sampleX = Math.Max(Math.Min((int)coordinate.X, sourceChannel.Resolution.X - 1), 0);
                                int sampleY = Math.Max(Math.Min((int)coordinate.Y, sourceChannel.Resolution.Y - 1), 0);
                                // The mask is read at the same nearest pixel and mixes the old
                                // destination value toward the scaled sample.
                                float interpolatedMask = mask[sampleX, sampleY];
                                destinationChannel[x, y] = destinationChannel[x, y] * (1f - interpolatedMask) + interpolatedMask * sourceChannel[sampleX, sampleY] * multiplier;
                            }
                        });
                    // Skips the bilinear code for this channel once the Draft pass is done.
                    continue;
                }
                // bilinear sampling
                if (mask == null)
                    Parallel.For(minimumY, maximumY + 1, y =>
                    {
                        for (int x = minX; x <= maxX; x++)
                        {
                            Vector2 centerToCorner = new Vector2(x - offset.X, y - offset.Y);
                            centerToCorner -= position;
                            Vector2 coordinate = new Vector2(centerToCorner.X * cos - centerToCorner.Y * sin, centerToCorner.X * sin + centerToCorner.Y * cos);
                            coordinate *= scale;
                            coordinate += translate;
                            if (coordinate.X < 0f || coordinate.X >= sourceChannel.Resolution.X || coordinate.Y < 0f || coordinate.Y >= sourceChannel.Resolution.Y)
                                continue;
                            // The bilinear sample, times multiplier, overwrites the destination
                            // pixel.
                            destinationChannel[x, y] = sourceChannel.InterpolateBilinear(coordinate) * multiplier;
                        }
                    });
                else
                    Parallel.For(minimumY, maximumY + 1, y =>
                    {
                        for (int x = minX; x <= maxX; x++)
                        {
                            Vector2 centerToCorner = new Vector2(x - offset.X, y - offset.Y);
                            centerToCorner -= position;
                            Vector2 coordinate = new Vector2(centerToCorner.X * cos - centerToCorner.Y * sin, centerToCorner.X * sin + centerToCorner.Y * cos);
                            coordinate *= scale;
                            coordinate += translate;
                            if (coordinate.X < 0f || coordinate.X >= sourceChannel.Resolution.X || coordinate.Y < 0f || coordinate.Y >= sourceChannel.Resolution.Y)
                                continue;
                            // Reads the mask's first channel bilinearly at the same source
                            // coordinate.
                            float interpolatedMask = mask[0].InterpolateBilinear(coordinate);
                            destinationChannel[x, y] = destinationChannel[x, y] * (1f - interpolatedMask) + interpolatedMask * sourceChannel.InterpolateBilinear(coordinate) * multiplier;
                        }
                    });
            }
            // Releases the maps created for High quality. On the crop branch the caller's
            // originals were already disposed above; on the other branch only the resized copies
            // are freed.
            if (quality == TransformQuality.High)
            {
                source.Dispose();
                mask?.Dispose();
            }
        }

        /// <summary>
        /// Transform a source map onto a destination map with local copying for a lot of memory-hungry iterations.
        /// </summary>
        /// <param name="source">The source map to be transformed.</param>
        /// <param name="destination">The destination map that the source will be placed on.</param>
        /// <param name="position">The position to move the source map on the destination map (starts at center [0.5, 0.5], the top left corner of the destination map).</param>
        /// <param name="scaleFactor">Sclaing of the source map on the destination map.</param>
        /// <param name="rotationAngle">Angle of rotation of the source map. Rotates around the center of the source map.</param>
        /// <param name="multiplier">Multiplier of the transformed source map.</param>
        /// <param name="func">Function to use when combining the transformed source with the destination map.</param>
        /// <param name="quality">Quality of the transformation. Should only be used for optimization. Can significantly slow the function down.</param>
        /// <param name="mask">Single-channel map or constant to mask the effect of the transformation.</param>
        /// <param name="clockwiseRotation">Sets the direction of the rotation angle.</param>
        /// <param name="anchorPosition">Pivot position for the transformation.</param>
        public static void MultiTransform(Map source, Map destination, Vector2 position, Vector2 scaleFactor, float rotationAngle, float multiplier, Func<float, float, float> func, TransformQuality quality = TransformQuality.Medium, Map? mask = null, bool clockwiseRotation = true, AnchorPosition anchorPosition = AnchorPosition.Center)
        {
            if (mask != null)
                CheckSameSizes(source, mask); // only a 2D operation

            // Same placement and High-quality preparation as the BlendMode overload; the only
            // difference is that each sample goes through func.
            Vector2 center = position - new Vector2(0.5f);
            Vector2 sourceResolution = (Vector2)source.Resolution * scaleFactor;
            position *= new Vector2(destination.Resolution.X, destination.Resolution.Y);
            if (anchorPosition == AnchorPosition.TopLeft)
                position += sourceResolution * 0.5f;
            position -= new Vector2(0.5f, 0.5f);

            if (clockwiseRotation)
                rotationAngle *= -1;

            Vector2 scale = (Vector2)source.Resolution / sourceResolution;

            float rotationRadians = rotationAngle * GetSingle(41);

            float cos = MathF.Cos(rotationRadians);
            float sin = MathF.Sin(rotationRadians);

            float inverseCos = MathF.Cos(-rotationRadians);
            float inverseSin = MathF.Sin(-rotationRadians);

            center = new Vector2(center.X * cos - center.Y * sin, center.X * sin + center.Y * cos);
            Vector2 cutoutOffset = Vector2.Zero;

            if (quality == TransformQuality.High)
            {
                if (sourceResolution.X > destination.Resolution.X && sourceResolution.Y > destination.Resolution.Y)
                {
                    Vector2 cutoutCenter = new Vector2(source.Resolution.X, source.Resolution.Y) * 0.5f;
                    Resolution originalSourceResolution = source.Resolution;
                    float expansionFactor = GetSingle(42) * MathF.Max(MathF.Abs(MathF.Cos(rotationRadians + GetSingle(43))), MathF.Abs(MathF.Sin(rotationRadians + GetSingle(43)))) * MathF.Sqrt(2f);
                    center /= expansionFactor;
                    Vector2 desiredScale = new Vector2(0.5f / MathF.Pow(2f, MathF.Floor(MathF.Log2(1f / scale.X / expansionFactor))), 0.5f / MathF.Pow(2f, MathF.Floor(MathF.Log2(1f / scale.Y / expansionFactor))));
                    Vector2 reducedResolution = (Vector2)source.Resolution * desiredScale * 2f;
                    // locate the center of the cutout such that the cutout doesn't exceed bounds
                    cutoutOffset = -center * (Vector2)source.Resolution;
                    cutoutOffset *= (int)reducedResolution.X >= source.Resolution.X ? Vector2.Zero : desiredScale * 2f;
                    cutoutCenter += cutoutOffset;
                    cutoutCenter.X = Math.Max(cutoutCenter.X, reducedResolution.X / 2f);
                    cutoutCenter.X = Math.Min(cutoutCenter.X, originalSourceResolution.X - reducedResolution.X / 2f);
                    cutoutCenter.Y = Math.Max(cutoutCenter.Y, reducedResolution.Y / 2f);
                    cutoutCenter.Y = Math.Min(cutoutCenter.Y, originalSourceResolution.Y - reducedResolution.Y / 2f);
                    int cropMinX = Math.Max(0, (int)(cutoutCenter.X - reducedResolution.X / 2f));
                    int cropMinY = Math.Max(0, (int)(cutoutCenter.Y - reducedResolution.Y / 2f));
                    int cropMaxX = Math.Min(source.Resolution.X, (int)Math.Ceiling((double)(cutoutCenter.X + reducedResolution.X / 2f)));
                    int cropMaxY = Math.Min(source.Resolution.Y, (int)Math.Ceiling((double)(cutoutCenter.Y + reducedResolution.Y / 2f)));
                    // As in the BlendMode overload, the caller's source and any mask are disposed
                    // here and replaced by crops, so the caller may not use them after a
                    // High-quality call.
                    Map old = source;
                    source = CropMap(source, cropMinX, cropMinY, new Resolution(cropMaxX - cropMinX, cropMaxY - cropMinY));
                    old.Dispose();
                    if (mask != null)
                    {
                        Map o = mask;
                        mask = CropMap(mask, cropMinX, cropMinY, new Resolution(cropMaxX - cropMinX, cropMaxY - cropMinY));
                        o.Dispose();
                    }
                    old = source;
                    source = ResizeInternal(source, new Resolution((int)(source.Resolution.X / desiredScale.X), (int)(source.Resolution.Y / desiredScale.Y)), true);
                    old.Dispose();
                    if (mask != null)
                    {
                        old = mask;
                        mask = ResizeInternal(mask, source.Resolution, true);
                        old.Dispose();
                    }
                    scale /= desiredScale;
                    cutoutOffset /= desiredScale;
                }
                else
                {
                    source = ResizeInternal(source, new Resolution((int)sourceResolution.X, (int)sourceResolution.Y), false);
                    if (mask != null)
                        mask = ResizeInternal(mask, new Resolution((int)sourceResolution.X, (int)sourceResolution.Y), false);
                    scale = (Vector2)source.Resolution / sourceResolution;
                }
            }

            Vector2 translate = new Vector2(source.Resolution.X, source.Resolution.Y) * 0.5f - cutoutOffset;
            Vector2 offset = Vector2.Zero;

            Vector2[] rotatedCorners = { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), };
            int minX = GetInt32(90);
            int minimumY = GetInt32(90);
            int maxX = GetInt32(109);
            int maximumY = GetInt32(109);

            for (int i = 0; i < rotatedCorners.Length; i++)
            {
                Vector2 coordinate = rotatedCorners[i] * (Vector2)source.Resolution;
                coordinate -= translate;
                coordinate /= scale;
                Vector2 newCoordinate = new Vector2(coordinate.X * inverseCos - coordinate.Y * inverseSin, coordinate.X * inverseSin + coordinate.Y * inverseCos);
                newCoordinate += position;
                rotatedCorners[i] = newCoordinate + offset;
                minX = Math.Min(minX, (int)rotatedCorners[i].X);
                minimumY = Math.Min(minimumY, (int)rotatedCorners[i].Y);
                maxX = Math.Max(maxX, (int)Math.Ceiling(rotatedCorners[i].X));
                maximumY = Math.Max(maximumY, (int)Math.Ceiling(rotatedCorners[i].Y));
            }

            minX = Math.Min(Math.Max(minX, 0), destination.Resolution.X - 1);
            maxX = Math.Min(Math.Max(maxX, 0), destination.Resolution.X - 1);
            minimumY = Math.Min(Math.Max(minimumY, 0), destination.Resolution.Y - 1);
            maximumY = Math.Min(Math.Max(maximumY, 0), destination.Resolution.Y - 1);

            for (int c = 0, channels = destination.NumberOfChannels; c < channels; c++)
            {
                Map.Channel sourceChannel = source[Math.Min(c, source.NumberOfChannels - 1)];
                Map.Channel destinationChannel = destination[Math.Min(c, destination.NumberOfChannels - 1)];
                if (quality == TransformQuality.Draft)
                {
                    // performance optimized
                    if (mask == null)
                        Parallel.For(minimumY, maximumY + 1, y =>
                        {
                            for (int x = minX; x <= maxX; x++)
                            {
                                Vector2 centerToCorner = new Vector2(x - offset.X, y - offset.Y);
                                centerToCorner -= position;
                                Vector2 coordinate = new Vector2(centerToCorner.X * cos - centerToCorner.Y * sin, centerToCorner.X * sin + centerToCorner.Y * cos);
                                coordinate *= scale;
                                coordinate += translate;
                                if (coordinate.X < 0f || coordinate.X >= sourceChannel.Resolution.X || coordinate.Y < 0f || coordinate.Y >= sourceChannel.Resolution.Y)
                                    continue;
                                int sampleX = Math.Max(Math.Min((int)coordinate.X, sourceChannel.Resolution.X - 1), 0);
                                int sampleY = Math.Max(Math.Min((int)coordinate.Y, sourceChannel.Resolution.Y - 1), 0);
                                // func receives the current destination value and the sample
                                // already multiplied by multiplier.
                                destinationChannel[x, y] = func(destinationChannel[x, y], sourceChannel[sampleX, sampleY] * multiplier);
                            }
                        });
                    else
                        Parallel.For(minimumY, maximumY + 1, y =>
                        {
                            for (int x = minX; x <= maxX; x++)
                            {
                                Vector2 centerToCorner = new Vector2(x - offset.X, y - offset.Y);
                                centerToCorner -= position;
                                Vector2 coordinate = new Vector2(centerToCorner.X * cos - centerToCorner.Y * sin, centerToCorner.X * sin + centerToCorner.Y * cos);
                                coordinate *= scale;
                                coordinate += translate;
                                if (coordinate.X < 0f || coordinate.X >= sourceChannel.Resolution.X || coordinate.Y < 0f || coordinate.Y >= sourceChannel.Resolution.Y)
                                    continue;
                                int sampleX = Math.Max(Math.Min((int)coordinate.X, sourceChannel.Resolution.X - 1), 0);
                                int sampleY = Math.Max(Math.Min((int)coordinate.Y, sourceChannel.Resolution.Y - 1), 0);
                                float interpolatedMask = mask[sampleX, sampleY];
                                // The mask mixes the old value toward func's result, not toward
                                // the raw sample.
                                destinationChannel[x, y] = destinationChannel[x, y] * (1f - interpolatedMask) + interpolatedMask * func(destinationChannel[x, y], sourceChannel[sampleX, sampleY] * multiplier);
                            }
                        });
                    continue;
                }
                // bilinear sampling
                if (mask == null)
                    Parallel.For(minimumY, maximumY + 1, y =>
                    {
                        for (int x = minX; x <= maxX; x++)
                        {
                            Vector2 centerToCorner = new Vector2(x - offset.X, y - offset.Y);
                            centerToCorner -= position;
                            Vector2 coordinate = new Vector2(centerToCorner.X * cos - centerToCorner.Y * sin, centerToCorner.X * sin + centerToCorner.Y * cos);
                            coordinate *= scale;
                            coordinate += translate;
                            if (coordinate.X < 0f || coordinate.X >= sourceChannel.Resolution.X || coordinate.Y < 0f || coordinate.Y >= sourceChannel.Resolution.Y)
                                continue;
                            destinationChannel[x, y] = func(destinationChannel[x, y], sourceChannel.InterpolateBilinear(coordinate) * multiplier);
                        }
                    });
                else
                    Parallel.For(minimumY, maximumY + 1, y =>
                    {
                        for (int x = minX; x <= maxX; x++)
                        {
                            Vector2 centerToCorner = new Vector2(x - offset.X, y - offset.Y);
                            centerToCorner -= position;
                            Vector2 coordinate = new Vector2(centerToCorner.X * cos - centerToCorner.Y * sin, centerToCorner.X * sin + centerToCorner.Y * cos);
                            coordinate *= scale;
                            coordinate += translate;
                            if (coordinate.X < 0f || coordinate.X >= sourceChannel.Resolution.X || coordinate.Y < 0f || coordinate.Y >= sourceChannel.Resolution.Y)
                                continue;
                            float interpolatedMask = mask[0].InterpolateBilinear(coordinate);
                            // Bilinear mask weight from the mask's first channel, mixing the old
                            // value toward func's result.
                            destinationChannel[x, y] = destinationChannel[x, y] * (1f - interpolatedMask) + interpolatedMask * func(destinationChannel[x, y], sourceChannel.InterpolateBilinear(coordinate) * multiplier);
                        }
                    });
            }

            // Releases the maps created for High quality; see the BlendMode overload for which
            // maps they are.
            if (quality == TransformQuality.High)
            {
                source.Dispose();
                mask?.Dispose();
            }
        }

        /// <summary>
        /// Compares every map with the first, throwing a plain Exception on the first mismatch;
        /// with fewer than two maps nothing is checked.
        /// </summary>
        private static void CheckSameSizes(params Map[] maps)
        {
            for (var i = 1; i < maps.Length; i++)
            {
                if (!maps[i].Resolution.Equals(maps[0].Resolution))
                    throw new Exception(LookupString(16761));
            }
        }

        /// <summary>
        /// Samples CubicFilter at distance 2i/TextureSize for i = 0 to TextureSize, so index
        /// TextureSize/2 is distance 1 and index TextureSize is distance 2. The extra last slot
        /// stays 0 so ResizeAxis can read index + 1 at the far end.
        /// </summary>
        private static float[] CubicTable(float b = 0f, float c = 0.5f)
        {
            var result = new float[TextureSize + 2];
            for (var i = 0; i < TextureSize + 1; i++)
                result[i] = CubicFilter(2f * i / TextureSize, b, c);
            return result;
        }

        /// <summary>
        /// Piecewise cubic in the distance x, with one branch below 1 and another from 1 upward.
        /// Its shape is set by b and c; CubicTable only passes x from 0 to 2.
        /// </summary>
        private static float CubicFilter(float x, float b = 0f, float c = 0.5f)
        {
            if (x < 1f)
            {
                return GetSingle(44) * ((GetSingle(45) - GetSingle(46) * b - GetSingle(8) * c) * x * x * x + (GetSingle(47) + GetSingle(45) * b + GetSingle(8) * c) * x * x + (GetSingle(8) - 2f * b));
            }
            return GetSingle(44) * ((-b - GetSingle(8) * c) * x * x * x + (GetSingle(8) * b + GetSingle(48) * c) * x * x + (GetSingle(49) * b - GetSingle(50) * c) * x + (GetSingle(51) * b + GetSingle(52) * c));
        }

        /// <summary>
        /// Picks the method by channel count from the two static fields.
        /// </summary>
        public static Map Resize(Map map, Resolution resolutionNew)
        {
            if (map.NumberOfChannels == 1)
                return Resize(map, resolutionNew, _singleChannelResizeMethod);
            return Resize(map, resolutionNew, _multiChannelResizeMethod);
        }

        public static Map Resize(Map map, Resolution resolutionNew, ResizeMethod resizeMethod)
        {
            switch (resizeMethod)
            {
                case ResizeMethod.LinearFast:
                    return ResizeLinear(map, resolutionNew);
                case ResizeMethod.HighQuality:
                    return ResizeInternal(map, resolutionNew, true);
                case ResizeMethod.OverSmooth:
                    return ResizeOverSmooth(map, resolutionNew);
                default:
                    // Any unnamed ResizeMethod value throws; the message includes the value's
                    // name.
                    throw new Exception(string.Concat(LookupString(17044), resizeMethod.ToString(), LookupString(17027)));
            }
        }

        /// <summary>
        /// Bilinear resize where output (j, i) samples the source at (j·scaleX, i·scaleY), with no
        /// half-pixel shift, so output 0 lines up with source 0. Example: 100 to 50 columns gives
        /// scaleX 2, and column 10 samples source 20.
        /// </summary>
        private static Map ResizeLinear(Map map, Resolution resolutionNew)
        {
            var resized = new Map(resolutionNew, map.NumberOfChannels);
            var scaleX = (float)map.Resolution.X / (float)resolutionNew.X;
            var scaleY = (float)map.Resolution.Y / (float)resolutionNew.Y;
            for (var c = 0; c < map.NumberOfChannels; c++)
            {
                var sourceChannel = map[c];
                var destChannel = resized[c];
                Parallel.For(0, resolutionNew.Y, i =>
                {
                    for (var j = 0; j < resolutionNew.X; j++)
                    {
                        destChannel[j, i] = sourceChannel.InterpolateBilinear(new Vector2(j * scaleX, i * scaleY));
                    }
                });
            }

            return resized;
        }

        /// <summary>
        /// Resizes along X only, and writes the result transposed as (old height, newDimension). A
        /// second call therefore resizes the other axis and restores the orientation. Example:
        /// 200×100 resized to 50 returns a 100×50 map whose columns are the old rows.
        /// </summary>
        private static Map ResizeInternal(Map map, int newDimension, ResizeKernel kernel)
        {
            var scale = (float)newDimension / (float)map.Resolution.X;
            var invScale = 1f / scale;
            var result = new Map(new Resolution(map.Resolution.Y, newDimension), map.NumberOfChannels);
            for (var c = 0; c < map.NumberOfChannels; c++)
            {
                var destChannel = result[c];
                var sourceChannel = map[c];
                Parallel.For(0, result.Resolution.X, i =>
                {
                    for (var j = 0; j < result.Resolution.Y; j++)
                    {
                        // Output j samples source position j·invScale along row i. Scale is capped
                        // at 1: enlarging keeps the kernel at its native width, while shrinking
                        // widens it by 1/scale so all covered pixels are averaged.
                        destChannel[i, j] = ResizeAxis(sourceChannel, j * invScale, i, scale > 1f ? 1f : scale, kernel);
                    }
                });
            }

            return result;
        }

        /// <summary>
        /// Weighted average of row y around position input. Weights come from the kernel table
        /// indexed by distance, and the sum is divided by the total weight, so the weights need not
        /// sum to 1.
        /// </summary>
        private static float ResizeAxis(Map.Channel channel, float input, int y, float scale, ResizeKernel kernel)
        {
            var weights = kernel.weights;
            var scaleInverse = 1f / scale;

            var radius = kernel.radius;
            // Converts to kernel units. Example: scale 0.5 and radius 2 give a reach of 4 source
            // pixels, and a pixel 3 away maps to 3 · 0.25 = 0.75 of the table, which is distance
            // 1.5.
            scaleInverse *= radius;
            scale /= radius;

            // Only pixels strictly inside the reach are taken: the lower bound rounds up past
            // input − reach and the upper bound truncates input + reach.
            var minimumPixel = (int)(input - scaleInverse + 1f);
            var maximumPixel = (int)(input + scaleInverse);

            minimumPixel = Math.Max(minimumPixel, 0); // pixels are about to be thresholded into bounds - so don't contribute weights out of bounds
            maximumPixel = Math.Min(maximumPixel, channel.Resolution.X - 1);

            var accumulatedWeights = 0f;
            var reScale = scale;
            var accumulatedValues = 0f;

            if (weights != null)
                for (var j = minimumPixel; j <= maximumPixel; j++)
                {
                    // The distance is capped at the table end, and adjacent entries are blended
                    // linearly. At the cap, indexRound + 1 reads the trailing zero slot.
                    var index = Math.Min(Math.Abs(input - j) * reScale, 1f) * TextureSize;
                    var indexRound = (int)index;
                    var indexFrac = index - indexRound;
                    var weight = (weights[indexRound] * (1f - indexFrac)) + (weights[indexRound + 1] * indexFrac);
                    accumulatedWeights += weight;
                    accumulatedValues += channel[j, y] * weight;
                }
            else
                for (var j = minimumPixel; j <= maximumPixel; j++)
                {
                    // With no table, a tent falls linearly from 1 at the centre to 0 at the reach.
                    var index = Math.Abs(input - j) * reScale;
                    index = Math.Min(index, 1f);
                    var weight = 1f - index;
                    accumulatedWeights += weight;
                    accumulatedValues += channel[j, y] * weight;
                }
            return accumulatedValues / accumulatedWeights;
        }

        /// <summary>
        /// Averages each 2×2 block. The shifts floor odd sizes, so a trailing odd row or column is
        /// dropped. Example: 5×3 gives 2×1, using columns 0 to 3 and rows 0 to 1.
        /// </summary>
        private static Map HalveResolution(Map source)
        {
            Resolution cache = source.Resolution;
            cache.X = cache.X >> 1;
            cache.Y = cache.Y >> 1;
            Map reduced = new Map(cache, source.NumberOfChannels);
            for (var c = 0; c < source.NumberOfChannels; c++)
            {
                var sourceChannel = source[c];
                var destChannel = reduced[c];
                Parallel.For(0, destChannel.Resolution.Y, i =>
                {
                    int m = i << 1;
                    for (var j = 0; j < destChannel.Resolution.X; j++)
                    {
                        int n = j << 1;
                        destChannel[j, i] = 0.25f * (sourceChannel[n, m] + sourceChannel[n + 1, m] + sourceChannel[n, m + 1] + sourceChannel[n + 1, m + 1]);
                    }
                });
            }
            return reduced;
        }

        /// <summary>
        /// Averages horizontal pairs; the height is kept, and an odd last column is dropped.
        /// </summary>
        private static Map HalveWidth(Map source)
        {
            Resolution cache = source.Resolution;
            cache.X = source.Resolution.X >> 1;
            cache.Y = source.Resolution.Y;
            Map reduced = new Map(cache, source.NumberOfChannels);
            for (var c = 0; c < source.NumberOfChannels; c++)
            {
                var sourceChannel = source[c];
                var destChannel = reduced[c];
                Parallel.For(0, destChannel.Resolution.Y, i =>
                {
                    for (var j = 0; j < destChannel.Resolution.X; j++)
                    {
                        int n = j << 1;
                        destChannel[j, i] = 0.5f * (sourceChannel[n, i] + sourceChannel[n + 1, i]);
                    }
                });
            }
            return reduced;
        }

        /// <summary>
        /// Averages vertical pairs; the width is kept, and an odd last row is dropped.
        /// </summary>
        private static Map HalveHeight(Map source)
        {
            Resolution cache = source.Resolution;
            cache.X = source.Resolution.X;
            cache.Y = source.Resolution.Y >> 1;
            Map reduced = new Map(cache, source.NumberOfChannels);
            for (var c = 0; c < source.NumberOfChannels; c++)
            {
                var sourceChannel = source[c];
                var destChannel = reduced[c];
                Parallel.For(0, destChannel.Resolution.Y, i =>
                {
                    int n = i << 1;
                    for (var j = 0; j < destChannel.Resolution.X; j++)
                    {
                        destChannel[j, i] = 0.5f * (sourceChannel[j, n] + sourceChannel[j, n + 1]);
                    }
                });
            }
            return reduced;
        }

        /// <summary>
        /// Counts how many halvings leave a positive value, which is floor(log2) for inputs of 1 or
        /// more. Example: 8 gives 3 and 5 gives 2; 0 and 1 give 0.
        /// </summary>
        private static int GetApplications(int dimension)
        {
            var applications = 0;
            while ((dimension = dimension >> 1) > 0)
                applications += 1;
            return applications;
        }

        /// <summary>
        /// Signed number of doublings (positive) or halvings (negative) from source to destination.
        /// Enlarging rounds up past the target: 100 to 300 gives 2 (to 400). Shrinking rounds down:
        /// 1000 to 100 gives −3 (to 125). ResizeInternal can close the gap with a final bilinear
        /// pass.
        /// </summary>
        private static int GetResizePower(int source, int destination)
        {
            if (destination == source)
            {
                return 0;
            }
            if (destination > source)
            {
                int a = GetApplications(destination / source);
                return a + ((source << a) != destination ? 1 : 0);
            }
            return -GetApplications(source / destination);
        }

        /// <summary>
        /// Two passes of the transposing kernel resize: the first resizes X and transposes, the
        /// second resizes the former Y and transposes back. The intermediate is released.
        /// </summary>
        private static Map ResizeOverSmooth(Map map, Resolution resolutionNew)
        {
            var resizedHorizontal = ResizeInternal(map, resolutionNew.X, Mitchell);
            var resized = ResizeInternal(resizedHorizontal, resolutionNew.Y, Mitchell);
            resizedHorizontal.Dispose();
            return resized;
        }

        /// <summary>
        /// Reaches the new size with power-of-two doubling or halving. Enlarging both axes uses
        /// Refine, enlarging one axis uses the doubling helpers, and shrinking uses box halving. A
        /// final bilinear pass then hits the exact size when resizeToExact is set. The caller's map
        /// is never returned or disposed; every result is a new map.
        /// </summary>
        private static Map ResizeInternal(Map source, Resolution resolutionNew, bool resizeToExact = true)
        {
            if (resolutionNew.Equals(source.Resolution))
            {
                // Same size: returns a new Map built from the source rather than the source
                // object.
                return new Map(new[] { source });
            }

            int xPower = GetResizePower(source.Resolution.X, resolutionNew.X);
            int yPower = GetResizePower(source.Resolution.Y, resolutionNew.Y);
            Map result = source;
            Map oldResult = source;

            if (xPower > 0 && yPower > 0)
            {
                // A copy of the original size kept as the reference that later refine and
                // downscale passes compare against. It is released after the doubling steps.
                Map reference = CopyMap(source);
                int applies = Math.Min(xPower, yPower);
                for (int i = 0; i < applies; i++)
                {
                    // Only passes after the first match the reference. The first input is the
                    // caller's map, which is why it is not disposed when i is 0.
                    result = Refine(oldResult, i > 0, reference);
                    if (i != 0)
                        oldResult.Dispose();
                    oldResult = result;
                    xPower--;
                    yPower--;
                }
                // Doubles the remaining powers on whichever axis had more. Both helpers consume
                // their input, which is always a map created here.
                result = ScaleHeightByPowers(result, ref yPower, true);
                result = ScaleWidthByPowers(result, ref xPower, true);
                reference.Dispose();
            }
            else if (xPower < 0 && yPower < 0)
            {
                // Halves both axes together as many times as both allow, then halves the remaining
                // axis alone.
                int power = Math.Min(-xPower, -yPower);
                for (int i = 0; i < power; i++)
                {
                    result = HalveResolution(oldResult);
                    if (i != 0)
                        oldResult.Dispose();
                    oldResult = result;
                    xPower++;
                    yPower++;
                }
                result = ScaleWidthByPowers(result, ref xPower, true);
                result = ScaleHeightByPowers(result, ref yPower, true);
            }
            else if (xPower * yPower <= 0)
            {
                // Mixed or zero powers: the smaller power runs first without consuming, so the
                // caller's map survives. The second call then consumes that intermediate.
                if (xPower < yPower)
                {
                    result = ScaleWidthByPowers(result, ref xPower, false);
                    result = ScaleHeightByPowers(result, ref yPower, true);
                }
                else
                {
                    result = ScaleHeightByPowers(result, ref yPower, false);
                    result = ScaleWidthByPowers(result, ref xPower, true);
                }
            }

            // When no exact size is required, or it was already reached, the result is returned.
            // If no step ran, a copy is made so the caller never gets back its own map.
            if (result.Resolution.Equals(resolutionNew) || !resizeToExact)
            {
                if (ReferenceEquals(result, source))
                {
                    result = source.Copy();
                }

                return result;
            }

            // Bilinear pass to the exact target, for example 400 to 300 after rounding up. The
            // intermediate is released unless it is the caller's map.
            Map oldOldResized = result;
            result = ResizeLinear(result, resolutionNew);
            if (!ReferenceEquals(oldOldResized, source))
                oldOldResized.Dispose();

            return result;
        }

        /// <summary>
        /// Doubles or halves the width power times, counting power down to 0 through the ref
        /// parameter. Each doubled map passes through Downscale against a copy of the starting map.
        /// With consumeSource the input is disposed when a new map was made; without it, an
        /// unchanged input is wrapped in a new Map so the caller always owns the return value.
        /// </summary>
        private static Map ScaleWidthByPowers(Map source, ref int power, bool consumeSource = false)
        {
            Map? result = null;
            Map current = source;
            if (power > 0)
            {
                Map reference = CopyMap(source);
                while (power > 0)
                {
                    result = DoubleWidth(current);
                    if (!ReferenceEquals(current, source))
                        current.Dispose();
                    // Downscale consumes the doubled map and returns either that map or a filtered
                    // replacement, so nothing leaks between iterations.
                    result = Downscale(result, reference, false, true);
                    current = result;
                    power--;
                }
                reference.Dispose();
            }
            else
            {
                while (power < 0)
                {
                    result = HalveWidth(current);
                    if (!ReferenceEquals(current, source))
                        current.Dispose();
                    current = result;
                    power++;
                }
            }

            if (consumeSource)
            {
                if (result == null)
                    result = source;
                else
                    source.Dispose();
            }
            else if (result == null)
                result = new Map(new[] { source });
            return result;
        }

        /// <summary>
        /// Same contract as ScaleWidthByPowers for the height. Doubling works on a transposed copy
        /// so the width-doubling code can be reused, and the result is transposed back at the end.
        /// </summary>
        private static Map ScaleHeightByPowers(Map source, ref int power, bool consumeSource = false)
        {
            Map? result = null;
            Map? pass = null;
            Map current = source;
            if (power > 0)
            {
                // The transposed copy becomes current and is owned here, so the loop can dispose
                // each previous current.
                current = Transpose(source);
                Map reference = CopyMap(current);
                while (power > 0)
                {
                    pass = DoubleWidth(current);
                    current.Dispose();
                    pass = Downscale(pass, reference, false, true);
                    current = pass;
                    power--;
                }
                reference.Dispose();
                result = Transpose(pass!);
                pass!.Dispose();
            }
            else
            {
                while (power < 0)
                {
                    result = HalveHeight(current);
                    if (!ReferenceEquals(current, source))
                        current.Dispose();
                    current = result;
                    power++;
                }
            }

            if (consumeSource)
            {
                if (result == null)
                    result = source;
                else
                    source.Dispose();
            }
            else if (result == null)
                result = new Map(new[] { source });
            return result;
        }

        /// <summary>
        /// Doubles both axes twice, once widening the columns first and once the rows first
        /// (through transposes), and averages the two so neither direction dominates. When
        /// matchReference is set, the result is then resampled against the reference.
        /// </summary>
        private static Map Refine(Map source, bool matchReference, Map reference)
        {
            Map result = DoubleResolution(source);
            Map transposed = Transpose(source);
            Map transposedUpsampled = DoubleResolution(transposed);
            transposed.Dispose();
            Map secondPass = Transpose(transposedUpsampled);
            transposedUpsampled.Dispose();
            for (int c = 0; c < result.NumberOfChannels; c++)
            {
                var destChannel = result[c];
                var sourceChannel = secondPass[c];
                Parallel.For(0, result.Resolution.Y, i =>
                {
                    for (var j = 0; j < result.Resolution.X; j++)
                    {
                        destChannel[j, i] = (destChannel[j, i] + sourceChannel[j, i]) * 0.5f;
                    }
                });
            }
            secondPass.Dispose();

            if (matchReference)
            {
                Map matched = RatioResample(result, reference);
                result.Dispose();
                result = matched;
            }
            return result;
        }

        /// <summary>
        /// Each DoubleWidthTransposed call doubles one axis and transposes, so two calls double
        /// both axes and restore the orientation. Example: 10×6 becomes 6×20, then 20×12.
        /// </summary>
        private static Map DoubleResolution(Map source)
        {
            Map half = DoubleWidthTransposed(source);
            Map result = DoubleWidthTransposed(half);
            half.Dispose();
            return result;
        }

        /// <summary>
        /// Average of the left and right differences after the larger magnitude is capped at
        /// GetSingle(31) times the smaller. If one side is zero the other is capped to zero, so
        /// flat spots and extremes get slope 0. Example: 0, 1, 1 gives left 1 and right 0, so the
        /// slope is 0.
        /// </summary>
        private static float LimitedSlope(float previous, float current, float next)
        {
            float left = current - previous;
            float right = next - current;
            float leftSign = left <= 0f ? -1f : 1f;
            float rightSign = right <= 0f ? -1f : 1f;
            float leftMagnitude = left * leftSign;
            float rightMagnitude = right * rightSign;
            if (leftMagnitude > rightMagnitude)
            {
                leftMagnitude = Math.Min(rightMagnitude * GetSingle(31), leftMagnitude);
                left = leftMagnitude * leftSign;
            }
            else
            {
                rightMagnitude = Math.Min(leftMagnitude * GetSingle(31), rightMagnitude);
                right = rightMagnitude * rightSign;
            }
            return 0.5f * (left + right);
        }

        /// <summary>
        /// Same interpolation as DoubleWidth, but each row is written as a column of a transposed
        /// result, and the slopes are scaled by GetSingle(3) instead of GetSingle(56).
        /// </summary>
        private static Map DoubleWidthTransposed(Map source)
        {
            Map result = new Map(new Resolution(source.Resolution.Y, source.Resolution.X * 2), source.NumberOfChannels);
            for (int c = 0; c < source.NumberOfChannels; c++)
            {
                var sourceChannel = source[c];
                var destChannel = result[c];
                Parallel.For(0, sourceChannel.Resolution.Y, row =>
                {
                    // Sliding window over the row: p1 is the current pixel and p2, p3 the next
                    // two, with indices clamped at the end. The first slope uses the first pixel
                    // twice, so its left difference is zero.
                    float first = sourceChannel[0, row];
                    float p1 = sourceChannel[0, row];
                    float p2 = sourceChannel[Math.Min(1, sourceChannel.Resolution.X - 1), row];
                    float p3 = sourceChannel[Math.Min(2, sourceChannel.Resolution.X - 1), row];
                    float slopeOut = LimitedSlope(first, p1, p2);
                    for (int x = 0; x < sourceChannel.Resolution.X; x++)
                    {
                        int i = x << 1;
                        float slopeIn = slopeOut;
                        slopeOut = LimitedSlope(p1, p2, p3);
                        // When one end's slope is zero, the other end's slope is scaled by
                        // GetSingle(55).
                        if (slopeIn == 0f)
                            slopeOut *= GetSingle(55);
                        if (slopeOut == 0f)
                            slopeIn *= GetSingle(55);
                        // The midpoint between p1 and p2 is pulled by the two end slopes. It is
                        // then clamped between p1 and p2 so no value overshoots its neighbours.
                        float middle = (p1 + slopeIn * GetSingle(3) + p2 - slopeOut * GetSingle(3)) * 0.5f;
                        middle = Math.Min(middle, Math.Max(p1, p2));
                        middle = Math.Max(middle, Math.Min(p1, p2));
                        destChannel[row, i] = p1;
                        destChannel[row, i + 1] = middle;
                        // Advances the window; past the end, the last pixel repeats, so the final
                        // midpoint equals the last pixel.
                        int next = Math.Min(x + 3, sourceChannel.Resolution.X - 1);
                        p1 = p2;
                        p2 = p3;
                        p3 = sourceChannel[next, row];
                    }
                });
            }
            return result;
        }

        /// <summary>
        /// Doubles the width: every source pixel is written unchanged at 2x and followed by a
        /// slope-guided midpoint toward the next pixel at 2x + 1.
        /// </summary>
        private static Map DoubleWidth(Map source)
        {
            Map result = new Map(new Resolution(source.Resolution.X * 2, source.Resolution.Y), source.NumberOfChannels);
            for (int c = 0; c < source.NumberOfChannels; c++)
            {
                var sourceChannel = source[c];
                var destChannel = result[c];
                Parallel.For(0, sourceChannel.Resolution.Y, row =>
                {
                    float first = sourceChannel[0, row];
                    float p1 = sourceChannel[0, row];
                    float p2 = sourceChannel[Math.Min(1, sourceChannel.Resolution.X - 1), row];
                    float p3 = sourceChannel[Math.Min(2, sourceChannel.Resolution.X - 1), row];
                    float slopeOut = LimitedSlope(first, p1, p2);
                    for (int x = 0; x < sourceChannel.Resolution.X; x++)
                    {
                        int i = x << 1;
                        float slopeIn = slopeOut;
                        slopeOut = LimitedSlope(p1, p2, p3);
                        if (slopeIn == 0f)
                            slopeOut *= GetSingle(55);
                        if (slopeOut == 0f)
                            slopeIn *= GetSingle(55);
                        float middle = (p1 + slopeIn * GetSingle(56) + p2 - slopeOut * GetSingle(56)) * 0.5f;
                        middle = Math.Min(middle, Math.Max(p1, p2));
                        middle = Math.Max(middle, Math.Min(p1, p2));
                        destChannel[i, row] = p1;
                        destChannel[i + 1, row] = middle;
                        int next = Math.Min(x + 3, sourceChannel.Resolution.X - 1);
                        p1 = p2;
                        p2 = p3;
                        p3 = sourceChannel[next, row];
                    }
                });
            }
            return result;
        }

        /// <summary>
        /// Returns a new map with rows and columns swapped; source (x, row) goes to result (row,
        /// x).
        /// </summary>
        private static Map Transpose(Map source, bool dispose = false)
        {
            Map result = new Map(new Resolution(source.Resolution.Y, source.Resolution.X), source.NumberOfChannels);
            for (int c = 0; c < source.NumberOfChannels; c++)
            {
                var sourceChannel = source[c];
                var destChannel = result[c];
                Parallel.For(0, sourceChannel.Resolution.Y, row =>
                {
                    for (int x = 0; x < sourceChannel.Resolution.X; x++)
                    {
                        destChannel[row, x] = sourceChannel[x, row];
                    }
                });
            }
            if (dispose)
                result.Dispose();
            return result;
        }

        /// <summary>
        /// The row delegate is created once and reused for every channel. Parallel.For returns only
        /// after all rows finish, so advancing channelIndex between calls never changes it during a
        /// pass.
        /// </summary>
        private static Map CopyMap(Map source)
        {
            CopyState state = new CopyState();
            state.Source = source;
            state.Result = new Map(new Resolution(state.Source.Resolution.X, state.Source.Resolution.Y), state.Source.NumberOfChannels);
            for (state.channelIndex = 0; state.channelIndex < state.Source.NumberOfChannels; state.channelIndex++)
            {
                Parallel.For(0, state.Source.Resolution.Y, state.rowAction ??= new Action<int>(state.CopyRow));
            }
            return state.Result;
        }

        /// <summary>
        /// Keeps the map's size, or transposes it when isTransposed, while smoothing each row.
        /// Pixels near a non-NaN reference sample are pulled toward that sample. A factor of 2 or
        /// less needs no filtering, so the map is returned, wrapped or transposed as is.
        /// </summary>
        private static Map Downscale(Map source, Map reference, bool isTransposed, bool consumeSource = false)
        {
            // factor is how many source columns fall on one reference column.
            int factor = source.Resolution.X / reference.Resolution.X;
            if (factor <= 2)
            {
                if (!isTransposed)
                {
                    if (consumeSource)
                        return source;
                    return new Map(new[] { source });
                }
                return Transpose(source, consumeSource);
            }

            Map result = isTransposed ? new Map(new Resolution(source.Resolution.Y, source.Resolution.X), source.NumberOfChannels) : new Map(new Resolution(source.Resolution.X, source.Resolution.Y), source.NumberOfChannels);
            for (int c = 0; c < source.NumberOfChannels; c++)
            {
                var sourceChannel = source[c];
                var destChannel = result[c];
                Parallel.For(0, sourceChannel.Resolution.Y, row =>
                {
                    float anchor = 0f;
                    int remaining = GetInt32(113);
                    float p0 = sourceChannel[0, row];
                    float p1 = sourceChannel[Math.Min(1, sourceChannel.Resolution.X - 1), row];
                    float p2 = sourceChannel[Math.Min(2, sourceChannel.Resolution.X - 1), row];
                    // smoothed is the value for the current pixel p0; nextSmoothed is the [1, 2,
                    // 1]/4 blend centred on p1. Both shift one pixel per step.
                    float smoothed = GetSingle(57) * p0 + 0.25f * p1;
                    float nextSmoothed = 0.5f * p1 + 0.25f * (p0 + p2);
                    // The reference row is chosen by scaling this row's index by the height ratio.
                    int referenceRow = row * reference.Resolution.Y / source.Resolution.Y;
                    float sample = reference[Math.Min((factor >> 1) / factor, reference.Resolution.X - 1), referenceRow];
                    if (!float.IsNaN(sample))
                    {
                        anchor = sample;
                        remaining = 0;
                    }
                    for (int x = 0; x < sourceChannel.Resolution.X; x++)
                    {
                        // Reference column nearest to x, rounded to the closest multiple of
                        // factor. A non-NaN sample becomes the anchor and resets the countdown.
                        sample = reference[Math.Min((x + (factor >> 1)) / factor, reference.Resolution.X - 1), referenceRow];
                        if (!float.IsNaN(sample))
                        {
                            anchor = sample;
                            remaining = 1;
                        }
                        float value;
                        // Steps after the last anchor: at 1 the output is the average of the pixel
                        // and its smoothed value, which is (left + 6·centre + right)/8. At 0 it is
                        // the anchor itself, at −1 that average again, and beyond that the
                        // smoothed value alone.
                        if (remaining >= -1)
                        {
                            if (remaining == 0)
                                value = anchor;
                            else
                                value = (p0 + smoothed) * 0.5f;
                        }
                        else
                        {
                            value = smoothed;
                        }
                        if (isTransposed)
                            destChannel[row, x] = value;
                        else
                            destChannel[x, row] = value;
                        p0 = p1;
                        p1 = p2;
                        p2 = sourceChannel[Math.Min(x + 3, sourceChannel.Resolution.X - 1), row];
                        smoothed = nextSmoothed;
                        nextSmoothed = 0.5f * p1 + 0.25f * (p0 + p2);
                        remaining--;
                    }
                });
            }
            if (consumeSource)
                source.Dispose();
            return result;
        }

        /// <summary>
        /// Stores the integer ratio of source to reference size and runs ResampleRow once per row
        /// for each channel. The delegate is created once, and channelIndex advances only after
        /// each Parallel.For has finished.
        /// </summary>
        private static Map RatioResample(Map source, Map reference)
        {
            RatioResampleState state = new RatioResampleState();
            state.Reference = reference;
            state.Source = source;
            state.Ratio = new Resolution(state.Source.Resolution.X / state.Reference.Resolution.X, state.Source.Resolution.Y / state.Reference.Resolution.Y);
            state.Result = new Map(new Resolution(state.Source.Resolution.X, state.Source.Resolution.Y), state.Source.NumberOfChannels);
            for (state.channelIndex = 0; state.channelIndex < state.Source.NumberOfChannels; state.channelIndex++)
            {
                Parallel.For(0, state.Source.Resolution.Y, state.rowAction ??= new Action<int>(state.ResampleRow));
            }
            return state.Result;
        }

        private sealed partial class CopyState
        {
            /// <summary>
            /// Shared with CopyRow: the map being copied, the new map, the channel in progress and
            /// the cached row delegate.
            /// </summary>
            public Map Source = null!;
            public Map Result = null!;
            public int channelIndex;
            public Action<int>? rowAction;
        }

        private sealed partial class RatioResampleState
        {
            /// <summary>
            /// Shared with ResampleRow. Ratio is the integer source-to-reference size ratio on each
            /// axis, and the rest matches CopyState.
            /// </summary>
            public Resolution Ratio;
            public Map Reference = null!;
            public Map Source = null!;
            public Map Result = null!;
            public int channelIndex;
            public Action<int>? rowAction;
        }
    }
}
