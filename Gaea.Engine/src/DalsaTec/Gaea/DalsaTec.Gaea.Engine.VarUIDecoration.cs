/*
 * Decoration kinds, numbered implicitly: Separator = 0 and StartGroup = 1.
 */
namespace DalsaTec.Gaea
{
    public enum VarUIDecoration
    {
        Separator,
        StartGroup,
    }
}
