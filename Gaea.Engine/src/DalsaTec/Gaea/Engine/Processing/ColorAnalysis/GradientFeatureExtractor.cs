/*
 * Scores a colour gradient in one pass. Analyze converts each byte colour to a
 * lightness/chroma/hue sample and passes that one sample array to two kinds of measure. Per-sample
 * weight functions are condensed by Presence into material scores. Whole-array measures give
 * warmth, hue complexity, smoothness and the lightness trend. The results are blended into a
 * category map, a presence block and a property block, each value clamped to 0..1 and rounded by
 * Round. Dominant colours come from averaging a fixed table of named measures, and Resample builds
 * a fixed-length Cartesian profile for comparing gradients.
 */
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Engine.Processing.ColorAnalysis;

/// <summary>
/// Converts a palette gradient into continuous material probabilities and palette properties.
/// Pure: gradient in, analysis out.
/// </summary>
public sealed class GradientFeatureExtractor
{
    /// <summary>
    /// Resample always produces this many points, whatever the input length, so profiles from
    /// gradients of different lengths line up element by element.
    /// </summary>
    public const int SimilaritySampleCount = 32;

    /// <summary>
    /// Each entry pairs a display name with a per-sample score built as a product of hue, chroma
    /// and lightness gates, so any single gate at zero zeroes the score for that sample;
    /// DominantColorBreakdown averages these over the gradient.
    /// </summary>
    private static readonly FeatureDescriptor[] DominantColorDefinitions =
    [
        new(StringTable.Lookup(11218), s => 1 - ColorMetrics.Smoothstep(NumericConstants.hqj(74), NumericConstants.hqj(125), s.L)),
        new(StringTable.Lookup(11232), s => ColorMetrics.Smoothstep(NumericConstants.hqj(127), NumericConstants.hqj(96), s.L) * (1 - ColorMetrics.Smoothstep(NumericConstants.hqj(72), NumericConstants.hqj(92), s.A))),
        new(StringTable.Lookup(11640), s => (1 - ColorMetrics.Smoothstep(NumericConstants.hqj(72), NumericConstants.hqj(84), s.A)) * ColorMetrics.Smoothstep(NumericConstants.hqj(61), NumericConstants.hqj(24), s.L) * (1 - ColorMetrics.Smoothstep(NumericConstants.hqj(129), NumericConstants.hqj(130), s.L))),
        new(StringTable.Lookup(12523), s => HueMatch(s, NumericConstants.hqj(99), NumericConstants.hqj(70)) * ModerateChroma(s) * DarkGate(s)),
        new(StringTable.Lookup(12513), s => HueMatch(s, NumericConstants.hqj(87), NumericConstants.hqj(109)) * VividChroma(s) * LightGate(s)),
        new(StringTable.Lookup(13085), s => HueMatch(s, NumericConstants.hqj(108), NumericConstants.hqj(90)) * ChromaGate(s)),
        new(StringTable.Lookup(13616), s => HueMatch(s, NumericConstants.hqj(109), NumericConstants.hqj(81)) * ChromaGate(s)),
        new(StringTable.Lookup(13649), s => HueMatch(s, NumericConstants.hqj(89), NumericConstants.hqj(5)) * ChromaGate(s)),
        new(StringTable.Lookup(14195), s => HueMatch(s, NumericConstants.hqj(131), NumericConstants.hqj(5)) * ModerateChroma(s) * DarkGate(s)),
        new(StringTable.Lookup(14468), s => HueMatch(s, NumericConstants.hqj(132), NumericConstants.hqj(79)) * ChromaGate(s)),
        new(StringTable.Lookup(15105), s => HueMatch(s, NumericConstants.hqj(133), NumericConstants.hqj(134)) * ChromaGate(s)),
        new(StringTable.Lookup(15136), s => HueMatch(s, NumericConstants.hqj(71), NumericConstants.hqj(77)) * ChromaGate(s)),
        new(StringTable.Lookup(15188), s => HueMatch(s, NumericConstants.hqj(135), NumericConstants.hqj(79)) * ChromaGate(s)),
        new(StringTable.Lookup(15780), s => HueMatch(s, NumericConstants.hqj(136), NumericConstants.hqj(5)) * ChromaGate(s) * LightGate(s)),
    ];

