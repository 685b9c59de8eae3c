namespace DalsaTec.Gaea.Engine.Processing.ColorAnalysis;

/// <summary>
/// Presence indicators for terrain types commonly used in terrain generation.
/// </summary>
public sealed record PresenceScores
{
    /// <summary>
    /// Water presence score.
    /// </summary>
    public double Water { get; init; }

    /// <summary>
    /// Vegetation presence score.
    /// </summary>
    public double Vegetation { get; init; }

    /// <summary>
    /// Sand/arid presence score.
    /// </summary>
    public double Sand { get; init; }

    /// <summary>
    /// Snow/ice presence score.
    /// </summary>
    public double SnowIce { get; init; }

    /// <summary>
    /// Soil/clay presence score.
    /// </summary>
    public double SoilClay { get; init; }

    /// <summary>
    /// Mineral/ore presence score.
    /// </summary>
    public double MineralOre { get; init; }

    /// <summary>
    /// Heat/lava presence score.
    /// </summary>
    public double LavaHeat { get; init; }
}
