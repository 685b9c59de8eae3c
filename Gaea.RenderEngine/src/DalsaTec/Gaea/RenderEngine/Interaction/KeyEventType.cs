/*
 * Distinguishes key press, key release and character-input events.
 */
namespace DalsaTec.Gaea.RenderEngine.Interaction;

public enum KeyEventType
{
    Down,
    Up,
    Char
}
