namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// Old is 0, so an unset value reads as Old.
/// </summary>
public enum NewNodeType
{
    Old,
    New,
    Updated,
    AwaitingDeprecation,
    AwaitingChanges
}
