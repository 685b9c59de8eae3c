/*
 * Immutable record of nine double measures: warmth, coolness, contrast, saturation, brightness,
 * brightness range, neutral coverage, color complexity and smoothness.
 */
using System;

namespace DalsaTec.Gaea.Engine.Processing.ColorAnalysis;

public sealed record GradientProperties : IEquatable<GradientProperties>
{
    public double Warm { get; init; }
    public double Cool { get; init; }
    public double Contrast { get; init; }
    public double Saturation { get; init; }
    public double Brightness { get; init; }
    public double BrightnessRange { get; init; }
    public double NeutralCoverage { get; init; }
    public double ColorComplexity { get; init; }
    public double Smoothness { get; init; }
}
