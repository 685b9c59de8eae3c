namespace DalsaTec.Gaea.Engine;

/// <summary>
/// Undefined is pinned to 0, so an unset type reads as undefined.
/// </summary>
public enum VarType
{
    Undefined = 0,
    Float,
    Int,
    Range,
    Choice,
    Bool,
    Color,
    Decoration,
}

public enum VarUIDecoration
{
    Separator = 0,
    StartGroup,
}
