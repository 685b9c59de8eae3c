/*
 * Job lifecycle stages, in order, with the two terminal outcomes last.
 */
namespace DalsaTec.Gaea.BuildManager.Model;

public enum JobState
{
    Idle,
    Started,
    BuildingTiles,
    MergingTiles,
    Finished,
    Error
}
