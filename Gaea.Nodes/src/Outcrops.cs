/*
 * Builds outcrop terrain in two stages. GenerateOutcropStamps makes a list of stamp heightmaps for
 * the chosen OutcropType. BombOutcrops then scatters those stamps onto a blank layer, adds the
 * layer to the input, crumbles the sum and, when chipped, subtracts two crater fields. Execute
 * owns the stamp list and disposes every stamp whatever happens, while the returned map belongs to
 * the caller. Both stages draw from XorShift64Star streams seeded from Seed, so identical
 * parameters reproduce identical output. The instance also holds a lock-guarded stamp cache keyed
 * by StampCacheKey, which ClearStampCache empties.
 */
#pragma warning disable
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.SyclFunctions;
using DalsaTec.Gaea.Engine.Utilities;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

[Toolbox(NodeCategory.Rocky)]
[Family("Rocky")]
[Name("Outcrops")]
[Classification(Classification.Base)]
[ShortCode("oc")]
[Icon("x-rocky")]
public class Outcrops : Node
{
    /// <summary>
    /// Guards _stampCacheKey and _cachedStamps together, so a reader never sees a key paired with a
    /// list built for other settings.
    /// </summary>
    private readonly Lock _stampCacheLock = new();

    /// <summary>
    /// Identifies the settings that _cachedStamps was built from; null means nothing is cached.
    /// </summary>
    private StampCacheKey? _stampCacheKey;

    /// <summary>
    /// Stamp maps owned by this instance, disposed only through ClearStampCache while the lock is
    /// held.
    /// </summary>
    private List<Map>? _cachedStamps;

    /// <summary>
    /// Gives each new node its own random seed, so two fresh instances produce different outcrops
    /// until Seed is set by hand.
    /// </summary>
    public Outcrops()
    {
        Variations = 3;
        Strata = 0.1f;
        Density = 0.2f;
        Chipped = true;
        Seed = Global.GetRandomSeed();
        Size = new Float2(0.65f, 1f);
        Height = new Float2(0.45f, 0.8f);
        Rotation = new Float2(0f, 0.6f);
        Name = "Outcrops";
    }

    [Parameter(Parameters.Enum, OutcropType.A, 0f, 1f)]
    [Group("Outcrops", GroupType.Normal, false)]
    public OutcropType Type { get; set; }

    [Parameter(3f, 2f, 10f)]
    public int Variations { get; set; }

    [Parameter(0.1f, 0f, 1f)]
    public float Strata { get; set; }

    [Parameter(0.2f, 0f, 1f)]
    public float Density { get; set; }

    [Parameter(0f, -1f, 1f)]
    public float Shape { get; set; }

    [Parameter(true, 0f, 1f)]
    public bool Chipped { get; set; }

    [Parameter(Parameters.Seed)]
    public int Seed { get; set; }

    [Parameter(0.65f, 1f, 0f, 1f)]
    [Group("Variation Range", GroupType.Normal, false)]
    public Float2 Size { get; set; }

    [Parameter(0.45f, 0.8f, 0f, 1f)]
    public Float2 Height { get; set; }

    [Parameter(0f, 0.6f, 0f, 1f)]
    public Float2 Rotation { get; set; }

    /// <summary>
    /// Stamps are built at the input's resolution and disposed in the finally block, even when
    /// generation or scattering throws, so only the returned map outlives the call. Placement uses
    /// Seed + 42, so its random sequence differs from the one that shaped the stamps.
    /// </summary>
    internal static Map Execute(Map input, OutcropType Type = OutcropType.A, int Variations = 3, float Strata = 0.1f, float Density = 0.2f, float Shape = 0f, bool Chipped = true, int Seed = 0, Float2 Size = default(Float2), Float2 Height = default(Float2), Float2 Rotation = default(Float2))
    {
        List<Map> stamps = [];
        try
        {
            // Appends into the caller-created list, so stamps made before an exception are still
            // disposed by the finally block.
            GenerateOutcropStamps(input.Resolution, Type, Variations, Strata, Shape, Seed, stamps);
            return BombOutcrops(input, stamps, Density, Chipped, Seed + 42, Size, Height, Rotation);
        }
        finally
        {
            // Runs after BombOutcrops has returned, which is safe because the result is a new map
            // built from input + stampLayer and not one of the stamps.
            DisposeStamps(stamps);
        }
    }

