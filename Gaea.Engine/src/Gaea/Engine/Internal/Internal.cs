/*
 * Static helpers for square heightmaps stored as flat float arrays, whose side is taken as the
 * square root of the length. Most of them convert the array to an ImageMagick image to divide,
 * blur, resample or write pixels, then read a single channel back. Noise comes from Wrapper.Warp,
 * erosion from MicroErosion and equalization from DSolve.Grid. The float[] methods that go through
 * an image replace the ref array with a new one on success, so callers must use the ref value
 * afterwards. Every method logs its arguments with Elog.Error on an exception and rethrows it.
 */
using ImageMagick;
using Gaea.Engine.Core.Asynchronous;
using Gaea.Engine.Core.Types;
using Gaea.Processors.Erosion;
using Gaea.Processors.Makers;
using Gaea.Processors.Utilities.Warp;
using System;
using System.Threading.Tasks;
using static Gaea.Engine.Internal.Wrapper;
using Gaea.Engine.Core;
using IMagickImage = ImageMagick.IMagickImage;
using NoiseType = Gaea.Processors.Makers.NoiseType;
using WarpNoiseType = Gaea.Processors.Utilities.Warp.NoiseType;

namespace Gaea.Engine.Internal
{
    internal static class Internal
    {
        #region Extension Methods

        // Will multithread the overload
        public static float[] Warp(this float[] source, int heightmapRes, float frequency = 0.25f,
            float zoom = 0.25f, bool repeat = true, float seed = 0f, WarpNoiseType typeA = WarpNoiseType.PerlinFBN,
            float orientation = 0f, int octaves = 12, float magnitude = 0.5f, bool directional = false,
            int passes = 1, IterativeWarpMode mode = IterativeWarpMode.Virtual, EdgeBehaviour edgeBehavior = EdgeBehaviour.Edge,
            int maskOption = 0, float[] mask = null, float maskSeed = 0f, float directionalAngle = 45f, float powerAB = 0.45f)
        {
            try
            {
                // Every parameter, including the mask seed, is forwarded in order.
                return Wrapper.Warp(source, heightmapRes, frequency, zoom, repeat, seed, typeA, orientation, octaves,
                    magnitude, directional, passes, mode, edgeBehavior, maskOption, mask, maskSeed,
                    directionalAngle, powerAB);
            }
            catch (Exception e)
            {
                // Arrays interpolate as their type name, so this line records which arguments were
                // set but not the height or mask values. The bare throw then rethrows the same
                // exception with its stack intact.
                Elog.Error($"source:{source},heightmapRes:{heightmapRes},frequency:{frequency},zoom:{zoom},repeat:{repeat},seed:{seed},typeA:{typeA},orientation:{orientation},octaves:{octaves},magnitude:{magnitude},directional:{directional},passes:{passes},mode:{mode},edgeBehavior:{edgeBehavior},maskOption:{maskOption},mask:{mask},maskSeed:{maskSeed},directionalAngle:{directionalAngle},powerAB:{powerAB}");
                throw;
            }
        }

        #endregion

        #region Overloads

        /// <summary>
        /// Makes a size × size binary mask from Perlin fBm warp noise. Both noise slots get
        /// PerlinFBN, zoom fills both zoom positions, and tiling is Repeat only when repeat is
        /// true.
        /// </summary>
        internal static float[] Warp(int size, float noiseScale, int heightmapRes, float zoom, float orientation, bool parallel, bool repeat = false, float seed = 0)
        {
            try
            {
                float[] noise = Wrapper.Warp(
                    new Vector2D(size, size), noiseScale, NoiseType.PerlinFBN, NoiseType.PerlinFBN,
                    repeat ? NoiseTiling.Repeat : NoiseTiling.None, 0.75f, seed,
                    NoiseTypeGpu.White, heightmapRes, EdgeBehaviour.Edge, 0, zoom, zoom, 0.5f);
                // The second argument falls as orientation rises: orientation 0 gives 1.0, 0.4
                // gives 0.8, and 1 gives 0.5.
                noise = Normalize(noise, 1f - 0.5f * orientation, 0.5f);
                noise = MapTo0_1(noise, size);

                // Both paths threshold at 0.5 into a 0/1 mask; parallel only chooses whether the
                // cells are visited on many threads or on one.
                if (parallel)
                {
                    Parallel.For(0, noise.Length, i =>
                    {
                        // The test is strict, so a cell at exactly 0.5 becomes 0. Each index is
                        // written by one iteration only, so the parallel loop needs no locking.
                        noise[i] = noise[i] > 0.5f ? 1f : 0f;
                    });
                }
                else
                {
                    for (int i = 0; i < noise.Length; i++)
                    {
                        noise[i] = noise[i] > 0.5f ? 1f : 0f;
                    }
                }

                return noise;
            }
            catch (Exception e)
            {
                Elog.Error($"size:{size},noiseScale:{noiseScale},heightmapRes:{heightmapRes},zoom:{zoom},orientation:{orientation},parallel:{parallel},repeat:{repeat},seed:{seed}");
                throw;
            }
        }

