using System.Numerics;

namespace DalsaTec.Gaea.Engine.Services.Export;

/// <summary>
/// Defines the physical scale and texture coordinate convention for terrain mesh export.
/// </summary>
public sealed class TerrainMeshOptions
{
    /// <summary>Total mesh size on X, Y and Z. Required when <see cref="UseWorldScale"/> is true.</summary>
    public Vector3 TerrainSize { get; set; } = new(1000, 1000, 1000);

    /// <summary>
    /// When false, X and Y normalize to 0-1 and Z is <see cref="TerrainSize"/>.Z at unit horizontal scale.
    /// </summary>
    public bool UseWorldScale { get; set; }

    /// <summary>Centers the mesh around X=0, Z=0 while preserving the vertical baseline at Y=0.</summary>
    public bool CenterMesh { get; set; }

    /// <summary>Additional local Y-axis offset applied after height normalization.</summary>
    public float HeightOffset { get; set; }

    /// <summary>Adaptive remains the default and Grid is always the legal fixed-resolution edge.</summary>
    public MeshTopology Topology { get; set; } = MeshTopology.Adaptive;

    /// <summary>Texture coordinate mode.</summary>
    public TextureCoordinateMode UVMode { get; set; } = TextureCoordinateMode.TerrainBounds;

    /// <summary>Flips V and one-minus-V modes for engine texture conventions.</summary>
    public bool FlipV { get; set; }

    /// <summary>Maps v=0 at the south or north edge before optional V conventions.</summary>
    public TextureVOrigin VOrigin { get; set; } = TextureVOrigin.South;

    /// <summary>Derives per-vertex shading normals from exact source-height derivatives.</summary>
    public bool GenerateNormals { get; set; }

    /// <summary>Upward axis used by native OBJ and FBX mesh files.</summary>
    public TerrainUpAxis UpAxis { get; set; } = TerrainUpAxis.Z;

    /// <summary>Depth of the skirt walls; must be zero when <see cref="SolidBase" /> is true.</summary>
    public float SkirtDepth { get; set; }

    /// <summary>When true, the grounded boundary is welded at <see cref="BaseHeight" />.</summary>
    public bool SolidBase { get; set; }

    /// <summary>Elevation used by the horizontal base when <see cref="SolidBase" /> is true.</summary>
    public float BaseHeight { get; set; }

    /// <summary>
    /// Tile generation adds its tile origin to this offset. It is expressed in the same units as
    /// the vertices.
    /// </summary>
    public Vector2 WorldOffset { get; set; }
    public int ExternalTileX { get; set; }
    public int ExternalTileY { get; set; }
    public int ExternalTilesPerAxis { get; set; } = 1;
    /// <summary>
    /// When set, the External tile fields override the indices that tile generation derives
    /// locally.
    /// </summary>
    public bool ExternalTileMap { get; set; }

    /// <summary>
    /// Nothing in the code shown here reads or writes this value.
    /// </summary>
    public int SamplesPerSide { get; set; }
}
