/*
 * Lists the kinds of value an automation parameter can hold.
 */
namespace DalsaTec.Gaea.Engine.Automation;

public enum ParamType
{
    Bool,
    Double,
    Enum,
    Int,
    IntArray,
    MultiBool,
    String,
    Float,
    Var,
    Custom,
    Vec2,
    Color,
}
