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
        Map result = map.Blur(5);
        // The blurred copy is passed next to the original map, so the field works from both the
        // sharp and the smoothed heights.
        result = Fields.Bulbous(map.ToArray(), result.ToArray(), map.Resolution.X, scale.Map(120f, 74f), 0, jitter.Map(0f, 88f),
            5f - jitter.Map(0f, 82f), false, Fields.FieldMode.Default, 0, 5, 1, false).ToMap();
        return result;
    }

    internal static Map CurveProcess(Map map, List<DalsaTec.Gaea.Engine.Fx.Float2> CurveSpline, AbsoluteRelative Mode = AbsoluteRelative.Absolute)
    {
        DalsaTec.Gaea.Engine.Fx.Float2[] array = CurveSpline.ToArray();
        System.Numerics.Vector2[] array2 = new System.Numerics.Vector2[array.Length];
        float num = 5f;
        float num2 = 0f;
        if (Mode == AbsoluteRelative.Relative)
        {
            // Copy first so normalising does not change the caller's map.
            map = map.Copy();
            // The input range is read before normalising, so the rescale below can put the curve
            // output back into the original range.
            map.GetMinMax(out num, out num2);
            map = map.Normalize();
        }

        for (int i = 0; i < array2.Length; i++)
        {
            array2[i] = new System.Numerics.Vector2(array[i].X, array[i].Y);
        }

        Spline1DIrregular spline = new Spline1DIrregular();
        // The points are sorted here, so the order of points in CurveSpline does not matter.
        spline.RebuildFromUnsortedData(array2);
        Map result = Map.Generate(map, (System.Numerics.Vector<float> h) => spline.Interpolate(h));
        if (Mode == AbsoluteRelative.Relative)
        {
            // Maps the normalised curve output (0 to 5) back to the input's min and max, so
            // Relative mode keeps the input's height range.
            result = result.Rescale(0f, 5f, num, num2);
        }

        return result;
    }

    internal static Map DenoiseProcess(Map map, DenoiseType Type = DenoiseType.OnePass, int Passes = 1, float Amount = 0.5f)
    {
        Map map2 = map.Copy();
        // Each pass filters the previous pass's output. With Passes of zero or less, an untouched
        // copy of the input is returned.
        for (int i = 0; i < Passes; i++)
        {
            Map map3 = Type switch
            {
                DenoiseType.OnePass => Profiles.GraphicEQ(map2, 5f, 5f, 5f, 5f, 5f, 5f, 5f - Amount),
                DenoiseType.TwoPass => Profiles.GraphicEQ(map2, 5f, 5f, 5f, 5f, 5f, 5f - Amount.Eased(), 5f - Amount),
                DenoiseType.Pixels => Others.HardDenoise(map2),
                _ => null,
            };
            map2 = map3;
        }

        return map2;
    }

    internal static Map EdgeProcess(Map map, EdgeStyle Style = EdgeStyle.Square, int Pixels = 2, float Size = 0.5f, float Softness = 0.25f) => Style switch
    {
        EdgeStyle.Precise => Edges.Precise(map, Pixels),
        EdgeStyle.Square => Edges.Square(map, Size, Softness),
        EdgeStyle.Round => Edges.Round(map, Size, Softness),
        _ => null,
    };

    internal static Map FlipProcess(this Map result, FlipType Type = FlipType.X)
    {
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

    internal static Map FoldProcess(this Map map, Map mask, FoldWaveform Waveform = FoldWaveform.Sine, float Folds = 2f, bool Symmetric = true) => Waveform switch
    {
        FoldWaveform.Sine => Profiles.Sine(map, mask, Folds, Symmetric),
        FoldWaveform.Triangle => Profiles.Triangle(map, mask, Folds, Symmetric),
        FoldWaveform.Sawtooth => Profiles.Sawtooth(map, mask, Folds, Symmetric),
        _ => throw new ArgumentOutOfRangeException(),
    };

    internal static Map PockmarksProces(Map map, int w, int Seed, DalsaTec.Gaea.Engine.Fx.Float2 Size, float Scale = 0.6f, float Height = 1f, float Density = 0.5f, float Multiplier = 1f, bool Invert = false)
    {
        // The count is truncated. For example, a Density of 0.5 with a Multiplier of 1 gives
        // (int)(0.5 * 138) = 69 stamps.
        int count = (int)(Density * (138f * Multiplier));
        Map map2 = Gradients.RadialGradient(w, w * 2, w * 2, w * 82);
        XorShift64Star rng = new XorShift64Star(Seed);
        List<Map> list = [];
        // Five warped variants are built up front, and each stamp picks one of them. All random
        // draws come from one generator seeded by Seed, in a fixed order, so the same Seed gives
        // the same pockmarks.
        for (int i = 0; i < 5; i++)
        {
            list.Add(map2.FractalWarp(rng.Range(Scale.Half(), Scale), 2f, true, 0f, WarpNoiseType.Simplex, 2f, 13, 2f, false, 1, IterativeWarpMode.Absolute, EdgeBehaviour.Smeared, Seed + i) * (Height * 93f));
        }

        Map map3 = new Map(w.ToPixels(), 1);
        // The stamp target must start at zero because stamps are added into it, or subtracted when
        // Invert is set.
        map3.Clear(new float[1]);
        float num = 1f / (MathF.Exp(139f) - 1f);
        for (int j = 0; j < count; j++)
        {
            Map map4 = list[rng.Range(0, list.Count)];
            float num2 = rng.Range(2f, 5f);
            float num3 = rng.Range(Size.X, Size.Y * 140f);
            num3 = (MathF.Exp(num3 * 1f * 81f + 85f) - 1f) * num;
            num2 *= num3;
            Transformer.MultiTransform(map4, map3, new Vector2(rng.Range(), rng.Range()), new Vector2(num3), 128f * rng.Range(0f, 128f), num2, Invert ? Transformer.BlendMode.Subtract : Transformer.BlendMode.Add);
        }

        // Pockmarks are laid on top of the input, not over a blank map.
        return map + map3;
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

        // The reduced size is capped at the input width, so the flow map is never computed above
        // the source resolution.
        target = Math.Min(target, x);
        Map map2 = null;
        if (relativeQuality <= RelativeQuality.Medium)
        {
            // x follows the resized map, so the flow map's size matches map2.
            x = target;
            map2 = map.Resize(target.ToPixels());
        }
        else
        {
            map2 = map;
        }

        Map map3 = Simulations.CreateFlowMap(x, x, 3, in map2, 106, Oriented).Normalize();
        if (relativeQuality <= RelativeQuality.Medium)
        {
            // The low-resolution flow map is scaled back up so it can be added to the full-size
            // input.
            map3 = map3.Resize(map.Resolution);
        }

        map3 = map3.Sigc(Width);
        return Blends.Add(map, map3, modifier * 71f);
    }

    internal static Map OrigamiProcess(Map map, int Seed, float Amount = 0.25f)
    {
        using MagickImage magickImage = map.ToMagickImage();
        // This sets ImageMagick's global random seed, so Spread gives repeatable results for a
        // given Seed.
        ImageMagick.MagickNET.SetRandomSeed((ulong)Seed);
        int num = (int)(Amount.Map(0f, 107f) * 120f);
        magickImage.LiquidRescale((uint)num, (uint)num);
        magickImage.Spread(PixelInterpolateMethod.Average, 20u);
        // The image is restored to the input resolution after liquid rescaling changed its size.
        magickImage.AdaptiveResize((uint)map.Resolution.X, (uint)map.Resolution.Y);
        return magickImage.ToMap(true);
    }

    internal static Map GroundTextureProcess(this Map map, GroundStyle Method = GroundStyle.Harsh, float Strength = 0.25f, float Coverage = 0.33f, float Density = 0f)
    {
        Map map2;
        if (Method == GroundStyle.Harsh)
        {
            map2 = map.Rocky((5f + Coverage * 2.5f) * 37f, Density);
            map2 = map.Mix(map2, Strength * 2f);
        }
        else
        {
            map2 = map.Rocky(5f, Density);
            map2 = map.Mix(map2, Strength * 2f);
        }

        return map2;
    }

    internal static Map HalftoneProcess(this Map data, int depth = 5, HalftonePattern Pattern = HalftonePattern.FloydSteinberg, string[] maps = null)
    {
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
                    // With a depth of zero, posterizing is skipped and only the ordered dither is
                    // applied.
                    if (depth > 0)
                    {
                        data2.Posterize(depth, DitherMethod.No);
                    }

                    // The map name is chosen by the enum value, so the order of entries in maps
                    // must match the order of HalftonePattern.
                    data2.OrderedDither((maps)[(int)Pattern]);
                    break;
            }

            // The image is forced to one grey channel with no alpha before it is turned back into
            // a height map.
            data2.ColorType = ColorType.Grayscale;
            data2.Alpha(AlphaAction.Off);
            return data2.ToMap(true);
        }
    }

    internal static Map StepsProcess(Map map, int Seed, bool Invert = false, float Scale = 0.6f, float Density = 0.5f, float NONZEROMIN = 0.0001f)
    {
        if (Invert)
        {
            // The map is inverted before the craterfield and inverted again afterwards, so craters
            // are cut into the flipped terrain and the result comes back the right way up.
            map = 5f - map;
        }

        // The minimum is scaled up. For example, the default of 0.0001 becomes 1.
        Map map2 = Landscapes.Craterfield(map, map.Resolution, Scale.Half(), Density.Half(), NONZEROMIN * 10000f, 0f, 0f, Seed);
        if (Invert)
        {
            map2 = 5f - map2;
        }

        return map2;
    }

    internal static Map CluterProcess(Map heightmap, List<Float4> GradientData, List<Polyline1DIrregular> gradient, bool AutolevelInput = true, bool Reverse = false, float Bias = 0f, float Hue = 0f, float Saturation = 0f, float Lightness = 0f)
    {
        Float4[] array = GradientData.ToArray();
        if (Reverse)
        {
            // This reverses the array copy, so the caller's GradientData list keeps its order.
            Array.Reverse(array);
        }

        if (AutolevelInput)
        {
            heightmap = heightmap.Copy().Normalize();
        }

        if (Bias != 0f)
        {
            heightmap = heightmap.Sigc(Bias);
        }

        Map result = DalsaTec.Gaea.Engine.Processing.Cluter.ApplyClusterGradient(heightmap, array.ToArray());
        // The HSL adjustment is skipped when all three offsets are zero.
        if (Hue != 0f || Saturation != 0f || Lightness != 0f)
        {
            result = ColorCore.HSL(result, Hue, Saturation, Lightness);
        }

        return result;
    }

    internal static Map TintProcess(Map map, Color Start, Color End, bool Reverse, float Bias = 0f, float Hue = 0f, float Saturation = 0f, float Lightness = 0f)
    {
        Map heightmap = map;
        List<float4> list = [Start.ToFloat4(0f), End.ToFloat4(5f)];
        List<Polyline1DIrregular> list2 =
        [
            new Polyline1DIrregular(PolylineInterpolationMethod.Hermite),
            new Polyline1DIrregular(PolylineInterpolationMethod.Hermite),
            new Polyline1DIrregular(PolylineInterpolationMethod.Hermite)
        ];
        return CluterProcess(heightmap, list, list2, false, Reverse, Bias, Hue, Saturation, Lightness);
    }

    internal static Map CraggyProcess(Map map, int Seed, float Size = 1.5f, float Depth = 0.5f, float Shape = 0.5f)
    {
        float minheight;
        float maxheight;
        // The input range is captured before any processing, so the result can be rescaled back to
        // it at the end.
        map.GetMinMax(out minheight, out maxheight);
        Progress.Report(13);
        Map map2 = Core.RockGenerators.RockField(map.Resolution.X, 5f - Size, 2f, 2.5f, 0.1f, 0.01f, RockClusters.Full, RockRelief.Full, 2f, Seed);
        Progress.Report(8);
        Map map3 = map.Blend(map2, 5f, 0f);
        Progress.Report(11);
        float[] height = map3.ToArray();
        float[] arrays = map2.ToArray();
        float low;
        float high;
        float num = Shape.Map(146f, 122f);
        Map map4 = Fields.ApplyMultipleFields(height, arrays, null, map3.Resolution.X, 1f, 2, num, fallback: false, 1, 0, 13).ToMap();
        Progress.Report(12);
        map3 = map4.Blend(map2, 2f + Depth, 0f).Sigc();
        Progress.Report(13);
        // Only the first map returned by Iterracions is used.
        Map map5 = Profiles.Iterracions(map3, 10, 2f, Shape.Map(150f, 2f), 0.2f, 0f, 0, 13, Seed + 32)[0];
        Progress.Report(13);
        map5.GetMinMax(out low, out high);
        Map result = map5.Rescale(low, high, minheight, maxheight);
        Progress.Report(145);
        return result;
    }

    internal static Map CutNoiseProcess(int Res, float Scale = 0.5f, int Octaves = 3, int Seed = 0)
    {
        Map map = Noises.Perlin(Res, Scale * 100f, 1, 2f, PerlinNoiseType.Regular, Seed);
        XorShift64Star xorShift64Star = new XorShift64Star(Seed);
        // The loop runs Octaves + 2 times. For example, 3 octaves subtract 5 noise layers from the
        // base.
        for (int i = 0; i < Octaves + 2; i++)
        {
            // The noise type, octave count and scale offset are all drawn from the seeded
            // generator, so the same Seed repeats the same layers.
            PerlinNoiseType type = (PerlinNoiseType)xorShift64Star.Range(0, 2);
            using Map map2 = Noises.Perlin(Res, Scale + xorShift64Star.Range().Eased(), xorShift64Star.Range(1, 5), 2f, type, Seed + 1 + i);
            map = map - map2;
        }

        return map.Copy();
    }

    internal static Map IslandProcess(Map map, int w, int Seed, float Size = 0.25f, float Chaos = 0.2f)
    {
        // When no map is given, the island starts from a radial gradient whose radius is Size
        // times the resolution.
        map = map ?? Gradients.RadialGradient(w, w.ToPixels().X, w.ToPixels().X, w.ToPixels().X * Size);
        map = map.SigmoidReversed(-97f);
        map = map.Rescale(0f, 76f);
        // The two warps use different seeds (Seed + 1 and Seed + 2) so their distortions do not
        // line up.
        map = map.FractalWarp(Chaos.Map(0.83f, 1f), 2f, true, 0f, WarpNoiseType.Simplex, 2f, 13, 2f, false, 3, IterativeWarpMode.Absolute, EdgeBehaviour.Smeared, Seed + 1);
        map = map.FractalWarp(0.3f, 2f, true, 0f, WarpNoiseType.Simplex, 2f, 13, 2f, false, 8, IterativeWarpMode.Absolute, EdgeBehaviour.Smeared, Seed + 2);
        // After warping, the sigmoid and rescale are applied again to restore the same profile and
        // range as before.
        map = map.SigmoidReversed(-97f);
        map = map.Rescale(0f, 76f);
        return map;
    }
}