    private static void GenerateOutcropStamps(Resolution resolution, OutcropType type, int variations, float strata, float shape, int seed, List<Map> stamps)
    {
        // One stream is shared by every variation, so stamp i depends on the draws made for stamps
        // 0 to i-1, while later stamps never change earlier ones. Raising Variations from 3 to 5
        // keeps the first three stamps and appends two more.
        XorShift64Star random = new XorShift64Star(seed);
        int width = resolution.X;
        // Every style builds its base gradient or cell map once before the loop and reuses it for
        // every variation; only the per-variation maps are disposed inside the loop.
        switch (type)
        {
            case OutcropType.A:
                {
                    using Map hemisphere = Gradients.HemisphereFlattened(resolution, width * 2, width * 2, (float)width * 0.5f, 1f);
                    for (int i = 0; i < variations; i++)
                    {
                        Globals.PrintInfo($"[{i + 1}/{variations}] Creating Outcrop Stamp");
                        int variationSeed = seed + i;
                        using (Map warped = Warps.FractalWarp(hemisphere, 0.5f, 0.1f, true, 1f, WarpNoiseType.Original, 1f, 13, 1f, false, random.Range(1, 5), IterativeWarpMode.Iterative, EdgeBehaviour.None, variationSeed, null, 0f, 0.7f, 0.85f))
                        {
                            // The terrace amount is drawn from [strata, 2 × strata], so Strata 0.1
                            // gives a value between 0.1 and 0.2. Only the first map returned by
                            // ComplexTerraces is kept.
                            using (Map terraced = Profiles.ComplexTerraces(warped, 1f, shape, random.Range(strata, strata * 2f), 0.1f, 0, 13, seed + i + 3)[0])
                            {
                                using Map blurred = terraced.Blur(0.75f, 1f);
                                // The map added to stamps is a new instance that the list now
                                // owns, while blurred is disposed at the end of this scope.
                                stamps.Add(blurred.DomainWarpStrataNormalMapped(1f));
                            }
                        }
                    }

                    break;
                }
            case OutcropType.B:
                {
                    using Map radial = Gradients.RadialGradient(width, width * 2, width * 2, (float)width * 1.5f, 1f);
                    for (int j = 0; j < variations; j++)
                    {
                        Globals.PrintInfo($"[{j + 1}/{variations}] Creating Outcrop Stamp");
                        int variationSeed = seed + j;
                        using Map distance = Morph.DistanceRT(radial, DistanceRTStyle.Standard, 3, 1f, 0f, 0f, 1f, 0f, false, false, variationSeed).Gamma(0.5f);
                        using (Map warped = Warps.FractalWarp(distance, 0.65f, 1f, true, 1f, WarpNoiseType.Original, 1f, 13, 1f, false, 1, IterativeWarpMode.Iterative, EdgeBehaviour.None, variationSeed, null, 0f, 0.7f, 0.85f))
                        {
                            using Map terraced = Profiles.ComplexTerraces(warped, 1f, shape, random.Range(strata, strata * 2f), 1f, 0, 13, seed + j + 7)[0];
                            using Map blurred = terraced.Blur(0.8f, 1f);
                            stamps.Add(blurred.DomainWarpStrataNormalMapped(1f, 0.65f));
                        }
                    }

                    break;
                }
            case OutcropType.C:
                {
                    using Map radial = Gradients.RadialGradient(width, width * 2, width * 2, width, 1f);
                    for (int k = 0; k < variations; k++)
                    {
                        Globals.PrintInfo($"[{k + 1}/{variations}] Creating Outcrop Stamp");
                        using Map cells = Cellular3D.Cell3D(resolution, null, null, 0.85f, 0.1f, 1f, 1f, 1f, 1f, 1f, 1f, seed + k, false)[0];
                        using Map masked = cells * radial;
                        // The warp seed is offset by 83, so this warp and the second warp below,
                        // which uses seed + k, get different noise.
                        using (Map warped = Warps.FractalWarp(masked, 0.7f, 1f, true, 1f, WarpNoiseType.Original, 1f, 13, 1f, false, 1, IterativeWarpMode.Iterative, EdgeBehaviour.None, seed + 83 + k, null, 0f, 0.7f, 0.85f))
                        {
                            using Map distance = Morph.DistanceRT(warped, DistanceRTStyle.Sharp, 22, 1.5f, 0f, 0f, 0.1f, 0f, false, false, seed + k);
                            // Warps the distance field a second time, and its result is then
                            // terraced and median-filtered before being stored.
                            using (Map rewarped = Warps.FractalWarp(distance, 0.7f, 1f, true, 1f, WarpNoiseType.Original, 1f, 13, 1f, false, 1, IterativeWarpMode.Iterative, EdgeBehaviour.None, seed + k, null, 0f, 0.7f, 0.85f))
                            {
                                using Map terraced = Profiles.ComplexTerraces(rewarped, 1f, shape, random.Range(strata, strata * 2f), 1f, 0, 13, seed + k)[0];
                                using Map median = MedianFilter.ResolutionIndependent(terraced, 1, MedianFilter.MedianQuality.Fast, true);
                                stamps.Add(median.DomainWarpStrataNormalMapped(1.5f));
                            }
                        }
                    }

                    break;
                }
            case OutcropType.D:
                {
                    using Map radial = Gradients.RadialGradient(width, width * 2, width * 2, width, 1f);
                    using Map slopeCells = Cellular3D.Cell3D(resolution, null, null, 0.3f, 0f, 1f, 1f, 1f, 1f, 1f, 1f, seed + 84, false)[0];
                    // Style D terraces twice, once before and once after the distance transform,
                    // and each pass makes its own draw from the shared stream.
                    for (int i = 0; i < variations; i++)
                    {
                        Globals.PrintInfo($"[{i + 1}/{variations}] Creating Outcrop Stamp");
                        using Map cells = Cellular3D.Cell3D(resolution, null, null, 0.5f, 0.1f, 1f, 1f, 1f, 1f, 1f, 1f, seed + i, false)[0];
                        using Map masked = cells * radial;
                        using (Map warped = Warps.FractalWarp(masked, 0.7f, 1f, true, 1f, WarpNoiseType.Original, 1f, 13, 1f, false, 1, IterativeWarpMode.Iterative, EdgeBehaviour.None, seed + 83 + i, null, 0f, 0.7f, 0.85f))
                        {
                            using Map terraced = Profiles.ComplexTerraces(warped, 1f, shape, random.Range(strata, strata * 2f), 1f, 0, 13, seed + i)[0];
                            using Map distance = Morph.DistanceRT(terraced, DistanceRTStyle.Sharp, 22, 1.5f, 0f, 0f, 0.1f, 0f, false, false, seed + i);
                            using (Map rewarped = Warps.FractalWarp(distance, 0.7f, 1f, true, 1f, WarpNoiseType.Original, 1f, 13, 1f, false, 1, IterativeWarpMode.Iterative, EdgeBehaviour.None, seed + i, null, 0f, 0.7f, 0.85f))
                            {
                                using Map reterraced = Profiles.ComplexTerraces(rewarped, 1f, shape, random.Range(strata, strata * 2f), 1f, 0, 13, seed + i)[0];
                                using Map median = MedianFilter.ResolutionIndependent(reterraced, 1, MedianFilter.MedianQuality.Fast, true);
                                using Map slopeWarped = SlopeBlurCore.Warp(median, slopeCells, 2.5f, 1, 0f, false, SlopeQuality.High, SlopeAntialiasing.None);
                                using Map combined = median.Sub(slopeWarped);
                                // Subtracts the slope-warped copy from the median-filtered map.
                                // slopeCells is built once with seed + 84 and drives that warp for
                                // every variation.
                                stamps.Add(combined.DomainWarpStrataNormalMapped(1.5f));
                            }
                        }
                    }

                    break;
                }
            default:
                // Reached only for an OutcropType value outside A to D, such as an integer cast to
                // the enum.
                throw new ArgumentOutOfRangeException("type", type, null);
        }
    }

