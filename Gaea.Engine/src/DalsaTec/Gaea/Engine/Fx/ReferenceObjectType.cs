/*
 * Reference object kinds: AnnotationDot 0, Billboard 1 and Object3D 2.
 */
namespace DalsaTec.Gaea.Engine.Fx;

public enum ReferenceObjectType
{
    AnnotationDot,
    Billboard,
    Object3D
}