    /// <summary>
    /// The gradient must hold at least one colour, because the Average calls below throw
    /// InvalidOperationException on an empty sequence.
    /// </summary>
    public GradientAnalysis Analyze(Byte3[] gradient)
    {
        // From here on every sample is read with L as lightness, A as chroma and B as hue, which
        // is how the gates and HueMatch below use them.
        var samples = gradient.Select(ColorMetrics.ToLch).ToArray();
        // Sorted ascending because Percentile interpolates between neighbouring entries and
        // assumes sorted input.
        var lightnesses = samples.Select(s => s.L).Order().ToArray();
        var meanChroma = samples.Average(s => s.A);
        var meanLightness = samples.Average(s => s.L);
        var lowLightness = Percentile(lightnesses, NumericConstants.hqj(58));
        var highLightness = Percentile(lightnesses, NumericConstants.hqj(59));
        // Contrast and BrightnessRange further down share this inter-percentile lightness spread
        // and differ only in the divisor before clamping.
        var contrast = Clamp01((highLightness - lowLightness) / NumericConstants.hqj(60));
        var saturation = Clamp01(meanChroma / NumericConstants.hqj(61));
        // Neutral coverage is the mean of an inverted chroma gate, so near-grey samples count
        // fully and strongly coloured ones hardly at all.
        var neutral = samples.Average(s => 1 - ColorMetrics.Smoothstep(NumericConstants.hqj(72), NumericConstants.hqj(128), s.A));
        var water = Presence(samples, WaterWeight);
        var vegetation = Presence(samples, VegetationWeight);
        var sand = Presence(samples, SandWeight);
        var snowIce = Presence(samples, SnowIceWeight);
        var soilClay = Presence(samples, SoilClayWeight);
        var mineralOre = Presence(samples, MineralOreWeight);
        var lavaHeat = Presence(samples, LavaHeatWeight);

        // The warm and cool shares, the complexity, the smoothness and the direction each walk the
        // whole sample list in their own pass.
        var (warm, cool) = WarmCoolBalance(samples);
        var colorComplexity = ColorComplexity(samples);
        var smoothness = Smoothness(samples);
        var direction = Gradient(samples);
        var dominantColors = DominantColorBreakdown(samples);
        // Every number placed in the result goes through Round, so it lands in 0..1 even when the
        // underlying value, such as mean lightness, lies outside that range.
        return new GradientAnalysis
        {
            Categories = new Dictionary<string, double>(StringComparer.Ordinal)
            {
                [StringTable.Lookup(23808)] = Round(NumericConstants.hqj(62) * neutral + NumericConstants.hqj(63) * soilClay + NumericConstants.hqj(57) * mineralOre + NumericConstants.hqj(57) * (1 - Math.Abs(meanLightness - NumericConstants.hqj(64)))),
                [StringTable.Lookup(23869)] = Round(NumericConstants.hqj(0) * soilClay + NumericConstants.hqj(63) * sand + NumericConstants.hqj(65) * warm + NumericConstants.hqj(66) * (1 - saturation)),
                [StringTable.Lookup(23852)] = Round(NumericConstants.hqj(67) * sand + NumericConstants.hqj(57) * warm + NumericConstants.hqj(61) * (1 - water)),
                [StringTable.Lookup(23899)] = Round(vegetation),
                [StringTable.Lookup(23886)] = Round(water),
                [StringTable.Lookup(23928)] = Round(snowIce),
                [StringTable.Lookup(23908)] = Round(NumericConstants.hqj(60) * mineralOre + NumericConstants.hqj(57) * colorComplexity + NumericConstants.hqj(65) * saturation),
                [StringTable.Lookup(24357)] = Round(lavaHeat),
                [StringTable.Lookup(8603)] = Round(warm),
                [StringTable.Lookup(8592)] = Round(cool),
                [StringTable.Lookup(8597)] = Round(1 - saturation),
                [StringTable.Lookup(8587)] = Round(saturation),
                [StringTable.Lookup(8577)] = Round(contrast),
                [StringTable.Lookup(8623)] = Round(neutral),
            },
            Presence = new PresenceScores
            {
                Water = Round(water),
                Vegetation = Round(vegetation),
                Sand = Round(sand),
                SnowIce = Round(snowIce),
                SoilClay = Round(soilClay),
                MineralOre = Round(mineralOre),
                LavaHeat = Round(lavaHeat),
            },
            Properties = new GradientProperties
            {
                Warm = Round(warm),
                Cool = Round(cool),
                Contrast = Round(contrast),
                Saturation = Round(saturation),
                Brightness = Round(meanLightness),
                BrightnessRange = Round(Clamp01((highLightness - lowLightness) / NumericConstants.hqj(68))),
                NeutralCoverage = Round(neutral),
                ColorComplexity = Round(colorComplexity),
                Smoothness = Round(smoothness),
            },
            Direction = direction,
            DominantColors = [.. dominantColors.Select(c => c.Name)],
            DominantColorDetails = dominantColors,
            Samples = Resample(samples),
        };
    }

