/*
 * Static helpers that reach the engine's current terrain, build settings, layers and cache through
 * EngineContext, and that move heightmap data between ImageMagick images, flat float arrays,
 * two-dimensional grids and jagged arrays. Pixel values live on two scales: ReadPixels divides by
 * Quantum.Max on the way out of an image and WritePixels multiplies by it on the way in, so
 * Resize, BlurImage and CreateImage give callers 0 to 1 values while the image holds quantum
 * values; the Raw variants skip that scaling. Flat arrays are treated as square, with a side of
 * the floored square root of their length. The properties read live engine state on every access
 * and cache nothing. Every method and property wraps its body in a try whose catch passes the
 * exception and its inputs to ExceptionLoggingUtil.Log and rethrows it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Gaea.Engine.Core;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Types;
using Gaea.Engine.Core.World;
using Gaea.Processors.Utilities.Transform;
using Gaea.Services.Renderer;
using Gaea.Utils;
using ImageMagick;
using NLog;

namespace A
{
    internal static class EngineHelpers
    {
        /// <summary>
        /// Class-scoped NLog logger; GetCurrentClassLogger names it after EngineHelpers.
        /// </summary>
        internal static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Starts a System.Timers.Timer with AutoReset on, so actionToExecute runs every interval
        /// milliseconds rather than once. The Elapsed handler runs on thread-pool threads, so the
        /// action must tolerate running off the caller's thread and, if it takes longer than the
        /// interval, overlapping with itself. A zero or negative interval makes the Timer
        /// constructor throw ArgumentException, which is logged and rethrown.
        /// </summary>
        internal static void RunPeriodically(int interval, System.Action actionToExecute)
        {
            try
            {
                // configure the timer
                var timer = new System.Timers.Timer(interval)
                {
                    AutoReset = true
                };

                // wire up the event handler
                timer.Elapsed += (sender, args) => actionToExecute();

                // start the timer
                timer.Start();
            }
            catch (System.Exception e)
            {
                // The catch records the exception with the arguments, then uses a bare throw so
                // the caller gets the original exception and stack trace; every member below
                // follows this same pattern.
                ExceptionLoggingUtil.Log(e, interval, actionToExecute);
                throw;
            }
        }

        /// <summary>
        /// Ratio of two terrain property values, each read from the current terrain's properties
        /// with a StringTable key and a ConstantTable value, converted to double, divided, then
        /// narrowed to float. The terrain and its properties are fetched once per operand. Because
        /// the division is done in double, a zero denominator gives infinity or NaN rather than an
        /// exception.
        /// </summary>
        public static float TerrainRatio
        {
            get
            {
                try
                {
                    return (float)(PropertyAccess.ToDouble(PropertyAccess.GetValue(TerrainAccess.GetProperties(EngineContext.GetTerrain()), StringTable.Get(653), ConstantTable.Double(84)))
                        / PropertyAccess.ToDouble(PropertyAccess.GetValue(TerrainAccess.GetProperties(EngineContext.GetTerrain()), StringTable.Get(666), ConstantTable.Double(92))));
                }
                catch (System.Exception e)
                {
                    ExceptionLoggingUtil.Log(e);
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns a piece of the current terrain's Guid, formatted with a format string taken from
        /// StringTable. With unbrack false the whole formatted string comes back; otherwise the
        /// text is split on '-' and the second piece is returned, so text shaped like
        /// aaaa-bbbb-cccc yields bbbb. If the formatted text has no hyphen, index 1 throws
        /// IndexOutOfRangeException, which is logged together with the formatted string and
        /// rethrown.
        /// </summary>
        internal static string GetShortId(bool unbrack = true)
        {
            // Declared before the try so the catch can log whatever values they held when the
            // failure happened, defaults included; the other members declare their logged locals
            // the same way.
            string guid = default;
            System.Guid uid = default;
            try
            {
                uid = TerrainAccess.GetGuid(EngineContext.GetTerrain());
                guid = uid.ToString(StringTable.Get(677));
                if (!unbrack) return guid;
                return guid.Split('-')[1];
            }
            catch (System.Exception e)
            {
                ExceptionLoggingUtil.Log(e, unbrack, guid, uid);
                throw;
            }
        }

        /// <summary>
        /// Width of the resolution held in the build service's settings, read anew on each access
        /// so it follows changes to those settings. Settings is passed by ref, so GetResolution
        /// works on the build service's own field rather than on a copy.
        /// </summary>
        internal static int BuildWidth
        {
            get
            {
                Gaea.Engine.Core.Types.Vector2D resolution = default;
                try
                {
                    resolution = BuildAccess.GetResolution(ref EngineContext.GetBuildService().Settings);
                    return VectorAccess.GetWidth(ref resolution);
                }
                catch (System.Exception e)
                {
                    ExceptionLoggingUtil.Log(e, resolution);
                    throw;
                }
            }
        }

        /// <summary>
        /// Tile count for the current build width: the width is mapped to a Resolution by
        /// ResolutionAccess.FromWidth and the count read from it. ResolutionTileSize and
        /// ResolutionStep derive from the same BuildWidth, so the three agree with each other as
        /// long as the build settings do not change between the calls.
        /// </summary>
        internal static int ResolutionTiles
        {
            get
            {
                Gaea.Engine.Core.World.Resolution resolution = default;
                try
                {
                    resolution = ResolutionAccess.FromWidth(BuildWidth);
                    return ResolutionAccess.GetTiles(ref resolution);
                }
                catch (System.Exception e)
                {
                    ExceptionLoggingUtil.Log(e, resolution);
                    throw;
                }
            }
        }

        /// <summary>
        /// Tile size from the same width-to-Resolution mapping that ResolutionTiles uses.
        /// </summary>
        internal static int ResolutionTileSize
        {
            get
            {
                Gaea.Engine.Core.World.Resolution resolution = default;
                try
                {
                    resolution = ResolutionAccess.FromWidth(BuildWidth);
                    return ResolutionAccess.GetTileSize(ref resolution);
                }
                catch (System.Exception e)
                {
                    ExceptionLoggingUtil.Log(e, resolution);
                    throw;
                }
            }
        }

        /// <summary>
        /// Step derived from the current build width by ResolutionAccess; IsKnownStep can test
        /// whether a step is one of the ResStep values.
        /// </summary>
        internal static int ResolutionStep
        {
            get
            {
                try
                {
                    return ResolutionAccess.GetStep(BuildWidth);
                }
                catch (System.Exception e)
                {
                    ExceptionLoggingUtil.Log(e);
                    throw;
                }
            }
        }

        /// <summary>
        /// Scale read from the current terrain's properties on each access.
        /// </summary>
        internal static float TerrainScale
        {
            get
            {
                try
                {
                    return TerrainAccess.GetScale(TerrainAccess.GetProperties(EngineContext.GetTerrain()));
                }
                catch (System.Exception e)
                {
                    ExceptionLoggingUtil.Log(e);
                    throw;
                }
            }
        }

        /// <summary>
        /// Size of the same build resolution vector whose width BuildWidth returns, as computed by
        /// VectorAccess.GetSize.
        /// </summary>
        internal static int BuildSize
        {
            get
            {
                Gaea.Engine.Core.Types.Vector2D resolution = default;
                try
                {
                    resolution = BuildAccess.GetResolution(ref EngineContext.GetBuildService().Settings);
                    return VectorAccess.GetSize(ref resolution);
                }
                catch (System.Exception e)
                {
                    ExceptionLoggingUtil.Log(e, resolution);
                    throw;
                }
            }
        }

        /// <summary>
        /// Layer manager of the current terrain; FindLayer enumerates it and ActiveLayers filters
        /// it.
        /// </summary>
        internal static Gaea.Engine.Core.Layer.LayerManager Layers
        {
            get
            {
                try
                {
                    return TerrainAccess.GetLayers(EngineContext.GetTerrain());
                }
                catch (Exception e)
                {
                    ExceptionLoggingUtil.Log(e);
                    throw;
                }
            }
        }

        /// <summary>
        /// Extension form of FindLayer so a layer id can be resolved as guid.ToLayer(); an unknown
        /// id yields LayerAccess.Empty, not null or an exception.
        /// </summary>
        internal static Gaea.Engine.Core.Layer.LayerBase ToLayer(this System.Guid guid)
        {
            try
            {
                return FindLayer(guid);
            }
            catch (System.Exception e)
            {
                ExceptionLoggingUtil.Log(e, guid);
                throw;
            }
        }

        /// <summary>
        /// Lazily filtered view of the current terrain's layers, keeping those LayerAccess.IsActive
        /// accepts. Only the query is built here and the layer manager fetched; IsActive runs when
        /// the caller enumerates the result, so any exception it throws surfaces at that point and
        /// escapes this getter's catch.
        /// </summary>
        internal static IEnumerable<LayerBase> ActiveLayers
        {
            get
            {
                try
                {
                    // The cast lets the query syntax bind to the layer manager as a sequence of
                    // LayerBase.
                    return from layer in (IEnumerable<LayerBase>)TerrainAccess.GetLayers(EngineContext.GetTerrain()) where LayerAccess.IsActive(layer) select layer;
                }
                catch (Exception e)
                {
                    ExceptionLoggingUtil.Log(e);
                    throw;
                }
            }
        }

        /// <summary>
        /// The engine's global cache, fetched from EngineContext on every access.
        /// </summary>
        internal static Gaea.Engine.Core.Cache.GlobalCache Cache
        {
            get
            {
                try
                {
                    return EngineContext.GetGlobalCache();
                }
                catch (System.Exception e)
                {
                    ExceptionLoggingUtil.Log(e);
                    throw;
                }
            }
        }

        /// <summary>
        /// The engine's build service, fetched from EngineContext on every access.
        /// </summary>
        internal static Gaea.Services.Renderer.BuildService Builder
        {
            get
            {
                try
                {
                    return EngineContext.GetBuildService();
                }
                catch (System.Exception e)
                {
                    ExceptionLoggingUtil.Log(e);
                    throw;
                }
            }
        }

        /// <summary>
        /// The engine's current terrain, fetched from EngineContext on every access.
        /// </summary>
        internal static Gaea.Engine.Core.World.Terrain CurrentTerrain
        {
            get
            {
                try
                {
                    return EngineContext.GetTerrain();
                }
                catch (System.Exception e)
                {
                    ExceptionLoggingUtil.Log(e);
                    throw;
                }
            }
        }

        /// <summary>
        /// Linear search of the current terrain's layers for the first one whose id equals uid;
        /// with duplicate ids the earliest in enumeration order wins. Returns LayerAccess.Empty
        /// when nothing matches, including when there are no layers, so callers compare against
        /// Empty rather than null. The enumerator is handled by hand with its locals outside the
        /// try, so a failure logs the layer being inspected.
        /// </summary>
        internal static LayerBase FindLayer(System.Guid uid)
        {
            System.Collections.Generic.IEnumerator<Gaea.Engine.Core.Layer.LayerBase> EnumerateLayers = default;
            Gaea.Engine.Core.Layer.LayerBase currLayer = default;
            Gaea.Engine.Core.Layer.LayerBase foundLayer = default;
            try
            {
                // find
                EnumerateLayers = Layers.GetEnumerator();
                try
                {
                    while (EnumerateLayers.MoveNext())
                    {
                        currLayer = EnumerateLayers.Current;
                        if (LayerAccess.GetId(currLayer) == uid)
                        {
                            foundLayer = currLayer;
                            return foundLayer;
                        }
                    }
                }
                finally
                {
                    // Runs on the early return from inside the loop as well as after a full scan,
                    // so the enumerator is disposed on every path.
                    if (EnumerateLayers != null)
                        EnumerateLayers.Dispose();
                }

                return LayerAccess.Empty;
            }
            catch (System.Exception e)
            {
                ExceptionLoggingUtil.Log(e, uid, EnumerateLayers, currLayer, foundLayer);
                throw;
            }
        }

        /// <summary>
        /// True only for the seven ResStep members listed, compared as ints; any other integer,
        /// including values that fall between them, gives false.
        /// </summary>
        internal static bool IsKnownStep(int resstep)
        {
            try
            {
                switch (resstep)
                {
                    case (int)ResStep.step2:
                    case (int)ResStep.step4:
                    case (int)ResStep.step8:
                    case (int)ResStep.step16:
                    case (int)ResStep.step32:
                    case (int)ResStep.step64:
                    case (int)ResStep.step128:
                        return true;
                    default:
                        return false;
                }
            }
            catch (System.Exception e)
            {
                ExceptionLoggingUtil.Log(e, resstep);
                throw;
            }
        }

        /// <summary>
        /// Copies a heightmap image into a grid indexed [x, y], x the column and y the row, holding
        /// raw quantum values with no scaling to 0 to 1. The passed image itself is switched to
        /// grayscale with alpha off before the read, so the caller's image keeps that conversion.
        /// </summary>
        internal static float[,] ToHeightArray(ImageMagick.MagickImage heightmap)
        {
            try
            {
                float[,] pixels = new float[heightmap.Width, heightmap.Height];
                // The conversion comes before the read so the read sees grayscale pixel data; the
                // index below takes one value per pixel.
                heightmap.ColorType = ImageMagick.ColorType.Grayscale;
                heightmap.Alpha(ImageMagick.AlphaOption.Off);
                var centerPixels = ReadRawPixels(heightmap);
                // Rows run in parallel; iteration i writes only cells whose second index is i, so
                // no two iterations write the same cell.
                System.Threading.Tasks.Parallel.For(0, heightmap.Height, Configuration.CreateParallelOptions(8),
                    (i) =>
                    {
                        for (var ii = 0; ii < heightmap.Width; ii++)
                        {
                            // The source index is the row times the image width plus the column,
                            // which is the usual row-major offset.
                            pixels[ii, i] = centerPixels[i * heightmap.Width + ii];
                        }
                    });
                return pixels;
            }
            catch (System.Exception e)
            {
                ExceptionLoggingUtil.Log(e, heightmap);
                throw;
            }
        }

        /// <summary>
        /// Thin wrapper over HeightmapBlur.Apply with edge handling defaulting to Mirror; the
        /// inputs are logged if the blur throws.
        /// </summary>
        internal static float[] BlurHeights(float[] a, float blur, EdgeBehaviour edgeBehaviour = EdgeBehaviour.Mirror)
        {
            try
            {
                return HeightmapBlur.Apply(a, blur, edgeBehaviour);
            }
            catch (System.Exception e)
            {
                ExceptionLoggingUtil.Log(e, a, blur, edgeBehaviour);
                throw;
            }
        }

        /// <summary>
        /// Blurs an image in place: the image is switched to grayscale without alpha, its pixels
        /// read as 0 to 1 values, blurred, and written back at quantum scale. The ref parameter is
        /// never reassigned; the caller's image object itself is modified.
        /// </summary>
        internal static void BlurImage(ref ImageMagick.MagickImage a, float blur, EdgeBehaviour edgeBehaviour = EdgeBehaviour.Mirror)
        {
            float[] b = default;
            try
            {
                a.ColorType = ImageMagick.ColorType.Grayscale;
                a.Alpha(ImageMagick.AlphaOption.Off);

                // ReadPixels normalizes and WritePixels denormalizes, so the blur works on 0 to 1
                // heights while the image keeps its quantum range.
                b = ReadPixels(a);
                b = HeightmapBlur.Apply(b, blur, edgeBehaviour);
                WritePixels(a, b);
            }
            catch (System.Exception e)
            {
                ExceptionLoggingUtil.Log(e, a, blur, edgeBehaviour, b);
                throw;
            }
        }

        /// <summary>
        /// Raw variant: blurs the pixel values as stored, at quantum scale and with no color type
        /// or alpha change, so every channel value the image carries is part of the array handed to
        /// the blur.
        /// </summary>
        internal static void BlurImage(ref ImageMagick.IMagickImage a, float blur,
            EdgeBehaviour edgeBehaviour = EdgeBehaviour.Mirror)
        {
            float[] b = default;
            try
            {
                b = ReadRawPixels(a);
                b = HeightmapBlur.Apply(b, blur, edgeBehaviour);
                WriteRawPixels(a, b);
            }
            catch (System.Exception e)
            {
                ExceptionLoggingUtil.Log(e, a, blur, edgeBehaviour, b);
                throw;
            }
        }

        /// <summary>
        /// Builds a Heightfield from every channel value of the image, scaled to 0 to 1 by
        /// Normalize. Unlike ToHeightArray it does not convert the image to grayscale first.
        /// </summary>
        internal static Gaea.Engine.Core.Cache.Heightfield ToHeightfield(ImageMagick.MagickImage magick)
        {
            ImageMagick.IPixelCollection collec = default;
            Gaea.Engine.Core.Cache.Heightfield theReturn = default;
            try
            {
                collec = magick.GetPixelsUnsafe();
                try
                {
                    // Normalize works on a clone of the extracted array, so disposing the pixel
                    // collection right after does not touch the data passed to the factory.
                    theReturn = HeightfieldFactory.Create(Normalize(collec.ToArray()));
                }
                finally
                {
                    if (collec != null)
                        ((System.IDisposable)collec).Dispose();
                }

                return theReturn;
            }
            catch (System.Exception e)
            {
                ExceptionLoggingUtil.Log(e, magick, collec, theReturn);
                throw;
            }
        }

        /// <summary>
        /// Returns a copy of input with each element multiplied by the reciprocal of Quantum.Max,
        /// taking quantum pixel values to the 0 to 1 range; input itself is not modified. The array
        /// is cut into one chunk per processor, each a whole number of SIMD vectors, and one extra
        /// parallel iteration finishes the leftover tail element by element.
        /// </summary>
        internal static float[] Normalize(float[] input)
        {
            int processorCount = default;
            try
            {
                var data = input.Clone() as float[];
                var length = data.Length;
                var vectorSize = System.Numerics.Vector<float>.Count;
                // Reciprocal computed once so each element costs a multiply instead of a divide.
                var factor = 1 / Quantum.Max;

                processorCount = Environment.ProcessorCount;
                var chunkCount = processorCount;
                // Chunk size is rounded down to a multiple of the vector width so every
                // Vector<float> load stays inside its chunk. Example: 100 elements, 8 processors,
                // 8 lanes: 100 / 8 = 12, rounded down to 8, so the chunks cover indexes 0 to 63
                // and the tail iteration handles 64 to 99. With fewer elements than processors
                // times lanes the chunk size is 0 and the tail covers everything; an empty array
                // returns an empty copy.
                var chunkSize = length / chunkCount;
                chunkSize /= vectorSize;
                chunkSize *= vectorSize;
                // chunkCount + 1 iterations: indexes below chunkCount are the vector chunks and
                // the last one is the scalar tail. Chunks and tail cover disjoint index ranges, so
                // the parallel writes never touch the same element.
                System.Threading.Tasks.Parallel.For(0, chunkCount + 1, Configuration.CreateParallelOptions(16),
                    (i) =>
                    {
                        if (i < chunkCount)
                        {
                            var index2 = i * chunkSize;
                            var k = 0;
                            while (k < chunkSize)
                            {
                                // Loads vectorSize consecutive elements starting at index2 + k,
                                // scales them in one operation and stores them back in place.
                                var x = new System.Numerics.Vector<float>(data, index2 + k);
                                x = System.Numerics.Vector.Multiply(x, factor);
                                x.CopyTo(data, index2 + k);

                                k += vectorSize;
                            }
                        }
                        else
                        {
                            // The tail starts at chunkCount * chunkSize, the first index no chunk
                            // covers, and runs to the end of the array.
                            for (var i2 = chunkCount * chunkSize; i2 < length; i2++)
                            {
                                data[i2] *= factor;
                            }
                        }
                    });
                return data;
            }
            catch (System.Exception e)
            {
                ExceptionLoggingUtil.Log(e, input, processorCount);
                throw;
            }
        }

        /// <summary>
        /// Same computation as the non-ref overload, returning a new scaled array; input is passed
        /// by ref but never reassigned, so the caller's array is unchanged. This version runs
        /// Parallel.For with default options instead of Configuration.CreateParallelOptions.
        /// </summary>
        internal static float[] Normalize(ref float[] input)
        {
            int processorCount = default;
            try
            {
                var data = input.Clone() as float[];
                var length = data.Length;
                var vectorSize = System.Numerics.Vector<float>.Count;
                var factor = 1 / Quantum.Max;

                processorCount = Environment.ProcessorCount;
                var chunkCount = processorCount;
                var chunkSize = length / chunkCount;
                chunkSize /= vectorSize;
                chunkSize *= vectorSize;
                System.Threading.Tasks.Parallel.For(0, chunkCount + 1,
                    i =>
                    {
                        if (i < chunkCount)
                        {
                            var index2 = i * chunkSize;
                            var k = 0;
                            while (k < chunkSize)
                            {
                                var x = new System.Numerics.Vector<float>(data, index2 + k);
                                x = System.Numerics.Vector.Multiply(x, factor);
                                x.CopyTo(data, index2 + k);
                                k += vectorSize;
                            }
                        }
                        else
                        {
                            for (var i2 = chunkCount * chunkSize; i2 < length; i2++)
                            {
                                data[i2] *= factor;
                            }
                        }
                    });

                return data;
            }
            catch (System.Exception e)
            {
                ExceptionLoggingUtil.Log(e, input, processorCount);
                throw;
            }
        }

        /// <summary>
        /// Inverse of Normalize: returns a copy of input with each element multiplied by
        /// Quantum.Max, taking 0 to 1 values back to quantum range, using the same per-processor
        /// vector chunks and scalar tail. A round trip through Normalize and Denormalize gives back
        /// the original values up to float rounding.
        /// </summary>
        internal static float[] Denormalize(float[] input)
        {
            int processorCount = default;
            try
            {
                var data = input.Clone() as float[];
                var length = data.Length;
                var vectorSize = System.Numerics.Vector<float>.Count;
                var factor = Quantum.Max;
                processorCount = Environment.ProcessorCount;
                var chunkCount = processorCount;
                var chunkSize = length / chunkCount;
                chunkSize /= vectorSize;
                chunkSize *= vectorSize;

                System.Threading.Tasks.Parallel.For(0, chunkCount + 1, Configuration.CreateParallelOptions(32),
                    (i) =>
                    {
                        if (i < chunkCount)
                        {
                            var index2 = i * chunkSize;
                            var k = 0;
                            while (k < chunkSize)
                            {
                                var x = new System.Numerics.Vector<float>(data, index2 + k);
                                x = System.Numerics.Vector.Multiply(x, factor);
                                x.CopyTo(data, index2 + k);
                                k += vectorSize;
                            }
                        }
                        else
                        {
                            for (var i2 = chunkCount * chunkSize; i2 < length; i2++)
                            {
                                data[i2] *= factor;
                            }
                        }
                    });
                return data;
            }
            catch (System.Exception e)
            {
                ExceptionLoggingUtil.Log(e, input, processorCount);
                throw;
            }
        }

        /// <summary>
        /// Same as the non-ref Denormalize, returning a new array; WritePixels calls this overload,
        /// and since input is never reassigned the caller's 0 to 1 data stays unscaled.
        /// </summary>
        internal static float[] Denormalize(ref float[] input)
        {
            int processorCount = default;
            try
            {
                var data = input.Clone() as float[];
                var length = data.Length;
                var vectorSize = System.Numerics.Vector<float>.Count;
                var factor = Quantum.Max;

                processorCount = Environment.ProcessorCount;
                var chunkCount = processorCount;
                var chunkSize = length / chunkCount;
                chunkSize /= vectorSize;
                chunkSize *= vectorSize;
                System.Threading.Tasks.Parallel.For(0, chunkCount + 1, Configuration.CreateParallelOptions(0x20),
                    (i) =>
                    {
                        if (i < chunkCount)
                        {
                            var index2 = i * chunkSize;
                            var k = 0;
                            while (k < chunkSize)
                            {
                                var x = new System.Numerics.Vector<float>(data, index2 + k);
                                x = System.Numerics.Vector.Multiply(x, factor);
                                x.CopyTo(data, index2 + k);
                                k += vectorSize;
                            }
                        }
                        else
                        {
                            for (var i2 = chunkCount * chunkSize; i2 < length; i2++)
                            {
                                data[i2] *= factor;
                            }
                        }
                    });
                return data;
            }
            catch (System.Exception e)
            {
                ExceptionLoggingUtil.Log(e, input, processorCount);
                throw;
            }
        }

        /// <summary>
        /// Returns a copy of input with each element divided by Quantum.Max. Columns, meaning
        /// indexes of the second dimension, are handled one after another, each with a parallel
        /// loop over the first dimension.
        /// </summary>
        internal static float[,] NormalizeGrid(float[,] input)
        {
            System.Action<int> normalizeColumn = default;
            int column = default;
            try
            {
                var grid = input.Clone() as float[,];
                column = 0;
                // The lambda captures the column variable itself, not its value. This works
                // because Parallel.For blocks until all its iterations finish, so column only
                // advances when no iteration of the current pass still reads it; running the
                // passes concurrently would let iterations see a later column.
                normalizeColumn = (i) => { grid[i, column] /= Quantum.Max; };
                while (column < grid.GetLength(1))
                {
                    System.Threading.Tasks.Parallel.For(0, grid.GetLength(0), Configuration.CreateParallelOptions(0x20), normalizeColumn);

                    column++;
                }

                return grid;
            }
            catch (System.Exception e)
            {
                ExceptionLoggingUtil.Log(e, input, normalizeColumn, column);
                throw;
            }
        }

        /// <summary>
        /// Returns a copy of input with each element multiplied by Quantum.Max, the inverse of
        /// NormalizeGrid. The parallel loop runs over the second dimension and each iteration walks
        /// the whole first dimension, writing only cells [*, i] for its own i, so iterations never
        /// share cells.
        /// </summary>
        internal static float[,] DenormalizeGrid(float[,] input)
        {
            try
            {
                var grid = input.Clone() as float[,];
                System.Threading.Tasks.Parallel.For(0, grid.GetLength(1), Configuration.CreateParallelOptions(0x20),
                    (i) =>
                    {
                        for (var j = 0; j < grid.GetLength(0); j++)
                        {
                            grid[j, i] *= Quantum.Max;
                        }
                    });
                return grid;
            }
            catch (System.Exception e)
            {
                ExceptionLoggingUtil.Log(e, input);
                throw;
            }
        }

        /// <summary>
        /// Copies a grid into a new flat array in row-major order with the first index as column:
        /// for a square grid of side n, element [x, y] lands at y * n + x, the inverse of ToGrid.
        /// Example: n = 4, grid[1, 2] goes to index 9.
        /// </summary>
        internal static float[] Flatten(float[,] a)
        {
            try
            {
                var grid = a;
                var flat = ArrayAllocator.Create((grid.GetUpperBound(0) + 1) * (grid.GetUpperBound(1) + 1));
                var rowLength = grid.GetUpperBound(0) + 1;
                System.Threading.Tasks.Parallel.For(0, rowLength, Configuration.CreateParallelOptions(32),
                    (y) =>
                    {
                        for (var x = 0; x < grid.GetLength(1); x++)
                        {
                            flat[y * rowLength + x] = grid[x, y];
                        }
                    });
                return flat;
            }
            catch (System.Exception e)
            {
                ExceptionLoggingUtil.Log(e, a);
                throw;
            }
        }

        /// <summary>
        /// Same layout as Flatten, dividing each value by Quantum.Max while copying, so one pass
        /// both flattens and scales quantum values to 0 to 1; the input grid is not modified.
        /// </summary>
        internal static float[] FlattenNormalized(float[,] a)
        {
            try
            {
                var grid = a;
                var flat = ArrayAllocator.Create((grid.GetUpperBound(0) + 1) * (grid.GetUpperBound(1) + 1));
                var rowLength = grid.GetUpperBound(0) + 1;
                System.Threading.Tasks.Parallel.For(0, rowLength, Configuration.CreateParallelOptions(0x20),
                    (y) =>
                    {
                        for (var x = 0; x < grid.GetLength(1); x++)
                        {
                            flat[y * rowLength + x] = grid[x, y] / Quantum.Max;
                        }
                    });
                return flat;
            }
            catch (System.Exception e)
            {
                ExceptionLoggingUtil.Log(e, a);
                throw;
            }
        }

        /// <summary>
        /// Reshapes a flat row-major array into a square grid indexed [x, y]. The side is the
        /// floored square root of the length: 16 elements give 4 by 4, and 20 elements also give 4
        /// by 4 with elements 16 to 19 left out. An empty array gives an empty grid.
        /// </summary>
        internal static float[,] ToGrid(float[] a)
        {
            try
            {
                var flat = a;
                var size = (int)(System.Math.Sqrt(flat.Length));
                var grid = new float[size, size];

                System.Threading.Tasks.Parallel.For(0, size, Configuration.CreateParallelOptions(0x20),
                    (y) =>
                    {
                        for (var x = 0; x < size; x++)
                        {
                            grid[x, y] = flat[y * size + x];
                        }
                    });
                return grid;
            }
            catch (System.Exception e)
            {
                ExceptionLoggingUtil.Log(e, a);
                throw;
            }
        }

        /// <summary>
        /// Reshapes a flat array into size rows of size values, size being the floored square root
        /// of the length; row y holds elements y * size through y * size + size - 1.
        /// </summary>
        internal static float[][] ToJagged(float[] a)
        {
            int row = default;
            try
            {
                var flat = a;
                var size = (int)(System.Math.Sqrt(flat.Length));
                var jagged = ArrayAllocator.CreateJagged(size);

                // Rows are allocated before the parallel fill so each parallel iteration only
                // writes into its own, already existing row.
                for (row = 0; row < size; row++)
                {
                    jagged[row] = ArrayAllocator.Create(size);
                }

                System.Threading.Tasks.Parallel.For(0, size, Configuration.CreateParallelOptions(0x20),
                    (y) =>
                    {
                        for (var x = 0; x < size; x++)
                        {
                            jagged[y][x] = flat[y * size + x];
                        }
                    });

                return jagged;
            }
            catch (System.Exception e)
            {
                ExceptionLoggingUtil.Log(e, a, row);
                throw;
            }
        }

        /// <summary>
        /// Flattens a square jagged array into row-major order. The side is the number of rows and
        /// is used as the row length as well, so with n rows only the first n values of each row
        /// are read, and a row shorter than n throws IndexOutOfRangeException.
        /// </summary>
        internal static float[] FromJagged(float[][] a)
        {
            try
            {
                var jagged = a;
                var flat = ArrayAllocator.Create(jagged.Length * jagged.Length);
                System.Threading.Tasks.Parallel.For(0, jagged.Length, Configuration.CreateParallelOptions(32),
                    (y) =>
                    {
                        for (var x = 0; x < jagged.Length; x++)
                        {
                            flat[y * jagged.Length + x] = jagged[y][x];
                        }
                    });
                return flat;
            }
            catch (System.Exception e)
            {
                ExceptionLoggingUtil.Log(e, a);
                throw;
            }
        }

        #region resolution

        /// <summary>
        /// Resamples a heightmap of 0 to 1 values to the width and height in resolution by way of a
        /// temporary ImageMagick image, then replaces the caller's array reference with the
        /// resampled data. The temporary image is square, its side the floored square root of the
        /// input length.
        /// </summary>
        internal static void Resize(ref float[] heightmapdata, Gaea.Engine.Core.Types.Vector2D resolution)
        {
            ImageMagick.MagickImage heightmapMagick = default;
            try
            {
                // CreateImage scales the values up to quantum range and ReadPixels scales them
                // back down, so the caller sees 0 to 1 values before and after.
                heightmapMagick = CreateImage(heightmapdata);
                try
                {
                    heightmapMagick.Resize(VectorAccess.GetWidth(ref resolution), VectorAccess.GetHeight(ref resolution));
                    heightmapdata = ReadPixels(heightmapMagick);
                }
                finally
                {
                    // The temporary image is disposed whether or not the resize and read succeed;
                    // by then the new pixel data has been copied into a managed array.
                    if (heightmapMagick != null)
                        ((System.IDisposable)heightmapMagick).Dispose();
                }
            }
            catch (System.Exception e)
            {
                ExceptionLoggingUtil.Log(e, heightmapdata, resolution, heightmapMagick);
                throw;
            }
        }

        /// <summary>
        /// Same as the Vector2D overload, with one side length used as both target width and
        /// height.
        /// </summary>
        internal static void Resize(ref float[] heightmapdata, int resolution)
        {
            MagickImage heightmapMagick = default;
            try
            {
                heightmapMagick = CreateImage(heightmapdata);
                try
                {
                    heightmapMagick.Resize(resolution, resolution);
                    heightmapdata = ReadPixels(heightmapMagick);
                }
                finally
                {
                    if (heightmapMagick != null)
                        ((System.IDisposable)heightmapMagick).Dispose();
                }
            }
            catch (System.Exception e)
            {
                ExceptionLoggingUtil.Log(e, heightmapdata, resolution, heightmapMagick);
                throw;
            }
        }

        /// <summary>
        /// Non-mutating form of Resize: the resampled pixels come back as a new array and the
        /// caller's array is unchanged, since CreateImage writes a scaled copy of it.
        /// </summary>
        internal static float[] Resized(float[] heightmapdata, int resolution)
        {
            float[] theReturn = default;
            MagickImage heightmapMagick = default;
            try
            {
                heightmapMagick = CreateImage(heightmapdata);
                try
                {
                    heightmapMagick.Resize(resolution, resolution);
                    theReturn = ReadPixels(heightmapMagick);
                }
                finally
                {
                    if (heightmapMagick != null)
                        ((System.IDisposable)heightmapMagick).Dispose();
                }
                return theReturn;
            }
            catch (System.Exception e)
            {
                ExceptionLoggingUtil.Log(e, heightmapdata, resolution, theReturn, heightmapMagick);
                throw;
            }
        }
        #endregion resolution

        #region image
        /// <summary>
        /// Builds an image from a grid whose first index is the row and second the column, storing
        /// pixel data with the two axes swapped. Values are laid out as data[j * Height + i] and
        /// written as-is, without scaling. Example for a 3 by 3 grid: grid[0, 2] goes to index 6
        /// here, but to index 2 in GridToImage.
        /// </summary>
        internal static ImageMagick.MagickImage GridToImageTransposed(float[,] args)
        {
            ImageMagick.IPixelCollection collec = default;
            try
            {
                var grid = args;
                // MagickImage takes width then height, so the second dimension sets the width and
                // the first sets the height.
                var image = new ImageMagick.MagickImage(ImageMagick.MagickColors.Black, grid.GetUpperBound(1) + 1, grid.GetUpperBound(0) + 1)
                {
                    ColorSpace = ImageMagick.ColorSpace.Transparent,
                    ColorType = ImageMagick.ColorType.TrueColor,
                };

                var data = ArrayAllocator.Create(image.Height * image.Width);

                System.Threading.Tasks.Parallel.For(0, image.Height, Configuration.CreateParallelOptions(8),
                    (i) =>
                    {
                        for (var j = 0; j < image.Width; j++)
                        {
                            data[j * image.Height + i] = grid[i, j];
                        }
                    });

                image.Alpha(ImageMagick.AlphaOption.Activate);

                collec = image.GetPixelsUnsafe();
                try
                {
                    collec.SetPixels(data);
                }
                finally
                {
                    if (collec != null)
                        ((System.IDisposable)collec).Dispose();
                }

                // The caller owns the returned image and must dispose it; only the pixel
                // collection is disposed here.
                return image;
            }
            catch (System.Exception e)
            {
                ExceptionLoggingUtil.Log(e, args, collec);
                throw;
            }
        }

        /// <summary>
        /// Same as GridToImageTransposed except values keep their orientation: grid[i, j] becomes
        /// the pixel at row i, column j, still written without scaling.
        /// </summary>
        internal static ImageMagick.MagickImage GridToImage(float[,] args)
        {
            ImageMagick.IPixelCollection collec = default;
            try
            {
                var grid = args;
                var image = new ImageMagick.MagickImage(ImageMagick.MagickColors.Black, grid.GetUpperBound(1) + 1, grid.GetUpperBound(0) + 1)
                {
                    ColorSpace = ImageMagick.ColorSpace.Transparent,
                    ColorType = ImageMagick.ColorType.TrueColor,
                };

                var data = ArrayAllocator.Create(image.Height * image.Width);

                System.Threading.Tasks.Parallel.For(0, image.Height, Configuration.CreateParallelOptions(8),
                    (i) =>
                    {
                        for (var j = 0; j < image.Width; j++)
                        {
                            // Values are written at i * width + j, the row-major offset.
                            data[i * image.Width + j] = grid[i, j];
                        }
                    });

                image.Alpha(ImageMagick.AlphaOption.Activate);

                collec = image.GetPixelsUnsafe();
                try
                {
                    collec.SetPixels(data);
                }
                finally
                {
                    if (collec != null)
                        ((System.IDisposable)collec).Dispose();
                }

                return image;
            }
            catch (System.Exception e)
            {
                ExceptionLoggingUtil.Log(e, args, collec);
                throw;
            }
        }

        /// <summary>
        /// Creates a square grayscale image without alpha, side the floored square root of the
        /// length, and writes the values scaled from 0 to 1 up to quantum range. Example: 65536
        /// values give a 256 by 256 image. The input array is not changed; the caller owns the
        /// returned image.
        /// </summary>
        internal static ImageMagick.MagickImage CreateImage(float[] pixels)
        {
            try
            {
                MagickImage image = new MagickImage(MagickColors.Black, (int)System.Math.Sqrt(pixels.Length), (int)System.Math.Sqrt(pixels.Length))
                {
                    ColorType = ImageMagick.ColorType.Grayscale
                };

                image.Alpha(ImageMagick.AlphaOption.Off);
                WritePixels(image, pixels);
                return image;
            }
            catch (System.Exception e)
            {
                ExceptionLoggingUtil.Log(e, pixels);
                throw;
            }
        }

        /// <summary>
        /// Counterpart of CreateImage for values already at quantum scale: true color with alpha
        /// on, values written unscaled. The side is still the floored square root of the whole
        /// length, not of the length divided by channels.
        /// </summary>
        internal static ImageMagick.MagickImage CreateRawImage(float[] pixels)
        {
            try
            {
                MagickImage image = new MagickImage(MagickColors.Black, (int)System.Math.Sqrt(pixels.Length), (int)System.Math.Sqrt(pixels.Length))
                {
                    ColorType = ImageMagick.ColorType.TrueColor
                };

                image.Alpha(ImageMagick.AlphaOption.Activate);
                WriteRawPixels(image, pixels);
                return image;
            }
            catch (System.Exception e)
            {
                ExceptionLoggingUtil.Log(e, pixels);
                throw;
            }
        }

        /// <summary>
        /// Same as the non-ref CreateImage; pixels is never reassigned.
        /// </summary>
        internal static ImageMagick.MagickImage CreateImage(ref float[] pixels)
        {
            try
            {
                MagickImage image = new MagickImage(MagickColors.Black, (int)System.Math.Sqrt(pixels.Length), (int)System.Math.Sqrt(pixels.Length))
                {
                    ColorType = ImageMagick.ColorType.Grayscale
                };

                image.Alpha(ImageMagick.AlphaOption.Off);
                WritePixels(image, pixels);
                return image;
            }
            catch (System.Exception e)
            {
                ExceptionLoggingUtil.Log(e, pixels);
                throw;
            }
        }

        /// <summary>
        /// Creates a square image for interleaved four-channel data: the side is the floored square
        /// root of a quarter of the length, so 64 floats give 4 by 4. Alpha is switched on before
        /// writing, and WritePixels scales the 0 to 1 channel values up to quantum range.
        /// </summary>
        internal static MagickImage CreateRgbaImage(float[] pixels)
        {
            int squareResolution = default;
            try
            {
                // Dividing by 4.0 keeps the division in floating point before the square root; the
                // int cast then floors the result.
                squareResolution = (int)System.Math.Sqrt(pixels.Length / 4.0);
                MagickImage image = new MagickImage(MagickColors.Black, squareResolution, squareResolution);

                image.Alpha(ImageMagick.AlphaOption.Activate);
                WritePixels(image, pixels);
                return image;
            }
            catch (System.Exception e)
            {
                ExceptionLoggingUtil.Log(e, pixels, squareResolution);
                throw;
            }
        }

        /// <summary>
        /// Same as the non-ref CreateRgbaImage; pixels is never reassigned.
        /// </summary>
        internal static ImageMagick.MagickImage CreateRgbaImage(ref float[] pixels)
        {
            int squareResolution = default;
            try
            {
                squareResolution = (int)System.Math.Sqrt(pixels.Length / 4.0);
                MagickImage image = new MagickImage(MagickColors.Black, squareResolution, squareResolution);
                image.Alpha(ImageMagick.AlphaOption.Activate);
                WritePixels(image, pixels);
                return image;
            }
            catch (System.Exception e)
            {
                ExceptionLoggingUtil.Log(e, pixels, squareResolution);
                throw;
            }
        }

        /// <summary>
        /// Extension that copies every channel value of the image into a new array scaled to 0 to 1
        /// by Normalize; it and WritePixels are how the helpers above move between images and
        /// normalized data.
        /// </summary>
        internal static float[] ReadPixels(this ImageMagick.IMagickImage a)
        {
            ImageMagick.IPixelCollection collec = default;
            float[] theReturn = default;
            try
            {
                collec = a.GetPixelsUnsafe();
                try
                {
                    theReturn = Normalize(collec.ToArray());
                }
                finally
                {
                    // Disposed in finally so the pixel collection is released even if
                    // normalization throws.
                    if (collec != null)
                        ((System.IDisposable)collec).Dispose();
                }
                return theReturn;
            }
            catch (System.Exception e)
            {
                ExceptionLoggingUtil.Log(e, a, collec, theReturn);
                throw;
            }
        }

        /// <summary>
        /// Like ReadPixels but returns the values at quantum scale, unchanged.
        /// </summary>
        internal static float[] ReadRawPixels(this ImageMagick.IMagickImage a)
        {
            ImageMagick.IPixelCollection collec = default;
            float[] theReturn = default;
            try
            {
                collec = a.GetPixelsUnsafe();
                try
                {
                    theReturn = collec.ToArray();
                }
                finally
                {
                    if (collec != null)
                        ((System.IDisposable)collec).Dispose();
                }

                return theReturn;
            }
            catch (System.Exception e)
            {
                ExceptionLoggingUtil.Log(e, a, collec, theReturn);
                throw;
            }
        }

        /// <summary>
        /// Extension that writes 0 to 1 values into the image at quantum scale. Denormalize works
        /// on a copy, so the caller's array keeps its 0 to 1 values after the call.
        /// </summary>
        internal static void WritePixels(this ImageMagick.IMagickImage localImage, float[] pixels)
        {
            ImageMagick.IPixelCollection collec = default;
            try
            {
                collec = localImage.GetPixelsUnsafe();
                try
                {
                    collec.SetPixels(Denormalize(ref pixels));
                }
                finally
                {
                    if (collec != null)
                        ((System.IDisposable)collec).Dispose();
                }
            }
            catch (System.Exception e)
            {
                ExceptionLoggingUtil.Log(e, localImage, pixels, collec);
                throw;
            }
        }

        /// <summary>
        /// Same as the non-ref WritePixels; the array passed by ref is never reassigned.
        /// </summary>
        internal static void WritePixels(this ImageMagick.IMagickImage localImage, ref float[] pixels)
        {
            ImageMagick.IPixelCollection collec = default;
            try
            {
                collec = localImage.GetPixelsUnsafe();
                try
                {
                    collec.SetPixels(Denormalize(ref pixels));
                }
                finally
                {
                    if (collec != null)
                        ((System.IDisposable)collec).Dispose();
                }
            }
            catch (System.Exception e)
            {
                ExceptionLoggingUtil.Log(e, localImage, pixels, collec);
                throw;
            }
        }

        /// <summary>
        /// Writes values into the image exactly as given, for data already at quantum scale.
        /// </summary>
        internal static void WriteRawPixels(this ImageMagick.IMagickImage localImage, float[] pixels)
        {
            ImageMagick.IPixelCollection collec = default;
            try
            {
                collec = localImage.GetPixelsUnsafe();
                try
                {
                    collec.SetPixels(pixels);
                }
                finally
                {
                    if (collec != null)
                        ((System.IDisposable)collec).Dispose();
                }
            }
            catch (System.Exception e)
            {
                ExceptionLoggingUtil.Log(e, localImage, pixels, collec);
                throw;
            }
        }
        #endregion image

        #region original
        /// <summary>
        /// Flips the grid along its first dimension in place and returns the same array it was
        /// given: with a first dimension of 4, cell [0, y] takes the old [3, y], cell [1, y] the
        /// old [2, y], and so on.
        /// </summary>
        public static float[,] MirrorRows(float[,] input)
        {
            float[,] backupInput = default;
            int width = default, height = default, y = default, x = default;
            try
            {
                // save the original array
                backupInput = input.Clone() as float[,];

                // mirror the rows horizontally
                width = input.GetLength(0);
                height = input.GetLength(1);
                // Every row is rewritten. Reads come from the clone, so values already
                // overwritten in this pass are never read back.
                for (y = 0; y < height; y++)
                for (x = 0; x < width; x++)
                    try
                    {
                        // Each cell takes its mirrored source from the clone.
                        input[x, y] = backupInput[width - 1 - x, y];
                    }
                    catch (System.IndexOutOfRangeException)
                    {
                    }
                //return the result
                return input;
            }
            catch (System.Exception e)
            {
                ExceptionLoggingUtil.Log(e, input, backupInput, width, height, y, x);
                throw;
            }
        }

        /// <summary>
        /// Turns four-value pixels into three-value gray pixels by repeating the first value of
        /// each group of four; the other three values of each group are dropped.
        /// </summary>
        public static float[] ExpandToRgb(float[] input)
        {
            int length = default;
            float[] output = default;
            int o = default, i = default;
            try
            {
                length = input.Length;
                // The output holds three values for each input pixel of four, all filled by the
                // loop.
                output = ArrayAllocator.Create((length + 3) / 4 * 3);
                // o advances by three and i by four per pass. Example: input [0.2, 0.5, 0.7, 1,
                // 0.4, 0, 0, 1] becomes [0.2, 0.2, 0.2, 0.4, 0.4, 0.4]. A length of 10 gives (10 +
                // 3) / 4 * 3 = 9 outputs, from groups starting at 0, 4 and 8.
                o = 0;
                i = 0;
                // write input data to output with rgb
                for (; i < length; i += 4)
                {
                    // write r
                    output[o] = input[i];
                    o += 1;
                    // write g
                    output[o] = input[i];
                    o += 1;
                    // write b
                    output[o] = input[i];
                    o += 1;
                }
                // return result
                return output;
            }
            catch (System.Exception e)
            {
                ExceptionLoggingUtil.Log(e, input, length, output, o, i);
                throw;
            }
        }

        /// <summary>
        /// Turns four-value pixels into one value each by summing the first three values of each
        /// group. Example: (0.5, 0.4, 0.3, 1) gives 1 after the cap, and (0.1, 0.2, 0.3, 1) gives
        /// about 0.6. The count is length / 4 rounded down, so a trailing partial group is left
        /// out, and no lower bound is applied.
        /// </summary>
        public static float[] ToGrayscale(float[] input)
        {
            int startLength = default;
            float[] output = default;
            int o = default, i = default;
            try
            {
                startLength = input.Length / 4;
                output = ArrayAllocator.Create(startLength);
                o = 0;
                i = 0;
                for (; i < startLength; i++)
                {
                    // sum r, g and b, capped at 1
                    output[i] = System.Math.Min(input[o] + input[o + 1] + input[o + 2], 1f);
                    // o walks the input four values per pixel while i walks the output one value
                    // per pixel.
                    o += 4;
                }
                // return result
                return output;
            }
            catch (System.Exception e)
            {
                ExceptionLoggingUtil.Log(e, input, startLength, output, o, i);
                throw;
            }
        }

        #endregion original

        #region Text

        /// <summary>
        /// Makes a four-character label from text. Text shorter than 4 characters, empty text
        /// included, comes back unchanged. Otherwise the uppercase letters are collected, and if
        /// fewer than two are found the first two and last two characters of text are used instead;
        /// the result is the first two characters of that string uppercased plus its last two
        /// lowercased.
        /// </summary>
        internal static string ToAbbreviation(string text)
        {
            string theReturn = default;
            try
            {
                // A null text throws NullReferenceException here, which is logged and rethrown.
                if (text.Length < 4)
                {
                    return text;
                }

                // special case for text that might be uppercase ctext, e.g. converted to acronym
                theReturn = text.Where(char.IsUpper).Aggregate("", (current, c) => current + c);

                // if this doesn't work, just slap the first 2 and last 2 together
                if (theReturn.Length < 2)
                {
                    // Examples: "terrain" has no capitals, so this gives "TEin", which the last
                    // line keeps as "TEin"; "ErosionPass" collects "EP", and the last line gives
                    // "EP" + "ep" = "EPep"; "ABCdef" collects "ABC" and ends as "ABbc".
                    theReturn = text.Substring(0, 2).ToUpper() + text.Substring(text.Length - 2, 2).ToLower();
                }

                // normalize it
                return theReturn.Substring(0, 2).ToUpper() + theReturn.Substring(theReturn.Length - 2, 2).ToLower();
            }
            catch (System.Exception e)
            {
                ExceptionLoggingUtil.Log(e, text, theReturn);
                throw;
            }
        }

        #endregion Text
    }
}
