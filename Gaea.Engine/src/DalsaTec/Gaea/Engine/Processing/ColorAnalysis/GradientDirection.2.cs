/*
 * Immutable record holding three double scores for dark-to-light, light-to-dark and non-monotonic
 * direction.
 */
using System;

namespace DalsaTec.Gaea.Engine.Processing.ColorAnalysis;

public sealed record GradientDirection : IEquatable<GradientDirection>
{
    public double DarkToLight { get; init; }
    public double LightToDark { get; init; }
    public double NonMonotonic { get; init; }
}
