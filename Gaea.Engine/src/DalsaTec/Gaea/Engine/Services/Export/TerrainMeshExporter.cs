/*
 * Declares the option set for terrain mesh generation and the plain array-based mesh that
 * generation returns.
 */
using System.Numerics;

namespace DalsaTec.Gaea.Engine.Services.Export;

public sealed class TerrainMeshOptions
{
    public Vector3 TerrainSize{get;set;}=new(70,70,70);
    public bool UseWorldScale{get;set;}=true;
    public bool CenterMesh{get;set;}=true;
    public float HeightOffset{get;set;}
    /// <summary>
    /// GenerateTile rejects this TriStrip default, so adaptive export needs Topology set to
    /// Triangles.
    /// </summary>
    public MeshTopology Topology{get;set;}=MeshTopology.TriStrip;
    public TextureCoordinateMode UVMode{get;set;}=TextureCoordinateMode.MapUnit;
    public TextureVOrigin VOrigin{get;set;}
    public bool GenerateNormals{get;set;}=true;
    /// <summary>
    /// GenerateTile accepts a skirt depth above zero only together with SolidBase.
    /// </summary>
    public float SkirtDepth{get;set;}
    public bool SolidBase{get;set;}
    public float BaseHeight{get;set;}
    public Vector2 WorldOffset{get;set;}
    public int ExternalTileX{get;set;}
    public int ExternalTileY{get;set;}
    public int ExternalTilesPerAxis{get;set;}=1;
    public bool ExternalTileMap{get;set;}
    public int SamplesPerSide { get; set; }
}
public sealed class Mesh
{
 /// <summary>
 /// Every array must be set at creation, and vertex-only meshes pass empty arrays for the rest.
 /// </summary>
 public required Vector3[] Vertices{get;init;}public required Vector2[] TextureCoordinates{get;init;}public required Vector3[] Normals{get;init;}public required int[] Indices{get;init;}public required MeshTopology Topology{get;init;}
}
