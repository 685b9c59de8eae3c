/*
 * Bit flags for held modifier keys, which combine; for example, Shift|Ctrl equals 3.
 */
namespace DalsaTec.Gaea.RenderEngine.Interaction;

[Flags]
public enum Modifiers
{
    None = 0,
    Shift = 1 << 0,
    Ctrl = 1 << 1,
    Alt = 1 << 2
}
