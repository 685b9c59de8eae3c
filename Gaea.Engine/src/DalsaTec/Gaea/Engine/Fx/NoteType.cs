/*
 * Note display kind: Icon is 0 and OnlyText is 1.
 */
namespace DalsaTec.Gaea.Engine.Fx;

public enum NoteType
{
    Icon,
    OnlyText
}
