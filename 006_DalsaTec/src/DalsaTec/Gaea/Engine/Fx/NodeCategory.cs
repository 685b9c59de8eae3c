namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// Primitive is 0, and values follow declaration order.
/// </summary>
public enum NodeCategory
{
    Primitive,
    Terrain,
    Modify,
    Surface,
    Simulate,
    Derive,
    Colorize,
    Output,
    Utility,
    Macro
}