    /// <summary>
    /// Each output point maps to a fractional source position, and the two neighbouring samples are
    /// blended in Cartesian space.
    /// </summary>
    private static GradientSample[] Resample(IReadOnlyList<LabValue> samples)
    {
        var output = new GradientSample[SimilaritySampleCount];
        for (var i = 0; i < output.Length; i++)
        {
            // With 5 input samples, i = 16 gives 16/31 × 4 ≈ 2.065, blending samples 2 and 3 at
            // fraction 0.065; i = 31 gives exactly 4, so both endpoints match the input endpoints.
            var source = (double)i / (output.Length - 1) * (samples.Count - 1);
            var index = (int)Math.Floor(source);
            // Clamping the neighbour keeps the last output point, where fraction is 0, from
            // reading past the end; a one-sample gradient resamples to 32 copies of that sample.
            var nextIndex = Math.Min(index + 1, samples.Count - 1);
            var fraction = source - index;
            var left = ToGradientSample(samples[index]);
            var right = ToGradientSample(samples[nextIndex]);
            output[i] = new GradientSample(
                Lerp(left.L, right.L, fraction),
                Lerp(left.A, right.A, fraction),
                Lerp(left.B, right.B, fraction));
        }

        return output;
    }

    /// <summary>
    /// Turns hue and chroma into Cartesian components. Interpolating those components instead of
    /// the hue angle keeps blends between hues on either side of the wrap point from sweeping the
    /// long way round the circle.
    /// </summary>
    private static GradientSample ToGradientSample(LabValue sample)
    {
        var radians = sample.B * NumericConstants.hqj(26) / NumericConstants.hqj(49);
        return new GradientSample(sample.L, sample.A * Math.Cos(radians), sample.A * Math.Sin(radians));
    }

    private static double Lerp(double a, double b, double t) => a + (b - a) * t;

    /// <summary>
    /// Each material weight is a product of a hue match with a chroma window and a lightness
    /// window, so a sample must pass all of them to score.
    /// </summary>
    private static double WaterWeight(LabValue sample) => Math.Max(HueMatch(sample, NumericConstants.hqj(69), NumericConstants.hqj(70)), HueMatch(sample, NumericConstants.hqj(71), NumericConstants.hqj(70))) * ColorMetrics.Smoothstep(NumericConstants.hqj(72), NumericConstants.hqj(73), sample.A) * ColorMetrics.Smoothstep(NumericConstants.hqj(74), NumericConstants.hqj(62), sample.L) * (1 - ColorMetrics.Smoothstep(NumericConstants.hqj(75), 1, sample.L));

    private static double VegetationWeight(LabValue sample)
    {
        var hueWeight = Math.Max(HueMatch(sample, NumericConstants.hqj(76), NumericConstants.hqj(77)), HueMatch(sample, NumericConstants.hqj(78), NumericConstants.hqj(79)));
        // A third hue band is allowed, but its match is multiplied by a constant before it
        // competes with the main bands in the Max below.
        var secondaryHueWeight = HueMatch(sample, NumericConstants.hqj(80), NumericConstants.hqj(81)) * NumericConstants.hqj(68);
        var chroma = ColorMetrics.Smoothstep(NumericConstants.hqj(82), NumericConstants.hqj(83), sample.A);
        var lower = ColorMetrics.Smoothstep(NumericConstants.hqj(84), NumericConstants.hqj(63), sample.L);
        var upper = 1 - ColorMetrics.Smoothstep(NumericConstants.hqj(85), NumericConstants.hqj(86), sample.L);
        return Clamp01(Math.Max(hueWeight, secondaryHueWeight) * chroma * lower * upper);
    }

