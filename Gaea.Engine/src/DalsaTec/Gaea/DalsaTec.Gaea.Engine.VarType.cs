/*
 * Kinds of variable a setting holds, numbered implicitly from Undefined = 0.
 */
namespace DalsaTec.Gaea
{
    public enum VarType
    {
        Undefined,
        Float,
        Int,
        Range,
        Choice,
        Bool,
        Color,
        Decoration,
    }
}