    private static Map BombOutcrops(Map input, List<Map> stamps, float density, bool chipped, int seed, Float2 size, Float2 height, Float2 rotation)
    {
        // Guards the random index below, because Range(0) cannot pick a stamp. It fires when
        // Variations is zero or negative.
        if (stamps.Count == 0)
        {
            throw new ArgumentException("No Outcrop stamps were created.", "stamps");
        }

        XorShift64Star random = new XorShift64Star(seed);
        // A constant scale applied to the exponential size curve two lines below.
        float normalization = 1f / (MathF.Exp(4.8f - 0.8f) - 0.001953125f);
        // The stamp count truncates density × 500. Density 0.2 gives 100 stamps, and any density
        // below 0.002 gives none, leaving only the crumble and craters to change the input.
        int count = (int)(density * 500f);
        using Map stampLayer = new Map(input.Resolution, 1);
        // Starts the layer at zero, so Max blending keeps the tallest stamp at each cell and never
        // a stale value.
        stampLayer.Clear(new float[1]);
        for (int i = 0; i < count; i++)
        {
            // Stamps are picked with replacement, so one variation may be placed many times and
            // another never.
            Map stamp = stamps[random.Range(stamps.Count)];
            float stampHeight = random.Range(height.X, height.Y);
            float stampSize = random.Range(size.X, size.Y);
            stampSize = (MathF.Exp(stampSize * 4.8f - 0.8f) - 0.001953125f) * normalization;
            // Maps the curved value back into the Size range, so with size.X ≤ size.Y the final
            // size lies between them.
            stampSize = size.X + (size.Y - size.X) * stampSize;
            // Height is scaled by size, so smaller stamps are also lower.
            stampHeight *= stampSize;
            // Max blending lets overlapping stamps merge without stacking their heights. The
            // rotation fraction is scaled to degrees: the default range 0 to 0.6 gives 0 to 216
            // degrees.
            Transformer.MultiTransform(stamp, stampLayer, new Vector2(random.Range(), random.Range()), new Vector2(stampSize), 360f * random.Range(rotation.X, rotation.Y), stampHeight, Transformer.BlendMode.Max, Transformer.TransformQuality.High, null, true, Transformer.AnchorPosition.Center);
        }

        // The sum is a new map owned by this method until it is returned, and the catch block
        // disposes it if any later step throws.
        Map result = input + stampLayer;
        try
        {
            using (Map crumbleSource = result.Copy())
            {
                // Crumble works on a copy and only its first output is kept. The reference check
                // below disposes the previous result only when a different instance comes back, so
                // the map being returned is never disposed.
                Map crumbled = Simulations.Crumble(crumbleSource, null, 0.3f, 2f, 0.25f, 1f, 0f, 1f, 1f, 0.65f, 0.75f)[0];
                if (!ReferenceEquals(result, crumbled))
                {
                    result.Dispose();
                }

                result = crumbled;
            }

            // Two crater passes at different settings, seeded with seed and seed + 6, are each
            // subtracted from the current result. Every step swaps ownership the same way as the
            // crumble step.
            if (chipped)
            {
                using (Map craterSource = result.Copy())
                {
                    using Map craters = Landscapes.Craterfield(craterSource, input.Resolution, 0.45f, 0.68f, 0.5f, 0f, 0f, seed);
                    // Sub produces the next result. The old one is disposed unless Sub returned
                    // the same instance.
                    Map chippedResult = result.Sub(craters);
                    if (!ReferenceEquals(result, chippedResult))
                    {
                        result.Dispose();
                    }

                    result = chippedResult;
                }

                // This second pass reads the map already chipped by the first, so its craters are
                // placed on the chipped surface.
                using (Map fineCraterSource = result.Copy())
                {
                    using Map fineCraters = Landscapes.Craterfield(fineCraterSource, input.Resolution, 0.65f, 0.75f, 0.5f, 0f, 0f, seed + 6);
                    Map finelyChipped = result.Sub(fineCraters);
                    if (!ReferenceEquals(result, finelyChipped))
                    {
                        result.Dispose();
                    }

                    result = finelyChipped;
                }
            }

            return result;
        }
        catch
        {
            // Disposes whichever map result holds at the moment of failure; maps replaced earlier
            // were already disposed when they were swapped out.
            result.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Accepts null so that callers such as ClearStampCache can pass an empty cache.
    /// </summary>
    private static void DisposeStamps(List<Map>? stamps)
    {
        if (stamps == null)
        {
            return;
        }

        foreach (Map stamp in stamps)
        {
            stamp.Dispose();
        }

        // Emptying the list keeps a second call from disposing the same maps again.
        stamps.Clear();
    }

    private void ClearStampCache()
    {
        // The lock scope is released by the using block even if a Dispose call throws, although
        // the fields are then left unchanged.
        using (_stampCacheLock.EnterScope())
        {
            DisposeStamps(_cachedStamps);
            _cachedStamps = null;
            _stampCacheKey = null;
        }
    }

    /// <summary>
    /// Value equality over six settings. Two keys are equal only when every field matches, so a
    /// change to any of them, including Seed, makes the key differ.
    /// </summary>
    private readonly struct StampCacheKey : IEquatable<StampCacheKey>
    {
        public int Resolution { get; init; }

        public OutcropType Type { get; init; }

        public int Variations { get; init; }

        public float Strata { get; init; }

        public float Shape { get; init; }

        public int Seed { get; init; }

        public StampCacheKey(int Resolution, OutcropType Type, int Variations, float Strata, float Shape, int Seed)
        {
            this.Resolution = Resolution;
            this.Type = Type;
            this.Variations = Variations;
            this.Strata = Strata;
            this.Shape = Shape;
            this.Seed = Seed;
        }

        /// <summary>
        /// Produces text such as "StampCacheKey { Resolution = 512, Type = A, Variations = 3,
        /// Strata = 0.1, Shape = 0, Seed = 7 }". The floats use the current culture, so the decimal
        /// separator can differ between machines.
        /// </summary>
        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("StampCacheKey");
            stringBuilder.Append(" { ");
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }

            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("Resolution");
            builder.Append(" = ");
            builder.Append(Resolution.ToString());
            builder.Append(", ");
            builder.Append("Type");
            builder.Append(" = ");
            builder.Append(Type.ToString());
            builder.Append(", ");
            builder.Append("Variations");
            builder.Append(" = ");
            builder.Append(Variations.ToString());
            builder.Append(", ");
            builder.Append("Strata");
            builder.Append(" = ");
            builder.Append(Strata.ToString());
            builder.Append(", ");
            builder.Append("Shape");
            builder.Append(" = ");
            builder.Append(Shape.ToString());
            builder.Append(", ");
            builder.Append("Seed");
            builder.Append(" = ");
            builder.Append(Seed.ToString());
            return true;
        }

        public static bool operator !=(StampCacheKey left, StampCacheKey right)
        {
            return !(left == right);
        }

        public static bool operator ==(StampCacheKey left, StampCacheKey right)
        {
            return left.Equals(right);
        }

        public override int GetHashCode()
        {
            // Folds each field's hash into a running value multiplied by a fixed odd constant.
            // Overflow wraps in the default unchecked context, so the result can be negative.
            return (((((EqualityComparer<int>.Default.GetHashCode(Resolution) * -1521134295 + EqualityComparer<OutcropType>.Default.GetHashCode(Type)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(Variations)) * -1521134295 + EqualityComparer<float>.Default.GetHashCode(Strata)) * -1521134295 + EqualityComparer<float>.Default.GetHashCode(this.Shape)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(Seed));
        }

        public override bool Equals(object? obj)
        {
            if (obj is StampCacheKey other)
            {
                return Equals(other);
            }

            return false;
        }

        public bool Equals(StampCacheKey other)
        {
            // The floats are compared with float.Equals, so NaN matches NaN, and 0 matches −0.
            if (EqualityComparer<int>.Default.Equals(Resolution, other.Resolution) && EqualityComparer<OutcropType>.Default.Equals(Type, other.Type) && EqualityComparer<int>.Default.Equals(Variations, other.Variations) && EqualityComparer<float>.Default.Equals(Strata, other.Strata) && EqualityComparer<float>.Default.Equals(Shape, other.Shape))
            {
                return EqualityComparer<int>.Default.Equals(Seed, other.Seed);
            }

            return false;
        }

        /// <summary>
        /// Allows tuple-style unpacking, such as var (res, type, variations, strata, shape, seed) =
        /// key.
        /// </summary>
        public void Deconstruct(out int Resolution, out OutcropType Type, out int Variations, out float Strata, out float Shape, out int Seed)
        {
            Resolution = this.Resolution;
            Type = this.Type;
            Variations = this.Variations;
            Strata = this.Strata;
            Shape = this.Shape;
            Seed = this.Seed;
        }
    }
}
