/*
 * Engine run state, with Idle, Working and Suspended fixed at 0 to 2.
 */
namespace DalsaTec.Gaea;

public enum EngineState : int
{
    Idle = 0,
    Working = 1,
    Suspended = 2,
}
