/*
 * Turns a gradient of Byte3 stops into a GradientAnalysis of rounded 0..1 scores. Each stop is
 * first converted to Oklch. Per-stop fuzzy membership functions, built from SmoothStep gates and
 * hue affinities, are then combined across the gradient by Presence, Temperature, Complexity,
 * Smoothness, Direction and Dominant. Analyze blends these results into weighted category scores
 * and also resamples the gradient to a fixed 32-point Oklab sequence. The class keeps no mutable
 * state; the static bucket table is its only shared data.
 */
using Byte3 = DalsaTec.Gaea.Engine.Fx.Byte3;

namespace DalsaTec.Gaea.ColorAnalysis;

public sealed class GradientFeatureExtractor
{
    /// <summary>
    /// Named buckets for Dominant, each a product of gates; black, white and gray depend only on
    /// lightness and chroma. Buckets overlap, so one stop can score in several and coverages need
    /// not sum to 1.
    /// </summary>
    private static readonly ColorBucket[] ColorBuckets =
    [
        new("black",  c => 1 - ColorScience.SmoothStep(0.12, 0.28, c.L)),
        new("white",  c => ColorScience.SmoothStep(0.82, 0.96, c.L) * (1 - ColorScience.SmoothStep(0.025, 0.09, c.C))),
        new("gray",   c => (1 - ColorScience.SmoothStep(0.025, 0.08, c.C)) * ColorScience.SmoothStep(0.18, 0.40, c.L) * (1 - ColorScience.SmoothStep(0.84, 0.98, c.L))),
        new("brown",  c => Hue(c, 35, 45) * MidChroma(c) * MidOrDark(c)),
        new("beige",  c => Hue(c, 75, 55) * LowToMidChroma(c) * Light(c)),
        new("red",    c => Hue(c, 25, 32) * Chromatic(c)),
        new("orange", c => Hue(c, 55, 30) * Chromatic(c)),
        new("yellow", c => Hue(c, 95, 28) * Chromatic(c)),
        new("olive",  c => Hue(c, 120, 28) * MidChroma(c) * MidOrDark(c)),
        new("green",  c => Hue(c, 145, 38) * Chromatic(c)),
        new("teal",   c => Hue(c, 190, 34) * Chromatic(c)),
        new("blue",   c => Hue(c, 245, 48) * Chromatic(c)),
        new("purple", c => Hue(c, 305, 38) * Chromatic(c)),
        new("pink",   c => Hue(c, 345, 28) * Chromatic(c) * Light(c)),
    ];

    public const int SimilaritySampleCount = 32;

    /// <summary>
    /// Needs at least one stop: with an empty gradient the LINQ Average calls throw
    /// InvalidOperationException.
    /// </summary>
    public GradientAnalysis Analyze(int index, Byte3[] gradient, string contentHash)
    {
        var colors = gradient.Select(ColorScience.ToOklch).ToArray();
        var lightness = colors.Select(c => c.L).OrderBy(v => v).ToArray();
        double avgL = colors.Average(c => c.L);
        double avgC = colors.Average(c => c.C);
        double p05 = Percentile(lightness, .05);
        double p95 = Percentile(lightness, .95);
        // Full contrast needs a spread of 0.65 between the 5th and 95th percentile lightness, so a
        // spread of 0.52 gives 0.8; BrightnessRange scales the same spread by 0.75 and gives
        // 0.6933.
        double contrast = Clamp01((p95 - p05) / .65);
        // Saturation reaches 1 at an average chroma of 0.18, so 0.09 scores 0.5.
        double saturation = Clamp01(avgC / .18);
        double neutral = colors.Average(c => 1 - ColorScience.SmoothStep(.025, .075, c.C));
        double water = Presence(colors, Water), vegetation = Presence(colors, Vegetation), sand = Presence(colors, Sand);
        double snowIce = Presence(colors, SnowIce), soilClay = Presence(colors, SoilClay);
        double mineral = Presence(colors, Mineral), lava = Presence(colors, Lava);
        var (warm, cool) = Temperature(colors);
        double complexity = Complexity(colors), smoothness = Smoothness(colors);
        var direction = Direction(colors);
        var dominant = Dominant(colors);

        // Each category's weights sum to 1 before Score is applied; in Rock the last term is 1 at
        // an average lightness of 0.55 and drops by the distance from it.
        return new GradientAnalysis
        {
            Index = index,
            ContentHash = contentHash,
            StopCount = gradient.Length,
            Categories = new Dictionary<string, double>(StringComparer.Ordinal)
            {
                ["Rock"] = Score(.35 * neutral + .25 * soilClay + .20 * mineral + .20 * (1 - Math.Abs(avgL - .55))),
                ["Earthy"] = Score(.50 * soilClay + .25 * sand + .15 * warm + .10 * (1 - saturation)),
                ["Desert"] = Score(.62 * sand + .20 * warm + .18 * (1 - water)),
                ["Vegetation"] = Score(vegetation),
                ["Water"] = Score(water),
                ["SnowIce"] = Score(snowIce),
                ["Mineral"] = Score(.65 * mineral + .20 * complexity + .15 * saturation),
                ["Lava"] = Score(lava),
                ["Warm"] = Score(warm),
                ["Cool"] = Score(cool),
                ["Muted"] = Score(1 - saturation),
                ["Vivid"] = Score(saturation),
                ["HighContrast"] = Score(contrast),
                ["Neutral"] = Score(neutral)
            },
            Presence = new PresenceScores
            {
                Water = Score(water), Vegetation = Score(vegetation), Sand = Score(sand),
                SnowIce = Score(snowIce), SoilClay = Score(soilClay), MineralOre = Score(mineral),
                LavaHeat = Score(lava)
            },
            Properties = new GradientProperties
            {
                Warm = Score(warm), Cool = Score(cool), Contrast = Score(contrast),
                Saturation = Score(saturation), Brightness = Score(avgL),
                BrightnessRange = Score(Clamp01((p95 - p05) / .75)), NeutralCoverage = Score(neutral),
                ColorComplexity = Score(complexity), Smoothness = Score(smoothness)
            },
            Direction = direction,
            DominantColors = dominant.Select(x => x.Name).ToArray(),
            DominantColorDetails = dominant,
            Samples = CreateSimilaritySamples(colors)
        };
    }

