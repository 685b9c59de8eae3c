namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// Fixed is 0, so it is the default.
/// </summary>
public enum GroupType
{
    Fixed,
    Collapsible
}
