/*
 * Floating license kinds, with None at 0 as the default value.
 */
namespace DalsaTec.Gaea.Engine;

public enum FloatingLicense
{
    None,
    Online,
    Local,
    Engine,
    Heartbeat,
    Leased,
    Primary,
    Server,
    Studio,
}