    /// <summary>
    /// Interpolates linearly between neighbouring stops in Oklab; blending Cartesian a and b rather
    /// than Oklch hue keeps two hues near 0 and 360 degrees from sweeping the long way round the
    /// wheel.
    /// </summary>
    private static GradientSample[] CreateSimilaritySamples(
        IReadOnlyList<Oklch> colors)
    {
        var samples =
            new GradientSample[SimilaritySampleCount];

        for (int i = 0;
            i < samples.Length;
            i++)
        {
            // With 512 stops, i = 1 gives 511 / 31 ≈ 16.484, so stops 16 and 17 are blended with
            // amount ≈ 0.484.
            double scaled =
                i /
                (double)(samples.Length - 1) *
                (colors.Count - 1);

            int a = (int)Math.Floor(scaled);

            // The clamp keeps the last sample, whose scaled value is exactly the final index, from
            // reading past the end; with a single stop a equals b and every sample is that stop.
            int b = Math.Min(
                a + 1,
                colors.Count - 1);

            double amount =
                scaled - a;

            GradientSample ca =
                ToOklab(colors[a]);

            GradientSample cb =
                ToOklab(colors[b]);

            samples[i] =
                new GradientSample(
                    Lerp(ca.L, cb.L, amount),
                    Lerp(ca.A, cb.A, amount),
                    Lerp(ca.B, cb.B, amount));
        }

        return samples;
    }

    /// <summary>
    /// Turns hue degrees into radians for the polar-to-Cartesian step: chroma 0.1 at hue 90 gives a
    /// ≈ 0 and b = 0.1.
    /// </summary>
    private static GradientSample ToOklab(
        Oklch color)
    {
        double hue =
            color.H *
            Math.PI /
            180.0;

        return new GradientSample(
            color.L,
            color.C * Math.Cos(hue),
            color.C * Math.Sin(hue));
    }

    private static double Lerp(
        double a,
        double b,
        double amount)
    {
        return a +
               (b - a) *
               amount;
    }

