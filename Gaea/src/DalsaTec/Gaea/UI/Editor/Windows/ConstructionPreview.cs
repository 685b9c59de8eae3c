/*
 * Builds a terrain preview by pasting per-transform input maps onto a downsized copy of a base
 * map. Each transform's input is cloned, resized, clamped, offset, faded, inverted and masked
 * once, then cached by its Id until it is marked dirty or leaves the list. BuildPreview refreshes
 * the base cache and then the terrain cache before compositing in list order. When Colorize is on,
 * it also rebuilds the diff map from each paste's height change plus a layer colour overlay.
 * InvalidateAll and Dispose release every cached map.
 */
using System.Numerics;
using DalsaTec.Gaea.Engine.Builders;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Logging;
using DalsaTec.Gaea.Engine.Noise.BasisFunctions;
using DalsaTec.Gaea.Engine.Noise.NoiseFilters;
using DalsaTec.Gaea.Engine.Utilities.Transformer;
using DalsaTec.Gaea.Operators;
using DalsaTec.Gaea.Nodes;
using BlendMode = DalsaTec.Gaea.Engine.Utilities.Transformer.BlendMode;

namespace DalsaTec.Gaea.UI.Editor.Windows;

/// <summary>
/// Encapsulates temporary terrain transform construction preview compositing.
/// </summary>
public sealed partial class ConstructionPreview : IDisposable
{
    private int _previewResolution;
    private readonly Func<int, Map?> _getInputMap;
    /// <summary>
    /// Keyed by TerrainTransform.Id; each entry owns its map, so removing an entry requires
    /// disposing it first.
    /// </summary>
    private readonly Dictionary<int, CachedTerrain> _cache;
    private Map? _baseCache;
    /// <summary>
    /// A value of -1 marks the base cache as empty, so the next EnsureBaseCache call rebuilds it.
    /// </summary>
    private int _baseCacheVersion;

    internal int SelectedIndex;
    private bool _colorize;
    internal Map diff;
    private readonly Color grey;

    /// <summary>
    /// Initializes a new instance of the <see cref="ConstructionPreview"/> class.
    /// </summary>
    /// <param name="getInputMap">Resolves an input map for a terrain transform index.</param>
    /// <param name="previewResolution">Preview map resolution.</param>
    public ConstructionPreview(Func<int, Map?> getInputMap, int previewResolution = 256)
    {
        _previewResolution = previewResolution;
        _getInputMap = getInputMap ?? throw new ArgumentNullException(nameof(getInputMap));
        _cache = new Dictionary<int, CachedTerrain>();
        _baseCacheVersion = -1;
        SelectedIndex = -1;
        grey = new Color(.15f);
    }

    /// <summary>
    /// Gets or sets whether to colorize the preview and generate a difference map.
    /// </summary>
    public bool Colorize
    {
        get => _colorize;
        set => _colorize = value;
    }

