/*
 * Kinds of pointer event: movement, button press and release, wheel, and entering or leaving.
 */
namespace DalsaTec.Gaea.RenderEngine.Interaction;

public enum PointerEventType
{
    Move,
    Down,
    Up,
    Wheel,
    Enter,
    Leave
}
