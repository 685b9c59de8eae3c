using System;
using System.ComponentModel;

namespace DalsaTec.Gaea.Engine.Services.Export;

/// <summary>
/// Members are numbered by position, from GaeaRaw at 0 through EXR at 14, so inserting a format
/// renumbers every later one.
/// </summary>
[Serializable]
public enum FileFormats
{
    // RAW formats
    [Description("Gaea Pure Raw (.graw)")]
    GaeaRaw,
    
    /// <summary>
    /// Each raw depth has two members that differ only in the file extension named in the
    /// Description.
    /// </summary>
    [Description("Half Raw 16-bit (.raw)")]
    HalfRaw,
    [Description("Half Raw 16-bit (.r16)")]
    HalfRaw16,
    
    [Description("Ushort Raw 16-bit (.raw)")]
    UshortRaw,
    [Description("Ushort Raw 16-bit (.r16)")]
    UshortRaw16,
    
    [Description("Float Raw 32-bit (.raw)")]
    FloatRaw,
    [Description("Float Raw 32-bit (.r32)")]
    FloatRaw32,
    
    // Standard image formats
    [Description("JPEG 8-bit (.jpg)")]
    JPEG,
    
    [Description("PNG 8-bit (.png)")]
    PNG8,
    [Description("PNG 16-bit (.png)")]
    PNG16,
    [Description("PNG 64-bit (.png)")]
    PNG64,
    
    [Description("TIFF 8-bit (.tif)")]
    TIFF8,
    [Description("TIFF 16-bit (.tif)")]
    TIFF16,
    [Description("TIFF 32-bit (.tif)")]
    TIFF32,
    
    [Description("OpenEXR 32-bit (.exr)")]
    EXR,
    CR2,
    CR3,
    CR3Float,
    CR3Half,
    Exr,
    PNG,
    R16,
    R32,
    RAW,
    RAWMutant,
    RAWMutant32,
    TGA,
    TIF,
    TIF16,
    TIF24,
    exr,
    ply,
    ply_ascii,
    ply_binbig,
    raw_half,
    raw_single,
    raw_single_flipxy,
    raw_single_inverted,
    raw_word,
    raw_word_Inverted,
    tiff16,
    tiff32,
    tiff32_flipy,
    tiff8,
    // Formats the editor names
    Bmp,
    Gif,
    Qoi,
    PointCloud,
}

// Export Enums
public enum PointCloudFormats
{
    /// <summary>
    /// PLY and PLY_BINARY share the .ply extension, so only the member tells them apart.
    /// </summary>
    [Description("PLY (.ply)")]
    PLY,

    [Description("PLY Binary (.ply)")]
    PLY_BINARY,

    [Description("XYZ (.xyz)")]
    XYZ,

    [Description("Unreal CSV (.csv)")]
    CSV,
    LAS,
    LAZ,
    None,
    PLY_ASCII,
    PLY_Binary,
    PLY_Raw,
}

/// <summary>
/// OBJ is 0, and values follow declaration order.
/// </summary>
public enum MesherFormats
{
    OBJ,
    FBX,
    DAE,
    GLTF,
    GLB,
    GaeaScene,
    None,
    PLY,
    PLY_ASCII,
    PLY_Binary,
    STL,
    Unreal_ASE,
}

public enum MeshTopology
{
    Triangles,
    Quads,
    Adaptive,
    Grid,
}

/// <summary>
/// Determines which axis is vertical (height) in exported mesh/point cloud files.
/// Unreal Engine and game engines use Z-up; Blender/Maya/OBJ use Y-up.
/// </summary>
public enum TerrainUpAxis
{
    /// <summary>Z is the vertical axis (Unreal Engine convention).</summary>
    Z,
    /// <summary>Y is the vertical axis (Blender, Maya, OBJ convention).</summary>
    Y
}

/// <summary>
/// Controls UV coordinate generation and layout for mesh exports.
/// </summary>
public enum TextureCoordinateMode
{
    /// <summary>No UVs — geometry only.</summary>
    None,
    /// <summary>Each exported tile has UVs spanning [0,1] independently.</summary>
    PerTile,
    /// <summary>UVs are continuous across all tiles as one virtual surface.</summary>
    Global,
    /// <summary>Tile layout stored in FBX metadata for UDIM remapping in Unreal.</summary>
    UDIM,
    TerrainBounds,
    Tile,
    Udim,
    // Members the nodes name
    Gaea,
    SquareUV,
    TileConnectivity,
    TileMap,
    UdimUV
}

/// <summary>
/// Determines which end of the V axis the first row of UVs maps to.
/// </summary>
public enum TextureVOrigin
{
    /// <summary>V=0 at the bottom row (standard OpenGL / Blender convention).</summary>
    BottomLeft,
    /// <summary>V=0 at the top row (DirectX / UDIM / Unreal convention).</summary>
    TopLeft,
    South,
}
