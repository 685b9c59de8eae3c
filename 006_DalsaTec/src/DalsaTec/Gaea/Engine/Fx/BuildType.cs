namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// The build type
/// </summary>
public enum BuildType
{
    /// <summary>
    /// Standard build
    /// </summary>
    Standard = 0x1,
    /// <summary>
    /// Hybrid build using a power boost
    /// </summary>
    Hybrid = 0x2,
    /// <summary>
    /// Region-based build
    /// </summary>
    Region = 0x4,
    /// <summary>
    /// High Quality build
    /// </summary>
    HQ = 0x8
}
