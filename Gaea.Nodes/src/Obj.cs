/*
 * The Obj node turns its input height map into Wavefront OBJ mesh files, one per LOD or one per
 * tile per LOD. Build only passes a copy of the input through. StartExport names the output file
 * and hands the input to ExportMap, which checks every setting, fills one TerrainMeshOptions and
 * writes each level through WriteTile and Write into TerrainMeshExporter. UpdateUI shows only the
 * parameters that apply and fills MeshInfo with vertex and face estimates, halving the vertex
 * count the same way ExportMap does. Offset, base and skirt each keep one stored value per unit,
 * and Scale selects the one that is shown and used.
 */
using System;
using System.IO;
using System.Numerics;
using System.Text;
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Services.Export;

// ReSharper disable once CheckNamespace

namespace DalsaTec.Gaea.Nodes;

[Name("Obj")]
[Family("Assets")]
[Toolbox(NodeCategory.Export)]
[ShortCode("oj")]
[Classification(Classification.Mesher)]
[Icon("x-mesher")]
public class Obj : Node
{
    private ObjGeometry _geometry;
    private MeshScale _scale;
    private bool _normals;
    private TextureCoordinateMode _uvMode;
    private TextureVOrigin _uvOrigin;
    private bool _flip;
    private bool _center;
    private TerrainUpAxis _axis;
    private ObjEdgeGeometry _skirt;
    /// <summary>
    /// Each of the three height values has a normalized, meter and kilometer copy, and all copies
    /// are kept. Switching Scale therefore selects another stored value instead of converting the
    /// current one.
    /// </summary>
    private float _offsetN;
    private float _offsetM;
    private float _offsetK;
    private float _baseN;
    private float _baseM;
    private float _baseK;
    private float _skirtN;
    private float _skirtM;
    private float _skirtK;
    private bool _split;
    private int _tiles;
    private int _vertices;
    private int _lod;
    /// <summary>
    /// Markup text shown as MeshInfo; UpdateUI rebuilds it from scratch each time it runs.
    /// </summary>
    private string _info;

    /// <summary>
    /// Defaults set here match the Parameter attribute defaults below. Fields not assigned start at
    /// zero, false or the first enum member.
    /// </summary>
    public Obj()
    {
        _uvMode = TextureCoordinateMode.SquareUV;
        _center = true;
        _skirtN = 0.1f;
        _skirtM = 10f;
        _skirtK = 0.01f;
        _tiles = 1;
        _vertices = 2049;
        _info = "";
        Name = "Obj";
        CanMask = false;
    }

    [IsPrime]
    [Parameter(Parameters.List, ObjGeometry.Tris)]
    [ForceRegenerate(false)]
    public ObjGeometry Geometry { get => _geometry; set => _geometry = value; }

    [Parameter(Parameters.List, MeshScale.Unitless)]
    public MeshScale Scale { get => _scale; set => _scale = value; }

    [Separator]
    [Parameter(false)]
    public bool CreateNormals { get => _normals; set => _normals = value; }

    [Parameter(Parameters.List, TextureCoordinateMode.SquareUV)]
    public TextureCoordinateMode UVMode { get => _uvMode; set => _uvMode = value; }

    [Parameter(Parameters.List, TextureVOrigin.BottomLeft)]
    [Name("UV Origin")]
    public TextureVOrigin UVOrigin { get => _uvOrigin; set => _uvOrigin = value; }

    /// <summary>
    /// FlipV has no Parameter attribute and is excluded from JSON. UpdateUI only makes it visible
    /// when UVMode orders after None in the enum.
    /// </summary>
    [JsonIgnore]
    public bool FlipV { get => _flip; set => _flip = value; }

    [Separator]
    [Parameter(true)]
    public bool CenterPivot { get => _center; set => _center = value; }

    [Parameter(Parameters.List, TerrainUpAxis.Y)]
    public TerrainUpAxis UpAxis { get => _axis; set => _axis = value; }

    [Parameter(Parameters.List, ObjEdgeGeometry.None)]
    public ObjEdgeGeometry Edge { get => _skirt; set => _skirt = value; }

