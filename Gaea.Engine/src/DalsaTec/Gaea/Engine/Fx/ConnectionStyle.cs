/*
 * Visual weight of a connection, with None at 0 as the default.
 */
namespace DalsaTec.Gaea.Engine.Fx;

public enum ConnectionStyle
{
    None,
    Emphasized,
    Important
}
