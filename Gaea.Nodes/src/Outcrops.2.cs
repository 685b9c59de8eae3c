/*
 * Builds a set of rock stamps from gradients and noise, scatters many scaled and rotated copies of
 * them over a heightmap, adds the result to the input, then wears it down with a crumble pass and,
 * optionally, two crater-mask passes. Execute owns the stamp list. GenerateOutcropStamps fills it
 * according to the chosen type, and BombOutcrops consumes it and returns a new map. The stamps are
 * freed in a finally block. Every random choice comes from XorShift64Star generators seeded from
 * the node seed, so the same inputs give the same terrain. A lock-guarded cache of stamps, keyed
 * by the six generation inputs, can be emptied with ClearStampCache.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.SyclFunctions;
using DalsaTec.Gaea.Engine.Utilities;
using DalsaTec.Gaea.Nodes.Core;
using System.Numerics;

namespace DalsaTec.Gaea.Nodes;

/// <summary>
/// The Outcrops node places pre-generated rock outcropping stamps onto the terrain,
/// simulating weathered rock formations that protrude from slopes, cliffs, and mountain faces.
/// </summary>
[Toolbox(NodeCategory.Surface)]
[Family("Rocky")]
[Name("Outcrops")]
[Classification(Classification.Diffuse)]
[ShortCode("oc")]
[Icon("x-rocky")]
public class Outcrops : Node
{
    public Outcrops()
    {
        Name = "Outcrops";
    }

    /// <summary>
    /// Outcropping type.
    /// </summary>
    [Group("Outcrops")]
    [Parameter(parameter: Parameters.List, defaultValue: OutcropType.A, min: 0f, max: 1f)]
    public OutcropType Type { get; set; }

    /// <summary>
    /// Number of unique outcrop stamps to generate (2-10). Each is composited onto the terrain.
    /// </summary>
    [Parameter(3f, 2f, 10f)]
    public int Variations { get; set; } = 3;

    /// <summary>
    /// Layering effect. Lower means more slanted layers.
    /// </summary>
    [Parameter(0.1f, 0f, 1f)]
    public float Strata { get; set; } = 0.1f;

    /// <summary>
    /// Stamp spacing. Lower is more spaced out.
    /// </summary>
    [Parameter(0.2f, 0f, 1f)]
    public float Density { get; set; } = 0.2f;

    /// <summary>
    /// The shape of the outcrop.
    /// </summary>
    [Parameter(0f, -1f, 1f)]
    public float Shape { get; set; }

    /// <summary>
    /// Weathers the blocky outcrops.
    /// </summary>
    [Parameter(true, 0f, 1f)]
    public bool Chipped { get; set; } = true;

    /// <summary>
    /// Seed value controlling random placement of stamps.
    /// </summary>
    [Parameter(Parameters.Seed)]
    public int Seed { get; set; } = Global.GetRandomSeed();

    /// <summary>
    /// Size variation within a stamp, X = minimum and Y = maximum.
    /// </summary>
    [Group("Variation Range")]
    [Parameter(0.65f, 1f, 0f, 1f)]
    public Float2 Size { get; set; } = new Float2(0.65f, 1f);

    /// <summary>
    /// Height variation within a stamp, X = minimum and Y = maximum.
    /// </summary>
    [Parameter(0.45f, 0.8f, 0f, 1f)]
    public Float2 Height { get; set; } = new Float2(0.45f, 1f);

    /// <summary>
    /// Rotation limit for outcropping stamps, X = 0 and Y = Limit. If XY is equal to 0 no rotation is applied.
    /// </summary>
    [Parameter(0f, 0.6f, 0f, 1f)]
    public Float2 Rotation { get; set; } = new Float2(0f, 0.6f);

    /// <summary>
    /// Static entry point for the whole pipeline. The returned map belongs to the caller. The
    /// stamps are only working data and are freed whether BombOutcrops returns or throws. Placement
    /// uses Seed + 13, so its random sequence differs from the one that generated the stamps.
    /// </summary>
    internal static Map Execute(Map input, OutcropType Type = OutcropType.A, int Variations = 3, float Strata = 0.1f, float Density = 0.2f, float Shape = 0f, bool Chipped = true, int Seed = 0, Float2 Size = default, Float2 Height = default, Float2 Rotation = default)
    {
        // The list is created before the try block so the finally block can free any stamps added
        // before a failure partway through generation.
        var stamps = new List<Map>();
        try
        {
            GenerateOutcropStamps(input.Resolution, Type, Variations, Strata, Shape, Seed, stamps);

            return BombOutcrops(input, stamps, Density, Chipped, Seed + 13, Size, Height, Rotation);
        }
        finally
        {
            DisposeStamps(stamps);
        }
    }

    /// <summary>
    /// Appends one stamp per variation to the caller's list. Each case builds its base shape once,
    /// outside the loop, shares it across all variations and frees it after the loop. If variations
    /// is zero or negative, nothing is added and BombOutcrops later throws.
    /// </summary>
    private static void GenerateOutcropStamps(
        Resolution resolution, OutcropType type, int variations, float strata, float shape, int seed, List<Map> stamps)
    {
        // Draws are consumed in loop order, so adding, removing or reordering any rng.Next call
        // changes every later stamp for the same seed.
        var rng = new XorShift64Star(seed);
        // Only the X extent of the resolution sizes and centres the base gradients, for example a
        // centre of res * 0.5 = 512 at a resolution of 1024.
        int res = resolution.X;

        switch (type)
        {
            // Type A warps a flattened hemisphere, terraces it, narrows it on one axis and remaps
            // it.
            case OutcropType.A:
                using (var dome = Gradients.HemisphereFlattened(resolution,
                    res * 0.5f, res * 0.5f, res * 0.55f, equator: 0.3f))
                {
                    for (int i = 0; i < variations; i++)
                    {
                        StatusUpdate($"Stamp {i + 1}/{variations}");
                        // The per-stamp seed offsets the node seed by the loop index; for example,
                        // seed 5 gives warp seeds 5, 6 and 7 for three variations.
                        int stampSeed = seed + i;
                        using var morphed = Warps.FractalWarp(dome,
                            amount: 0.2f,
                            scale: 0.5f,
                            relief: true,
                            detail: 0f,
                            noiseType: WarpNoiseType.Simplex,
                            ridge: 0.5f,
                            tile: 19,
                            reduce: 0.5f,
                            seedable: false,
                            iterations: rng.Next(1, 5),
                            iterationMode: IterativeWarpMode.Shear,
                            edgeBehaviour: EdgeBehaviour.Constant,
                            seed: stampSeed
                        );
                        // ComplexTerraces returns several maps and only the first is used. The
                        // flat-border width is drawn between strata and twice strata, so the
                        // default 0.1 gives 0.1 to 0.2, and a strata of 0 always gives 0.
                        using var layered = Profiles.ComplexTerraces(morphed,
                            terraces: 0.5f,
                            shape: shape,
                            flatBorders: rng.Next(strata, strata * 2f),
                            bevel: 0.25f,
                            type: 0, // Convex
                            tile: 19,
                            seed: seed + i + 2)[0];
                        // The terraced shape is scaled by 0.75 on one axis and 1 on the other,
                        // giving an elongated stamp.
                        using var scaledM = Transform.Scale(layered, 0.75f, 1f);
                        // Only the Remap result is kept. The other maps in this iteration are
                        // disposed by their using declarations when the iteration ends.
                        stamps.Add(scaledM.Remap(range: 0.8f));
                    }
                }
                break;
            // Type B turns a radial gradient into a cone with DistanceRT, zooms it by 0.9, gives
            // it one shear warp and terraces it. The result is scaled by 0.85 and fitted.
            case OutcropType.B:
                using (var cone = Gradients.RadialGradient(size: res,
                    centerX: res * 0.5f, centerY: res * 0.5f,
                    sizeX: res * 0.7f, sizeY: 1f))
                {
                    for (int i = 0; i < variations; i++)
                    {
                        StatusUpdate($"Stamp {i + 1}/{variations}");
                        int stampSeed = seed + i;
                        using var distance = Morph.DistanceRT(cone,
                            style: DistanceRTStyle.Subtract,
                            exponent: 2,
                            amount: 0.75f,
                            centerX: 0f,
                            centerY: 0f,
                            sizeX: 0.5f,
                            sizeY: 0f,
                            useMap: false,
                            flip: false,
                            seed: seed + i);
                        using var warped = Transform.Zoom(distance, 0.9f);
                        using var morphed = Warps.FractalWarp(warped,
                            amount: 0.2f,
                            scale: 2f,
                            relief: true,
                            detail: 0f,
                            noiseType: WarpNoiseType.Simplex,
                            ridge: 0.5f,
                            tile: 19,
                            reduce: 0.5f,
                            seedable: false,
                            iterations: 1,
                            iterationMode: IterativeWarpMode.Shear,
                            edgeBehaviour: EdgeBehaviour.Constant,
                            seed: stampSeed);
                        using var layered = Profiles.ComplexTerraces(morphed,
                            terraces: 0.5f,
                            shape: shape,
                            flatBorders: rng.Next(strata, strata * 2f),
                            bevel: 0.5f,
                            type: 0, // Convex
                            tile: 19,
                            seed: seed + i + 7)[0];
                        using var scaledM = Transform.Scale(layered, 0.85f, 1f);
                        // Fit(0.8f, 0.3f) produces the stored stamp, where the other types use
                        // Remap.
                        stamps.Add(scaledM.Fit(0.8f, 0.3f));
                    }
                }
                break;
            // Type C builds each stamp from fresh cellular noise weighted by a radial mask. The
            // noise is warped, shaped into buttresses with a high-exponent DistanceRT, warped
            // again, terraced and median-filtered.
            case OutcropType.C:
                using (var mask = Gradients.RadialGradient(size: res,
                    centerX: res * 0.5f, centerY: res * 0.5f,
                    sizeX: res * 1, sizeY: 1f))
                {
                    for (int i = 0; i < variations; i++)
                    {
                        StatusUpdate($"Stamp {i + 1}/{variations}");
                        // Each variation generates its own cellular noise from seed + i, and only
                        // the first returned map is used.
                        using var graniteNoise = Cellular3D.Cell3D(resolution, null, null, 0.45f, 0.75f, 1f, 1f, 1f, 1f, 1f, 1f, seed + i, false)[0];
                        // Multiplying by the shared radial mask weights the noise by the gradient
                        // before any warping.
                        using var maskedNoise = graniteNoise * mask;
                        // The seed + 101 + i offset keeps this first warp's seed apart from the
                        // second warp, which uses seed + i.
                        using var warped0 = Warps.FractalWarp(maskedNoise,
                            amount: 0.1f,
                            scale: 2f,
                            relief: true,
                            detail: 0f,
                            noiseType: WarpNoiseType.Simplex,
                            ridge: 0.5f,
                            tile: 19,
                            reduce: 0.5f,
                            seedable: false,
                            iterations: 1,
                            iterationMode: IterativeWarpMode.Shear,
                            edgeBehaviour: EdgeBehaviour.Constant,
                            seed: seed + 101 + i);
                        using var buttresses = Morph.DistanceRT(warped0,
                            style: DistanceRTStyle.Center,
                            exponent: 16,
                            amount: 1f,
                            centerX: 0f,
                            centerY: 0f,
                            sizeX: 0.25f,
                            sizeY: 0f,
                            useMap: false,
                            flip: false,
                            seed + i);
                        using var warped = Warps.FractalWarp(buttresses,
                            amount: 0.1f,
                            scale: 2f,
                            relief: true,
                            detail: 0f,
                            noiseType: WarpNoiseType.Simplex,
                            ridge: 0.5f,
                            tile: 19,
                            reduce: 0.5f,
                            seedable: false,
                            iterations: 1,
                            iterationMode: IterativeWarpMode.Shear,
                            edgeBehaviour: EdgeBehaviour.Constant,
                            seed: seed + i);
                        using var layered = Profiles.ComplexTerraces(warped,
                            terraces: 0.5f,
                            shape: shape,
                            flatBorders: rng.Next(strata, strata * 2f),
                            bevel: 0.5f,
                            type: 0, // Convex
                            tile: 19,
                            seed: seed + i)[0];
                        // A median filter of size 1 in HighSpeed quality smooths the terraced
                        // result before the final remap to range 0.7.
                        using var smoothed = MedianFilter.ResolutionIndependent(layered,
                            size: 1,
                            MedianFilter.MedianQuality.HighSpeed,
                            ignoreTransparency: true);
                        stamps.Add(smoothed.Remap(range: 0.7f));
                    }
                }
                break;
            // Type D follows type C but terraces once before the buttress step and once after it,
            // then wears the result. The warp source warpModD is generated once from seed + 2 and
            // shared by every variation.
            case OutcropType.D:
                using (var maskD = Gradients.RadialGradient(size: res,
                    centerX: res * 0.5f, centerY: res * 0.5f,
                    sizeX: res * 1, sizeY: 1f))
                using (var warpModD = Cellular3D.Cell3D(resolution, null, null, 1f, 0f, 1f, 1f, 1f, 1f, 1f, 1f, seed + 2, false)[0])
                {
                    for (int i = 0; i < variations; i++)
                    {
                        StatusUpdate($"Stamp {i + 1}/{variations}");
                        // The noise here uses 0.3 where type C uses 0.45 for the same parameter;
                        // the other noise settings match.
                        using var graniteNoise = Cellular3D.Cell3D(resolution, null, null, 0.3f, 0.75f, 1f, 1f, 1f, 1f, 1f, 1f, seed + i, false)[0];
                        using var maskedNoise = graniteNoise * maskD;
                        using var warped0 = Warps.FractalWarp(maskedNoise,
                            amount: 0.1f,
                            scale: 2f,
                            relief: true,
                            detail: 0f,
                            noiseType: WarpNoiseType.Simplex,
                            ridge: 0.5f,
                            tile: 19,
                            reduce: 0.5f,
                            seedable: false,
                            iterations: 1,
                            iterationMode: IterativeWarpMode.Shear,
                            edgeBehaviour: EdgeBehaviour.Constant,
                            seed: seed + 101 + i);
                        // Type D takes two strata draws per stamp, while the other types take one,
                        // so their rng sequences do not line up.
                        using var layered0 = Profiles.ComplexTerraces(warped0,
                            terraces: 0.5f,
                            shape: shape,
                            flatBorders: rng.Next(strata, strata * 2f),
                            bevel: 0.5f,
                            type: 0, // Convex
                            tile: 19,
                            seed: seed + i)[0];
                        using var buttresses = Morph.DistanceRT(layered0,
                            style: DistanceRTStyle.Center,
                            exponent: 16,
                            amount: 1f,
                            centerX: 0f,
                            centerY: 0f,
                            sizeX: 0.25f,
                            sizeY: 0f,
                            useMap: false,
                            flip: false,
                            seed + i);
                        using var warped = Warps.FractalWarp(buttresses,
                            amount: 0.1f,
                            scale: 2f,
                            relief: true,
                            detail: 0f,
                            noiseType: WarpNoiseType.Simplex,
                            ridge: 0.5f,
                            tile: 19,
                            reduce: 0.5f,
                            seedable: false,
                            iterations: 1,
                            iterationMode: IterativeWarpMode.Shear,
                            edgeBehaviour: EdgeBehaviour.Constant,
                            seed: seed + i);
                        using var layered = Profiles.ComplexTerraces(warped,
                            terraces: 0.5f,
                            shape: shape,
                            flatBorders: rng.Next(strata, strata * 2f),
                            bevel: 0.5f,
                            type: 0, // Convex
                            tile: 19,
                            seed: seed + i)[0];
                        using var smoothed = MedianFilter.ResolutionIndependent(layered,
                            size: 1,
                            MedianFilter.MedianQuality.HighSpeed,
                            ignoreTransparency: true);
                        // Wear
                        using (var mask = SlopeBlurCore.Warp(smoothed, warpModD, amplitude: 30.4f, 1, 0f, false, SlopeQuality.Better))
                        using (var worn = MapOps.Mask(smoothed, mask))
                        stamps.Add(worn.Remap(range: 0.7f));
                    }
                }
                break;
            // Any enum value outside A to D throws before any stamp is added.
            default:
                throw new ArgumentOutOfRangeException(nameof(type), type, null);
        }
    }

    /// <summary>
    /// Stamps random copies of the stamps into an empty single-channel layer and adds that layer to
    /// the input. The sum then goes through a crumble pass and, when chipped is set, two
    /// crater-mask passes. The caller keeps ownership of the input and the stamps.
    /// </summary>
    private static Map BombOutcrops(
        Map input, List<Map> stamps, float density, bool chipped, int seed,
        Float2 size, Float2 height, Float2 rotation)
    {
        // An empty list would make rng.Next(stamps.Count) meaningless, so it is rejected up front.
        if (stamps.Count == 0)
        {
            throw new ArgumentException("No stamps available", nameof(stamps));
        }

        var rng = new XorShift64Star(seed);
        // rand normalizes the exponential curve applied to radAmp below: with radAmp = 1, exp(7.9
        // - 6.3) - 1 = exp(1.6) - 1 ≈ 3.95, so rand is its reciprocal and the product reaches 1
        // at radAmp = 1.
        var rand = 1.0f / (MathF.Exp(7.9f + -6.3f) - 1.0f);
        // The placement count is density times 2000, truncated to an int. The default 0.2 gives
        // 400 stamps, and a density of 0 places none, leaving only the crumble and crater passes.
        var limit = (int)(density * 2000f);

        // The layer starts at zero and is written with Maximum blending, so overlapping stamps
        // keep the higher height instead of adding up.
        using var outcrops = new Map(input.Resolution, channels: 1);
        outcrops.Clear(new float[1]);

        for (int p = 0; p < limit; p++)
        {
            // A stamp index is drawn for each placement, so a stamp can be used any number of
            // times.
            var stamp = stamps[rng.Next(stamps.Count)];

            // The height amplitude is drawn between height.X and height.Y and later multiplied by
            // the size factor, so smaller stamps are also lower.
            float scale = rng.Next(height.X, height.Y);
            float radAmp = rng.Next(size.X, size.Y);
            // This is an exponential remap of the sampled size. With the rand factor, this step
            // reaches 1 at radAmp = 1 and falls off exponentially below it; below about 0.8 the
            // curve is negative, so it is floored at 0.
            radAmp = MathF.Max(0f, (MathF.Exp(radAmp * 7.9f + -6.3f) - 1.0f) * rand);
            // This maps the remapped factor back into [size.X, size.Y]. With the default (0.65, 1)
            // a factor of 0 gives 0.65.
            radAmp = size.X + (size.Y - size.X) * radAmp;
            // Worked example with the default size (0.65, 1): a draw of 0.9 gives exp(0.81) - 1 ≈
            // 1.25, times rand ≈ 0.253 gives ≈ 0.32. That maps to 0.65 + 0.35 × 0.32 ≈ 0.76, and a
            // height draw of 0.6 becomes an amplitude of ≈ 0.45.
            scale *= radAmp;

            // Arguments are evaluated left to right, so the offset X, offset Y and rotation draws
            // happen in that order. The rotation is 360 times a draw between rotation.X and
            // rotation.Y; the default (0, 0.6) allows up to 216 degrees. Clipping cuts off parts
            // of stamps that fall past the map edge.
            Transformer.MultiTransform(
                map: stamp,
                target: outcrops,
                offset: new Vector2(rng.Next(), rng.Next()),
                scale: new Vector2(radAmp),
                rotation: 360f * rng.Next(rotation.X, rotation.Y),
                amplitude: scale,
                blendMode: Transformer.BlendMode.Maximum,
                quality: Transformer.TransformQuality.Best,
                target2: null,
                clip: true,
                anchor: Transformer.AnchorPosition.TopLeft);
        }

        // The sum is a new map owned by this method until it is returned; the catch block frees it
        // on failure. The outcrops layer is freed by its using declaration.
        var dis = input + outcrops;
        try
        {
            // Apply decay
            using (var dis2 = dis.Copy())
            {
                var dis3 = Simulations.Crumble(dis2, null, 0.3f, 0.5f, 0.35f, 0.45f, 0f, 0.45f, 0.45f, 0.1f, 0.2f)[0];
                // Crumble may return the map it was given, which the using block frees, so that
                // case keeps a copy. The old map is never passed in and is always disposed.
                if (ReferenceEquals(dis2, dis3)) dis3 = dis2.Copy();
                dis.Dispose();
                dis = dis3;
            }

            // Chipping applies two crater masks in turn: a coarse one with scale 15.1 and density
            // 19.1 seeded with seed, then a fine one with scale 0.1 and density 0.2 seeded with
            // seed + 5.
            if (chipped)
            {
                // Apply cratering mask
                using (var dis2 = dis.Copy())
                {
                    // Each crater mask is generated from a copy of the current height map, so each
                    // mask follows the terrain as left by the previous step.
                    using (var mask = Landscapes.Craterfield(dis2,
                               res: input.Resolution,
                               scale: 15.1f,
                               density: 19.1f,
                               stopThreshold: 79.1f,
                               extraSeed: 0,
                               style: 0,
                               seed: seed))
                    {
                        var dis4 = MapOps.Mask(dis, mask);
                        // Mask may hand back the map it was given, so the old map is freed only
                        // when a different instance came back; otherwise the result itself would
                        // be freed.
                        if (!ReferenceEquals(dis, dis4)) dis.Dispose();
                        dis = dis4;
                    }
                }
                using (var dis2 = dis.Copy())
                {
                    using (var mask = Landscapes.Craterfield(dis2,
                               res: input.Resolution,
                               scale: 0.1f,
                               density: 0.2f,
                               stopThreshold: 79.1f,
                               extraSeed: 0,
                               style: 0,
                               seed: seed + 5))
                    {
                        var dis4 = MapOps.Mask(dis, mask);
                        if (!ReferenceEquals(dis, dis4)) dis.Dispose();
                        dis = dis4;
                    }
                }
            }

            // On success, ownership of the final map passes to the caller.
            return dis;
        }
        catch
        {
            // Maps from the inner using blocks are already freed by the time this runs, so only
            // the current working map remains to dispose before rethrowing.
            dis.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Frees every map in the list and empties it, so the list never holds disposed maps. A null
    /// list is ignored, which lets the cache pass its field as is.
    /// </summary>
    private static void DisposeStamps(List<Map>? stamps)
    {
        if (stamps == null)
        {
            return;
        }

        foreach (var stamp in stamps)
        {
            stamp.Dispose();
        }

        stamps.Clear();
    }

    /// <summary>
    /// One key per distinct (Resolution, Type, Variations, Strata, Shape, Seed) tuple: the six inputs
    /// that control stamp generation.
    /// </summary>
    private readonly record struct StampCacheKey(int Resolution, OutcropType Type, int Variations, float Strata, float Shape, int Seed);

    /// <summary>
    /// The lock guards the key and the stamp list together, so readers never see a key paired with
    /// stamps built from other inputs.
    /// </summary>
    private readonly Lock _stampCacheLock = new();
    /// <summary>
    /// A null key, together with a null stamp list, means the cache is empty.
    /// </summary>
    private StampCacheKey? _stampCacheKey;

    private List<Map>? _cachedStamps;

    /// <summary>Disposes and drops the cached stamps and their key.</summary>
    private void ClearStampCache()
    {
        // EnterScope returns a scope that releases the lock when disposed, even if disposing a
        // stamp throws.
        using (_stampCacheLock.EnterScope())
        {
            // The stamps are freed before the references are dropped, so their resources are not
            // left to the garbage collector.
            DisposeStamps(_cachedStamps);
            _cachedStamps = null;
            _stampCacheKey = null;
        }
    }
}