        #endregion

        /// <summary>
        /// Maps each value v to 1 - v in the caller's own array, so 0.2 becomes 0.8. No new array
        /// is made.
        /// </summary>
        internal static void Invert(ref float[] heightmap)
        {
            try
            {
                // A lambda cannot capture a ref parameter, so the reference is copied into a local
                // for Parallel.For to use.
                float[] values = heightmap;
                Parallel.For(0, heightmap.Length, i =>
                {
                    values[i] = 1f - values[i];
                });
            }
            catch (Exception e)
            {
                Elog.Error($"heightmap:{heightmap}");
                throw;
            }
        }

        internal static void Levels(ref float[] heightmap)
        {
            // Declared before the try so that the catch can include it in the log.
            MagickImage magickImage = null;
            try
            {
                using (magickImage = heightmap.GetMagickAlphaImage())
                {
                    // The width cancels out of the divisor. For width 1024 it is 1024/256 ×
                    // 0.1/1024 = 0.1/256 ≈ 0.00039, the same for any width, so each RGB value is
                    // in effect multiplied by 2560.
                    magickImage.Evaluate(Channels.RGB, EvaluateOperator.Divide,
                        1f * magickImage.Width / 256f * (0.1f / magickImage.Width));
                    heightmap = magickImage.GetSingleChannelArray();
                }
            }
            catch (Exception e)
            {
                Elog.Error($"heightmap:{heightmap}, magickImage:{magickImage}");
                throw;
            }
        }

        /// <summary>
        /// Applies the same width-independent divide as Levels directly to the caller's image. The
        /// ref image is never replaced or disposed here, so the caller keeps ownership.
        /// </summary>
        internal static void ApplyFade(ref MagickImage magickImage)
        {
            try
            {
                magickImage.Evaluate(Channels.RGB, EvaluateOperator.Divide,
                    1f * magickImage.Width / 256f * (0.1f / magickImage.Width));
            }
            catch (Exception e)
            {
                Elog.Error($"magickImage:{magickImage}");
                throw;
            }
        }

        /// <summary>
        /// Overload resolution picks the five-parameter image overload over the seven-parameter
        /// one, because noiseRes, an int, matches its int parameter exactly instead of converting
        /// to float. Size is 0.1, frequency is 0.5, and the integer value of NoiseType.Cells is
        /// passed as the octave count.
        /// </summary>
        internal static void ApplyVoronoiFade(ref MagickImage magickImage, int noiseRes = 256)
        {
            try
            {
                ApplyVoronoiFade(ref magickImage, 0.1f, 0.5f, (int)NoiseType.Cells, noiseRes);
            }
            catch (Exception e)
            {
                Elog.Error($"magickImage:{magickImage},noiseRes:{noiseRes}");
                throw;
            }
         }


        /// <summary>
        /// Resolves to the float[] cell-noise overload below with size 0.1 and frequency 0.5. As in
        /// the image version, the integer value of NoiseType.Cells is passed as the octave count.
        /// </summary>
        internal static void ApplyVoronoiFade(ref float[] heightmap, int noiseRes = 256)
        {
            try
            {
                ApplyVoronoiFade(ref heightmap, 0.1f, 0.5f, (int)NoiseType.Cells, noiseRes);
            }
            catch (Exception e)
            {
                Elog.Error($"magickImage:{heightmap},noiseRes:{noiseRes}");
                throw;
            }
        }