    /// <summary>
    /// Membership functions for Presence, each giving a per-stop degree; most multiply the larger
    /// of two hue affinities by SmoothStep gates over chroma and lightness.
    /// </summary>
    private static double Water(Oklch c) => Math.Max(Hue(c, 205, 45), Hue(c, 245, 45)) * ColorScience.SmoothStep(.025, .11, c.C) * ColorScience.SmoothStep(.12, .35, c.L) * (1 - ColorScience.SmoothStep(.93, 1, c.L));
    private static double Vegetation(Oklch c) => Math.Max(Hue(c, 135, 38), Hue(c, 155, 32)) * ColorScience.SmoothStep(.035, .12, c.C) * (1 - Hue(c, 195, 20)) * (1 - ColorScience.SmoothStep(.96, 1, c.L));
    private static double Sand(Oklch c) => Math.Max(Hue(c, 75, 46), Hue(c, 95, 32)) * ColorScience.SmoothStep(.015, .09, c.C) * (1 - ColorScience.SmoothStep(.20, .32, c.C)) * ColorScience.SmoothStep(.45, .78, c.L);
    private static double SnowIce(Oklch c) => ColorScience.SmoothStep(.78, .96, c.L) * Math.Max(1 - ColorScience.SmoothStep(.03, .11, c.C), Math.Max(Hue(c, 205, 50), Hue(c, 245, 45)));
    private static double SoilClay(Oklch c) => Math.Max(Hue(c, 35, 45), Hue(c, 65, 42)) * ColorScience.SmoothStep(.02, .11, c.C) * (1 - ColorScience.SmoothStep(.24, .34, c.C)) * ColorScience.SmoothStep(.18, .45, c.L) * (1 - ColorScience.SmoothStep(.9, 1, c.L));
    /// <summary>
    /// Mineral has no hue term: the chroma branch is weighted 0.85, the low-chroma mid-lightness
    /// branch 0.5, and the larger wins.
    /// </summary>
    private static double Mineral(Oklch c) => Math.Max(ColorScience.SmoothStep(.08, .22, c.C) * .85, (1 - ColorScience.SmoothStep(.035, .1, c.C)) * ColorScience.SmoothStep(.22, .55, c.L) * .5);
    private static double Lava(Oklch c) => Math.Max(Hue(c, 25, 30), Hue(c, 55, 28)) * ColorScience.SmoothStep(.10, .24, c.C) * ColorScience.SmoothStep(.3, .68, c.L);

    /// <summary>
    /// Warm and cool affinities share one chroma gate, so gray stops add little; sums of 3 and 1
    /// give shares of 0.75 and 0.25.
    /// </summary>
    private static (double warm, double cool) Temperature(IReadOnlyList<Oklch> colors)
    {
        double warm = 0, cool = 0;
        foreach (var c in colors)
        {
            double w = ColorScience.SmoothStep(.02, .12, c.C);
            warm += Math.Max(Hue(c, 45, 80), Hue(c, 350, 45)) * w;
            cool += Math.Max(Hue(c, 175, 65), Hue(c, 245, 65)) * w;
        }
        double total = warm + cool;
        // With no meaningful warm or cool weight, as in an all-gray gradient, the split is
        // reported as even instead of dividing by zero.
        return total < 1e-9 ? (.5, .5) : (warm / total, cool / total);
    }

    private static double Complexity(IReadOnlyList<Oklch> colors)
    {
        // Hue histogram of 24 bins, 15 degrees each; the Min below keeps a hue of exactly 360 in
        // bin 23.
        var hues = new double[24]; double weighted = 0;
        foreach (var c in colors)
        {
            double w = ColorScience.SmoothStep(.025, .12, c.C);
            hues[Math.Min(23, (int)(c.H / 360 * 24))] += w;
            weighted += w;
        }
        // Without chromatic weight complexity is 0, even if lightness jumps between stops.
        if (weighted < 1e-9) return 0;
        double entropy = 0;
        foreach (double h in hues)
        {
            if (h <= 0) continue;
            // Weight split evenly over two bins gives entropy ln 2, contributing 0.65 × 0.218 ≈
            // 0.142 after scaling.
            double p = h / weighted; entropy -= p * Math.Log(p);
        }
        double jumps = 0;
        for (int i = 1; i < colors.Count; i++) jumps += Math.Min(1, ColorScience.Delta(colors[i - 1], colors[i]) / .08);
        // Entropy is divided by ln 24, its maximum when weight spreads evenly over all bins, so
        // that term is 0 to 1; a single-stop gradient has no steps, so its jumps term is zero.
        return Clamp01(.65 * entropy / Math.Log(24) + .35 * (colors.Count > 1 ? jumps / (colors.Count - 1) : 0));
    }

    private static double Smoothness(IReadOnlyList<Oklch> colors)
    {
        double sum = 0;
        for (int i = 1; i < colors.Count; i++) sum += ColorScience.Delta(colors[i - 1], colors[i]);
        // Average stop-to-stop Delta of 0.035 or more scores zero smoothness; a single stop has no
        // steps and scores fully smooth.
        return 1 - Clamp01((colors.Count > 1 ? sum / (colors.Count - 1) : 0) / .035);
    }

