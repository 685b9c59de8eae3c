namespace DalsaTec.Gaea.BuildManager.Model;

/// <summary>
/// A network build of one project file, split into buckets.
/// </summary>
public class Job
{
    public string Id { get; set; }
    public string Name { get; set; }
    public int TotalBuckets { get; set; }
    public List<Bucket> Buckets { get; set; } = [];
    public JobState State { get; set; } = JobState.Idle;

    /// <summary>
    /// Count of buckets in each state, e.g. "2/4 completed, 2 in progress, 0 pending, 0 failed".
    /// </summary>
    public string GetBucketSummary() =>
        $"{Count(BucketState.Completed)}/{Buckets.Count} completed, {Count(BucketState.InProgress)} in progress, " +
        $"{Count(BucketState.Pending)} pending, {Count(BucketState.Failed)} failed";

    private int Count(BucketState state) => Buckets.Count(b => b.State == state);
}
