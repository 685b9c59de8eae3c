/*
 * Composites an ordered list of construction placements onto a base map, keeping an owned copy of
 * the map as it stood just before a selected placement. Interactive rebuilds then redo only the
 * placements from that point on. CacheBefore snapshots every earlier placement with its source
 * map. It keeps, extends or rebuilds the cached map depending on whether the base map, quality and
 * those snapshots still match. BuildInteractive requires an earlier CacheBefore and starts from
 * that cache, while BuildFinal composes every placement from a given base. Prepared sources and
 * masks sit in two small bounded dictionaries that ClearCache and Dispose release.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Utilities;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes.Fx.GodMode;

public sealed partial class ConstructionCompositor : IDisposable
{
    /// <summary>
    /// Maps a placement's SourceIndex to its source map; Capture calls it only for visible
    /// placements.
    /// </summary>
    private readonly Func<int, Map> _sourceProvider;
    /// <summary>
    /// _baseMap is only compared by reference, so a different map instance with equal content still
    /// forces a rebuild; _lastCache is owned and disposed whenever it is replaced.
    /// </summary>
    private Map? _baseMap, _lastCache;
    /// <summary>
    /// One snapshot per placement already baked into _lastCache, so its length is the index where
    /// composing resumes; CachedThroughIndex is -1 when it is empty.
    /// </summary>
    private PrefixEntry[] _prefix = [];
    private Transformer.TransformQuality _prefixQuality;
    private readonly Dictionary<PreparedKey, Map> _prepared = [];
    private readonly Dictionary<MaskKey, Map> _masks = [];
    private bool _disposed;
    /// <summary>
    /// Per-dictionary capacity used by GetCached; adding a fifth entry evicts one first.
    /// </summary>
    private const int IntermediateLimit = 4;

    /// <summary>
    /// For a hidden placement, before and after are the same live map; otherwise before is a
    /// temporary copy disposed right after the handler returns, so handlers must not keep it.
    /// </summary>
    public delegate void LayerCompositedHandler(int index, ConstructionPlacement placement, Map? before, Map after);
    public Map? LastCache { get => _lastCache; }
    public Guid? CachedForPlacement { get; private set; }
    public int CachedThroughIndex { get => _prefix.Length - 1; }

    public ConstructionCompositor(Func<int, Map> sourceProvider) =>
        _sourceProvider = sourceProvider ?? throw new ArgumentNullException(nameof(sourceProvider));

    public void CacheBefore(Map baseMap, IReadOnlyList<ConstructionPlacement> placements, Guid selectedPlacementId, ConstructionBuildOptions options) {
        CheckDisposed();
        // Cached layers are always composed with FastInteraction off, so the cache holds
        // full-detail results.
        options = options with { FastInteraction = false }; ArgumentNullException.ThrowIfNull(baseMap); ArgumentNullException.ThrowIfNull(placements); options.CancellationToken.ThrowIfCancellationRequested();
        int selected = FindPlacementIndex(placements, selectedPlacementId); if (selected < 0) throw new ArgumentOutOfRangeException(nameof(selectedPlacementId));
        var currentPrefix = new PrefixEntry[selected]; for (int i = 0; i < selected; i++) currentPrefix[i] = Capture(placements[i]);
        // The old cache can be reused only if it is alive, built from the same base instance and
        // quality, and covers no more placements than now precede the selection.
        bool extend = _lastCache is { IsDisposed: false } && ReferenceEquals(_baseMap, baseMap) && _prefixQuality == options.Quality && _prefix.Length <= selected;
        // Record equality checks every captured setting, and ReferenceEquals also demands the very
        // same source map instance.
        for (int i = 0; extend && i < _prefix.Length; i++) extend = _prefix[i].Equals(currentPrefix[i]) && ReferenceEquals(_prefix[i].Source, currentPrefix[i].Source);
        // Exact match: nothing to compose, only the selection is recorded.
        if (extend && _prefix.Length == selected) { CachedForPlacement = selectedPlacementId; return; }
        // Works on a copy so a failure or cancellation leaves the previous cache untouched; e.g. a
        // 2-entry prefix and selected index 5 composes placements 2, 3 and 4 onto a copy of the
        // old cache.
        Map? newCache = (extend ? _lastCache! : baseMap).Copy(); try {
            CompositeRange(newCache, placements, extend ? _prefix.Length : 0, selected, options, null);
            // Clearing newCache hands ownership to the field so the finally block does not dispose
            // it.
            _lastCache?.Dispose(); _lastCache = newCache; _baseMap = baseMap; _prefixQuality = options.Quality; _prefix = currentPrefix; CachedForPlacement = selectedPlacementId; newCache = null;
        } finally { newCache?.Dispose(); }
    }

    public Map BuildInteractive(IReadOnlyList<ConstructionPlacement> placements, ConstructionBuildOptions options, LayerCompositedHandler? layerComposited = null) {
        CheckDisposed();
        // Reuses the stored base and selection; CacheBefore throws ArgumentOutOfRangeException if
        // the selected placement is no longer in the list.
        if (_baseMap is null || CachedForPlacement is not { } selected) throw new InvalidOperationException("A cache must be established before interactive construction.");
        CacheBefore(_baseMap, placements, selected, options);
        // Returns a new map owned by the caller; the cache itself is only copied.
        return BuildFrom(_lastCache!, placements, _prefix.Length, options, layerComposited);
    }

    /// <summary>
    /// Placements before fastFromIndex are composed with FastInteraction off; with the default 0
    /// every layer uses the given options.
    /// </summary>
    public Map BuildFinal(Map baseMap, IReadOnlyList<ConstructionPlacement> placements, ConstructionBuildOptions options, LayerCompositedHandler? layerComposited = null, int fastFromIndex = 0) { CheckDisposed(); return BuildFrom(baseMap, placements, 0, options, layerComposited, fastFromIndex); }
    /// <summary>
    /// Copies the source so it is never modified, and disposes the copy if composing throws.
    /// </summary>
    private Map BuildFrom(Map source, IReadOnlyList<ConstructionPlacement> placements, int start, ConstructionBuildOptions options, LayerCompositedHandler? callback, int fastFromIndex = 0) { ArgumentNullException.ThrowIfNull(source); ArgumentNullException.ThrowIfNull(placements); options.CancellationToken.ThrowIfCancellationRequested(); var result = source.Copy(); try { CompositeRange(result, placements, start, placements.Count, options, callback, fastFromIndex); return result; } catch { result.Dispose(); throw; } }

    /// <summary>
    /// Composes placements in the half-open range [start, end) into result in place, checking
    /// cancellation before each placement and once after the loop.
    /// </summary>
    private void CompositeRange(Map result, IReadOnlyList<ConstructionPlacement> placements, int start, int end, ConstructionBuildOptions options, LayerCompositedHandler? callback, int fastFromIndex = 0) {
        for (int i = start; i < end; i++) {
            // Hidden placements are skipped but still reported to the callback.
            options.CancellationToken.ThrowIfCancellationRequested(); var placement = placements[i]; if (!placement.IsVisible) { callback?.Invoke(i, placement, result, result); continue; }
            // The before copy is made only when a callback exists; e.g. with fastFromIndex 3,
            // placements 0 to 2 are forced to full detail.
            using var before = callback is not null ? result.Copy() : null; var layerOptions = i >= fastFromIndex ? options : options with { FastInteraction = false }; CompositePlacement(result, placement, layerOptions); callback?.Invoke(i, placement, before, result);
        }
        options.CancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Hidden placements get a null source, so their source map is never requested.
    /// </summary>
    private PrefixEntry Capture(ConstructionPlacement p) { var tr = p.Transform; var c = p.Composition; return new(p.Id, p.SourceIndex, p.IsVisible, p.IsVisible ? _sourceProvider(p.SourceIndex) : null, tr.X, tr.Y, tr.ScaleX, tr.ScaleY, tr.Rotation, tr.HeightScale, tr.HeightOffset, tr.Shape, tr.FlipX, tr.FlipY, tr.Pivot, c.BlendMode, c.Mask, c.MaskBias, c.Opacity, c.Smoothness, tr.InvertHeight, tr.CustomPivotX, tr.CustomPivotY, c.Operation, c.Transition, c.DetailPreservation, c.Integration, tr.Grounding, tr.GroundingStrength, c.UseThreshold, c.Threshold, c.ThresholdFeather, c.InvertMask); }

    /// <summary>
    /// Also releases every prepared source and mask; a null _lastCache alone is enough to block
    /// reuse in CacheBefore.
    /// </summary>
    public void ClearCache() { _lastCache?.Dispose(); _lastCache = null; _baseMap = null; _prefix = []; CachedForPlacement = null; foreach (var map in _prepared.Values) map.Dispose(); _prepared.Clear(); foreach (var map in _masks.Values) map.Dispose(); _masks.Clear(); }
    /// <summary>
    /// Safe to call repeatedly; only the first call clears.
    /// </summary>
    public void Dispose() { if (_disposed) return; ClearCache(); _disposed = true; }
    private void CheckDisposed() { if (_disposed) throw new ObjectDisposedException(nameof(ConstructionCompositor)); }
    /// <summary>
    /// Returns an existing entry without calling create; the cache keeps ownership. At the limit it
    /// disposes and removes the first key the enumeration yields before adding the new one.
    /// </summary>
    private static Map GetCached<TKey>(Dictionary<TKey, Map> cache, TKey key, Func<Map> create) where TKey : notnull { if (cache.TryGetValue(key, out var existing)) return existing; existing = create(); if (cache.Count >= IntermediateLimit) { foreach (var oldest in cache.Keys) { cache[oldest].Dispose(); cache.Remove(oldest); break; } } cache.Add(key, existing); return existing; }

    /// <summary>
    /// Throws a node failure if any listed transform or composition value is NaN or infinite.
    /// </summary>
    private static void Validate(ConstructionTransform t, ConstructionComposition c) { if (!float.IsFinite(t.X) || !float.IsFinite(t.Y) || !float.IsFinite(t.ScaleX) || !float.IsFinite(t.ScaleY) || !float.IsFinite(t.Rotation) || !float.IsFinite(t.HeightScale) || !float.IsFinite(t.HeightOffset) || !float.IsFinite(t.CustomPivotX) || !float.IsFinite(t.CustomPivotY) || !float.IsFinite(t.Shape) || !float.IsFinite(c.MaskBias) || !float.IsFinite(c.Threshold) || !float.IsFinite(c.ThresholdFeather) || !float.IsFinite(c.Opacity) || !float.IsFinite(c.Smoothness) || !float.IsFinite(c.Transition) || !float.IsFinite(c.DetailPreservation) || !float.IsFinite(c.Integration) || !float.IsFinite(t.GroundingStrength)) throw ExHelper.NodeFailed("Construction transform and composition parameters must be finite."); }
    private static int FindPlacementIndex(IReadOnlyList<ConstructionPlacement> placements, Guid placementId) { for (int i = 0; i < placements.Count; i++) if (placements[i].Id == placementId) return i; return -1; }
    /// <summary>
    /// Magnitude is clamped to at least 0.01 and the sign comes only from the flip flags, e.g.
    /// ScaleX -0.005 with FlipX gives -0.01.
    /// </summary>
    public static Vector2 GetSignedScale(ConstructionTransform t) => new(MathF.Max(.01f, MathF.Abs(t.ScaleX)) * (t.FlipX ? -1 : 1), MathF.Max(.01f, MathF.Abs(t.ScaleY)) * (t.FlipY ? -1 : 1));
    /// <summary>
    /// Rotation is in turns. The pivot-to-centre offset in source pixels is scaled, rotated, then
    /// normalised by the destination size; e.g. pivot (0,0), scale 1, 512 source, 1024 destination,
    /// no rotation adds 0.25 to X and Y.
    /// </summary>
    public static Vector2 GetCenterPosition(ConstructionTransform t, float signedScaleX, float signedScaleY, Resolution source, Resolution destination) { var (px, py) = t.GetPivot(); float localX = (.5f - px) * signedScaleX * source.X, localY = (.5f - py) * signedScaleY * source.Y, angle = t.Rotation * 2 * MathF.PI, cos = MathF.Cos(angle), sin = MathF.Sin(angle), rotatedX = localX * cos - localY * sin, rotatedY = localX * sin + localY * cos; return new Vector2(t.X + rotatedX / destination.X, t.Y + rotatedY / destination.Y); }
    /// <summary>
    /// Height remap is x*s+o, or with InvertHeight -s*x+o+s, e.g. s=2, o=0.1 maps 0 to 2.1 and 1 to
    /// 0.1.
    /// </summary>
    private static Map PrepareSource(Map source, ConstructionTransform t) { var result = source.Copy(); try { if (t.Shape != 0) result = Replace(result, m => NodeSystemPath.ExtensionMethods.Morph(m, t.Shape)); if (t.HeightScale != 1 || t.HeightOffset != 0 || t.InvertHeight) { var scale = new Vector<float>(t.InvertHeight ? -t.HeightScale : t.HeightScale), offset = new Vector<float>(t.HeightOffset + (t.InvertHeight ? t.HeightScale : 0)); result.Process(x => x * scale + offset); } return result; } catch { result.Dispose(); throw; } }
    public static Map CreateMask(Map source, ConstructionComposition c) => DalsaTec.Gaea.Nodes.Core.TerrainMaskGenerator.Create(source, c.Mask, c.MaskBias, c.UseThreshold, c.Threshold, c.ThresholdFeather, c.InvertMask);
    /// <summary>
    /// Without a source map there is no elevation to threshold, so threshold masking is rejected.
    /// </summary>
    public static Map CreateMask(Resolution resolution, ConstructionComposition c) { if (c.UseThreshold) throw new ArgumentException("Height threshold masking requires source elevation.", nameof(c)); return DalsaTec.Gaea.Nodes.Core.TerrainMaskGenerator.Create(resolution, c.Mask, c.MaskBias); }
    /// <summary>
    /// Disposes the input only when the operation returned a different map; a null result is a node
    /// failure.
    /// </summary>
    private static Map Replace(Map current, Func<Map, Map> operation) { var replacement = operation(current); if (replacement is null) throw ExHelper.NodeFailed("Construction clone operation returned no map."); if (!ReferenceEquals(replacement, current)) current.Dispose(); return replacement; }
    /// <summary>
    /// Smoothness is clamped to 0..1. Smooth with zero smoothness, Glue2 and SuperGlue reduce to
    /// plain max or min by operation, and unknown modes return the second argument.
    /// </summary>
    private static Func<float, float, float> GetBlend(ConstructionComposition c) { float s = Math.Clamp(c.Smoothness, 0, 1); bool union = c.Operation == ConstructionBlendOperation.Union; return c.BlendMode switch { TerrainBlendMode.Max => MathF.Max, TerrainBlendMode.Min => MathF.Min, TerrainBlendMode.Add => (a, b) => a + b, TerrainBlendMode.Subtract => (a, b) => a - b, TerrainBlendMode.Smooth when s > 0 => (a, b) => (union ? MathF.Max(a, b) + SmoothCorrection(a, b, s) : MathF.Min(a, b) - SmoothCorrection(a, b, s)), TerrainBlendMode.Smooth => union ? MathF.Max : MathF.Min, TerrainBlendMode.Glue => (a, b) => ConstructionIntegration.BlendGlue(a, b, s, union), TerrainBlendMode.Glue2 or TerrainBlendMode.SuperGlue => union ? MathF.Max : MathF.Min, _ => (_, b) => b }; }
    /// <summary>
    /// Called only with k &gt; 0; e.g. k=0.5 and a=b gives h=1 and 0.125, while any gap of k or
    /// more gives 0.
    /// </summary>
    private static float SmoothCorrection(float a, float b, float k) { float h = MathF.Max(k - MathF.Abs(a - b), 0) / k; return h * h * k * .25f; }
    /// <summary>
    /// The source is matched by identity and hashed by RuntimeHelpers.GetHashCode, so equal-content
    /// maps are different keys.
    /// </summary>
    private readonly record struct PreparedKey(int SourceIndex, Map Source, float Shape, float Scale, float Offset, bool Invert)
    {
        public bool Equals(PreparedKey other) => SourceIndex == other.SourceIndex && ReferenceEquals(Source, other.Source) && Shape.Equals(other.Shape) && Scale.Equals(other.Scale) && Offset.Equals(other.Offset) && Invert == other.Invert;
        public override int GetHashCode() => HashCode.Combine(SourceIndex, RuntimeHelpers.GetHashCode(Source), Shape, Scale, Offset, Invert);
    }
    /// <summary>
    /// Resolution-only masks carry a null Source, which hashes as 0.
    /// </summary>
    private readonly record struct MaskKey(Resolution Resolution, TerrainBlendMask Mask, float Bias, Map? Source, float Threshold, float Feather, bool Invert)
    {
        public bool Equals(MaskKey other) => Resolution == other.Resolution && Mask == other.Mask && Bias.Equals(other.Bias) && ReferenceEquals(Source, other.Source) && Threshold.Equals(other.Threshold) && Feather.Equals(other.Feather) && Invert == other.Invert;
        public override int GetHashCode() => HashCode.Combine(Resolution, Mask, Bias, Source is null ? 0 : RuntimeHelpers.GetHashCode(Source), Threshold, Feather, Invert);
    }
    /// <summary>
    /// Flattened snapshot of one placement; record equality lets CacheBefore detect a change in any
    /// captured field.
    /// </summary>
    private readonly record struct PrefixEntry(Guid Id, int SourceIndex, bool Visible, Map? Source, float X, float Y, float SX, float SY, float Rotation, float HeightScale, float HeightOffset, float Shape, bool FlipX, bool FlipY, ConstructionPivot Pivot, TerrainBlendMode Blend, TerrainBlendMask Mask, float Bias, float Opacity, float Smoothness, bool Invert, float PivotX, float PivotY, ConstructionBlendOperation Operation, float Transition, float Detail, float Integration, ConstructionGrounding Grounding, float GroundingStrength, bool UseThreshold, float Threshold, float ThresholdFeather, bool InvertMask);
}