    [Parameter(0f)]
    [Name("Height Offset")]
    public float HeightOffsetNormalized { get => _offsetN; set => _offsetN = value; }

    [Parameter(0f)]
    [Name("Height Offset")]
    public float HeightOffsetMeters { get => _offsetM; set => _offsetM = value; }

    [Parameter(0f)]
    [Name("Height Offset")]
    public float HeightOffsetKilometers { get => _offsetK; set => _offsetK = value; }

    [Parameter(0f)]
    [Name("Base Elevation")]
    public float BaseHeightNormalized { get => _baseN; set => _baseN = value; }

    [Parameter(0f)]
    [Name("Base Elevation")]
    public float BaseHeightMeters { get => _baseM; set => _baseM = value; }

    [Parameter(0f)]
    [Name("Base Elevation")]
    public float BaseHeightKilometers { get => _baseK; set => _baseK = value; }

    [Parameter(0.1f)]
    [Name("Skirt Depth")]
    public float SkirtDepthNormalized { get => _skirtN; set => _skirtN = value; }

    [Parameter(10f)]
    [Name("Skirt Depth")]
    public float SkirtDepthMeters { get => _skirtM; set => _skirtM = value; }

    [Parameter(0.01f)]
    [Name("Skirt Depth")]
    public float SkirtDepthKilometers { get => _skirtK; set => _skirtK = value; }

    [Separator]
    [Parameter(false)]
    public bool SplitToTiles { get => _split; set => _split = value; }

    /// <summary>
    /// The attribute allows 1 to 64, but ExportMap also requires fewer tiles than VerticesPerSide,
    /// so a low vertex count can reject an allowed tile count.
    /// </summary>
    [Parameter(1f, 1f, 64f)]
    public int TilesPerAxis { get => _tiles; set => _tiles = value; }

    [Separator]
    [Parameter(2049f, 2f, 16385f)]
    [Name("Vertices Per Side")]
    [ForceRegenerate(true)]
    public int VerticesPerSide { get => _vertices; set => _vertices = value; }

    /// <summary>
    /// Number of extra halved levels: 0 writes only full resolution, 8 writes nine levels.
    /// </summary>
    [Parameter(0f, 0f, 8f)]
    [Name("Generate LODs")]
    public int LOD { get => _lod; set => _lod = value; }

    [Parameter(Parameters.Markup)]
    [TextFormat(false, true)]
    [JsonIgnore]
    public string MeshInfo { get => _info; set => _info = value; }

