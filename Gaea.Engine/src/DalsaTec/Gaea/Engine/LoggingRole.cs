/*
 * Which process role is logging: Gaea 0, Swarm 1, SwarmHost 2, NetworkBuilder 3.
 */
namespace DalsaTec.Gaea.Engine;

public enum LoggingRole
{
    Gaea,
    Swarm,
    SwarmHost,
    NetworkBuilder,
}
