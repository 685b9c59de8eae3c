/*
 * Groups mesh export settings, each given its default by an initializer. The explicit constructor
 * runs those initializers and sets the region corners to (0,0) and (1,1).
 */
using System.Numerics;

namespace DalsaTec.Gaea.Engine.Services.Export;

public struct MeshExportOptions
{
    public Vector2 TopLeft;
    public Vector2 BottomRight;
    public int Vertices { get; set; } = 1;
    public Topology Topology = Topology.Grid;
    public bool CreateTextureCoordinates { get; set; } = false;
    public bool CreateNormals { get; set; } = true;
    public bool CreateWalls { get; set; } = true;
    public MeshScale Scale { get; set; } = MeshScale.Normalized;
    public bool Centered { get; set; } = true;
    public float PosX { get; set; } = 0;
    public float PosY { get; set; } = 0;
    public int LODCount { get; set; } = 1;
    public bool PlusOne { get; set; } = true;
    public UVOrigin UVOrigin { get; set; } = UVOrigin.BottomLeft;

    /// <summary>
    /// default(MeshExportOptions) bypasses this constructor and leaves every field zero or false.
    /// </summary>
    public MeshExportOptions()
    {
        TopLeft = new Vector2(0, 0);
        BottomRight = new Vector2(1, 1);
    }
}