    private static double SandWeight(LabValue sample) => Math.Max(HueMatch(sample, NumericConstants.hqj(87), NumericConstants.hqj(88)), HueMatch(sample, NumericConstants.hqj(89), NumericConstants.hqj(90))) * ColorMetrics.Smoothstep(NumericConstants.hqj(91), NumericConstants.hqj(92), sample.A) * (1 - ColorMetrics.Smoothstep(NumericConstants.hqj(57), NumericConstants.hqj(93), sample.A)) * ColorMetrics.Smoothstep(NumericConstants.hqj(94), NumericConstants.hqj(95), sample.L);

    /// <summary>
    /// Bright samples score either by being near-neutral or by matching one of the two hue bands
    /// WaterWeight also uses, with the same centres.
    /// </summary>
    private static double SnowIceWeight(LabValue sample) => ColorMetrics.Smoothstep(NumericConstants.hqj(95), NumericConstants.hqj(96), sample.L) * Math.Max(1 - ColorMetrics.Smoothstep(NumericConstants.hqj(97), NumericConstants.hqj(73), sample.A), Math.Max(HueMatch(sample, NumericConstants.hqj(69), NumericConstants.hqj(98)), HueMatch(sample, NumericConstants.hqj(71), NumericConstants.hqj(70))));

    private static double SoilClayWeight(LabValue sample) => Math.Max(HueMatch(sample, NumericConstants.hqj(99), NumericConstants.hqj(70)), HueMatch(sample, NumericConstants.hqj(100), NumericConstants.hqj(101))) * ColorMetrics.Smoothstep(NumericConstants.hqj(102), NumericConstants.hqj(73), sample.A) * (1 - ColorMetrics.Smoothstep(NumericConstants.hqj(103), NumericConstants.hqj(104), sample.A)) * ColorMetrics.Smoothstep(NumericConstants.hqj(61), NumericConstants.hqj(94), sample.L) * (1 - ColorMetrics.Smoothstep(NumericConstants.hqj(85), 1, sample.L));

    /// <summary>
    /// No hue test here: one route scores on chroma alone, the other on low chroma within a
    /// lightness window, and each route has its own constant factor before Max picks the larger.
    /// </summary>
    private static double MineralOreWeight(LabValue sample) => Math.Max(ColorMetrics.Smoothstep(NumericConstants.hqj(84), NumericConstants.hqj(105), sample.A) * NumericConstants.hqj(106), (1 - ColorMetrics.Smoothstep(NumericConstants.hqj(107), NumericConstants.hqj(66), sample.A)) * ColorMetrics.Smoothstep(NumericConstants.hqj(105), NumericConstants.hqj(64), sample.L) * NumericConstants.hqj(0));

    private static double LavaHeatWeight(LabValue sample) => Math.Max(HueMatch(sample, NumericConstants.hqj(108), NumericConstants.hqj(81)), HueMatch(sample, NumericConstants.hqj(109), NumericConstants.hqj(5))) * ColorMetrics.Smoothstep(NumericConstants.hqj(66), NumericConstants.hqj(103), sample.A) * ColorMetrics.Smoothstep(NumericConstants.hqj(110), NumericConstants.hqj(111), sample.L);

    /// <summary>
    /// Sums chroma-gated warm and cool hue matches, then normalises them so the two shares add up
    /// to 1.
    /// </summary>
    private static (double Warm, double Cool) WarmCoolBalance(IReadOnlyList<LabValue> samples)
    {
        var warm = 0.0;
        var cool = 0.0;
        foreach (var sample in samples)
        {
            var chroma = ColorMetrics.Smoothstep(NumericConstants.hqj(102), NumericConstants.hqj(74), sample.A);
            warm += Math.Max(HueMatch(sample, NumericConstants.hqj(70), NumericConstants.hqj(112)), HueMatch(sample, NumericConstants.hqj(113), NumericConstants.hqj(70))) * chroma;
            cool += Math.Max(HueMatch(sample, NumericConstants.hqj(114), NumericConstants.hqj(100)), HueMatch(sample, NumericConstants.hqj(71), NumericConstants.hqj(100))) * chroma;
        }

        var total = warm + cool;
        // A gradient with almost no chroma gives a near-zero total, and the same constant goes out
        // for both shares instead of dividing by it.
        if (total < NumericConstants.hqj(115))
        {
            return (NumericConstants.hqj(0), NumericConstants.hqj(0));
        }

        return (warm / total, cool / total);
    }