    /// <summary>
    /// Recomputes visibility and the MeshInfo summary from the current settings only; it writes no
    /// files and throws nothing on bad tile counts.
    /// </summary>
    internal override void UpdateUI()
    {
        bool split = SplitToTiles;
        bool solid = Edge == ObjEdgeGeometry.Solid;
        bool base_ = Edge == ObjEdgeGeometry.Skirt;
        VisibilityTable[nameof(FlipV)] = UVMode > TextureCoordinateMode.None;
        VisibilityTable[nameof(UpAxis)] = true;
        VisibilityTable[nameof(TilesPerAxis)] = split;
        // Only the variant matching Scale is shown. Base elevation additionally needs a Solid
        // edge, and skirt depth needs a Skirt edge.
        bool unitless = Scale == MeshScale.Unitless;
        bool meters = Scale == MeshScale.Meter;
        bool km = Scale == MeshScale.Kilometer;
        VisibilityTable[nameof(HeightOffsetNormalized)] = unitless;
        VisibilityTable[nameof(HeightOffsetMeters)] = meters;
        VisibilityTable[nameof(HeightOffsetKilometers)] = km;
        VisibilityTable[nameof(BaseHeightNormalized)] = unitless && solid;
        VisibilityTable[nameof(BaseHeightMeters)] = meters && solid;
        VisibilityTable[nameof(BaseHeightKilometers)] = km && solid;
        VisibilityTable[nameof(SkirtDepthNormalized)] = unitless && base_;
        VisibilityTable[nameof(SkirtDepthMeters)] = meters && base_;
        VisibilityTable[nameof(SkirtDepthKilometers)] = km && base_;
        // Clamped to at least 1 so the preview never divides by zero, whereas ExportMap throws for
        // the same input.
        int requested = SplitToTiles ? Math.Max(1, TilesPerAxis) : 1;

        StringBuilder sb = new StringBuilder();
        sb.AppendLine(Geometry.ToString());
        int samples = Math.Max(2, VerticesPerSide);
        int levels = Math.Max(1, LOD + 1);
        for (int level = 0; level < levels; level++)
        {
            // For example, 3 vertices give 2 cells, which cannot be shared among 4 tiles per axis.
            // The level is reported and skipped, but samples still halve so later lines match the
            // export levels.
            if (samples - 1 < requested)
            {
                sb.AppendLine($"LOD {level}: not enough cells for {requested} tiles per axis.");
                samples = Math.Max(2, (samples + 1) / 2);
                continue;
            }
            long totalVertices = 0;
            long totalFaces = 0;
            long tiles = 0;
            for (int row = 0; row < requested; row++)
            {
                for (int column = 0; column < requested; column++)
                {
                    // Cells are split at integer boundaries column*(samples-1)/requested, and
                    // neighbouring tiles share their boundary vertex. For 2049 samples and 3 tiles
                    // the boundaries are 0, 682, 1365 and 2048, so the widths are 683, 684 and
                    // 684.
                    int width = (int)((long)(column + 1) * (samples - 1) / requested) - (int)((long)column * (samples - 1) / requested) + 1;
                    int height = (int)((long)(row + 1) * (samples - 1) / requested) - (int)((long)row * (samples - 1) / requested) + 1;
                    bool sidecar = solid || base_;
                    long perimeter = 2L * (width - 1) + 2L * (height - 1);
                    // Grid vertices plus, for skirt or solid edges, two rings of perimeter+4
                    // vertices, plus 4 more for a solid bottom. A 3x3 skirted tile has perimeter 8
                    // and 9+2*12 = 33 vertices.
                    long vertices = (long)width * height + (sidecar ? 2 * (perimeter + 4) : 0) + (solid ? 4 : 0);
                    // One face per grid cell, one wall face per perimeter segment and one bottom
                    // cap for solid. For a 3x3 skirted tile this gives 4+8 = 12 quads, doubled to
                    // 24 when counting triangles.
                    long faces = (long)(width - 1) * (height - 1) + (sidecar ? perimeter : 0) + (solid ? 1 : 0);
                    totalVertices += vertices;
                    totalFaces += faces * (Geometry == ObjGeometry.Quads ? 1 : 2);
                    tiles++;
                }
            }
            sb.AppendLine($"{(level == 0 ? "LOD 0" : "LOD " + level)}: {samples}x{samples} per side, {totalVertices} vertices, {totalFaces} faces, {tiles} tile(s)");
            // The halving matches ExportMap: 2049, 1025, 513, 257 and so on, never below 2.
            samples = Math.Max(2, (samples + 1) / 2);
        }
        if (requested > 1)
        {
            sb.AppendLine($"Split into {requested}x{requested} tiles.");
        }
        if (UVMode == TextureCoordinateMode.UdimUV)
        {
            sb.AppendLine("Each LOD gets its own shader layers.");
        }
        if (UVMode != TextureCoordinateMode.None)
        {
            sb.AppendLine($"UVs are generated, V starts at the terrain {UVOrigin} edge.");
        }
        MeshInfo = sb.ToString();
    }

    /// <summary>
    /// Passes a copy of the input through unchanged; throws when the input port has no map.
    /// </summary>
    internal override void Build()
    {
        Map main = In.ReadMap()?.Copy() ?? throw ExHelper.RequiredNotConnected("Input");
        Commit(main, true, true);
    }

    internal override void StartExport()
    {
        string file = BuildOrchestrator.BuildFileName(this, string.Empty, string.Empty, ".obj");
        // The same file name is sent as the start message and as the warning in the finally block.
        BuildOrchestrator.RaiseNodeMessage(this, file);
        try
        {
            // Reading inside the try makes the finishing message run even when the input is not
            // connected.
            Map source = In.ReadMap()?.Copy() ?? throw ExHelper.RequiredNotConnected("Input");
            ExportMap(source, file);
        }
        finally
        {
            // In finally, so this message is raised whether the export succeeds or throws.
            BuildOrchestrator.RaiseNodeWarning(this, file);
        }
    }

