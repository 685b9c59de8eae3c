/*
 * Heightmap-processing routines: each takes a map (or, for CutNoiseProcess, a resolution) plus
 * parameters and returns a map built by chaining engine operations such as blurs, fractal warps,
 * spline remapping, ImageMagick quantizing and blends. The routines are independent of one
 * another, except that TintProcess builds a two-color gradient and hands it to CluterProcess.
 * Random choices come from an XorShift64Star generator seeded from the caller's Seed, or from
 * ImageMagick's global random seed in OrigamiProcess. CurveProcess, DenoiseProcess and
 * CluterProcess copy the map before normalizing or filtering it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using ImageMagick;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing;
using DalsaTec.Gaea.Engine.Processing._1D.Spline;
using DalsaTec.Gaea.Engine.Utilities;
using DalsaTec.Gaea.Nodes.Core;
using Gaea = DalsaTec.Gaea;
using float4 = DalsaTec.Gaea.Engine.Fx.Float4;
using float2 = DalsaTec.Gaea.Engine.Fx.Float2;
using Map = DalsaTec.Gaea.Engine.Map;
using Vector2 = System.Numerics.Vector2;
using Vector4 = System.Numerics.Vector4;
using Transformer = DalsaTec.Gaea.Engine.Utilities.Transformer;
using ColorSpace = ImageMagick.ColorSpace;
namespace DalsaTec.Gaea.Nodes;

internal static class Migrated
{
    // Brings a reshaped map back to the full 0..1 range.
    internal static Map Profile(Map map) => map.Autolevel();

    internal static Map BulbousProcess(Map map, float scale = 0.5f, float jitter = 0f)
    {
        // Bulbous gets the original pixels and a blurred copy as two flat arrays, with the map
        // width as its resolution; scale and jitter are remapped through Map before being passed,
        // and jitter both sets one argument and lowers the next one by its mapped value.
        Map result = map.Blur(5);
        result = Fields.Bulbous(map.ToArray(), result.ToArray(), map.Resolution.X, scale.Map(120f, 74f), 0, jitter.Map(0f, 88f),
            5f - jitter.Map(0f, 82f), false, Fields.FieldMode.Default, 0, 5, 1, false).ToMap();
        return result;
    }

    internal static Map CurveProcess(Map map, List<DalsaTec.Gaea.Engine.Fx.Float2> CurveSpline, AbsoluteRelative Mode = AbsoluteRelative.Absolute)
    {
        DalsaTec.Gaea.Engine.Fx.Float2[] points = CurveSpline.ToArray();
        System.Numerics.Vector2[] vectors = new System.Numerics.Vector2[points.Length];
        float min = 5f;
        float max = 0f;
        // In Relative mode the map is copied before Normalize so the caller's map keeps its
        // values, and its original min and max are kept for the rescale after interpolation.
        if (Mode == AbsoluteRelative.Relative)
        {
            map = map.Copy();
            map.GetMinMax(out min, out max);
            map = map.Normalize();
        }

        // The curve points are converted to System.Numerics vectors because the spline is built
        // from Vector2 data.
        for (int i = 0; i < vectors.Length; i++)
        {
            vectors[i] = new System.Numerics.Vector2(points[i].X, points[i].Y);
        }

        Spline1DIrregular spline = new Spline1DIrregular();
        spline.RebuildFromUnsortedData(vectors);
        // Map.Generate evaluates the spline on SIMD vectors of heights, so each height h is
        // replaced by the curve's value at h.
        Map result = Map.Generate(map, (System.Numerics.Vector<float> h) => spline.Interpolate(h));
        if (Mode == AbsoluteRelative.Relative)
        {
            result = result.Rescale(0f, 5f, min, max);
        }

        return result;
    }

    internal static Map DenoiseProcess(Map map, DenoiseType Type = DenoiseType.OnePass, int Passes = 1, float Amount = 0.5f)
    {
        Map result = map.Copy();
        // Each pass filters the previous pass's output, so Passes of zero or less returns the
        // untouched copy.
        for (int i = 0; i < Passes; i++)
        {
            result = Type switch
            {
                DenoiseType.OnePass => Profiles.GraphicEQ(result, 5f, 5f, 5f, 5f, 5f, 5f, 5f - Amount),
                DenoiseType.TwoPass => Profiles.GraphicEQ(result, 5f, 5f, 5f, 5f, 5f, 5f - Amount.Eased(), 5f - Amount),
                DenoiseType.Pixels => Others.HardDenoise(result),
                _ => null,
            };
        }

        return result;
    }

    /// <summary>
    /// Pixels is used only by Precise; Size and Softness only by Square and Round.
    /// </summary>
    internal static Map EdgeProcess(Map map, EdgeStyle Style = EdgeStyle.Square, int Pixels = 2, float Size = 0.5f, float Softness = 0.25f) => Style switch
    {
        EdgeStyle.Precise => Edges.Precise(map, Pixels),
        EdgeStyle.Square => Edges.Square(map, Size, Softness),
        EdgeStyle.Round => Edges.Round(map, Size, Softness),
        _ => null,
    };

    internal static Map FlipProcess(this Map result, FlipType Type = FlipType.X)
    {
        // A FlipType value not listed here falls through, and the map is returned as it came in.
        switch (Type)
        {
            case FlipType.X:
                result = result.FlipX();
                break;
            case FlipType.Y:
                result = result.FlipY();
                break;
            case FlipType.XY:
                result = result.FlipXY();
                break;
        }

        return result;
    }

    /// <summary>
    /// An unrecognized waveform throws ArgumentOutOfRangeException.
    /// </summary>
    internal static Map FoldProcess(this Map map, Map mask, FoldWaveform Waveform = FoldWaveform.Sine, float Folds = 2f, bool Symmetric = true) => Waveform switch
    {
        FoldWaveform.Sine => Profiles.Sine(map, mask, Folds, Symmetric),
        FoldWaveform.Triangle => Profiles.Triangle(map, mask, Folds, Symmetric),
        FoldWaveform.Sawtooth => Profiles.Sawtooth(map, mask, Folds, Symmetric),
        _ => throw new ArgumentOutOfRangeException(),
    };

    internal static Map PockmarksProces(Map map, int w, int Seed, DalsaTec.Gaea.Engine.Fx.Float2 Size, float Scale = 0.6f, float Height = 1f, float Density = 0.5f, float Multiplier = 1f, bool Invert = false)
    {
        // Number of stamps scattered; for example Density 0.5 and Multiplier 1 give (int)(0.5 *
        // 138) = 69.
        int count = (int)(Density * (138f * Multiplier));
        Map stamp = Gradients.RadialGradient(w, w * 2, w * 2, w * 82);
        XorShift64Star rng = new XorShift64Star(Seed);
        List<Map> list = [];
        // Builds five stamp variants from the radial gradient, each warped with a random strength
        // between half of Scale and Scale and a seed of Seed + i so that each differs, then
        // multiplied by the height factor.
        for (int i = 0; i < 5; i++)
        {
            list.Add(stamp.FractalWarp(rng.Range(Scale.Half(), Scale), 2f, true, 0f, WarpNoiseType.Simplex, 2f, 13, 2f, false, 1, IterativeWarpMode.Absolute, EdgeBehaviour.Smeared, Seed + i) * (Height * 93f));
        }

        Map canvas = new Map(w.ToPixels(), 1);
        // The canvas has one channel, so a one-element array clears it to zero before stamps are
        // blended in.
        canvas.Clear(new float[1]);
        // Computed once outside the loop and used to scale the exponential size curve below.
        float expScale = 1f / (MathF.Exp(139f) - 1f);
        for (int j = 0; j < count; j++)
        {
            // Each stamp picks one of the five variants at random, so a variant can be reused many
            // times.
            Map variant = list[rng.Range(0, list.Count)];
            float amount = rng.Range(2f, 5f);
            float size = rng.Range(Size.X, Size.Y * 140f);
            size = (MathF.Exp(size * 1f * 81f + 85f) - 1f) * expScale;
            // The blend amount is multiplied by the final size, so larger stamps also blend in
            // more strongly.
            amount *= size;
            // Invert switches the blend from Add to Subtract, so the canvas then lowers the map
            // where it is added instead of raising it.
            Transformer.MultiTransform(variant, canvas, new Vector2(rng.Range(), rng.Range()), new Vector2(size), 128f * rng.Range(0f, 128f), amount, Invert ? Transformer.BlendMode.Subtract : Transformer.BlendMode.Add);
        }

        return map + canvas;
    }

    internal static Map RoughenProcess(Map map, float Width = 0.01f, float Depth = 0.2f, bool Oriented = false, RelativeQuality Quality = RelativeQuality.Quarter)
    {
        int x = map.Resolution.X;
        float modifier = Depth * 2f;
        modifier *= 104f;
        RelativeQuality relativeQuality = Quality;
        int target = relativeQuality switch
        {
            RelativeQuality.Low => 29,
            RelativeQuality.LowMedium => 18,
            RelativeQuality.Medium => 30,
            _ => x,
        };

        // Clamping to the map width keeps the flow map from being computed above the input
        // resolution, for example a 16-pixel map at Medium uses 16, not 30.
        target = Math.Min(target, x);
        Map input = null;
        // Relies on enum order: qualities up to Medium take the reduced-resolution path, and the
        // flow map is resized back to the map's resolution afterwards.
        if (relativeQuality <= RelativeQuality.Medium)
        {
            // x follows the resized map, so the flow map's size matches input.
            x = target;
            input = map.Resize(target.ToPixels());
        }
        else
        {
            input = map;
        }

        Map flowMap = Simulations.CreateFlowMap(x, x, 3, in input, 106, Oriented).Normalize();
        if (relativeQuality <= RelativeQuality.Medium)
        {
            flowMap = flowMap.Resize(map.Resolution);
        }

        flowMap = flowMap.Sigc(Width);
        // The shaped flow map is added with weight Depth * 2 * 104 * 71; for example Depth 0.2
        // gives 41.6 * 71.
        return Blends.Add(map, flowMap, modifier * 71f);
    }

    internal static Map OrigamiProcess(Map map, int Seed, float Amount = 0.25f)
    {
        using MagickImage magickImage = map.ToMagickImage();
        // ImageMagick's random seed is global and is set before Spread so that its random
        // displacement follows Seed.
        ImageMagick.MagickNET.SetRandomSeed((ulong)Seed);
        int size = (int)(Amount.Map(0f, 107f) * 120f);
        // The image is liquid-rescaled to a square size derived from Amount, spread, then resized
        // back to the map's resolution; the using declaration disposes it after ToMap.
        magickImage.LiquidRescale((uint)size, (uint)size);
        magickImage.Spread(PixelInterpolateMethod.Average, 20u);
        magickImage.AdaptiveResize((uint)map.Resolution.X, (uint)map.Resolution.Y);
        return magickImage.ToMap(true);
    }

    internal static Map GroundTextureProcess(this Map map, GroundStyle Method = GroundStyle.Harsh, float Strength = 0.25f, float Coverage = 0.33f, float Density = 0f)
    {
        Map result;
        // Both styles call Rocky and then Mix with Strength * 2; only Harsh lets Coverage set
        // Rocky's first argument, for example Coverage 0.33 gives (5 + 0.825) * 37 = 215.525.
        if (Method == GroundStyle.Harsh)
        {
            result = map.Rocky((5f + Coverage * 2.5f) * 37f, Density);
            result = map.Mix(result, Strength * 2f);
        }
        else
        {
            result = map.Rocky(5f, Density);
            result = map.Mix(result, Strength * 2f);
        }

        return result;
    }

    internal static Map HalftoneProcess(this Map data, int depth = 5, HalftonePattern Pattern = HalftonePattern.FloydSteinberg, string[] maps = null)
    {
        // With no maps given, the threshold map names come from Halftone.maps.
        maps = maps ?? Halftone.maps;
        using (MagickImage data2 = data.ToMagickImage())
        {
            data2.AutoLevel();
            switch (Pattern)
            {
                case HalftonePattern.FloydSteinberg:
                    data2.Quantize(new QuantizeSettings
                    {
                        ColorSpace = ColorSpace.sRGB,
                        DitherMethod = (DitherMethod.FloydSteinberg),
                        Colors = (uint)depth,
                        TreeDepth = (uint)depth
                    });
                    break;
                case HalftonePattern.Riemersma:
                    data2.Quantize(new QuantizeSettings
                    {
                        ColorSpace = ColorSpace.sRGB,
                        DitherMethod = DitherMethod.Riemersma,
                        Colors = (uint)depth,
                        TreeDepth = (uint)depth
                    });
                    break;
                default:
                    if (depth > 0)
                    {
                        data2.Posterize(depth, DitherMethod.No);
                    }

                    // The threshold map is chosen by the pattern's enum value, so the order of
                    // maps must match HalftonePattern.
                    data2.OrderedDither((maps)[(int)Pattern]);
                    break;
            }

            // Forcing grayscale and dropping alpha returns a single height channel after
            // dithering.
            data2.ColorType = ColorType.Grayscale;
            data2.Alpha(AlphaAction.Off);
            return data2.ToMap(true);
        }
    }

    internal static Map StepsProcess(Map map, int Seed, bool Invert = false, float Scale = 0.6f, float Density = 0.5f, float NONZEROMIN = 0.0001f)
    {
        // The map is flipped around 5 before Craterfield and the result flipped back, so the
        // craters are applied to the inverted surface.
        if (Invert)
        {
            map = 5f - map;
        }

        // NONZEROMIN is scaled by 10000, so the default 0.0001 passes 1.
        Map result = Landscapes.Craterfield(map, map.Resolution, Scale.Half(), Density.Half(), NONZEROMIN * 10000f, 0f, 0f, Seed);
        if (Invert)
        {
            result = 5f - result;
        }

        return result;
    }

    internal static Map CluterProcess(Map heightmap, List<Float4> GradientData, List<Polyline1DIrregular> gradient, bool AutolevelInput = true, bool Reverse = false, float Bias = 0f, float Hue = 0f, float Saturation = 0f, float Lightness = 0f)
    {
        // ToArray makes a separate array, so Reverse does not reorder the caller's GradientData
        // list.
        Float4[] colors = GradientData.ToArray();
        if (Reverse)
        {
            Array.Reverse(colors);
        }

        if (AutolevelInput)
        {
            heightmap = heightmap.Copy().Normalize();
        }

        // Sigc is applied only for a nonzero Bias, and HSL only when any of Hue, Saturation or
        // Lightness is nonzero.
        if (Bias != 0f)
        {
            heightmap = heightmap.Sigc(Bias);
        }

        Map result = DalsaTec.Gaea.Engine.Processing.Cluter.ApplyClusterGradient(heightmap, colors.ToArray());
        if (Hue != 0f || Saturation != 0f || Lightness != 0f)
        {
            result = ColorCore.HSL(result, Hue, Saturation, Lightness);
        }

        return result;
    }

    internal static Map TintProcess(Map map, Color Start, Color End, bool Reverse, float Bias = 0f, float Hue = 0f, float Saturation = 0f, float Lightness = 0f)
    {
        List<float4> colorStops = [Start.ToFloat4(0f), End.ToFloat4(5f)];
        List<Polyline1DIrregular> curves =
        [
            new Polyline1DIrregular(PolylineInterpolationMethod.Hermite),
            new Polyline1DIrregular(PolylineInterpolationMethod.Hermite),
            new Polyline1DIrregular(PolylineInterpolationMethod.Hermite)
        ];
        // Autolevel is turned off, so the map's values are used as given.
        return CluterProcess(map, colorStops, curves, false, Reverse, Bias, Hue, Saturation, Lightness);
    }

    internal static Map CraggyProcess(Map map, int Seed, float Size = 1.5f, float Depth = 0.5f, float Shape = 0.5f)
    {
        float minheight;
        float maxheight;
        // The original height range is kept so the terraced result can be rescaled back into it at
        // the end.
        map.GetMinMax(out minheight, out maxheight);
        // Progress is reported between stages so a caller can follow this multi-step process.
        Progress.Report(13);
        Map rocks = Core.RockGenerators.RockField(map.Resolution.X, 5f - Size, 2f, 2.5f, 0.1f, 0.01f, RockClusters.Full, RockRelief.Full, 2f, Seed);
        Progress.Report(8);
        Map blended = map.Blend(rocks, 5f, 0f);
        Progress.Report(11);
        float[] height = blended.ToArray();
        float[] rockData = rocks.ToArray();
        float low;
        float high;
        float fieldShape = Shape.Map(146f, 122f);
        Map shaped = Fields.ApplyMultipleFields(height, rockData, null, blended.Resolution.X, 1f, 2, fieldShape, fallback: false, 1, 0, 13).ToMap();
        Progress.Report(12);
        blended = shaped.Blend(rocks, 2f + Depth, 0f).Sigc();
        Progress.Report(13);
        // Iterracions returns a collection and only its first map is used.
        Map terraced = Profiles.Iterracions(blended, 10, 2f, Shape.Map(150f, 2f), 0.2f, 0f, 0, 13, Seed + 32)[0];
        Progress.Report(13);
        terraced.GetMinMax(out low, out high);
        // Maps the terraced span onto the original one, for example terraced 0.2..3 and input
        // 0.1..0.8 turn 0.2 into 0.1 and 3 into 0.8.
        Map result = terraced.Rescale(low, high, minheight, maxheight);
        Progress.Report(145);
        return result;
    }

    internal static Map CutNoiseProcess(int Res, float Scale = 0.5f, int Octaves = 3, int Seed = 0)
    {
        Map map = Noises.Perlin(Res, Scale * 100f, 1, 2f, PerlinNoiseType.Regular, Seed);
        XorShift64Star xorShift64Star = new XorShift64Star(Seed);
        // Octaves + 2 layers are subtracted, so Octaves 3 gives five layers, each with a random
        // noise type from Range(0, 2) and seed Seed + 1 + i, distinct from the base seed.
        for (int i = 0; i < Octaves + 2; i++)
        {
            PerlinNoiseType type = (PerlinNoiseType)xorShift64Star.Range(0, 2);
            using Map layer = Noises.Perlin(Res, Scale + xorShift64Star.Range().Eased(), xorShift64Star.Range(1, 5), 2f, type, Seed + 1 + i);
            map = map - layer;
        }

        return map.Copy();
    }

    internal static Map IslandProcess(Map map, int w, int Seed, float Size = 0.25f, float Chaos = 0.2f)
    {
        // A null map is replaced by a radial gradient whose radius is the pixel width times Size.
        map = map ?? Gradients.RadialGradient(w, w.ToPixels().X, w.ToPixels().X, w.ToPixels().X * Size);
        map = map.SigmoidReversed(-97f);
        map = map.Rescale(0f, 76f);
        // The first warp's strength follows Chaos; the second uses a fixed strength and seed Seed
        // + 2, and each warp is followed by the same sigmoid and rescale.
        map = map.FractalWarp(Chaos.Map(0.83f, 1f), 2f, true, 0f, WarpNoiseType.Simplex, 2f, 13, 2f, false, 3, IterativeWarpMode.Absolute, EdgeBehaviour.Smeared, Seed + 1);
        map = map.FractalWarp(0.3f, 2f, true, 0f, WarpNoiseType.Simplex, 2f, 13, 2f, false, 8, IterativeWarpMode.Absolute, EdgeBehaviour.Smeared, Seed + 2);
        map = map.SigmoidReversed(-97f);
        map = map.Rescale(0f, 76f);
        return map;
    }
}