    /// <summary>
    /// Blends two things: the normalised Shannon entropy of a chroma-weighted hue histogram, and
    /// the mean size of neighbour-to-neighbour colour steps, each step capped at 1.
    /// </summary>
    private static double ColorComplexity(IReadOnlyList<LabValue> samples)
    {
        var bins = new double[NumericConstants.gnd(78)];
        var total = 0.0;
        foreach (var sample in samples)
        {
            var weight = ColorMetrics.Smoothstep(NumericConstants.hqj(72), NumericConstants.hqj(74), sample.A);
            // The hue is scaled by the same factor whose logarithm normalises the entropy below,
            // and Min caps the bin index for hues at the top of the range.
            bins[Math.Min(NumericConstants.gnd(47), (int)(sample.B / NumericConstants.hqj(27) * NumericConstants.hqj(116)))] += weight;
            total += weight;
        }

        // Grey gradients contribute almost no histogram weight and return 0 rather than an entropy
        // built on near-zero shares.
        if (total < NumericConstants.hqj(115))
        {
            return 0;
        }

        var entropy = 0.0;
        foreach (var bin in bins)
        {
            // Empty bins are skipped, since share × log(share) would be 0 × −∞ there.
            if (bin <= 0)
            {
                continue;
            }

            var share = bin / total;
            entropy -= share * Math.Log(share);
        }

        var steps = 0.0;
        for (var i = 1; i < samples.Count; i++)
        {
            steps += Math.Min(1, ColorMetrics.ColorDistance(samples[i - 1], samples[i]) / NumericConstants.hqj(84));
        }

        return Clamp01(NumericConstants.hqj(60) * entropy / Math.Log(NumericConstants.hqj(116)) + NumericConstants.hqj(62) * steps / Math.Max(1, samples.Count - 1));
    }

    /// <summary>
    /// The mean colour distance between neighbours is scaled by a constant and clamped, then
    /// inverted, so evenly spaced small steps score near 1 and abrupt jumps pull the score toward
    /// 0.
    /// </summary>
    private static double Smoothness(IReadOnlyList<LabValue> samples)
    {
        var total = 0.0;
        for (var i = 1; i < samples.Count; i++)
        {
            total += ColorMetrics.ColorDistance(samples[i - 1], samples[i]);
        }

        return 1 - Clamp01(total / Math.Max(1, samples.Count - 1) / NumericConstants.hqj(107));
    }

    /// <summary>
    /// Pearson correlation of lightness against position, plus the number of direction
    /// reversals between neighbouring samples.
    /// </summary>
    private static GradientDirection Gradient(IReadOnlyList<LabValue> samples)
    {
        var count = samples.Count;
        // Positions and lightnesses are both centred on their means so the sums below form
        // covariance and variances directly.
        var positionCenter = (count - 1) / NumericConstants.hqj(10);
        var meanLightness = samples.Average(c => c.L);
        var covariance = 0.0;
        var lightnessVariance = 0.0;
        var positionVariance = 0.0;
        var reversals = 0;
        var previousDelta = 0;

        for (var i = 0; i < count; i++)
        {
            var position = i - positionCenter;
            var lightness = samples[i].L - meanLightness;
            covariance += position * lightness;
            positionVariance += position * position;
            lightnessVariance += lightness * lightness;

            if (i == 0)
            {
                continue;
            }

            var delta = samples[i].L - samples[i - 1].L;
            // Steps smaller than the threshold count as flat and are skipped without resetting
            // previousDelta. With deltas well above it, a rise, a flat step and a fall still count
            // as one reversal.
            var sign = Math.Abs(delta) < NumericConstants.hqj(117) ? 0 : Math.Sign(delta);
            if (sign == 0)
            {
                continue;
            }

            if (previousDelta != 0 && sign != previousDelta)
            {
                reversals++;
            }

            previousDelta = sign;
        }

        // A constant-lightness gradient, or a single sample, has zero variance and gets
        // correlation 0 instead of a division by zero.
        var correlation = positionVariance > 0 && lightnessVariance > 0
            ? covariance / Math.Sqrt(positionVariance * lightnessVariance)
            : 0.0;

        return new GradientDirection
        {
            DarkToLight = Round(Math.Max(0, correlation)),
            LightToDark = Round(Math.Max(0, -correlation)),
            NonMonotonic = Round(NumericConstants.hqj(64) * (1 - Math.Abs(correlation)) + NumericConstants.hqj(94) * Clamp01(reversals / NumericConstants.hqj(118))),
        };
    }

