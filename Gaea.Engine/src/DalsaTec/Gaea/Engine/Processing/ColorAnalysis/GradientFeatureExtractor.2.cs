/*
 * Analyze turns a gradient of RGB byte triples into scored features. Each input colour becomes an
 * LabTriple sample, where ChannelA acts as a chroma radius and ChannelB as a hue angle. The method
 * then reduces that sample list in several ways: lightness percentiles, averages, Presence scores
 * from per-sample rule functions, warm/cool shares, hue entropy, step smoothness, the lightness
 * trend, and named dominant colours from the static rule table. Most results are clamped and
 * rounded by Percent before being packed into a GradientAnalysis. Every threshold and weight is
 * read from ResourceArrays, and the class keeps no instance state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Engine.Processing.ColorAnalysis;

public sealed class GradientFeatureExtractor
{
    /// <summary>
    /// Length of the resampled Samples array. Sample divides by this value minus one, so it must
    /// stay above 1. With 32, step i sits at i/31 of the way along the gradient.
    /// </summary>
    public const int SimilaritySampleCount = 32;

    /// <summary>
    /// Built once by the static constructor. Each rule pairs a looked-up name with a per-sample
    /// score in [0,1], and DominantColors averages each selector over the whole gradient.
    /// </summary>
    private static readonly ColorRule[] ColorRules;

    static GradientFeatureExtractor()
    {
        // The array length and every slot index come from ResourceArrays. An index outside the
        // length throws while the type initializes, which surfaces as a
        // TypeInitializationException on first use.
        var rules = new ColorRule[ResourceArrays.GetInt32(22)];
        // Scores high for dark samples: one minus a smoothstep rising with lightness.
        rules[0] = new ColorRule(ResourceStrings.LookupString(1902), c => 1 - OklabColorMath.Smoothstep(ResourceArrays.GetDouble(73), ResourceArrays.GetDouble(124), c.Lightness));
        // Rises with lightness and is damped as chroma grows, so bright low-chroma samples score
        // most.
        rules[1] = new ColorRule(ResourceStrings.LookupString(3485), c => OklabColorMath.Smoothstep(ResourceArrays.GetDouble(126), ResourceArrays.GetDouble(95), c.Lightness) * (1 - OklabColorMath.Smoothstep(ResourceArrays.GetDouble(71), ResourceArrays.GetDouble(91), c.ChannelA)));
        // A low-chroma gate times a lightness band, so it peaks for greyish samples between the
        // two lightness ramps.
        rules[ResourceArrays.GetInt32(3)] = new ColorRule(ResourceStrings.LookupString(3475), c => (1 - OklabColorMath.Smoothstep(ResourceArrays.GetDouble(71), ResourceArrays.GetDouble(83), c.ChannelA)) * OklabColorMath.Smoothstep(ResourceArrays.GetDouble(60), ResourceArrays.GetDouble(24), c.Lightness) * (1 - OklabColorMath.Smoothstep(ResourceArrays.GetDouble(128), ResourceArrays.GetDouble(129), c.Lightness)));
        // From here on, rules multiply a hue-proximity weight by chroma and lightness gates, so a
        // sample needs both the right hue and the right strength to score.
        rules[ResourceArrays.GetInt32(4)] = new ColorRule(ResourceStrings.LookupString(3464), c => HueProximity(c, ResourceArrays.GetDouble(98), ResourceArrays.GetDouble(69)) * Muted(c) * Dark(c));
        rules[ResourceArrays.GetInt32(2)] = new ColorRule(ResourceStrings.LookupString(3470), c => HueProximity(c, ResourceArrays.GetDouble(86), ResourceArrays.GetDouble(108)) * ModeratelyChromatic(c) * Light(c));
        rules[ResourceArrays.GetInt32(20)] = new ColorRule(ResourceStrings.LookupString(3462), c => HueProximity(c, ResourceArrays.GetDouble(107), ResourceArrays.GetDouble(89)) * Chromatic(c));
        rules[ResourceArrays.GetInt32(25)] = new ColorRule(ResourceStrings.LookupString(3516), c => HueProximity(c, ResourceArrays.GetDouble(108), ResourceArrays.GetDouble(80)) * Chromatic(c));
        rules[ResourceArrays.GetInt32(40)] = new ColorRule(ResourceStrings.LookupString(3546), c => HueProximity(c, ResourceArrays.GetDouble(88), ResourceArrays.GetDouble(6)) * Chromatic(c));
        rules[ResourceArrays.GetInt32(30)] = new ColorRule(ResourceStrings.LookupString(3539), c => HueProximity(c, ResourceArrays.GetDouble(130), ResourceArrays.GetDouble(6)) * Muted(c) * Dark(c));
        rules[ResourceArrays.GetInt32(23)] = new ColorRule(ResourceStrings.LookupString(3529), c => HueProximity(c, ResourceArrays.GetDouble(131), ResourceArrays.GetDouble(78)) * Chromatic(c));
        rules[ResourceArrays.GetInt32(27)] = new ColorRule(ResourceStrings.LookupString(3535), c => HueProximity(c, ResourceArrays.GetDouble(132), ResourceArrays.GetDouble(133)) * Chromatic(c));
        rules[ResourceArrays.GetInt32(49)] = new ColorRule(ResourceStrings.LookupString(3578), c => HueProximity(c, ResourceArrays.GetDouble(70), ResourceArrays.GetDouble(76)) * Chromatic(c));
        rules[ResourceArrays.GetInt32(48)] = new ColorRule(ResourceStrings.LookupString(3553), c => HueProximity(c, ResourceArrays.GetDouble(134), ResourceArrays.GetDouble(78)) * Chromatic(c));
        rules[ResourceArrays.GetInt32(75)] = new ColorRule(ResourceStrings.LookupString(3354), c => HueProximity(c, ResourceArrays.GetDouble(135), ResourceArrays.GetDouble(6)) * Chromatic(c) * Light(c));
        ColorRules = rules;
    }

    /// <summary>
    /// Requires a non-empty gradient, because Average throws InvalidOperationException on an empty
    /// sequence. The per-step averages in ColorComplexity and DeltaSmoothness divide by Count - 1, at least 1.
    /// </summary>
    public GradientAnalysis Analyze(Byte3[] gradient)
    {
        // Materialized once so the later Select/Average passes do not convert the colours again.
        var samples = gradient.Select(OklabColorMath.ToLchColor).ToArray();
        // Sorted ascending because Percentile interpolates by index and assumes ordered input.
        var luminance = samples.Select(c => c.Lightness).Order().ToArray();
        var brightness = samples.Average(c => c.Lightness);
        var averageChroma = samples.Average(c => c.ChannelA);

        var lowLuminance = Percentile(luminance, ResourceArrays.GetDouble(57));
        var highLuminance = Percentile(luminance, ResourceArrays.GetDouble(58));
        // Contrast is the spread between the two lightness percentiles, divided by a resource
        // scale and clamped, so a wider spread saturates at 1.
        var contrast = Clamp01((highLuminance - lowLuminance) / ResourceArrays.GetDouble(59));
        var saturation = Clamp01(averageChroma / ResourceArrays.GetDouble(60));
        // Per-sample one minus a rising chroma ramp, averaged. A gradient made only of zero-chroma
        // samples scores 1.
        var neutralness = samples.Average(c => 1 - OklabColorMath.Smoothstep(ResourceArrays.GetDouble(71), ResourceArrays.GetDouble(127), c.ChannelA));

        // Each Presence call passes a per-sample scoring method and gets back one aggregate in
        // [0,1].
        var water = Presence(samples, Water);
        var vegetation = Presence(samples, Vegetation);
        var sand = Presence(samples, Sand);
        var snowIce = Presence(samples, SnowIce);
        var soilClay = Presence(samples, Soil);
        var mineral = Presence(samples, Mineral);
        var heat = Presence(samples, Heat);

        // Warm and cool are shares of one total, so they sum to 1 unless Warmth falls back for
        // near-grey input.
        var (warm, cool) = Warmth(samples);
        var complexity = ColorComplexity(samples);
        var smoothness = DeltaSmoothness(samples);
        var direction = Direction(samples);
        var colors = DominantColors(samples);

        // Keys are set through the dictionary indexer, so a repeated looked-up key would overwrite
        // the earlier value instead of throwing.
        return new GradientAnalysis
        {
            Categories = new Dictionary<string, double>(StringComparer.Ordinal)
            {
                [ResourceStrings.LookupString(12222)] = Percent(ResourceArrays.GetDouble(61) * neutralness + ResourceArrays.GetDouble(62) * soilClay + ResourceArrays.GetDouble(56) * mineral + ResourceArrays.GetDouble(56) * (1 - Math.Abs(brightness - ResourceArrays.GetDouble(63)))),
                [ResourceStrings.LookupString(12213)] = Percent(ResourceArrays.GetDouble(0) * soilClay + ResourceArrays.GetDouble(62) * sand + ResourceArrays.GetDouble(64) * warm + ResourceArrays.GetDouble(65) * (1 - saturation)),
                [ResourceStrings.LookupString(12199)] = Percent(ResourceArrays.GetDouble(66) * sand + ResourceArrays.GetDouble(56) * warm + ResourceArrays.GetDouble(60) * (1 - water)),
                [ResourceStrings.LookupString(12235)] = Percent(vegetation),
                [ResourceStrings.LookupString(13034)] = Percent(water),
                [ResourceStrings.LookupString(12827)] = Percent(snowIce),
                [ResourceStrings.LookupString(12808)] = Percent(ResourceArrays.GetDouble(59) * mineral + ResourceArrays.GetDouble(56) * complexity + ResourceArrays.GetDouble(64) * saturation),
                [ResourceStrings.LookupString(12856)] = Percent(heat),
                [ResourceStrings.LookupString(12854)] = Percent(warm),
                [ResourceStrings.LookupString(12891)] = Percent(cool),
                [ResourceStrings.LookupString(12886)] = Percent(1 - saturation),
                [ResourceStrings.LookupString(12921)] = Percent(saturation),
                [ResourceStrings.LookupString(15959)] = Percent(contrast),
                [ResourceStrings.LookupString(1005)] = Percent(neutralness),
            },
            Presence = new PresenceScores { Water = Percent(water), Vegetation = Percent(vegetation), Sand = Percent(sand), SnowIce = Percent(snowIce), SoilClay = Percent(soilClay), MineralOre = Percent(mineral), LavaHeat = Percent(heat) },
            Properties = new GradientProperties
            {
                Warm = Percent(warm),
                Cool = Percent(cool),
                Contrast = Percent(contrast),
                Saturation = Percent(saturation),
                Brightness = Percent(brightness),
                BrightnessRange = Percent(Clamp01((highLuminance - lowLuminance) / ResourceArrays.GetDouble(67))),
                NeutralCoverage = Percent(neutralness),
                ColorComplexity = Percent(complexity),
                Smoothness = Percent(smoothness),
            },
            Direction = direction,
            DominantColors = colors.Select(c => c.Name).ToArray(),
            DominantColorDetails = colors,
            Samples = Sample(samples),
        };
    }

    /// <summary>
    /// For i in 0..31, t = i/31·(n−1) picks a fractional position between input samples. For n=5
    /// and i=10, t≈1.290, so low=1, high=2 and mix≈0.290. At i=31, t=4 exactly, high is capped to 4
    /// and mix=0. With n=1 every entry copies the single colour.
    /// </summary>
    private static GradientSample[] Sample(IReadOnlyList<LabTriple> colors)
    {
        var result = new GradientSample[SimilaritySampleCount];
        for (var i = 0; i < result.Length; i++)
        {
            // The double cast avoids integer division, which would make t zero for every i below
            // 31.
            var t = i / (double)(result.Length - 1) * (colors.Count - 1);
            var low = (int)Math.Floor(t);
            var high = Math.Min(low + 1, colors.Count - 1);
            var mix = t - low;
            // Blending in Cartesian a/b rather than on the hue angle keeps a blend between hues
            // from running the long way around the angle wrap.
            var a = Oklab(colors[low]);
            var b = Oklab(colors[high]);
            result[i] = new(Lerp(a.L, b.L, mix), Lerp(a.A, b.A, mix), Lerp(a.B, b.B, mix));
        }
        return result;
    }

    /// <summary>
    /// Polar to Cartesian: ChannelB, scaled by a ratio of two resource values, is used as the
    /// angle, and ChannelA is the radius.
    /// </summary>
    static GradientSample Oklab(LabTriple c)
    {
        var h = c.ChannelB * ResourceArrays.GetDouble(26) / ResourceArrays.GetDouble(47);
        return new(c.Lightness, c.ChannelA * Math.Cos(h), c.ChannelA * Math.Sin(h));
    }
    static double Lerp(double a, double b, double t) => a + (b - a) * t;
    /// <summary>
    /// The larger of two hue proximities, gated by a rising chroma ramp, a rising lightness ramp,
    /// and a falling ramp near the top of lightness.
    /// </summary>
    static double Water(LabTriple c) => Math.Max(HueProximity(c, ResourceArrays.GetDouble(68), ResourceArrays.GetDouble(69)), HueProximity(c, ResourceArrays.GetDouble(70), ResourceArrays.GetDouble(69))) * OklabColorMath.Smoothstep(ResourceArrays.GetDouble(71), ResourceArrays.GetDouble(72), c.ChannelA) * OklabColorMath.Smoothstep(ResourceArrays.GetDouble(73), ResourceArrays.GetDouble(61), c.Lightness) * (1 - OklabColorMath.Smoothstep(ResourceArrays.GetDouble(74), 1, c.Lightness));
    static double Vegetation(LabTriple c)
    {
        var hue = Math.Max(HueProximity(c, ResourceArrays.GetDouble(75), ResourceArrays.GetDouble(76)), HueProximity(c, ResourceArrays.GetDouble(77), ResourceArrays.GetDouble(78)));
        // The secondary hue's proximity is scaled by a resource weight before it competes with the
        // main hue through Math.Max.
        var secondaryHue = HueProximity(c, ResourceArrays.GetDouble(79), ResourceArrays.GetDouble(80)) * ResourceArrays.GetDouble(67);
        var chroma = OklabColorMath.Smoothstep(ResourceArrays.GetDouble(81), ResourceArrays.GetDouble(82), c.ChannelA);
        var lightness = OklabColorMath.Smoothstep(ResourceArrays.GetDouble(83), ResourceArrays.GetDouble(62), c.Lightness);
        var notBright = 1 - OklabColorMath.Smoothstep(ResourceArrays.GetDouble(84), ResourceArrays.GetDouble(85), c.Lightness);
        // A product of factors, each expected in [0,1]. The clamp also bounds the result if a
        // resource weight pushes secondaryHue past 1.
        return Clamp01(Math.Max(hue, secondaryHue) * chroma * lightness * notBright);
    }
    /// <summary>
    /// Chroma is a band (a rising ramp times one minus a later ramp), so both very grey and very
    /// vivid samples score low.
    /// </summary>
    static double Sand(LabTriple c) => Math.Max(HueProximity(c, ResourceArrays.GetDouble(86), ResourceArrays.GetDouble(87)), HueProximity(c, ResourceArrays.GetDouble(88), ResourceArrays.GetDouble(89))) * OklabColorMath.Smoothstep(ResourceArrays.GetDouble(90), ResourceArrays.GetDouble(91), c.ChannelA) * (1 - OklabColorMath.Smoothstep(ResourceArrays.GetDouble(56), ResourceArrays.GetDouble(92), c.ChannelA)) * OklabColorMath.Smoothstep(ResourceArrays.GetDouble(93), ResourceArrays.GetDouble(94), c.Lightness);
    /// <summary>
    /// Needs high lightness, then either low chroma or a hue near one of two targets, whichever is
    /// larger.
    /// </summary>
    static double SnowIce(LabTriple c) => OklabColorMath.Smoothstep(ResourceArrays.GetDouble(94), ResourceArrays.GetDouble(95), c.Lightness) * Math.Max(1 - OklabColorMath.Smoothstep(ResourceArrays.GetDouble(96), ResourceArrays.GetDouble(72), c.ChannelA), Math.Max(HueProximity(c, ResourceArrays.GetDouble(68), ResourceArrays.GetDouble(97)), HueProximity(c, ResourceArrays.GetDouble(70), ResourceArrays.GetDouble(69))));
    static double Soil(LabTriple c) => Math.Max(HueProximity(c, ResourceArrays.GetDouble(98), ResourceArrays.GetDouble(69)), HueProximity(c, ResourceArrays.GetDouble(99), ResourceArrays.GetDouble(100))) * OklabColorMath.Smoothstep(ResourceArrays.GetDouble(101), ResourceArrays.GetDouble(72), c.ChannelA) * (1 - OklabColorMath.Smoothstep(ResourceArrays.GetDouble(102), ResourceArrays.GetDouble(103), c.ChannelA)) * OklabColorMath.Smoothstep(ResourceArrays.GetDouble(60), ResourceArrays.GetDouble(93), c.Lightness) * (1 - OklabColorMath.Smoothstep(ResourceArrays.GetDouble(84), 1, c.Lightness));
    /// <summary>
    /// Takes the larger of two weighted branches: one driven by chroma alone, the other by low
    /// chroma combined with lightness.
    /// </summary>
    static double Mineral(LabTriple c) => Math.Max(OklabColorMath.Smoothstep(ResourceArrays.GetDouble(83), ResourceArrays.GetDouble(104), c.ChannelA) * ResourceArrays.GetDouble(105), (1 - OklabColorMath.Smoothstep(ResourceArrays.GetDouble(106), ResourceArrays.GetDouble(65), c.ChannelA)) * OklabColorMath.Smoothstep(ResourceArrays.GetDouble(104), ResourceArrays.GetDouble(63), c.Lightness) * ResourceArrays.GetDouble(0));
    static double Heat(LabTriple c) => Math.Max(HueProximity(c, ResourceArrays.GetDouble(107), ResourceArrays.GetDouble(80)), HueProximity(c, ResourceArrays.GetDouble(108), ResourceArrays.GetDouble(6))) * OklabColorMath.Smoothstep(ResourceArrays.GetDouble(65), ResourceArrays.GetDouble(102), c.ChannelA) * OklabColorMath.Smoothstep(ResourceArrays.GetDouble(109), ResourceArrays.GetDouble(110), c.Lightness);

    /// <summary>
    /// Both sums use the same chroma weight w, so near-grey samples add little to either side. The
    /// shares are normalized by their total.
    /// </summary>
    static (double Warm, double Cool) Warmth(IReadOnlyList<LabTriple> colors)
    {
        var warm = 0.0; var cool = 0.0;
        foreach (var c in colors)
        {
            var w = OklabColorMath.Smoothstep(ResourceArrays.GetDouble(101), ResourceArrays.GetDouble(73), c.ChannelA);
            warm += Math.Max(HueProximity(c, ResourceArrays.GetDouble(69), ResourceArrays.GetDouble(111)), HueProximity(c, ResourceArrays.GetDouble(112), ResourceArrays.GetDouble(69))) * w; cool += Math.Max(HueProximity(c, ResourceArrays.GetDouble(113), ResourceArrays.GetDouble(99)), HueProximity(c, ResourceArrays.GetDouble(70), ResourceArrays.GetDouble(99))) * w;
        }
        var total = warm + cool;
        // Below the total threshold the two shares come back as equal resource values, which also
        // avoids dividing by a near-zero total.
        return total < ResourceArrays.GetDouble(114) ? (ResourceArrays.GetDouble(0), ResourceArrays.GetDouble(0)) : (warm / total, cool / total);
    }
    /// <summary>
    /// Combines chroma-weighted hue entropy over a histogram with the mean capped colour step
    /// between neighbours, each term weighted by a resource factor.
    /// </summary>
    static double ColorComplexity(IReadOnlyList<LabTriple> colors)
    {
        var bins = new double[ResourceArrays.GetInt32(78)]; var totalWeight = 0.0;
        foreach (var c in colors)
        {
            var saturationWeight = OklabColorMath.Smoothstep(ResourceArrays.GetDouble(71), ResourceArrays.GetDouble(73), c.ChannelA);
            // The bin index comes from ChannelB scaled into the bin range. Math.Min keeps a hue at
            // the top of the range inside the last bin.
            bins[Math.Min(ResourceArrays.GetInt32(47), (int)(c.ChannelB / ResourceArrays.GetDouble(48) * ResourceArrays.GetDouble(115)))] += saturationWeight; totalWeight += saturationWeight;
        }
        // With almost no chroma there is no meaningful hue spread. Returning 0 here also avoids
        // dividing by a zero total weight.
        if (totalWeight < ResourceArrays.GetDouble(114)) return 0;
        var entropy = 0.0;
        // Empty bins are skipped because Log(0) is negative infinity, and 0 times that would be
        // NaN.
        foreach (var value in bins) if (value > 0) { var p = value / totalWeight; entropy -= p * Math.Log(p); }
        double delta = 0;
        for (int i = 1; i < colors.Count; i++)
        {
            delta += Math.Min(1, OklabColorMath.Distance(colors[i - 1], colors[i]) / ResourceArrays.GetDouble(83));
        }
        // Math.Max(1, Count − 1) keeps a one-sample gradient from dividing by zero; its delta is
        // 0.
        return Clamp01(ResourceArrays.GetDouble(59) * entropy / Math.Log(ResourceArrays.GetDouble(115)) + ResourceArrays.GetDouble(61) * delta / Math.Max(1, colors.Count - 1));
    }
    /// <summary>
    /// Averages neighbour distances, scales by a resource constant, clamps, and inverts. Identical
    /// neighbours give 1, and steps at or beyond the scale give 0.
    /// </summary>
    static double DeltaSmoothness(IReadOnlyList<LabTriple> colors)
    {
        double delta = 0;
        for (int i = 1; i < colors.Count; i++) delta += OklabColorMath.Distance(colors[i - 1], colors[i]);
        return 1 - Clamp01((delta / Math.Max(1, colors.Count - 1)) / ResourceArrays.GetDouble(106));
    }
    /// <summary>
    /// Measures how lightness trends with position through a correlation, and counts sign reversals
    /// between steps.
    /// </summary>
    private static GradientDirection Direction(IReadOnlyList<LabTriple> colors)
    {
        var count = colors.Count;
        var center = (count - 1) / ResourceArrays.GetDouble(10);
        var mean = colors.Average(c => c.Lightness);
        double covariance = 0, varianceX = 0, varianceY = 0;
        var reversals = 0;
        int lastSign = 0;
        for (int i = 0; i < count; i++)
        {
            var x = i - center;
            var y = colors[i].Lightness - mean;
            covariance += x * y; varianceX += x * x; varianceY += y * y;
            if (i > 0)
            {
                var delta = colors[i].Lightness - colors[i - 1].Lightness;
                // Steps smaller than the threshold count as flat. They leave lastSign unchanged,
                // so a plateau between two rises is not a reversal. For steps above the threshold,
                // lightness 0.2, 0.4, 0.4, 0.3 gives signs +, 0, −, which is one reversal.
                var sign = Math.Abs(delta) < ResourceArrays.GetDouble(116) ? 0 : Math.Sign(delta);
                if (sign != 0)
                {
                    if (lastSign != 0 && sign != lastSign) reversals++;
                    lastSign = sign;
                }
            }
        }
        // By Cauchy–Schwarz this ratio lies in [−1, 1]. It is 0 when either variance is zero, such
        // as a single sample or constant lightness.
        var directionality = varianceX > 0 && varianceY > 0 ? covariance / Math.Sqrt(varianceX * varianceY) : 0;
        return new GradientDirection
        {
            DarkToLight = Percent(Math.Max(0, directionality)),
            LightToDark = Percent(Math.Max(0, -directionality)),
            NonMonotonic = Percent(ResourceArrays.GetDouble(63) * (1 - Math.Abs(directionality)) + ResourceArrays.GetDouble(93) * Clamp01(reversals / ResourceArrays.GetDouble(117))),
        };
    }
    /// <summary>
    /// Scores every rule as its average coverage, drops those under a threshold, sorts descending
    /// and keeps a resource-given count. OrderByDescending is stable, so ties keep rule-table
    /// order.
    /// </summary>
    static IReadOnlyList<DominantColor> DominantColors(IReadOnlyList<LabTriple> colors)
    {
        var counts = ColorRules.Select(d => new DominantColor { Name = d.Name, Coverage = Percent(colors.Average(d.Selector)) })
                         .Where(x => x.Coverage >= ResourceArrays.GetDouble(106)).OrderByDescending(x => x.Coverage).Take(ResourceArrays.GetInt32(4)).ToList();
        // When no rule passes, one named fallback entry with full coverage is returned, so the
        // list is never empty.
        if (counts.Count == 0) counts.Add(new DominantColor { Name = ResourceStrings.LookupString(1862), Coverage = 1 });
        return counts;
    }

    /// <summary>
    /// Sorts the scores for Percentile, then blends three parts: an exponential term on the mean,
    /// an upper percentile, and the share of samples above a threshold, scaled and capped at 1.
    /// </summary>
    static double Presence(IReadOnlyList<LabTriple> colors, Func<LabTriple, double> score)
    {
        var values = colors.Select(score).Order().ToArray();
        var average = values.Average();
        var upper = Percentile(values, ResourceArrays.GetDouble(84));
        var coverage = (double)values.Count(v => v >= ResourceArrays.GetDouble(61)) / values.Length;
        return Clamp01(ResourceArrays.GetDouble(63) * (1 - Math.Exp(ResourceArrays.GetDouble(118) * average)) + ResourceArrays.GetDouble(62) * upper + ResourceArrays.GetDouble(56) * Math.Min(1, coverage * ResourceArrays.GetDouble(12)));
    }

    /// <summary>
    /// Gate helpers used by the rule table. Chromatic rises with chroma, Muted and
    /// ModeratelyChromatic are chroma bands, Light rises with lightness and Dark falls with it.
    /// </summary>
    static double Chromatic(LabTriple c) => OklabColorMath.Smoothstep(ResourceArrays.GetDouble(119), ResourceArrays.GetDouble(120), c.ChannelA);
    static double Muted(LabTriple c) => OklabColorMath.Smoothstep(ResourceArrays.GetDouble(71), ResourceArrays.GetDouble(65), c.ChannelA) * (1 - OklabColorMath.Smoothstep(ResourceArrays.GetDouble(104), ResourceArrays.GetDouble(92), c.ChannelA));
    static double ModeratelyChromatic(LabTriple c) => OklabColorMath.Smoothstep(ResourceArrays.GetDouble(121), ResourceArrays.GetDouble(122), c.ChannelA) * (1 - OklabColorMath.Smoothstep(ResourceArrays.GetDouble(123), ResourceArrays.GetDouble(124), c.ChannelA));
    static double Light(LabTriple c) => OklabColorMath.Smoothstep(ResourceArrays.GetDouble(125), ResourceArrays.GetDouble(126), c.Lightness);
    static double Dark(LabTriple c) => 1 - OklabColorMath.Smoothstep(ResourceArrays.GetDouble(126), ResourceArrays.GetDouble(95), c.Lightness);
    static double HueProximity(LabTriple c, double target, double width) => OklabColorMath.HueProximity(c.ChannelB, target, width);

    /// <summary>
    /// Expects ascending, non-empty input and p in [0,1], and interpolates linearly between
    /// neighbours. For [0.1, 0.3, 0.7] and p=0.25: x=0.5, low=0, high=1, giving 0.1 + 0.2·0.5 =
    /// 0.2.
    /// </summary>
    static double Percentile(IReadOnlyList<double> values, double p)
    {
        var x = p * (values.Count - 1);
        int low = (int)Math.Floor(x), high = (int)Math.Ceiling(x);
        return low == high ? values[low] : values[low] + (values[high] - values[low]) * (x - low);
    }
    static double Clamp01(double v) => Math.Clamp(v, 0, 1);
    /// <summary>
    /// Clamps, then rounds to a resource-given number of decimals. Math.Round uses banker's
    /// rounding (to even) at exact midpoints.
    /// </summary>
    static double Percent(double v) => Math.Round(Clamp01(v), ResourceArrays.GetInt32(2));

    private sealed record ColorRule(string Name, Func<LabTriple, double> Selector);
}