        #region Advanced Fade

        /// <summary>
        /// Blurs the heightmap by an amount that varies across it, using a cell-noise image as the
        /// map, then replaces the ref array with the result. The input must be square: a length of
        /// 262144 gives side 512, and the noise is built at that side.
        /// </summary>
        internal static void ApplyVoronoiFade(ref float[] heightmap,
            double size = 0.1f, float frequency = 0.4f,
            int octaves = 12, int noiseRes = 256)
        {
            // These locals sit outside the try so the catch can log how far the method got.
            int hRes = default;
            MagickImage magickImageNoise = default;
            int noiseWidth = default;
            MagickImage magickImage = default;
            try
            {
                // Make noise on the fly 
                hRes = (int)Math.Sqrt(heightmap.Length);
                
                magickImageNoise = GetMagickAlphaImage(Wrapper.Warp(
                    new Vector2D(hRes, hRes), NoiseType.Cells, frequency, octaves, NoiseType.PerlinFBN,
                    0, 0, NoiseTypeGpu.White, noiseRes, NoiseTiling.Repeat, FmType.StandardFm,
                    0.0f, 0.0f));

                // The largest blur is a fraction of the side, truncated: size 0.1 on a 512 side
                // gives 51 pixels, so the geometry becomes "51x51".
                noiseWidth = (int)(size * hRes);

                magickImage = GetMagickAlphaImage(heightmap);
                // With the Blur composite operator, ImageMagick blurs this image using the noise
                // image as a per-pixel blur map, and the geometry string caps the blur in each
                // direction. Samples taken beyond this image's edges are read as transparent.
                magickImage.VirtualPixelMethod = VirtualPixelMethod.Transparent;
                magickImageNoise.VirtualPixelMethod = VirtualPixelMethod.Distort;
                magickImage.Composite(magickImageNoise, CompositeOperator.Blur, $"{noiseWidth}x{noiseWidth}");
                // The noise image is released as soon as the composite is done, before the result
                // is read back.
                magickImageNoise.Dispose();
                magickImage.ColorType = ColorType.Grayscale;
                magickImage.Alpha(AlphaOption.Ignore);
                heightmap = magickImage.GetSingleChannelArray();
                magickImage.Dispose();
            }
            catch (Exception e)
            {
                Elog.Error($"minSize:{size},amplitude:{frequency},octaves:{octaves},noiseRes:{noiseRes},hRes:{hRes},magickImageNoise:{magickImageNoise},noiseWidth:{noiseWidth},magickImage:{magickImage}");
                throw;
            }
        }
        /// <summary>
        /// Follows the same steps as the float[] cell fade and also replaces the ref array. The
        /// only difference is that the first noise type given to Wrapper.Warp is PerlinFBN rather
        /// than Cells.
        /// </summary>
        internal static void ApplyPerlinFade(ref float[] heightmap,
            double size = 0.1f, float frequency = 0.4f,
            int octaves = 12, int noiseRes = 256)
        {
            int hRes = default;
            MagickImage magickImageNoise = default;
            int noiseWidth = default;
            MagickImage magickImage = default;
            try
            {
                // Make noise on the fly 
                hRes = (int)Math.Sqrt(heightmap.Length);
                
                // This passes the same GPU noise type as the cell variant.
                magickImageNoise = GetMagickAlphaImage(Wrapper.Warp(
                    new Vector2D(hRes, hRes), NoiseType.PerlinFBN, frequency, octaves, NoiseType.PerlinFBN,
                    0, 0, NoiseTypeGpu.White, noiseRes, NoiseTiling.Repeat, FmType.StandardFm,
                    0.0f, 0.0f));

                noiseWidth = (int)(size * hRes);

                magickImage = GetMagickAlphaImage(heightmap);
                magickImage.VirtualPixelMethod = VirtualPixelMethod.Transparent;
                magickImageNoise.VirtualPixelMethod = VirtualPixelMethod.Distort;
                magickImage.Composite(magickImageNoise, CompositeOperator.Blur, $"{noiseWidth}x{noiseWidth}");
                magickImageNoise.Dispose();
                magickImage.ColorType = ColorType.Grayscale;
                magickImage.Alpha(AlphaOption.Ignore);
                heightmap = magickImage.GetSingleChannelArray();
                magickImage.Dispose();
            }
            catch (Exception e)
            {
                Elog.Error($"minSize:{size},amplitude:{frequency},octaves:{octaves},noiseRes:{noiseRes},hRes:{hRes},magickImageNoise:{magickImageNoise},noiseWidth:{noiseWidth},magickImage:{magickImage}");
                throw;
            }
        }

