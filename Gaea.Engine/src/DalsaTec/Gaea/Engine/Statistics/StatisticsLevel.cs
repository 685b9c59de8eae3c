namespace DalsaTec.Gaea.Engine.Statistics;

/// <summary>
/// How much usage statistics the licence allows.
/// </summary>
public enum StatisticsLevel
{
    Off,
    Basic,
    Enhanced,
}
