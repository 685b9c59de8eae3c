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
    HQ = 0x8,
    Animated = 0x10,
    Area = 0x20,
    Backdrop = 0x40,
    Bucket = 0x80,
    ExternalInspection = 0x100,
    Local = 0x200,
    LocalInspection = 0x400,
    Prime = 0x800,
    Scale = 0x1000,
    Selection = 0x2000,
    Shaded = 0x4000,
    Size = 0x8000,
    Tiled = 0x10000,
    Cache = 0x20000,
    Export = 0x40000,
    Process = 0x80000,
}