        /// <summary>
        /// Image version of the cell fade. It changes the caller's image in place and never
        /// replaces or disposes it. The noise is built at Width × Width, so the blur map is square
        /// even if the image is not.
        /// </summary>
        internal static void ApplyVoronoiFade(ref MagickImage magickImage, double size = 0.1f, float frequency = 0.4f,
            int octaves = 12, int noiseRes = 256)
        {
            int hRes = default;
            MagickImage magickImageNoise = default;
            int noiseWidth = default;
            try
            {
                hRes = magickImage.Width;
                magickImageNoise = GetMagickAlphaImage(Wrapper.Warp(
                    new Vector2D(hRes, hRes), NoiseType.Cells, frequency, octaves, NoiseType.PerlinFBN,
                    0, 0, NoiseTypeGpu.White, noiseRes, NoiseTiling.Repeat, FmType.StandardFm,
                    0.0f, 0.0f));

                // On a 1024-wide image, size 0.1 gives a blur cap of 102 pixels.
                noiseWidth = (int) (size * hRes);

                magickImage.VirtualPixelMethod = VirtualPixelMethod.Transparent;
                magickImageNoise.VirtualPixelMethod = VirtualPixelMethod.Distort;
                magickImage.Composite(magickImageNoise, CompositeOperator.Blur, $"{noiseWidth}x{noiseWidth}");
                magickImageNoise.Dispose();
                magickImage.ColorType = ColorType.Grayscale;
                magickImage.Alpha(AlphaOption.Ignore);
            }
            catch (Exception e)
            {
                Elog.Error($"magickImage:{magickImage},minSize:{size},amplitude:{frequency},octaves:{octaves},noiseRes:{noiseRes},hRes:{hRes}");
                throw;
            }
        }

        /// <summary>
        /// Same as the overload above, except that inverseAmplitude and lacunarity go to
        /// Wrapper.Warp in the two positions the other fades fill with 0.
        /// </summary>
        internal static void ApplyVoronoiFade(ref MagickImage magickImage, double size = 0.1f, float frequency = 0.4f, int octaves = 12,
            float inverseAmplitude = 0.2f, float lacunarity = 0.035f, int noiseRes = 256)
        {
            int hRes = default;
            MagickImage magickImageNoise = default;
            int noiseWidth = default;
            try
            {
                hRes = magickImage.Width;
                magickImageNoise = GetMagickAlphaImage(Wrapper.Warp(
                    new Vector2D(hRes, hRes), NoiseType.Cells, frequency, octaves, NoiseType.PerlinFBN,
                    inverseAmplitude, lacunarity, NoiseTypeGpu.White, noiseRes, NoiseTiling.Repeat, FmType.StandardFm,
                    0.0f, 0.0f));

                noiseWidth = (int) (size * hRes);

                magickImage.VirtualPixelMethod = VirtualPixelMethod.Transparent;
                magickImageNoise.VirtualPixelMethod = VirtualPixelMethod.Distort;
                magickImage.Composite(magickImageNoise, CompositeOperator.Blur, $"{noiseWidth}x{noiseWidth}");
                magickImageNoise.Dispose();
                magickImage.ColorType = ColorType.Grayscale;
                magickImage.Alpha(AlphaOption.Ignore);
            }
            catch (Exception e)
            {
                Elog.Error($"magickImage:{magickImage},minSize:{size},amplitude:{frequency},octaves:{octaves},inverseAmplitude:{inverseAmplitude},lacunarity:{lacunarity},noiseRes:{noiseRes},hRes:{hRes},magickImageNoise:{magickImageNoise},noiseWidth:{noiseWidth}");
                throw;
            }
        }

