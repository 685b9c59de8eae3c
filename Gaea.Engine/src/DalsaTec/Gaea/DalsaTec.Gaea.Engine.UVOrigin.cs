using System;

namespace DalsaTec.Gaea;

/// <summary>
/// used for export of meshes
/// </summary>
public enum UVOrigin : Int32
{
    /// <summary>
    /// TopLeft is 0, so an unset origin reads as TopLeft.
    /// </summary>
    TopLeft = 0,
    BottomLeft = 1,
}
