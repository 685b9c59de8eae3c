/*
 * Immutable record pairing a color name with a coverage value.
 */
using System;

namespace DalsaTec.Gaea.Engine.Processing.ColorAnalysis;

public sealed record DominantColor : IEquatable<DominantColor>
{
    public string Name { get; init; }
    public double Coverage { get; init; }
}
