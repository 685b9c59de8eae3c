/*
 * The four sides Top, Bottom, Left and Right, valued 0 to 3.
 */
namespace Gaea.Services.Renderer;

public enum Side
{
    Top,
    Bottom,
    Left,
    Right
}