    /// <summary>
    /// Builds a preview by applying temporary transforms on top of a base preview map.
    /// </summary>
    public Map BuildPreview(Map baseMap, IReadOnlyList<TerrainTransform> transforms)
    {
        if (baseMap is null)
            throw new ArgumentNullException(nameof(baseMap));

        if (transforms is null)
            throw new ArgumentNullException(nameof(transforms));

        EnsureBaseCache(baseMap);
        RefreshTerrainCache(transforms);

        // The cached base is cloned so pasting never alters it; the caller owns the returned map.
        Map pixels = _baseCache!.Clone();
        if (Colorize)
        {
            diff?.Dispose();
            // The diff map is rebuilt from scratch on each colorized build. When Colorize is off,
            // the previous diff is left as it was.
            diff = new Map(ConstructionPreviewHelpers.ToResolution(_previewResolution));
            diff.Fill(0f);
        }

        List<Color> colTable = [];
        // The colour index starts at 1 and advances only for transforms that are actually pasted,
        // so hidden or uncached transforms use up no index.
        int index = 1;
        foreach (TerrainTransform? t in transforms)
        {
            if (t is null || !t.IsVisible || !_cache.TryGetValue(t.Id, out CachedTerrain? cached) || cached.Map is null)
                continue;

            Map? original = null;
            if (Colorize)
            {
                // A snapshot taken before the paste lets the height change caused by this one
                // transform be isolated afterwards.
                original = pixels.Clone();
            }

            pixels.Paste(cached.Map, new Vector2(t.X, t.Y), GetBlendMode(t.TerrainBlend));

            if (Colorize)
            {
                Map colorized = original!.Subtract(pixels).ToGray().Colorized(index++);
                original.Dispose();
                // Each layer is scaled by the reciprocal of the full list count, not the pasted
                // count. For example, 4 transforms give a factor of 0.25, so summing them keeps
                // the diff within a bounded range.
                Map normalized = colorized.ToNormalizedMap(1f / transforms.Count);
                Map summed = diff.Add(normalized);
                diff.Dispose();
                normalized.Dispose();
                diff = summed;
                colorized.Dispose();
                colTable.Add(t.Color);
            }
        }

        if (Colorize)
        { // overlay layer colors
            // The colour table holds one entry per pasted transform, in paste order, matching the
            // indices passed to Colorized.
            Map withColors = diff.Add(CreateColormap(colTable));
            diff.Dispose();
            diff = withColors;
        }

        return pixels;
    }

    /// <summary>
    /// Any terrain blend value not listed here falls back to a plain Blend.
    /// </summary>
    private static BlendMode GetBlendMode(TerrainBlendMode blendMode) => blendMode switch
    {
        TerrainBlendMode.BlendMax => BlendMode.BlendMax,
        TerrainBlendMode.BlendMin => BlendMode.BlendMin,
        TerrainBlendMode.Multiply => BlendMode.Multiply,
        TerrainBlendMode.Add => BlendMode.Add,
        _ => BlendMode.Blend
    };

    /// <summary>
    /// Invalidates all cached terrain previews.
    /// </summary>
    public void InvalidateAll()
    {
        foreach (CachedTerrain cached in _cache.Values)
            cached.Dispose();

        _cache.Clear();

        // Resetting the version to -1 together with the null cache forces the next build to
        // resample the base map.
        _baseCache?.Dispose();
        _baseCache = null;
        _baseCacheVersion = -1;
    }

    /// <summary>
    /// Releases all cached resources.
    /// </summary>
    public void Dispose()
    {
        InvalidateAll();
    }

    private void EnsureBaseCache(Map baseMap)
    {
        // The version is the base map's hash code. The base is resampled only when that value
        // differs or no cache exists.
        int version = GetMapVersion(baseMap);
        if (_baseCache is not null && _baseCacheVersion == version)
            return;

        _baseCache?.Dispose();
        _baseCache = baseMap.Resize(ConstructionPreviewHelpers.ToResolution(_previewResolution), ResizeMethod.None);
        _baseCacheVersion = version;
    }

