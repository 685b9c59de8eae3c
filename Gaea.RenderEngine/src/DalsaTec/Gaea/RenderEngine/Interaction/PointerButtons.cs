/*
 * Bit flags for pressed pointer buttons, which combine; for example, Left|Middle equals 5.
 */
namespace DalsaTec.Gaea.RenderEngine.Interaction;

[Flags]
public enum PointerButtons
{
    None = 0,
    Left = 1 << 0,
    Right = 1 << 1,
    Middle = 1 << 2
}
