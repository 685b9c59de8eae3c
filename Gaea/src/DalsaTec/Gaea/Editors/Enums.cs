/*
 * Kinds of change for road points and for spline edits; the spline kinds include undo and redo.
 */
namespace DalsaTec.Gaea.Editors;

public enum RoadPointsChangeType
{
    Added,
    Removed,
    Modified,
    Cleared
}

public enum SplineEditKind
{
    AddPoint,
    InsertPoint,
    MovePoint,
    MoveShape,
    ScaleShape,
    MoveHandle,
    DeletePoint,
    Clear,
    ClosedChanged,
    InterpolationChanged,
    TangentModeChanged,
    Undo,
    Redo
}
