// In the parent namespace, so that it stands before the engine's DalsaTec.Gaea.Engine.Fx.Bucket (a world portion) where both are in scope.
namespace DalsaTec.Gaea.BuildManager;

/// <summary>
/// One tile bucket of a network job and the worker it is assigned to.
/// </summary>
public class Bucket
{
    public int Index { get; set; }
    public Model.BucketState State { get; set; } = Model.BucketState.Pending;
    public string AssignedTo { get; set; }
    public DateTime? AssignedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
}
