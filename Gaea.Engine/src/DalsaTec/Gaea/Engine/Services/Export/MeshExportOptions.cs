/*
 * Holds mesh export settings as a mutable value type, made of private fields behind plain get/set
 * properties, three public fields and a constructor that fills in defaults.
 */
using System.Numerics;

namespace DalsaTec.Gaea.Engine.Services.Export;

/// <summary>
/// Because this is a struct, setting a property on a copy leaves the original unchanged.
/// </summary>
public struct MeshExportOptions
{
    private int _vertices;
    private bool _uvs;
    private bool _normals;
    private bool _walls;
    private MeshScale _scale;
    private bool _centered;
    private float _x;
    private float _y;
    private int _lod;
    private bool _plus;
    private UVOrigin _origin;
    public Vector2 TopLeft;
    public Vector2 BottomRight;
    public Topology Topology;

    /// <summary>
    /// Only an explicit new MeshExportOptions() runs these defaults. default(MeshExportOptions) and
    /// array elements leave every field zeroed, so texture coordinates are off and BottomRight is
    /// (0,0).
    /// </summary>
    public MeshExportOptions()
    {
        _vertices = 0;
        _uvs = true;
        _normals = false;
        _walls = false;
        _scale = MeshScale.World;
        _centered = false;
        _x = 0.0f;
        _y = 0.0f;
        _lod = 0;
        _plus = false;
        _origin = UVOrigin.BottomLeft;
        TopLeft = new Vector2();
        // By default TopLeft and BottomRight cover the full unit square.
        BottomRight = new Vector2(1, 1);
        Topology = Topology.TriStrip;
    }

    /// <summary>
    /// No property validates its value, so anything, including negative counts, is stored as given.
    /// </summary>
    public int Vertices
    {
        get => this._vertices;
        set => this._vertices = value;
    }

    public bool CreateTextureCoordinates
    {
        get => this._uvs;
        set => this._uvs = value;
    }

    public bool CreateNormals
    {
        get => this._normals;
        set => this._normals = value;
    }

    public bool CreateWalls
    {
        get => this._walls;
        set => this._walls = value;
    }

    public MeshScale Scale
    {
        get => this._scale;
        set => this._scale = value;
    }

    public bool Centered
    {
        get => this._centered;
        set => this._centered = value;
    }

    public float PosX
    {
        get => this._x;
        set => this._x = value;
    }

    public float PosY
    {
        get => this._y;
        set => this._y = value;
    }

    public int LODCount
    {
        get => this._lod;
        set => this._lod = value;
    }

    public bool PlusOne
    {
        get => this._plus;
        set => this._plus = value;
    }

    public UVOrigin UVOrigin
    {
        get => this._origin;
        set => this._origin = value;
    }
}