        #endregion Advanced Fade

        #region Equalize

        /// <summary>
        /// Equalizes at a fixed 256 × 256 working size and then resamples back to the original
        /// side, so a square input keeps its length. DSolve.Grid.EqualizeNet does the equalization
        /// on a 2D grid; this method only converts and resizes around it.
        /// </summary>
        internal static void HistogramEqualize(ref float[] heightmap, int regionCount = 3, double blendMethod = 1,
            double sensitivity = 0.1f, bool referenceAmplitude = false)
        {
            int heightmapRes = default;
            float[,] heightmap2D = default;
            MagickImage magickImage = default;
            try
            {
                MagickImage sourceImage = heightmap.GetMagickAlphaImage();
                // The side is recorded before the resize so the result can be returned at the
                // caller's resolution.
                heightmapRes = sourceImage.Width;
                sourceImage.Resize(256, 256);
                heightmap2D = sourceImage.GetArray();
                sourceImage.Dispose();

                heightmap2D = DSolve.Grid.EqualizeNet(heightmap2D, regionCount,
                    blendMethod, sensitivity, referenceAmplitude);

                magickImage = SImageHelper.GetMagickImage(heightmap2D);

                // Shrinking uses Resize, while growing or keeping the same size uses
                // AdaptiveResize. A 128 side comes back down from 256 with Resize; a 256 or 1024
                // side goes through AdaptiveResize.
                if (heightmapRes < magickImage.Width)
                {
                    magickImage.Resize(heightmapRes, heightmapRes);
                }
                else
                {
                    magickImage.AdaptiveResize(heightmapRes, heightmapRes);
                }

                magickImage.ColorType = ColorType.Grayscale;
                magickImage.Alpha(AlphaOption.Ignore);
                heightmap = magickImage.GetSingleChannelArray();
                magickImage.Dispose();
            }
            catch (Exception e)
            {
                Elog.Error($"heightmap:{heightmap},regionCount:{regionCount},blendMethod:{blendMethod},sensitivity:{sensitivity},referenceAmplitude:{referenceAmplitude},heightmapRes:{heightmapRes},heightmap2D:{heightmap2D},magickImage:{magickImage}");
                throw;
            }
        }

        /// <summary>
        /// Unlike the overload above, this one equalizes at the input's own resolution and resizes
        /// the result to compute × compute. The returned array therefore has compute² elements
        /// whatever the input length: a 512-side input with compute 256 comes back with 65536
        /// values.
        /// </summary>
        internal static void HistogramEqualize(ref float[] heightmap, int compute,
            int regionCount = 3, double blendMethod = 1, double sensitivity = 0.1f, bool referenceAmplitude = false)
        {
            float[,] heightmap2D = default;
            MagickImage magickImage = default;
            try
            {
                heightmap2D = SImageHelper.GetFloat(SImageHelper.GetMagickImage(heightmap));

                heightmap2D = DSolve.Grid.EqualizeNet(heightmap2D, regionCount,
                    blendMethod, sensitivity, referenceAmplitude);

                magickImage = SImageHelper.GetMagickImage(heightmap2D);

                magickImage.Resize(compute, compute);
                magickImage.ColorType = ColorType.Grayscale;
                magickImage.Alpha(AlphaOption.Ignore);
                heightmap = magickImage.GetSingleChannelArray();
                magickImage.Dispose();
            }
            catch (Exception e)
            {
                Elog.Error($"heightmap:{heightmap},compute:{compute},regionCount:{regionCount},blendMethod:{blendMethod},sensitivity:{sensitivity},referenceAmplitude:{referenceAmplitude},heightmap2D:{heightmap2D},magickImage:{magickImage}");
                throw;
            }
        }

        #endregion