    private static IReadOnlyList<DominantColor> DominantColorBreakdown(IReadOnlyList<LabValue> samples)
    {
        // Coverage is rounded before the threshold filter, so the cut-off applies to the rounded
        // value; survivors are ordered by coverage and trimmed to a fixed count.
        var colors = DominantColorDefinitions
            .Select(definition => new DominantColor
            {
                Name = definition.Name,
                Coverage = Round(samples.Average(definition.Measure)),
            })
            .Where(c => c.Coverage >= NumericConstants.hqj(107))
            .OrderByDescending(c => c.Coverage)
            .Take(NumericConstants.gnd(5))
            .ToList();

        // When no definition reaches the threshold, a single fallback entry with full coverage is
        // returned so the list is never empty.
        if (colors.Count == 0)
        {
            colors.Add(new DominantColor { Name = StringTable.Lookup(10495), Coverage = 1 });
        }

        return colors;
    }

    /// <summary>
    /// Condenses per-sample weights into one score by blending an exponential function of the mean,
    /// an upper percentile and the share of samples above a cutoff (scaled and capped at 1). A
    /// material confined to part of the gradient can still score through the percentile and share
    /// terms.
    /// </summary>
    private static double Presence(IReadOnlyList<LabValue> samples, Func<LabValue, double> weight)
    {
        // Sorted because Percentile needs ascending input.
        var weights = samples.Select(weight).Order().ToArray();
        var mean = weights.Average();
        var upper = Percentile(weights, NumericConstants.hqj(85));
        var share = (double)weights.Count(w => w >= NumericConstants.hqj(62)) / weights.Length;
        return Clamp01(NumericConstants.hqj(64) * (1 - Math.Exp(NumericConstants.hqj(119) * mean)) + NumericConstants.hqj(63) * upper + NumericConstants.hqj(57) * Math.Min(1, share * NumericConstants.hqj(12)));
    }

    private static double ChromaGate(LabValue sample) => ColorMetrics.Smoothstep(NumericConstants.hqj(120), NumericConstants.hqj(121), sample.A);

    private static double ModerateChroma(LabValue sample) => ColorMetrics.Smoothstep(NumericConstants.hqj(72), NumericConstants.hqj(66), sample.A) * (1 - ColorMetrics.Smoothstep(NumericConstants.hqj(105), NumericConstants.hqj(93), sample.A));

    private static double VividChroma(LabValue sample) => ColorMetrics.Smoothstep(NumericConstants.hqj(122), NumericConstants.hqj(123), sample.A) * (1 - ColorMetrics.Smoothstep(NumericConstants.hqj(124), NumericConstants.hqj(125), sample.A));

    private static double LightGate(LabValue sample) => ColorMetrics.Smoothstep(NumericConstants.hqj(126), NumericConstants.hqj(127), sample.L);

    private static double DarkGate(LabValue sample) => 1 - ColorMetrics.Smoothstep(NumericConstants.hqj(127), NumericConstants.hqj(96), sample.L);

    /// <summary>
    /// Hue is read from B; the comparison itself happens in ColorMetrics.HueSimilarity.
    /// </summary>
    private static double HueMatch(LabValue sample, double center, double width) => ColorMetrics.HueSimilarity(sample.B, center, width);

    /// <summary>
    /// Linear interpolation between the two ranks around percentile × (count − 1): for [0, 10, 20,
    /// 30] at 0.5 the position is 1.5, giving 10 + (20 − 10) × 0.5 = 15. The percentile must lie in
    /// 0..1 and the list must be non-empty, or the index falls outside the list.
    /// </summary>
    private static double Percentile(IReadOnlyList<double> sortedValues, double percentile)
    {
        var position = percentile * (sortedValues.Count - 1);
        var lower = (int)Math.Floor(position);
        var upper = (int)Math.Ceiling(position);
        return lower == upper ? sortedValues[lower] : sortedValues[lower] + (sortedValues[upper] - sortedValues[lower]) * (position - lower);
    }

    private static double Clamp01(double value) => Math.Clamp(value, 0, 1);
    /// <summary>
    /// Clamps before rounding, so every reported score ends up in 0..1.
    /// </summary>
    private static double Round(double value) => Math.Round(Clamp01(value), NumericConstants.gnd(3));

    /// <summary>
    /// Name is shown to the user; Measure scores one sample.
    /// </summary>
    private sealed record FeatureDescriptor(string Name, Func<LabValue, double> Measure);
}
