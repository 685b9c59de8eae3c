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
    Boolean,
    Decimal,
    Double,
    Enum,
    FLAG,
    INTEGER,
    Integer,
    NUMBER,
    Slider,
    Text,
    Array,
    Collection,
    ComboBox,
    File,
    Float1,
    Float2,
    GroupOrSeparator,
    Int1,
    Percent,
    Selector,
    Sfe,
    String,
    // Set by the Var node from its expression: Increment as float, Delta as int
    Increment,
    Delta,
    // The editor's unbound input variables and node-valued variables
    Input,
    Node,
}

public enum VarUIDecoration
{
    Separator = 0,
    StartGroup,
    Header,
    Label,
    None,
    Spacer,
}