    private void RefreshTerrainCache(IReadOnlyList<TerrainTransform> transforms)
    {
        var active = new HashSet<int>();
        foreach (TerrainTransform terrain in transforms)
        {
            // Ids are recorded before the visibility and dirty checks, so a hidden, unchanged
            // transform keeps its cached entry.
            active.Add(terrain.Id);

            // Clean transforms that already have an entry are reused as is; only dirty or new ones
            // are rebuilt.
            if (!terrain.IsDirty && _cache.ContainsKey(terrain.Id))
                continue;

            // The old entry is disposed and removed before rebuilding, leaving no disposed map in
            // the cache.
            if (_cache.TryGetValue(terrain.Id, out CachedTerrain? cachedMap))
            {
                cachedMap.Dispose();
                _cache.Remove(terrain.Id);
            }

            // A dirty hidden transform ends up with no entry, and BuildPreview then skips it.
            if (!terrain.IsVisible)
            {
                continue;
            }

            Map? source = _getInputMap(terrain.Id);
            // The input is cloned so that the disposals below never touch the provider's map. A
            // null source leaves the Id with no entry.
            Map? mapCopy = source?.Clone();
            if (mapCopy is null)
            {
                continue;
            }

            // Check extreme size: more elements than the largest single image the export writes
            if (mapCopy.Length > (long)ExportPlan.MaxSingleImageResolution * ExportPlan.MaxSingleImageResolution)
            {
                mapCopy.Dispose();
                throw new ArgumentNullException(nameof(active), "Too large resolution!");
            }

            Map resized = mapCopy;
            // The per-transform scale multiplies the preview resolution and is truncated. For
            // example, 256 × 0.3 = 76.8 becomes 76.
            Resolution updatedResolution = ConstructionPreviewHelpers.ToResolution((int)(_previewResolution * terrain.Resolution));
            if (mapCopy.Resolution != updatedResolution)
            {
                resized = mapCopy.Resize(updatedResolution, ResizeMethod.None);
                mapCopy.Dispose();
            }

            // Each step below swaps in a new map and disposes the one it replaced, so only the
            // final map survives into the cache.
            if (terrain.Clamping != (int)ClampingMethods.None)
            {
                Map clampPrevious = resized;
                resized = clampPrevious.Clamp((ClampingMethods)terrain.Clamping);
                clampPrevious.Dispose();
            }

            if (terrain.OffsetMapChannels > .0f)
            {
                Map offsetPrevious = resized;
                resized = offsetPrevious.Add(terrain.OffsetMapChannels, alpha: terrain.OffsetIncludeAlpha > 0, target: Channel.Red, keepInRange: false, onlyClampTarget: true);
                offsetPrevious.Dispose();
            }

            if (terrain.Opacity != 1)
            {
                Map opacityPrevious = resized;
                resized = opacityPrevious.Opacity(v => v.AtC(terrain.Opacity));
                opacityPrevious.Dispose();
            }

            if (terrain.Invert > 0)
            {
                Map invertPrevious = resized;
                // Each value v becomes |v − Invert|. For example, with Invert 1 a value of 0.2
                // becomes 0.8.
                resized = invertPrevious.Opacity(v => Vector.Abs(v - new Vector<float>(terrain.Invert)));
                invertPrevious.Dispose();
            }

            // Mask values other than Height, Slope and Wet leave the map unchanged.
            switch (terrain.TerrainMask)
            {
                case TerrainBlendMask.Height:
                    Map previous = resized;
                    resized = previous.Add(terrain.TerrainMaskStrength, 0, 0, 0);
                    previous.Dispose();
                    break;
                case TerrainBlendMask.Slope:
                    Map slopePrevious = resized;
                    resized = slopePrevious.ApplySlope(terrain.TerrainMaskStrength);
                    slopePrevious.Dispose();
                    break;
                case TerrainBlendMask.Wet:
                    Map wetPrevious = resized;
                    resized = wetPrevious.ApplyWetMask(terrain.TerrainMaskStrength);
                    wetPrevious.Dispose();
                    break;
            }

            _cache[terrain.Id] = new CachedTerrain { Map = resized };
        }

        // Keys are collected first because the dictionary cannot be modified while its keys are
        // being enumerated.
        List<int> removeKeys = [];
        foreach (int key in _cache.Keys)
        {
            if (!active.Contains(key))
                removeKeys.Add(key);
        }

        foreach (int key in removeKeys)
        {
            _cache[key].Dispose();
            _cache.Remove(key);
        }
    }

    private static int GetMapVersion(Map map)
    {
        return map.GetHashCode();
    }

    private sealed class CachedTerrain : IDisposable
    {
        public Map? Map { get; set; }

        public void Dispose()
        {
            Map?.Dispose();
            Map = null;
        }
    }
}