    /// <summary>
    /// All validation happens before the directory is created or any file is written. The options
    /// object is then reused for every level and tile.
    /// </summary>
    internal override void ExportMap(Map map, string filename, Port? port = null, params object[] extraObjects)
    {
        ArgumentNullException.ThrowIfNull(map, nameof(map));
        bool solid = Edge == ObjEdgeGeometry.Solid;
        bool skirt = Edge == ObjEdgeGeometry.Skirt;
        // Any Scale other than Meter or Kilometer falls back to the normalized values.
        float offset = Scale switch
        {
            MeshScale.Meter => HeightOffsetMeters,
            MeshScale.Kilometer => HeightOffsetKilometers,
            _ => HeightOffsetNormalized,
        };
        float base_ = Scale switch
        {
            MeshScale.Meter => BaseHeightMeters,
            MeshScale.Kilometer => BaseHeightKilometers,
            _ => BaseHeightNormalized,
        };
        float height = Scale switch
        {
            MeshScale.Meter => SkirtDepthMeters,
            MeshScale.Kilometer => SkirtDepthKilometers,
            _ => SkirtDepthNormalized,
        };
        // Base elevation is checked only for Solid and skirt depth only for Skirt. Skirt depth
        // must also be above zero, because a zero depth would produce no wall.
        if (!float.IsFinite(offset))
        {
            throw new ArgumentOutOfRangeException(nameof(offset), "Height offset must be finite.");
        }
        if (solid && !float.IsFinite(base_))
        {
            throw new ArgumentOutOfRangeException(nameof(base_), "Base elevation must be finite.");
        }
        if (skirt && (!float.IsFinite(height) || height <= 0))
        {
            throw new ArgumentOutOfRangeException(nameof(height), "Skirt depth must be greater than zero.");
        }
        // With splitting off, requested is 1, so this only fails when VerticesPerSide is below 2.
        int requested = SplitToTiles ? TilesPerAxis : 1;
        if (requested < 1 || requested > VerticesPerSide - 1)
        {
            throw new ArgumentOutOfRangeException(nameof(TilesPerAxis), "Tiles must be between one and one less than the vertices per side.");
        }
        map = map.Copy().Sanitize().TransformStructuredColor().Channels();
        // Meters keep the terrain size as is, and kilometers divide it by 1000, so a width of 4000
        // becomes 4. Unitless keeps 1, but UseWorldScale is then false.
        float scale = Scale switch
        {
            MeshScale.Meter => 1f,
            MeshScale.Kilometer => 0.001f,
            _ => 1f,
        };
        bool local = Scale != MeshScale.Unitless;
        TerrainMeshOptions options = new()
        {
            TerrainSize = new Vector3((float)Project.Terrain.Width * scale, (float)Project.Terrain.Width * scale, (float)Project.Terrain.Height * scale),
            UseWorldScale = local,
            CenterMesh = CenterPivot,
            Topology = Geometry == ObjGeometry.Quads ? MeshTopology.Quads : MeshTopology.Triangles,
            UVMode = UVMode,
            FlipV = FlipV,
            VOrigin = UVOrigin,
            GenerateNormals = CreateNormals,
            UpAxis = UpAxis,
            SolidBase = solid,
            HeightOffset = offset,
            BaseHeight = base_,
            SkirtDepth = skirt ? height : 0f,
        };
        // Checked after the options are built but before anything touches the disk.
        if (extraObjects != null && extraObjects.Length > 0 && extraObjects[0] is Tile)
        {
            throw new NotSupportedException("Obj cannot process chunked tiles.");
        }
        // A bare file name yields an empty directory. "." is created for it, and Path.Combine with
        // "" leaves the bare name.
        string directory = Path.GetDirectoryName(filename) ?? "";
        string stem = Path.GetFileNameWithoutExtension(filename);
        int cells = VerticesPerSide;
        if (cells is < 2 or > 16385)
        {
            throw new ArgumentOutOfRangeException(nameof(VerticesPerSide), "Vertices per side must be from 2 to 16385.");
        }
        if (LOD is < 0 or > 8)
        {
            throw new ArgumentOutOfRangeException(nameof(LOD), "LOD levels must be from 0 to 8.");
        }
        Directory.CreateDirectory(string.IsNullOrEmpty(directory) ? "." : directory);
        int levels = Math.Max(1, LOD + 1);
        // This pass checks that every LOD still has at least as many cells as tiles and that
        // decimation keeps shrinking, so no file is written when a later level would fail. It
        // must halve exactly as the write loop below does.
        int tilesPerAxis = cells;
        for (int level = 0; level < levels; level++)
        {
            // With 2049 vertices, LOD 8 and 16 tiles, the levels run 2049 down to 9. Level 8 has
            // only 8 cells, so this throws before any level is written.
            if (requested > tilesPerAxis - 1)
            {
                throw new InvalidOperationException($"LOD {level} has not enough cells for {requested} tiles per axis.");
            }
            if (level + 1 < levels)
            {
                int nextCheck = Math.Max(2, (tilesPerAxis + 1) / 2);
                // A vertex count of 2 maps back to 2, so an LOD count that reaches 2 before its
                // last level fails here.
                if (nextCheck >= tilesPerAxis)
                {
                    throw new InvalidOperationException("Vertices per side stopped decimating.");
                }
                tilesPerAxis = nextCheck;
            }
        }
        for (int level = 0; level < levels; level++)
        {
            if (requested > cells - 1)
            {
                throw new InvalidOperationException($"LOD {level} has not enough cells for {requested} tiles per axis.");
            }
            // Only SamplesPerSide changes between levels; every other option stays as set above.
            options.SamplesPerSide = cells;
            // Level 0 keeps the stem; later levels append _Level1, _Level2 and so on before any
            // tile suffix.
            string suffix = stem + (level > 0 ? "_Level" + level : "");
            if (!SplitToTiles)
            {
                // Tile 0,0 of a 1x1 grid sends Write down its whole-map branch.
                Write(map, options, Path.Combine(directory, suffix + ".obj"), 0, 0, 1);
            }
            else
            {
                // Rows are the outer loop, so files are written row by row, left to right.
                for (int y = 0; y < requested; y++)
                {
                    for (int x = 0; x < requested; x++)
                    {
                        WriteTile(map, options, directory, suffix, x, y, requested);
                    }
                }
            }
            if (level + 1 < levels)
            {
                // Halving rounded up, floored at two. At two, (2+1)/2 is 1, clamped to 2, so next
                // equals cells and decimation would stall. The check is always false after the
                // pre-check above; kept as the same guard.
                int next = Math.Max(2, (cells + 1) / 2);
                if (next >= cells)
                {
                    throw new InvalidOperationException("Vertices per side stopped decimating.");
                }
                cells = next;
            }
        }
    }

    private void WriteTile(Map source, TerrainMeshOptions opt, string directory, string stem, int x, int y, int n)
    {
        // Zero-padded to three digits, so x=2 and y=10 give _x002_y010. For UDIM mode the UDIM
        // number follows as a dot suffix before .obj.
        string tile = $"_x{x:D3}_y{y:D3}";
        if (opt.UVMode == TextureCoordinateMode.UdimUV)
        {
            tile += $".{TerrainMeshExporter.GetUdim(x, y, n)}";
        }
        Write(source, opt, Path.Combine(directory, stem + tile + ".obj"), x, y, n);
    }

    /// <summary>
    /// An n of 1 exports the whole map; any other n exports the slice at x and y of an n by n grid.
    /// </summary>
    private void Write(Map source, TerrainMeshOptions opt, string path, int x, int y, int n)
    {
        if (n == 1)
        {
            TerrainMeshExporter.ExportObj(source, path, opt, "Terrain");
            return;
        }
        TerrainMeshExporter.ExportTileObj(source, x, y, n, path, opt, "Terrain");
    }
}
