/*
 * What the engine is doing, from Idle at 0, the default, to Unknown at 7.
 */
namespace DalsaTec.Gaea.Engine;

public enum ExecutionContext
{
    Idle,
    Interaction,
    Loading,
    Importing,
    Automation,
    Building,
    Preview,
    Unknown,
}
