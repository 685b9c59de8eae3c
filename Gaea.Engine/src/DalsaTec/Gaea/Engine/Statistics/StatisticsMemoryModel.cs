/*
 * Schedules the targets into stages at the given resolution. The peak is the largest stage Finish
 * and the total is the sum of stage Costs. With no stages, the peak is null and the total is zero.
 */
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Engine.Statistics;

public static class StatisticsMemoryModel
{
    public static (long? PeakStageBytes, long TotalAllocBytes) Estimate(IEnumerable<Node> targets, int resolution)
    {
        var stages = NodeScheduler.ScheduleNodes(targets, GeneralExtensions.ToResolution(resolution));

        return stages.Count == 0
            ? (null, 0L)
            : (stages.Max(s => s.Finish), stages.Sum(s => s.Cost));
    }
}
