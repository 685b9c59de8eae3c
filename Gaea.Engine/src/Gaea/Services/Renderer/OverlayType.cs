/*
 * Overlay kinds for the renderer, valued 0 to 6 in declared order.
 */
namespace Gaea.Services.Renderer;

public enum OverlayType
{
    Generic,
    Snow,
    Water,
    Trees,
    Mask,
    Rendered,
    Precolored
}
