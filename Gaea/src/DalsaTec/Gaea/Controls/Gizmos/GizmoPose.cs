/*
 * An immutable gizmo position, rotation and scale; Default is 0.5, 0.5 with unit scale.
 */
namespace DalsaTec.Gaea.Controls.Gizmos
{
    public readonly record struct GizmoPose( float X, float Y, float Z = 0f, float Rotate = 0f, float Scale = 1f )
    {
        public static GizmoPose Default => new GizmoPose( 0.5f, 0.5f );
    }
}
