namespace DalsaTec.Gaea.Engine;

/// <summary>
/// Determines how the V texture coordinate is oriented.
/// </summary>
public enum UVOrigin
{
    /// <summary>OBJ/Blender convention — V=1 at the top (WS row 0).</summary>
    TopLeft,
    /// <summary>Unreal Engine / DirectX convention — V=1 at the bottom (WS last row).</summary>
    BottomLeft
}
