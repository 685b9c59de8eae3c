/*
 * Keeps resized copies of a base map and of numbered source maps at one resolution, with the
 * sources fetched on demand from a provider. A stored copy is reused only while the provider or
 * caller hands over the very same map instance; any other instance is resized again and the old
 * copy is disposed. The cache owns every copy it makes and never disposes the source maps it was
 * given.
 */
using System;
using System.Collections.Generic;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Utilities;

namespace DalsaTec.Gaea.Editors.GodMode;

public sealed class ConstructionPreviewCache : IDisposable
{
    /// <summary>
    /// Maps each source index to the instance it was resized from and the resulting preview.
    /// </summary>
    private readonly Dictionary<int, CachedMap> _sources = new();
    private readonly Func<int, Map?> _sourceProvider;
    private Map? _baseSource;
    private Map? _basePreview;

    public int Resolution { get; }

    public ConstructionPreviewCache(Func<int, Map?> sourceProvider, int resolution)
    {
        _sourceProvider = sourceProvider ?? throw new ArgumentNullException(nameof(sourceProvider));
        Resolution = resolution;
    }

    public Map GetBase(Map source)
    {
        // A hit needs the exact same instance, so edits made to that instance are not noticed
        // until InvalidateAll.
        if (_basePreview != null && ReferenceEquals(_baseSource, source))
        {
            return _basePreview;
        }

        // The new preview is built before the old one is disposed, so a failed resize leaves the
        // previous entry in place.
        var previewBase = Resize(source);
        _basePreview?.Dispose();
        _baseSource = source;
        _basePreview = previewBase;
        return _basePreview;
    }

    public Map? GetSource(int sourceIndex)
    {
        var map = _sourceProvider(sourceIndex);
        if (map == null)
        {
            // When the provider returns null, any stale entry for that index is dropped.
            InvalidateSource(sourceIndex);
            return null;
        }

        if (_sources.TryGetValue(sourceIndex, out var cached) && ReferenceEquals(cached.Source, map))
        {
            return cached.Preview;
        }

        var resized = new CachedMap
        {
            Source = map,
            Preview = Resize(map)
        };
        cached?.Dispose();
        _sources[sourceIndex] = resized;
        return resized.Preview;
    }

    public void InvalidateSource(int sourceIndex)
    {
        if (_sources.Remove(sourceIndex, out var cached))
        {
            cached.Dispose();
        }
    }

    public void InvalidateAll()
    {
        foreach (var cached in _sources.Values)
        {
            cached.Dispose();
        }

        _sources.Clear();
        _basePreview?.Dispose();
        _basePreview = null;
        _baseSource = null;
    }

    public void Dispose()
    {
        InvalidateAll();
    }

    private Map Resize(Map source)
    {
        var resolution = (Resolution)Resolution;
        // At the target resolution a copy is still made, so disposing a preview never disposes the
        // caller's map.
        if (source.Resolution == resolution)
        {
            return source.Copy();
        }

        return Transformer.Resize(source, resolution);
    }

    /// <summary>
    /// Disposes only the preview; the source map belongs to the provider.
    /// </summary>
    private sealed class CachedMap : IDisposable
    {
        public required Map Source { get; init; }
        public required Map Preview { get; init; }

        public void Dispose()
        {
            Preview.Dispose();
        }
    }
}
