/*
 * Worker states that the manager reads to drive progress bars.
 */
namespace DalsaTec.Gaea.BuildManager.Model;

public enum WorkerState
{
    Idle,
    Working,
    Error,
    Finished
}