    /// <summary>
    /// Uses the Pearson correlation between stop index and lightness, and counts reversals in the
    /// sign of lightness steps.
    /// </summary>
    private static GradientDirection Direction(IReadOnlyList<Oklch> colors)
    {
        int n = colors.Count; double x = (n - 1) / 2.0, avgL = colors.Average(c => c.L);
        double sxy = 0, sxx = 0, syy = 0; int changes = 0, prevSign = 0;
        for (int i = 0; i < n; i++)
        {
            double dx = i - x, dy = colors[i].L - avgL;
            sxy += dx * dy; sxx += dx * dx; syy += dy * dy;
            if (i == 0) continue;
            double d = colors[i].L - colors[i - 1].L;
            // Steps under 0.001 count as flat and leave prevSign unchanged, so rise, plateau, rise
            // is no reversal, while rise then fall counts one.
            int sign = Math.Abs(d) < .001 ? 0 : Math.Sign(d);
            if (sign != 0) { if (prevSign != 0 && sign != prevSign) changes++; prevSign = sign; }
        }
        // A single stop or constant lightness gives zero variance, so correlation is 0, both
        // direction scores are 0 and NonMonotonic is at least 0.55.
        double corr = sxx > 0 && syy > 0 ? sxy / Math.Sqrt(sxx * syy) : 0;
        // Correlation 0.8 with 9 reversals gives DarkToLight 0.8 and NonMonotonic 0.55 × 0.2 +
        // 0.45 × 0.5 = 0.335; reversals saturate at 18.
        return new GradientDirection
        {
            DarkToLight = Score(Math.Max(0, corr)), LightToDark = Score(Math.Max(0, -corr)),
            NonMonotonic = Score(.55 * (1 - Math.Abs(corr)) + .45 * Clamp01(changes / 18.0))
        };
    }

    private static IReadOnlyList<DominantColor> Dominant(IReadOnlyList<Oklch> colors)
    {
        // Buckets below 0.035 are dropped and the three largest kept; ties stay in table order
        // because OrderByDescending is stable.
        var result = ColorBuckets.Select(x => new DominantColor { Name = x.Name, Coverage = Score(colors.Average(x.Match)) }).Where(x => x.Coverage >= .035)
            .OrderByDescending(x => x.Coverage).Take(3).ToList();
        // The list is never empty: with no bucket above threshold a single neutral entry is
        // returned.
        if (result.Count == 0)
        {
            result.Add(new DominantColor { Name = "neutral", Coverage = 1 });
        }

        return result;
    }

    private static double Presence(IReadOnlyList<Oklch> colors, Func<Oklch, double> membership)
    {
        var values = colors.Select(membership).OrderBy(v => v).ToArray();
        double mean = values.Average(), p90 = Percentile(values, .9);
        double coverage = (double)values.Count(v => v >= .35) / values.Length;
        // The mean term saturates, and coverage earns full credit once a third of stops reach
        // 0.35; mean 0.2, p90 0.7 and coverage 0.25 give 0.248 + 0.175 + 0.15 ≈ 0.573.
        return Clamp01(.55 * (1 - Math.Exp(-3 * mean)) + .25 * p90 + .2 * Math.Min(1, coverage * 3));
    }

    private static double Chromatic(Oklch c) => ColorScience.SmoothStep(.045, .14, c.C);
    private static double MidChroma(Oklch c) => ColorScience.SmoothStep(.025, .10, c.C) * (1 - ColorScience.SmoothStep(.22, .32, c.C));
    private static double LowToMidChroma(Oklch c) => ColorScience.SmoothStep(.012, .07, c.C) * (1 - ColorScience.SmoothStep(.19, .28, c.C));
    private static double Light(Oklch c) => ColorScience.SmoothStep(.58, .82, c.L);
    private static double MidOrDark(Oklch c) => 1 - ColorScience.SmoothStep(.82, .96, c.L);
    private static double Hue(Oklch c, double center, double halfWidth) => ColorScience.HueAffinity(c.H, center, halfWidth);
    /// <summary>
    /// Linear-interpolated percentile of an ascending, non-empty list: for 512 values and p = 0.05,
    /// pos = 25.55, so the result lies 55% of the way from element 25 to 26.
    /// </summary>
    private static double Percentile(IReadOnlyList<double> sorted, double p)
    {
        double pos = p * (sorted.Count - 1); int lo = (int)Math.Floor(pos), hi = (int)Math.Ceiling(pos);
        return lo == hi ? sorted[lo] : sorted[lo] + (sorted[hi] - sorted[lo]) * (pos - lo);
    }

    private static double Clamp01(double value) => Math.Clamp(value, 0, 1);
    /// <summary>
    /// Every published score passes through here, so 0.57316 becomes 0.5732.
    /// </summary>
    private static double Score(double value) => Math.Round(Clamp01(value), 4);
    private sealed record ColorBucket(string Name, Func<Oklch, double> Match);
}
