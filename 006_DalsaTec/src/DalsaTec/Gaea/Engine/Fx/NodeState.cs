namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// Unbuilt is 0, so a default value reads as unbuilt.
/// </summary>
public enum NodeState
{
    Unbuilt,
    Bypassed,
    Error,
    IsBuilding,
    Built,
    Baked,
    BakedOffloaded
}
