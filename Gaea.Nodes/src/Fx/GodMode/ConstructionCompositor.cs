/*
 * Composites an ordered list of placed terrain pieces onto a copy of a base map, one layer at a
 * time, and keeps a cached result of every layer before a selected placement. CacheBefore
 * snapshots the placements ahead of the selection and builds or extends LastCache.
 * BuildInteractive refreshes that cache and then composites only the selected layer and the ones
 * after it. BuildFinal ignores the cache and composites every layer from the base. The fields
 * _baseMap, _prefix, _prefixQuality, LastCache and CachedForPlacement describe one cached state
 * and are always replaced together. CacheBefore must run before BuildInteractive.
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
    /// The before map passed for a visible layer is a temporary copy that is disposed as soon as
    /// the handler returns, so a handler must copy it to keep it. For a hidden layer, before and
    /// after are the same instance.
    /// </summary>
    public delegate void LayerCompositedHandler(int index, ConstructionPlacement placement,
        Map before, Map after);

    private const int IntermediateLimit = 4;

    /// <summary>
    /// Called by Capture for each visible placement in the prefix on every CacheBefore. The cache
    /// is reused only when the provider returns the same instance as the previous call.
    /// </summary>
    private readonly Func<int, Map> _sourceProvider;

    /// <summary>
    /// Maps in both dictionaries are owned and disposed by this compositor, either in ClearCache or
    /// when GetCached evicts them.
    /// </summary>
    private readonly Dictionary<MaskKey, Map>
        _masks = new();

    private readonly Dictionary<PreparedKey, Map>
        _prepared = new();

    /// <summary>
    /// The base map that LastCache was built from. It is compared by reference, so an equal but
    /// different base forces a rebuild.
    /// </summary>
    private Map? _baseMap;

    /// <summary>
    /// One snapshot for each placement already composited into LastCache. Its length is the index
    /// at which interactive rebuilds resume.
    /// </summary>
    private PrefixEntry[] _prefix = Array.Empty<PrefixEntry>();

    private DalsaTec.Gaea.Engine.Utilities.Transformer.TransformQuality _prefixQuality;

    private bool _disposed;

    /// <summary>
    /// Id of the selected placement whose earlier layers LastCache holds. BuildInteractive refuses
    /// to run while this is null.
    /// </summary>
    public Guid? CachedForPlacement { get; private set; }

    /// <summary>
    /// Example: a selection at index 3 caches layers 0 to 2, so this returns 2. With no prefix it
    /// returns -1.
    /// </summary>
    public int CachedThroughIndex => _prefix.Length - 1;

    /// <summary>
    /// Owned by the compositor and disposed when it is replaced or cleared. If it is found already
    /// disposed, CacheBefore rebuilds it from the base.
    /// </summary>
    public Map? LastCache { get; private set; }

    public ConstructionCompositor(Func<int, Map> sourceProvider)
    {
        _sourceProvider =
            sourceProvider ?? throw new ArgumentNullException(nameof(sourceProvider));
    }

    public void CacheBefore(
        Map baseMap,
        IReadOnlyList<ConstructionPlacement> placements,
        Guid selectedPlacementId,
        ConstructionBuildOptions options)
    {
        CheckDisposed();
        // Forces the cached layers to be composited without fast interaction mode.
        options = options with { FastInteraction = false };
        ArgumentNullException.ThrowIfNull(baseMap);
        ArgumentNullException.ThrowIfNull(placements);
        options.CancellationToken.ThrowIfCancellationRequested();
        var selectedIndex =
            FindPlacementIndex(placements, selectedPlacementId);

        // The selected id must be present in the list. Otherwise no cache is built and the old
        // state is left as it was.
        if (selectedIndex < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(selectedPlacementId));
        }

        // Holds placements 0 to selectedIndex-1. Selecting index 0 gives an empty prefix, so the
        // cache is a plain copy of the base.
        var newPrefix =
            new PrefixEntry[selectedIndex];

        for (var i = 0; i < selectedIndex; i++)
        {
            newPrefix[i] = Capture(placements[i]);
        }

        var reuseCache =
            LastCache is
            {
                IsDisposed: false
            }
            && ReferenceEquals(_baseMap, baseMap)
            && _prefixQuality == options.Quality
            && _prefix.Length <= selectedIndex;

        for (var i = 0; reuseCache && i < _prefix.Length; i++)
        {
            // Record equality covers every captured value. The explicit reference check is added
            // because Map equality is not guaranteed to be identity.
            reuseCache =
                _prefix[i].Equals(newPrefix[i])
                && ReferenceEquals(
                    _prefix[i].Source,
                    newPrefix[i].Source);
        }

        // The cached prefix already matches exactly, so only the selection id needs updating.
        if (reuseCache && _prefix.Length == selectedIndex)
        {
            CachedForPlacement =
                selectedPlacementId;

            return;
        }

        // Example: cached length 2, new selection at index 5, with the first two snapshots
        // unchanged. The code copies LastCache and composites layers 2 to 4. Without reuse it
        // copies the base and composites layers 0 to 4.
        var next = (reuseCache
            ? LastCache!
            : baseMap).Copy();

        try
        {
            CompositeRange(
                next,
                placements,
                reuseCache ? _prefix.Length : 0,
                selectedIndex,
                options,
                null);

            // The old cache is disposed, and all state fields are replaced, only after compositing
            // succeeds. A failure leaves the previous cache intact.
            LastCache?.Dispose();
            LastCache = next;
            _baseMap = baseMap;
            _prefixQuality = options.Quality;
            _prefix = newPrefix;
            CachedForPlacement =
                selectedPlacementId;

            // Clearing the local stops the finally block from disposing the map now stored in
            // LastCache. On an exception, the finally block disposes the partial map instead.
            next = null!;
        }
        finally
        {
            next?.Dispose();
        }
    }

    /// <summary>
    /// CacheBefore runs again with the stored base and selection, so edits to earlier placements
    /// are picked up before the remaining layers are composited. It throws if the selected id is no
    /// longer in the list. The returned map is a new copy, separate from LastCache.
    /// </summary>
    public Map BuildInteractive(
        IReadOnlyList<ConstructionPlacement> placements,
        ConstructionBuildOptions options,
        LayerCompositedHandler? layerComposited = null)
    {
        CheckDisposed();

        if (_baseMap is null
            || CachedForPlacement is not { } selectedId)
        {
            throw new InvalidOperationException(
                "Cache a base before interactive rebuild.");
        }

        CacheBefore(
            _baseMap,
            placements,
            selectedId,
            options);

        return BuildFrom(
            LastCache!,
            placements,
            _prefix.Length,
            options,
            layerComposited);
    }

    /// <summary>
    /// Leaves all cached state untouched. Layers below fastFromIndex are composited with
    /// FastInteraction turned off.
    /// </summary>
    public Map BuildFinal(
        Map baseMap,
        IReadOnlyList<ConstructionPlacement> placements,
        ConstructionBuildOptions options,
        LayerCompositedHandler? layerComposited = null,
        int fastFromIndex = 0)
    {
        CheckDisposed();

        return BuildFrom(
            baseMap,
            placements,
            0,
            options,
            layerComposited,
            fastFromIndex);
    }

    /// <summary>
    /// The source is never modified, because work happens on a copy. That copy is returned to the
    /// caller, or disposed if compositing throws.
    /// </summary>
    private Map BuildFrom(
        Map source,
        IReadOnlyList<ConstructionPlacement> placements,
        int start,
        ConstructionBuildOptions options,
        LayerCompositedHandler? callback,
        int fastFromIndex = 0)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(placements);
        options.CancellationToken.ThrowIfCancellationRequested();

        var result = source.Copy();

        try
        {
            CompositeRange(
                result,
                placements,
                start,
                placements.Count,
                options,
                callback,
                fastFromIndex);

            return result;
        }
        catch
        {
            result.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Composites the half-open range [start, end) into result in place.
    /// </summary>
    private void CompositeRange(
        Map result,
        IReadOnlyList<ConstructionPlacement> placements,
        int start,
        int end,
        ConstructionBuildOptions options,
        LayerCompositedHandler? callback,
        int fastFromIndex = 0)
    {
        for (var i = start; i < end; i++)
        {
            options.CancellationToken.ThrowIfCancellationRequested();
            var placement = placements[i];

            if (!placement.IsVisible)
            {
                // Hidden layers are skipped, but the callback still fires so every index in the
                // range is reported.
                callback?.Invoke(
                    i,
                    placement,
                    result,
                    result);

                continue;
            }

            // The before snapshot costs a full map copy, so it is taken only when a callback will
            // receive it.
            Map? before =
                callback is null
                    ? null
                    : result.Copy();

            try
            {
                // Example: with fastFromIndex 3, layers 0 to 2 run with FastInteraction off and
                // later layers use options unchanged. The default of 0 leaves every layer
                // unchanged.
                CompositePlacement(
                    result,
                    placement,
                    i >= fastFromIndex
                        ? options
                        : options with
                        {
                            FastInteraction = false
                        });

                callback?.Invoke(
                    i,
                    placement,
                    before!,
                    result);
            }
            finally
            {
                before?.Dispose();
            }
        }

        // When the range is empty, this is the only cancellation check. Otherwise it also catches
        // cancellation raised during the last layer.
        options.CancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Composites one visible placement into result in place: the prepared source and its mask
    /// come from the compositor's caches, and the integration places them at the transformed
    /// centre with the composition's blend.
    /// </summary>
    private void CompositePlacement(
        Map result,
        ConstructionPlacement placement,
        ConstructionBuildOptions options)
    {
        var t = placement.Transform;
        var c = placement.Composition;
        Validate(t, c);

        var source = _sourceProvider(placement.SourceIndex);
        var prepared = GetCached(
            _prepared,
            new PreparedKey(placement.SourceIndex, source, t.Shape, t.HeightScale, t.HeightOffset, t.InvertHeight),
            () => PrepareSource(source, t));

        var fromHeights = c.UseThreshold || c.InvertMask;
        var mask = GetCached(
            _masks,
            new MaskKey(prepared.Resolution, c.Mask, c.MaskBias, fromHeights ? prepared : null, c.Threshold, c.ThresholdFeather, c.InvertMask),
            () => fromHeights ? CreateMask(prepared, c) : CreateMask(prepared.Resolution, c));

        var scale = GetSignedScale(t);
        var center = GetCenterPosition(t, scale.X, scale.Y, prepared.Resolution, result.Resolution);
        ConstructionIntegration.Apply(prepared, result, mask, t, c, center, scale, GetBlend(c), options);
    }

    /// <summary>
    /// Copies every transform and composition value that CacheBefore compares. Hidden placements
    /// store a null source, so the provider is never called for them. Invert stores InvertHeight,
    /// while InvertMask is a separate field.
    /// </summary>
    private PrefixEntry Capture(
        ConstructionPlacement placement)
    {
        var t = placement.Transform;
        var c = placement.Composition;

        return new PrefixEntry(
            placement.Id,
            placement.SourceIndex,
            placement.IsVisible,
            placement.IsVisible
                ? _sourceProvider(placement.SourceIndex)
                : null,
            t.X,
            t.Y,
            t.ScaleX,
            t.ScaleY,
            t.Rotation,
            t.HeightScale,
            t.HeightOffset,
            t.Shape,
            t.FlipX,
            t.FlipY,
            t.Pivot,
            c.BlendMode,
            c.Mask,
            c.MaskBias,
            c.Opacity,
            c.Smoothness,
            t.InvertHeight,
            t.CustomPivotX,
            t.CustomPivotY,
            c.Operation,
            c.Transition,
            c.DetailPreservation,
            c.Integration,
            t.Grounding,
            t.GroundingStrength,
            c.UseThreshold,
            c.Threshold,
            c.ThresholdFeather,
            c.InvertMask);
    }

    /// <summary>
    /// Disposes every owned map and resets the cached state. BuildInteractive then throws until
    /// CacheBefore runs again.
    /// </summary>
    public void ClearCache()
    {
        LastCache?.Dispose();
        LastCache = null;
        _baseMap = null;
        _prefix = Array.Empty<PrefixEntry>();
        CachedForPlacement = null;

        foreach (var map in _prepared.Values)
        {
            map.Dispose();
        }

        _prepared.Clear();

        foreach (var map in _masks.Values)
        {
            map.Dispose();
        }

        _masks.Clear();
    }

    /// <summary>
    /// Repeated calls do nothing. Any later public call throws ObjectDisposedException through
    /// CheckDisposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        ClearCache();
        _disposed = true;
    }

    private void CheckDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(
                nameof(ConstructionCompositor));
        }
    }

    /// <summary>
    /// On a miss, it creates the value and adds it. If the cache already holds 16 entries, one
    /// enumerated entry is first disposed and removed. If create throws, nothing is added. Returned
    /// maps stay owned by the cache, and a later eviction can dispose them.
    /// </summary>
    private static Map GetCached<TKey>(
        Dictionary<TKey, Map> cache,
        TKey key,
        Func<Map> create)
        where TKey : notnull
    {
        if (cache.TryGetValue(key, out var value))
        {
            return value;
        }

        value = create();

        if (cache.Count >= 16)
        {
            foreach (var (oldKey, oldValue) in cache)
            {
                oldValue.Dispose();
                // Removing during enumeration is tolerated here only because the loop breaks
                // immediately afterwards.
                cache.Remove(oldKey);

                break;
            }
        }

        cache.Add(key, value);

        return value;
    }

    /// <summary>
    /// Rejects NaN or infinite values in every float parameter listed. Enum and bool fields are not
    /// checked.
    /// </summary>
    private static void Validate(
        ConstructionTransform t,
        ConstructionComposition c)
    {
        if (!float.IsFinite(t.X)
            || !float.IsFinite(t.Y)
            || !float.IsFinite(t.ScaleX)
            || !float.IsFinite(t.ScaleY)
            || !float.IsFinite(t.Rotation)
            || !float.IsFinite(t.HeightScale)
            || !float.IsFinite(t.HeightOffset)
            || !float.IsFinite(t.CustomPivotX)
            || !float.IsFinite(t.CustomPivotY)
            || !float.IsFinite(t.Shape)
            || !float.IsFinite(c.MaskBias)
            || !float.IsFinite(c.Threshold)
            || !float.IsFinite(c.ThresholdFeather)
            || !float.IsFinite(c.Opacity)
            || !float.IsFinite(c.Smoothness)
            || !float.IsFinite(c.Transition)
            || !float.IsFinite(c.DetailPreservation)
            || !float.IsFinite(c.Integration)
            || !float.IsFinite(t.GroundingStrength))
        {
            throw ExHelper.NodeFailed(
                "The construction contains a non-finite value.");
        }
    }

    /// <summary>
    /// Linear search that returns the first match, so with duplicate ids the earliest wins. Returns
    /// -1 when the id is absent.
    /// </summary>
    private static int FindPlacementIndex(
        IReadOnlyList<ConstructionPlacement> placements,
        Guid placementId)
    {
        for (var i = 0; i < placements.Count; i++)
        {
            if (placements[i].Id == placementId)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// The magnitude is clamped to at least 0.001, and its sign comes only from the flip flags.
    /// Example: ScaleX -2 with FlipX false gives 2. ScaleX 0 with FlipX true gives -0.001.
    /// </summary>
    public static Vector2 GetSignedScale(
        ConstructionTransform t)
    {
        return new Vector2(
            MathF.Max(0.001f, MathF.Abs(t.ScaleX))
                * (t.FlipX ? -1 : 1),
            MathF.Max(0.001f, MathF.Abs(t.ScaleY))
                * (t.FlipY ? -1 : 1));
    }

    /// <summary>
    /// Takes the offset from the pivot to the piece centre in source pixels, scales it, and rotates
    /// it by Rotation degrees. It then divides by the destination resolution and adds the result to
    /// the normalized position. Example: pivot (0,0), scale 1, source 100 and destination 200, no
    /// rotation gives X+0.25 and Y+0.25. A centre pivot returns (X, Y).
    /// </summary>
    public static Vector2 GetCenterPosition(
        ConstructionTransform t,
        float signedScaleX,
        float signedScaleY,
        Resolution source,
        Resolution destination)
    {
        var (pivotX, pivotY) = t.GetPivot();

        var px =
            (0.5f - pivotX)
            * signedScaleX
            * source.X;

        var py =
            (0.5f - pivotY)
            * signedScaleY
            * source.Y;

        var rotation =
            t.Rotation * (MathF.PI / 180);

        var cos = MathF.Cos(rotation);
        var sin = MathF.Sin(rotation);

        var rx =
            px * cos - py * sin;

        var ry =
            px * sin + py * cos;

        return new Vector2(
            t.X + rx / destination.X,
            t.Y + ry / destination.Y);
    }

    /// <summary>
    /// Returns a new map owned by the caller, and the source is left unchanged.
    /// </summary>
    private static Map PrepareSource(
        Map source,
        ConstructionTransform t)
    {
        var result = source.Copy();

        try
        {
            if (t.Shape != 0)
            {
                // Replace disposes the copy whenever ApplyFalloff returns a different map.
                result = Replace(
                    result,
                    m => m.ApplyFalloff(t.Shape));
            }

            if (t.HeightScale != 1f
                || t.HeightOffset != 0
                || t.InvertHeight)
            {
                // Inversion maps x to offset + scale*(1-x). Example: scale 2, offset 0.1 and x
                // 0.25 give -0.5 + 2.1 = 1.6.
                var scale =
                    new Vector<float>(
                        t.InvertHeight
                            ? -t.HeightScale
                            : t.HeightScale);

                var offset =
                    new Vector<float>(
                        t.HeightOffset
                        + (t.InvertHeight
                            ? t.HeightScale
                            : 0));

                result.Process(
                    x => x * scale + offset);
            }

            return result;
        }
        catch
        {
            // result always refers to the newest map at this point, so the intermediate that is
            // still alive is the one disposed.
            result.Dispose();
            throw;
        }
    }

    public static Map CreateMask(
        Map source,
        ConstructionComposition c)
    {
        return
            TerrainMaskGenerator.Create(
                source,
                c.Mask,
                c.MaskBias,
                c.UseThreshold,
                c.Threshold,
                c.ThresholdFeather,
                c.InvertMask);
    }

    /// <summary>
    /// A threshold mask needs terrain heights, so asking for one with only a resolution throws.
    /// </summary>
    public static Map CreateMask(
        Resolution resolution,
        ConstructionComposition c)
    {
        if (c.UseThreshold)
        {
            throw new ArgumentException(
                "Threshold mask requires source terrain.",
                nameof(c));
        }

        return
            TerrainMaskGenerator.Create(
                resolution,
                c.Mask,
                c.MaskBias);
    }

    /// <summary>
    /// Takes ownership of current. If the operation returns a different map, current is disposed.
    /// If it returns the same instance, that instance is kept. A null result throws and leaves
    /// disposing current to the caller.
    /// </summary>
    private static Map Replace(
        Map current,
        Func<Map, Map> operation)
    {
        var next = operation(current);

        if (next is null)
        {
            throw ExHelper.NodeFailed(
                "An operation returned null.");
        }

        if (!ReferenceEquals(next, current))
        {
            current.Dispose();
        }

        return next;
    }

    /// <summary>
    /// Returns a per-sample function of two heights. Unknown modes return the second argument
    /// unchanged. Smoothness is clamped to [0, 1]. Glue2 and SuperGlue reduce to a hard max or min
    /// in this function.
    /// </summary>
    private static Func<float, float, float> GetBlend(
        ConstructionComposition c)
    {
        var smoothness =
            Math.Clamp(
                c.Smoothness,
                0,
                1);

        var union =
            c.Operation
            == ConstructionBlendOperation.Union;

        switch (c.BlendMode)
        {
            case TerrainBlendMode.Max:
                return MathF.Max;

            case TerrainBlendMode.Min:
                return MathF.Min;

            case TerrainBlendMode.Add:
                return static (a, b) => a + b;

            case TerrainBlendMode.Subtract:
                return static (a, b) => a - b;

            case TerrainBlendMode.Smooth:
                // A zero smoothness would divide by zero in SmoothCorrection, so the smooth mode
                // falls back to a hard max or min.
                if (smoothness <= 0)
                {
                    return union
                        ? MathF.Max
                        : MathF.Min;
                }

                return (a, b) =>
                    union
                        ? MathF.Max(a, b)
                        + SmoothCorrection(
                            a,
                            b,
                            smoothness)
                        : MathF.Min(a, b)
                        - SmoothCorrection(
                            a,
                            b,
                            smoothness);

            case TerrainBlendMode.Glue:
                return (a, b) =>
                    ConstructionIntegration.BlendGlue(
                        a,
                        b,
                        smoothness,
                        union);

            case TerrainBlendMode.Glue2:
            case TerrainBlendMode.SuperGlue:
                return union
                    ? MathF.Max
                    : MathF.Min;

            default:
                return static (_, b) => b;
        }
    }

    /// <summary>
    /// Returns 0 once the heights differ by k or more, and peaks at k/4 when they are equal.
    /// Example: k 0.5, a 0.4 and b 0.5 give h 0.8 and a correction of 0.08, so a union yields 0.58.
    /// </summary>
    private static float SmoothCorrection(
        float a,
        float b,
        float k)
    {
        var h = MathF.Max(k - MathF.Abs(a - b), 0f) / k;

        return h * h * k * 0.25f;
    }

    /// <summary>
    /// The source is matched by reference and hashed by identity, so Map equality is never
    /// consulted. The floats use Equals, under which NaN matches NaN.
    /// </summary>
    private readonly record struct PreparedKey(
        int SourceIndex,
        Map Source,
        float Shape,
        float Scale,
        float Offset,
        bool Invert)
    {
        public bool Equals(PreparedKey other)
        {
            return SourceIndex == other.SourceIndex
                   && ReferenceEquals(Source, other.Source)
                   && Shape.Equals(other.Shape)
                   && Scale.Equals(other.Scale)
                   && Offset.Equals(other.Offset)
                   && Invert == other.Invert;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(
                SourceIndex,
                RuntimeHelpers.GetHashCode(Source),
                Shape,
                Scale,
                Offset,
                Invert);
        }
    }

    /// <summary>
    /// Source is null for masks built from a resolution alone, and it hashes to 0 in that case.
    /// </summary>
    private readonly record struct MaskKey(
        Resolution Resolution,
        TerrainBlendMask Mask,
        float Bias,
        Map? Source,
        float Threshold,
        float Feather,
        bool Invert)
    {
        public bool Equals(MaskKey other)
        {
            return Resolution == other.Resolution
                   && Mask == other.Mask
                   && Bias.Equals(other.Bias)
                   && ReferenceEquals(Source, other.Source)
                   && Threshold.Equals(other.Threshold)
                   && Feather.Equals(other.Feather)
                   && Invert == other.Invert;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(
                Resolution,
                Mask,
                Bias,
                Source is null
                    ? 0
                    : RuntimeHelpers.GetHashCode(Source),
                Threshold,
                Feather,
                Invert);
        }
    }

    /// <summary>
    /// Default record equality covers every field. CacheBefore adds its own reference check on
    /// Source.
    /// </summary>
    private readonly record struct PrefixEntry(
        Guid Id,
        int SourceIndex,
        bool Visible,
        Map? Source,
        float X,
        float Y,
        float SX,
        float SY,
        float Rotation,
        float HeightScale,
        float HeightOffset,
        float Shape,
        bool FlipX,
        bool FlipY,
        ConstructionPivot Pivot,
        TerrainBlendMode Blend,
        TerrainBlendMask Mask,
        float Bias,
        float Opacity,
        float Smoothness,
        bool Invert,
        float PivotX,
        float PivotY,
        ConstructionBlendOperation Operation,
        float Transition,
        float Detail,
        float Integration,
        ConstructionGrounding Grounding,
        float GroundingStrength,
        bool UseThreshold,
        float Threshold,
        float ThresholdFeather,
        bool InvertMask);
}
