/*
 * Two annotation enums with fixed numbers: the change made to an annotation and the annotation's
 * kind.
 */
namespace DalsaTec.Gaea.Engine.Fx;

public enum AnnotationChangeKind
{
    Added = 0,
    Updated = 1,
    Removed = 2,
    Reset = 3,
}

public enum AnnotationKind
{
    Marker = 0,
    Landmark = 1,
    Note = 2,
    Camera = 3,
}
