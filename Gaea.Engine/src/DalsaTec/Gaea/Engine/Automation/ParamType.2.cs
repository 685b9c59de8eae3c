/*
 * Parameter value kinds for automation, numbered from Float at 0 to String at 5.
 */
using MessagePack;

namespace DalsaTec.Gaea.Engine.Automation;

public enum ParamType
{
    Float,
    Int,
    Bool,
    Enum,
    Color,
    String
}