        #region Erosion
        /// <summary>
        /// Erodes at a 256 × 256 working size. MicroErosion runs its ray-casting passes and fills a
        /// mask, the mask scaled by droplets is subtracted from the heights, and the image is
        /// resized back to the original side before the ref array is replaced.
        /// </summary>
        internal static void Erode(ref float[] heightmap, int iterations = 6, float droplets = 0.005f)
        {
            MagickImage magickImage = null;
            float[] array = null;
            float[] data = null;
            int foldLength = default;
            MicroErosion microErosion = default;
            int res = default;
            int height = default;
            float[,] bufferS = default;
            float[,,] bufferCoords = default;
            float[,] mask = default;
            int l = default;
            IPixelCollection pixels = default;
            try
            {
                magickImage = heightmap.GetMagickAlphaImage();
                // The original side is kept so the result can be resized back to the caller's
                // resolution.
                foldLength = magickImage.Width;
                magickImage.FilterType = FilterType.Lagrange;
                // FilterType is set before this resize, so Lagrange is used both for this
                // downscale and for the final resize back.
                magickImage.Resize(256, 256);
                magickImage.ColorType = ColorType.Grayscale;
                magickImage.Alpha(AlphaOption.Ignore);
                
                microErosion = new MicroErosion();
                res = magickImage.Width;
                height = magickImage.Height;
                data = magickImage.GetSingleChannelArray();

                // bufferS is indexed [height, res] and bufferCoords [res, height, 6]. With the
                // square 256 image, both orders have the same extent.
                bufferS = new float[height, res];
                bufferCoords = new float[res, height, 6];

                // InitTransformation prepares bufferS before any pass. Each pass then runs
                // CastRays and then MapDownstream on the same shared buffers, so this order must
                // be kept.
                microErosion.InitTransformation(1.0f, bufferS, res, height);

                for (l = 0; l < iterations; ++l)
                {
                    microErosion.CastRays(bufferS, bufferCoords, data, res, height);
                    microErosion.MapDownstream(bufferS, bufferCoords, res, height);
                    LTime.ReportTime();
                    // Cancellation is checked after every pass. On cancel the flag is set, the
                    // image is released, and heightmap is left unchanged.
                    if (WrapperGlobals.CheckIfCanceled())
                    {
                        LTime.HasDataBeenWrittenToo = true;
                        magickImage.Dispose();
                        return;
                    }
                }

                mask = new float[res, height];

                // The mask is filled from the coordinates gathered over all passes. With zero
                // iterations the loop is skipped and it is built from the untouched buffers.
                microErosion.NormalizePressure(mask, bufferCoords, res, height);
                microErosion.UpdateReference(mask, res, height);

                // The 2D mask is flattened so it can be subtracted from data index by index, so
                // its length must equal data's.
                array = mask.TransposeAndFlip();

                // A second cancellation check happens before any height is changed and is handled
                // the same way as the one inside the loop.
                if (WrapperGlobals.CheckIfCanceled())
                {
                    LTime.HasDataBeenWrittenToo = true;
                    magickImage.Dispose();
                    return;
                }

                Parallel.For(0, data.Length, i =>
                {
                    // res is the width after the 256 resize, so res/256 is 1 for a square input
                    // and each height drops by droplets × mask. For example, droplets 0.005 and a
                    // mask value of 0.8 lower a cell by 0.004.
                    data[i] -= array[i] * (droplets * (res / 256f));
                });

                // The changed heights are written back through the pixel collection, which the
                // using block releases before the resize.
                using (pixels = magickImage.GetPixelsUnsafe())
                {
                    pixels.SetPixels(data.TransposeAndFlip());
                }

                // Resized back to the original side, for example from 256 to 1024, with the
                // Lagrange filter set earlier.
                magickImage.Resize(foldLength, foldLength);
                magickImage.ColorType = ColorType.Grayscale;
                magickImage.Alpha(AlphaOption.Ignore);
                heightmap = magickImage.GetSingleChannelArray();
                magickImage.Dispose();
            }
            catch (Exception e)
            {
                Elog.Error($"heightmap:{heightmap},iterations:{iterations},droplets:{droplets},\n magickImage:{magickImage},\n array:{array},\n foldLength:{foldLength},\n microErosion:{microErosion},\n res:{res},\n height:{height},\n bufferS:{bufferS},\n bufferCoords:{bufferCoords},\n mask:{mask},\n l:{l},\n pixels:{pixels}");
                throw;
            }
        }

