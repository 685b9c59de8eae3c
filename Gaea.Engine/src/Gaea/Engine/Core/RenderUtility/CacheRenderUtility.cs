/*
 * Saves and reloads the rendered output of layers as raw float-array files under per-world cache
 * folders in the temp path, and rebuilds preview-sized copies of cached data.
 * SaveIntermediateCache writes each Final-level output port of non-cacheable renderer layers to
 * "<layerKey>_<portName>.raw" in the final folder, and LoadCache later parses those names back
 * into a layer and port, deserializes the floats through LoadLayerFromDisk and seeds
 * CacheUtils.Cache. While loading, the layer flags for reload, rendering and render time are
 * updated so the rest of the engine knows which layers still need work. One static
 * BinaryFormatter, limited to float[] by FloatArrayBinder, is shared by saving and loading, and
 * progress goes out through ProgressChanged.
 */
using Gaea.Engine.Core;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Types;
using Gaea.Engine.Core.Util;
using Gaea.Engine.Core.World;
using ImageMagick;
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Gaea.Engine.Core.RenderUtility
{
    /// <summary>
    /// Common cache rendering calls.
    /// </summary>
    internal static partial class CacheRenderUtility
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Both serializing and deserializing go through this one instance, so cache files hold
        /// exactly one float[] each and reading rejects any other type via the binder.
        /// </summary>
        private static BinaryFormatter _binaryFormatter = new BinaryFormatter { Binder = new FloatArrayBinder() };

        /// <summary>
        /// Raised only through OnProgressChanged, which passes the message as an unformatted "{0}
        /// of {1}" string together with the two counts.
        /// </summary>
        public static event CacheProgressHandler ProgressChanged;

        /// <summary>
        /// Builds "&lt;temp&gt;.intermediate\&lt;worldFolder&gt;.\&lt;suffix&gt;\" by plain
        /// concatenation, so the temp path's trailing separator decides whether ".intermediate"
        /// becomes a folder or a name prefix; returns empty when the current world file does not
        /// exist on disk.
        /// </summary>
        internal static string GetCacheRootFolderPath()
        {
            try
            {
                // An unsaved world has no file, and the empty result makes Directory.Exists checks
                // in callers report false.
                if (!File.Exists(WorldUtils.CurrentFilePath))
                {
                    return string.Empty;
                }
                return string.Concat(
                    GetIntermediateCacheFolderName(true),
                    ".intermediate\\",
                    WorldUtils.GetWorldFolderName(LayerUtils.Layers),
                    ".\\",
                    CacheUtils.GetCacheSuffix(false),
                    "\\");
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                throw;
            }
        }
        /// <summary>
        /// Same layout as GetCacheRootFolderPath but with ".final\"; this is the folder
        /// SaveIntermediateCache writes to and LoadCache reads at CacheLevel.Final.
        /// </summary>
        internal static string GetCacheFinalFolderPath() 
        {
            try
            {
                if (!File.Exists(WorldUtils.CurrentFilePath))
                {
                    return string.Empty;
                }
                return string.Concat(
                    GetIntermediateCacheFolderName(true),
                    ".final\\",
                    WorldUtils.GetWorldFolderName(LayerUtils.Layers),
                    ".\\",
                    CacheUtils.GetCacheSuffix(false),
                    "\\");
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                throw;
            }
        }
        internal static string GetIntermediateCacheFolderName(bool useTempPath = false) 
        {
            try
            {
                if (useTempPath)
                {
                    return DirectoryUtils.GetTempPath();
                }
                // The world file's directory and ".\intermediate_cache\" are joined with no
                // separator in between, so the result depends on how the caller later resolves it.
                return string.Concat(Path.GetDirectoryName(WorldUtils.CurrentFilePath), ".\\intermediate_cache\\");
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                throw;
            }
        }
        internal static void ClearAllIntermedateLayers() 
        {
            try 
            {
                // ToList materializes the filtered layers first, so SetLayerCache works on a fixed
                // set even if it changes layer state.
                LayerUtils.GetLayers(ApplicationUtils.Application).Where(l => LibraryUtils.ShouldCache(l)).ToList().ForEach(l => {
                    SetLayerCache(l);
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// True when either the final or the intermediate folder holds at least one file at its top
        /// level; subfolders are not counted, and an empty path from an unsaved world counts as no
        /// cache.
        /// </summary>
        internal static bool CacheExists() 
        {
            try
            {
                var cachePath = GetCacheFinalFolderPath();
                var returnValue = false;
                if (Directory.Exists(cachePath))
                {
                    if (Directory.GetFiles(cachePath).Length > 0)
                    {
                        returnValue = true;
                    }
                }
                cachePath = GetCacheRootFolderPath();
                if (Directory.Exists(cachePath))
                {
                    if (Directory.GetFiles(cachePath).Length > 0)
                    {
                        returnValue = true;
                    }
                }
                return returnValue;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                throw;
            }
        }
        // Seed the cache..
        internal static void LoadCache(CacheLevel cacheLevel = CacheLevel.Intermediate)
        {
            try
            {
                var cachePath = GetCacheRootFolderPath();
                if (cacheLevel == CacheLevel.Final)
                {
                    cachePath = GetCacheFinalFolderPath();
                }

                if (!Directory.Exists(cachePath))
                {
                    return; // no cache
                }
                var fileNames = Directory.GetFiles(cachePath);

                if (fileNames.Length == 0)
                {
                    return;
                }
                _logger.Info($"Found {cachePath} with level {cacheLevel}");

                var totalCount = 0;
                ApplicationUtils.IncrementProgress("Seeding Cache");
                if (cacheLevel == CacheLevel.Final)
                {
                    // Marks every layer named by a final file as needing reload before any data is
                    // loaded, so layers whose load is skipped or stopped early are still reloaded.
                    foreach (var id in fileNames.Select(f => Guid.Parse(Path.GetFileNameWithoutExtension(f).Split(new char[] { '_' })[0])))
                    {
                        LayerUtils.SetNeedsReload(LayerUtils.GetLayer(id), true);
                    }
                }

                foreach (var fileName in fileNames)
                {
                    // Names follow "<layerKey>_<portName>" as written by SaveIntermediateCache;
                    // only the text between the first and second underscore is taken as the port
                    // name, and a name without an underscore or a bad GUID throws into the outer
                    // catch.
                    var split = Path.GetFileNameWithoutExtension(fileName).Split(new char[] { '_' });
                    Guid layerId = Guid.Parse(split[0]);
                    var portName = split[1];
                    var layer = LayerUtils.GetLayer(layerId);

                    if (layer == null)
                    {
                        continue;
                    }

                    // The final folder is only written for non-cacheable layers, so cacheable
                    // layers found there are ignored.
                    if (LibraryUtils.ShouldCache(layer) && (cacheLevel == CacheLevel.Final))
                    {
                        continue;
                    }

                    if (cacheLevel != CacheLevel.Final)
                    {
                        // A layer is loaded from disk only when something depends on it and some
                        // port actually consumes this exact port; otherwise its cache is dropped
                        // and it is queued for a fresh render.
                        if (InvalidateDependentLayers(layer))
                        {
                            if (LayerUtils.Layers.Any(l => PortUtils.GetPorts(l).Any(p => p.IsConnected()
                                    && PortUtils.GetSourceLayerKey(p) == LayerUtils.GetLayerKey(layer)
                                    && PortUtils.GetSourcePortName(p) == portName))
                                && LoadLayerFromDisk(layer, cacheLevel, fileName, portName))
                            {
                                // A true result means the stored data is smaller than the current
                                // calculating dimension; this ends the whole seeding pass and the
                                // remaining files are not processed.
                                return;
                            }
                        }
                        else
                        {
                            if (LayerUtils.Layers.ContainsKey(LayerUtils.GetLayerKey(layer)))
                            {
                                CacheManager cacheManager = LayerUtils.Layers[LayerUtils.GetLayerKey(layer)];
                                if (cacheManager != null)
                                {
                                    CacheUtils.ClearCache(cacheManager, CacheLevel.Exact, true);
                                }
                            }
                            LayerUtils.SetNeedsReload(layer, true);
                            LayerUtils.SetLayerNeedsRendering(layer, true);
                        }
                    }
                    else if (LoadLayerFromDisk(layer, CacheLevel.Exact, fileName, portName))
                    {
                        return;
                    }

                    // Files that were skipped by continue are not counted, so reported progress
                    // can stop short of fileNames.Length.
                    totalCount += 1;
                    if (cacheLevel != CacheLevel.Final)
                    {
                        ApplicationUtils.ReportProgress(totalCount, fileNames.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Returns true when a non-cacheable layer reads from this layer, or when this layer is an
        /// export layer (the export test sits inside Any, so it is only reached while at least one
        /// layer exists). In that case every dependent layer is marked for reload, and for
        /// re-rendering only in automatic build mode.
        /// </summary>
        private static bool InvalidateDependentLayers(LayerBase layer)
        {
            try
            {
                if (LayerUtils.Layers.Any(l => (!LibraryUtils.ShouldCache(l) && PortUtils.GetPorts(l).Any(p => PortUtils.GetSourceLayerKey(p) == LayerUtils.GetLayerKey(layer)))
                    || LayerUtils.IsExportLayer(layer)))
                {
                    foreach (var dependentLayer in LayerUtils.GetDependentLayers(LayerUtils.Layers, layer))
                    {
                        LayerUtils.SetNeedsReload(dependentLayer, true);
                        if (ApplicationUtils.BuildMode == BuildMode.Automatic)
                        {
                            LayerUtils.SetLayerNeedsRendering(dependentLayer, true);
                        }
                    }
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Returns true without storing anything when the file's resolution is below the current
        /// dimension, and false after seeding the cache. Exact loads are downscaled to the
        /// dimension, while other levels are only capped at CalculatingResolutionCap.
        /// </summary>
        internal static bool LoadLayerFromDisk(LayerBase layer, CacheLevel cacheLevel, string fileName, string portName) 
        {
            try
            {
                float[] data;
                using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    data = _binaryFormatter.Deserialize(fs) as float[];
                }
                // Side length comes from the float count: single-channel data of 1,048,576 floats
                // is 1024 square, while dual-channel data of 2,097,152 floats is sqrt(2,097,152 /
                // 2) = 1024 as well.
                var bruteRes = HeightmapUtils.IsDualChannel(data.Length);
                Vector2D baseCalcRes = ResolutionUtils.GetBaseCalculatingResolution(ref ApplicationUtils.RenderSettings.CalculatingResolution);
                var dimension = ResolutionUtils.GetDimension(ref baseCalcRes);
                var length = (int)Math.Sqrt(data.Length);

                if (bruteRes)
                {
                    length = (int)Math.Sqrt(data.Length / 2d);

                    if (length < dimension)
                    {
                        // Too-small data is never upscaled; the caller treats true as a signal to
                        // stop seeding.
                        return true; // still too small.
                    }
                    if (cacheLevel == CacheLevel.Exact)
                    {
                        // For example, a 1024 file loaded while the dimension is 512 is resized to
                        // 512, and length is taken from the resized width so the preview below
                        // uses the real size.
                        if (length > dimension)
                        {
                            using (var hm = HeightmapUtils.GenerateBitmapFromHeightmapPixels(data))
                            {
                                hm.Resize(dimension, dimension);
                                // The bitmap round-trip with the alpha set is used both to resize
                                // and to produce the float buffer that is stored.
                                hm.Alpha(AlphaOption.Set);
                                data = BitmapUtils.ConvertBitmapToPixelBufferFloatArray(hm);
                                length = hm.Width;
                            }

                        }
                    }
                    else
                    {
                        // Non-Exact levels keep larger-than-dimension data unless it exceeds the
                        // cap, so they may store more detail than the current dimension.
                        if (length > ResolutionUtils.CalculatingResolutionCap)
                        {
                            using (var hm = HeightmapUtils.GenerateBitmapFromHeightmapPixels(data))
                            {
                                hm.Resize(ResolutionUtils.CalculatingResolutionCap, ResolutionUtils.CalculatingResolutionCap);
                                hm.Alpha(AlphaOption.Set);
                                data = BitmapUtils.ConvertBitmapToPixelBufferFloatArray(hm);
                                length = hm.Width;
                            }
                        }
                    }
                }
                else
                {
                    if (length < dimension)
                    {
                        return true; // still too small.
                    }
                    if (cacheLevel == CacheLevel.Exact)
                    {
                        if (length > dimension)
                        {
                            using (var bitmap = BitmapUtils.GenerateBitmapFromPixels(data))
                            {
                                bitmap.Resize(dimension, dimension);
                                bitmap.Alpha(AlphaOption.Set);
                                data = BitmapUtils.ConvertBitmapToPixelBufferFloatArray(bitmap);
                                length = bitmap.Width;
                            }

                        }
                    }
                    else
                    {
                        if (length > ResolutionUtils.CalculatingResolutionCap)
                        {
                            using (var bitmap = BitmapUtils.GenerateBitmapFromPixels(data))
                            {
                                bitmap.Resize(ResolutionUtils.CalculatingResolutionCap, ResolutionUtils.CalculatingResolutionCap);
                                bitmap.Alpha(AlphaOption.Set);
                                data = BitmapUtils.ConvertBitmapToPixelBufferFloatArray(bitmap);
                                length = bitmap.Width;
                            }
                        }

                    }
                }
                // Data is packed before storing, and the cache entry is keyed by layer key, port
                // name and level.
                CacheUtils.SetLayerCacheData(CacheUtils.Cache, LayerUtils.GetLayerKey(layer), portName, cacheLevel, CacheUtils.PackData(data));
                // Final-level seeding leaves the reload flag untouched here, since LoadCache
                // already set it for every final file.
                if (cacheLevel != CacheLevel.Final)
                {
                    LayerUtils.SetNeedsReload(layer, true);
                }
                // The layer counts as freshly rendered, so it is not queued for rendering again
                // after being seeded.
                LayerUtils.SetLayerNeedsRendering(layer, false);
                LayerUtils.SetLayerLastRenderTime(layer);
                _logger.Trace(string.Format("Seeded {0}|{1} {2} from disk...", LayerUtils.GetLayerKey(layer), portName, cacheLevel));

                // Only Exact loads refresh the preview, using the post-resize side length.
                if (cacheLevel == CacheLevel.Exact)
                {
                    var port = PortUtils.GetPort(PortUtils.GetPorts(layer), portName);
                    var resolution = ResolutionUtils.GetResolution(ApplicationUtils.Application);
                    SetLayerCachePreview(length, layer, port, ResolutionUtils.GetPreviewSize(ref resolution));
                }
                return false;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                throw;
            }
        }
        /// <summary>
        /// Rebuilds the preview for every output port of every layer from whatever is currently
        /// cached for that port.
        /// </summary>
        internal static void LoadPreviewCache()
        {
            try
            {
                foreach (var l in LayerUtils.Layers)
                {
                    foreach (var p in PortUtils.GetPorts(l).Where(p => PortUtils.GetPortType(p) == PortType.Output))
                    {
                        var previewResolution = ResolutionUtils.GetCalculatingResolution(ApplicationUtils.Application);
                        var resolution = ResolutionUtils.GetResolution(ApplicationUtils.Application);
                        SetLayerCachePreview(previewResolution, l, p, ResolutionUtils.GetPreviewSize(ref resolution));
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                throw;
            }

        }

        internal static void ClearFinalCache()
        {
            try
            {
                // An empty folder path from an unsaved world is passed on as is.
                DirectoryCleanUtil.NuclearHypenCleanse(GetCacheFinalFolderPath(), SearchOption.AllDirectories, true);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                throw;
            }
        }

        internal static void SaveIntermediateCache()
        {
            try
            {
                // Total for progress adds the non-file renderers and the non-cacheable renderers,
                // so one layer can be counted in both terms.
                var numberOfRenderLayers = LayerUtils.GetLayers(ApplicationUtils.Application).Count(l => !LayerUtils.IsFileRenderer(l) && LayerUtils.IsRenderer(l))
                    + LayerUtils.GetLayers(ApplicationUtils.Application).Count(l => !LibraryUtils.ShouldCache(l) && LayerUtils.IsRenderer(l));
                var progressCount = 0;

                foreach (var layer in LayerUtils.GetLayers(ApplicationUtils.Application).Where(l => !LayerUtils.IsFileRenderer(l) && LibraryUtils.ShouldCache(l)))
                {
                    // SetExactIfNeeded takes a ref, so a local copy is passed because the foreach
                    // variable cannot be passed by reference.
                    var exactLayer = layer;
                    LayerUtils.SetExactIfNeeded(ApplicationUtils.RenderSettings, ref exactLayer);
                    ApplicationUtils.IncrementProgress(progressCount, numberOfRenderLayers);
                    progressCount += 1;
                    OnProgressChanged("Saving cached layer {0} of {1}", progressCount, numberOfRenderLayers);
                }

                var cacheFolder = GetCacheFinalFolderPath();
                _logger.Info("Caching Active World at " + cacheFolder);
                // CreateDirectory throws ArgumentException for the empty path of an unsaved world;
                // that is logged and rethrown below.
                Directory.CreateDirectory(cacheFolder);

                // The final folder is cleansed before writing, so only ports written in this pass
                // should remain afterwards.
                DirectoryCleanUtil.NuclearHypenCleanse(cacheFolder, SearchOption.AllDirectories, true);

                foreach (var layer in LayerUtils.GetLayers(ApplicationUtils.Application).Where(l => !LibraryUtils.ShouldCache(l) && LayerUtils.IsRenderer(l)))
                {
                    var renderPorts = PortUtils.GetPorts(layer).Where(p => PortUtils.GetPortType(p) == PortType.Output);
                    foreach (var renderPort in renderPorts)
                    {
                        try
                        {
                            // Only ports whose cache currently holds Final-level data are written;
                            // ports at lower levels produce no file and will not be seeded by
                            // LoadCache.
                            if (CacheUtils.GetCacheLevel(CacheUtils.Cache, LayerUtils.GetLayerKey(layer), PortUtils.GetPortName(renderPort)) == CacheLevel.Final) 
                            {
                                // Write the cache we have to disk
                                using (var stream = new FileStream(cacheFolder + string.Format("{0}_{1}.raw", LayerUtils.GetLayerKey(layer), PortUtils.GetPortName(renderPort)), FileMode.Create, FileAccess.Write))
                                {
                                    // Data is unpacked before serializing, so files hold a plain
                                    // float[] that LoadLayerFromDisk reads back directly.
                                    _binaryFormatter.Serialize(stream, CacheUtils.UnpackData(CacheUtils.GetLayerCachedData(CacheUtils.Cache, LayerUtils.GetLayerKey(layer), PortUtils.GetPortName(renderPort))));
                                }
                            }
                        }
                        catch (Exception e) { _logger.Error(e); }
                    }
                    // Progress advances once per layer, not per port.
                    progressCount += 1;
                    OnProgressChanged("Saving cached layer {0} of {1}", progressCount, numberOfRenderLayers);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Resize the cached port data to the given preview size.
        /// </summary>
        internal static void SetLayerCachePreview(int previewResolution, LayerBase layer, Port port, int resolution)
        {
            try
            {
                // Texture samplers are rebuilt from the unpacked pixel buffer through the
                // heightmap path, while other layers go through CacheUtils.GetCachedImage on the
                // packed data.
                if (LayerUtils.GetLayerFunction(layer) == LayerFunction.TextureSampler)
                {
                    using (var bitmap = HeightmapUtils.GenerateBitmapFromHeightmapPixels(CacheUtils.UnpackData(CacheUtils.GetLayerCachedData(CacheUtils.Cache, LayerUtils.GetLayerKey(layer), PortUtils.GetPortName(port)))))
                    {
                        bitmap.Resize(resolution, resolution);
                        bitmap.Alpha(AlphaOption.Set);
                        CacheUtils.SetLayerCacheData(CacheUtils.Cache, LayerUtils.GetLayerKey(layer), PortUtils.GetPortName(port), CacheLevel.Preview, CacheUtils.PackData(BitmapUtils.ConvertBitmapToPixelBufferFloatArray(bitmap)));
                    }
                }
                else
                {
                    using (var image = CacheUtils.GetCachedImage(CacheUtils.GetLayerCachedData(CacheUtils.Cache, LayerUtils.GetLayerKey(layer), PortUtils.GetPortName(port))))
                    {
                        image.Resize(resolution, resolution);
                        image.Alpha(AlphaOption.Set);
                        CacheUtils.SetLayerCacheData(CacheUtils.Cache, LayerUtils.GetLayerKey(layer), PortUtils.GetPortName(port), CacheLevel.Preview, CacheUtils.PackData(BitmapUtils.ConvertBitmapToPixelBufferFloatArray(image)));
                    }
                }
                // Marks the layer as rendered and stamps the cached time, even though only the
                // preview entry was written here.
                LayerUtils.SetLayerNeedsRendering(layer, false);
                LayerUtils.SetLayerCachedTime(layer, DateTime.Now);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        public static void OnProgressChanged(string message, int current, int total)
        {
            try
            {
                // The handler is copied to a local first, so an unsubscribe between the null check
                // and the call cannot leave it null.
                var handler = ProgressChanged;
                if (handler == null)
                {
                    return;
                }
                handler(message, current, total);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Restricts BinaryFormatter to float[]: the type name is matched regardless of the
        /// assembly name, and any other type in a cache file throws a SerializationException, which
        /// aborts that load.
        /// </summary>
        private sealed class FloatArrayBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (typeName == typeof(float[]).FullName)
                {
                    return typeof(float[]);
                }
                throw new SerializationException("Unexpected type in cache file: " + typeName);
            }
        }
    }
}
