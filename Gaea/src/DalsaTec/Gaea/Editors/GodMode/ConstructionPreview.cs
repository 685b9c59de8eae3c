/*
 * Builds construction previews at one fixed resolution by combining two helpers. A
 * ConstructionPreviewCache holds resized copies of the base map and of each numbered source, and
 * it feeds those sources to a ConstructionCompositor. SelectPlacement resizes the base and passes
 * it, with the selected placement id, to the compositor's CacheBefore. BuildInteractive then
 * builds from the compositor's cached state, while BuildFull composites every placement over the
 * base. With Colorize on, non-fast builds also produce an overlay that records what each visible
 * layer changed. `_previewBase` records which base the compositor cache belongs to, and a new base
 * clears that cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Utilities;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.Nodes.Core;
using DalsaTec.Gaea.Nodes.Fx.GodMode;

namespace DalsaTec.Gaea.Editors.GodMode;

public sealed class ConstructionPreview : IDisposable
{
    private readonly ConstructionPreviewCache _cache;
    private readonly ConstructionCompositor _compositor;
    private Map? _previewBase;

    public bool Colorize { get; set; }
    /// <summary>
    /// Read from the compositor rather than stored here, so it reflects whatever its cache
    /// currently holds.
    /// </summary>
    public Guid? SelectedPlacementId => _compositor.CachedForPlacement;

    public ConstructionPreview(Func<int, Map?> sourceProvider, int resolution)
    {
        _cache = new ConstructionPreviewCache(sourceProvider, resolution);
        _compositor = new ConstructionCompositor(_cache.GetSource);
    }

    public void SelectPlacement(Map baseMap, IReadOnlyList<ConstructionPlacement> placements, Guid selectedPlacementId)
    {
        ArgumentNullException.ThrowIfNull(baseMap);
        ArgumentNullException.ThrowIfNull(placements);

        // GetBase can clear the compositor cache when the resized base changes, so it has to run
        // before CacheBefore.
        var previewBase = GetBase(baseMap);
        _compositor.CacheBefore(previewBase, placements, selectedPlacementId, PreviewOptions());
    }

    public ConstructionPreviewFrame BuildInteractive(IReadOnlyList<ConstructionPlacement> placements, bool fastInteraction = false)
    {
        ArgumentNullException.ThrowIfNull(placements);

        // The colorized path needs `_previewBase`, which is set by SelectPlacement or BuildFull
        // and is reset by InvalidateAll; without it this throws.
        if (Colorize && !fastInteraction)
        {
            return BuildFullColorized(_previewBase ?? throw new InvalidOperationException("Select a placement first."), placements);
        }

        return new ConstructionPreviewFrame(_compositor.BuildInteractive(placements, PreviewOptions(fastInteraction), null), null);
    }

    public ConstructionPreviewFrame BuildFull(Map baseMap, IReadOnlyList<ConstructionPlacement> placements)
    {
        ArgumentNullException.ThrowIfNull(baseMap);
        ArgumentNullException.ThrowIfNull(placements);

        var previewBase = GetBase(baseMap);
        if (!Colorize)
        {
            return new ConstructionPreviewFrame(_compositor.BuildFinal(previewBase, placements, PreviewOptions(), null, 0), null);
        }

        return BuildFullColorized(previewBase, placements);
    }

    public void RefreshSelectionCache(Map baseMap, IReadOnlyList<ConstructionPlacement> placements)
    {
        // Rebuilds the cache for the same placement against a new base or placement list, and does
        // nothing when no placement is selected.
        var selectedPlacementId = _compositor.CachedForPlacement;
        if (!selectedPlacementId.HasValue)
        {
            return;
        }

        SelectPlacement(baseMap, placements, selectedPlacementId.Value);
    }

    public void ClearSelectionCache()
    {
        _compositor.ClearCache();
    }

    public void InvalidateSource(int sourceIndex)
    {
        _compositor.ClearCache();
        _cache.InvalidateSource(sourceIndex);
    }

    public void InvalidateAll()
    {
        _compositor.ClearCache();
        _cache.InvalidateAll();
        // The cache has just disposed its base preview, which is the same instance as
        // `_previewBase`, so the field must not keep pointing at it.
        _previewBase = null;
    }

    public void Dispose()
    {
        _compositor.Dispose();
        _cache.Dispose();
    }

    private ConstructionPreviewFrame BuildFullColorized(Map previewBase, IReadOnlyList<ConstructionPlacement> placements)
    {
        // The overlay starts at the cache resolution, filled with zero, and accumulates one
        // weighted mask per visible layer.
        var overlay = new Map((Resolution)_cache.Resolution, 1);
        overlay.Clear(0f);

        var colors = new List<Color>();
        // Each visible layer is weighted by its rank over this total. For example, 4 visible
        // placements give weights 0.25, 0.5, 0.75 and 1.0.
        var visibleCount = placements.Count(p => p.IsVisible);
        var visibleIndex = 0;
        Map? terrain = null;
        try
        {
            terrain = _compositor.BuildFinal(previewBase, placements, PreviewOptions(), LayerComposited, 0);
            // The color lookup runs only if at least one visible layer was composited; otherwise
            // the overlay stays all zero.
            if (colors.Count > 0)
            {
                var clut = overlay.Clut(colors.ToArray());
                // Clut and Add may return the same map or a new one, so the old map is disposed
                // only when a different instance comes back.
                if (!ReferenceEquals(clut, overlay))
                {
                    overlay.Dispose();
                    overlay = clut;
                }
            }

            var result = new ConstructionPreviewFrame(terrain, overlay);
            // The frame now owns the terrain, and clearing the local keeps the catch block from
            // disposing it.
            terrain = null;
            return result;
        }
        catch
        {
            // On failure, both maps built here are released before the exception is rethrown.
            terrain?.Dispose();
            overlay.Dispose();
            throw;
        }

        // BuildFinal calls this with the maps from before and after each layer. Hidden placements
        // return early, so they never advance visibleIndex.
        void LayerComposited(int _, ConstructionPlacement placement, Map before, Map after)
        {
            if (!placement.IsVisible)
            {
                return;
            }

            visibleIndex++;
            // The change mask is the before/after difference, slightly blurred and then scaled by
            // the layer's weight; the using declarations free each intermediate map.
            using var changedMask = Blends.Difference(before, after);
            using var softenedMask = changedMask.Blur(0.01f);
            var layerAmount = visibleCount == 0 ? 0f : visibleIndex / (float)visibleCount;
            using var scaledMask = softenedMask * layerAmount;
            var composite = overlay.Add(scaledMask);
            if (!ReferenceEquals(composite, overlay))
            {
                overlay.Dispose();
                overlay = composite;
            }

            colors.Add(MarkColors.Random(placement.Color - 1));
        }
    }

    private Map GetBase(Map source)
    {
        var previewBase = _cache.GetBase(source);
        // Compared by reference: a different resized base makes the compositor's cached results
        // stale.
        if (!ReferenceEquals(_previewBase, previewBase))
        {
            _compositor.ClearCache();
            _previewBase = previewBase;
        }

        return previewBase;
    }

    /// <summary>
    /// Every preview build uses high quality and cached intermediates; only FastInteraction varies.
    /// </summary>
    private static ConstructionBuildOptions PreviewOptions(bool fastInteraction = false)
    {
        return new ConstructionBuildOptions
        {
            Quality = Transformer.TransformQuality.High,
            CacheIntermediates = true,
            FastInteraction = fastInteraction
        };
    }
}

/// <summary>
/// Owns both maps: Dispose releases the overlay, if there is one, and then the terrain.
/// </summary>
public sealed class ConstructionPreviewFrame : IDisposable
{
    public Map Terrain { get; }
    public Map? Overlay { get; }

    public ConstructionPreviewFrame(Map terrain, Map? overlay)
    {
        Terrain = terrain;
        Overlay = overlay;
    }

    public void Dispose()
    {
        Overlay?.Dispose();
        Terrain.Dispose();
    }
}
