/*
 * Node status labels; Old is 0 and the default, New 1, and the members after AwaitingChanges
 * continue from 5.
 */
namespace DalsaTec.Gaea.Engine.Fx;

public enum NewNodeType
{
    Old,
    New,
    Updated,
    AwaitingDeprecation,
    AwaitingChanges,
    // Members the nodes name
    Instant,
    Filter,
    PublicRelease,
    Featured,
    NewSince3_2,
    Real,
    Gaea,
    GaeaIdx,
    NewSection,
    Process,
    Normal,
    Modifier,
    NotNew,
    Public,
    ContextMenu,
    Modify,
    None,
}