        #endregion Erosion

        #region Terrace

        /// <summary>
        /// Returns a 0–1 slope mask, not a changed heightmap. Cells whose slope lies between
        /// aliasing/90 and altitude/90 get 1, cells up to intensity outside that band fade linearly
        /// to 0, and all others stay 0. The source is cloned and never written.
        /// </summary>
        internal static float[] TerraceAndScale(float[] source, float aliasing, float altitude = 90, float intensity = 0.5f)
        {
            // Declared outside the try only so that the catch can log it. It holds intensity.
            float angle = default;
            try
            {
                float upper = altitude / 90f;
                float lower = aliasing / 90f;
                angle = intensity;
                // With altitude 90, aliasing 45 and intensity 0.5, upper is 1, lower is 0.5,
                // upperFade is 1.5 and lowerFade is 0, so both fade ranges are 0.5.
                float upperFade = upper + angle;
                float lowerFade = lower - angle;
                float lowerRange = lower - lowerFade;
                float upperRange = upperFade - upper;

                int width = (int)Math.Sqrt(source.Length);
                int height = width;
                float[] heights = source.Clone() as float[];
                float[,] modHeight = new float[height, width];

                // The steps treat each axis as spanning 0 to 1, so for width 513 a step is 1/512.
                float stepx = 1 / (width - 1f);
                float stepy = 1 / (height - 1f);

                Parallel.For(0, height, y =>
                {
                    for (int x = 0; x < width; x++)
                    {
                        // At a border the neighbour is clamped to the cell itself. The difference
                        // then spans one cell but is still divided by two steps, which gives half
                        // the one-sided slope.
                        int right = x == width - 1 ? x : x + 1;
                        int left = x == 0 ? x : x - 1;
                        int down = y == height - 1 ? y : y + 1;
                        int up = y == 0 ? y : y - 1;

                        float leftHeight = heights[left + y * width] * 1f;
                        float rightHeight = heights[right + y * width] * 1f;
                        float upHeight = heights[x + up * width] * 1f;
                        float downHeight = heights[x + down * width] * 1f;

                        float dx = (rightHeight - leftHeight) / (2f * stepx);
                        float dy = (downHeight - upHeight) / (2f * stepy);
                        float gradient = (float)Math.Sqrt(dx * dx + dy * dy);
                        // g / sqrt(1 + g²) is the sine of the slope angle and always lies in [0,
                        // 1): a gradient of 1 gives about 0.707, and a flat cell gives 0.
                        float slope = (float)(gradient / Math.Sqrt(1f + gradient * gradient));

                        // Each iteration writes only column y of modHeight, so the parallel rows
                        // never share cells. Cells matched by no condition keep the array's
                        // default of 0.
                        if (slope >= lower && slope <= upper)
                        {
                            modHeight[x, y] = 1f;
                        }

                        // Fades apply only for positive intensity. At 0 both fade ranges are
                        // empty, so neither fade condition could hold.
                        if (intensity > 0f)
                        {
                            if (slope > upper && slope < upperFade)
                            {
                                // In the upper fade the value falls from 1 at upper to 0 at
                                // upperFade. With upper 0.5 and a range of 0.5, a slope of 0.7
                                // gives 1 - 0.2/0.5 = 0.6.
                                modHeight[x, y] = 1f - (slope - upper) / upperRange;
                            }

                            if (slope < lower && slope > lowerFade)
                            {
                                // In the lower fade the value rises from 0 at lowerFade to 1 at
                                // lower. With lower 0.5 and lowerFade 0, a slope of 0.25 gives
                                // 0.5.
                                modHeight[x, y] = (slope - lowerFade) / lowerRange;
                            }
                        }
                    }
                });

                return modHeight.TransposeAndFlip();
            }
            catch (Exception e)
            {
                Elog.Error($"source:{source}, aliasing:{aliasing}, altitude:{altitude}, intensity:{intensity},\n angle:{angle}");
                throw;
            }
        }

        #endregion Terrace
    }
}
