namespace DalsaTec.Gaea.Engine;

/// <summary>
/// Normalized is 0, so it is the default scale.
/// </summary>
public enum MeshScale
{
    Normalized,
    Meter,
    Kilometer,
    FromTerrain,
    Normal,
    Unscaled,
    World,
    WorldMachine,
    // Members the nodes name
    Unitless
}
