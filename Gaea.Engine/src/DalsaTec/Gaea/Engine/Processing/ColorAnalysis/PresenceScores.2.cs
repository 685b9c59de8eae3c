/*
 * Immutable record of seven double scores, one each for water, vegetation, sand, snow-ice,
 * soil-clay, mineral ore and lava heat.
 */
using System;

namespace DalsaTec.Gaea.Engine.Processing.ColorAnalysis;

public sealed record PresenceScores : IEquatable<PresenceScores>
{
    public double Water { get; init; }
    public double Vegetation { get; init; }
    public double Sand { get; init; }
    public double SnowIce { get; init; }
    public double SoilClay { get; init; }
    public double MineralOre { get; init; }
    public double LavaHeat { get; init; }
}
