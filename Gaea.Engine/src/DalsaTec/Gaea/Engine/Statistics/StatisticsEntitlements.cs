using EngineSession = global::ProjectSession;
/*
 * An expired session always yields Off. Otherwise the licence status string gives Enhanced for one
 * table entry, Basic for two others and Off for any other value.
 */
namespace DalsaTec.Gaea.Engine.Statistics;

public static class StatisticsEntitlements
{
    public static StatisticsLevel Current =>
        EngineSession.IsExpired() ? StatisticsLevel.Off :
        EngineSession.GetLicenseStatus() switch
        {
            var status when status == StringTable.Lookup(29987) => StatisticsLevel.Enhanced,
            var status when status == StringTable.Lookup(30042) || status == StringTable.Lookup(30073) => StatisticsLevel.Basic,
            _ => StatisticsLevel.Off
        };
}
