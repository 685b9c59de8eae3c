/*
 * Swarm runner kinds: UI 0, CLI 1 and SwarmHost 2.
 */
namespace DalsaTec.Gaea.Engine;

public enum SwarmRunnerType
{
    UI,
    CLI,
    SwarmHost
}
