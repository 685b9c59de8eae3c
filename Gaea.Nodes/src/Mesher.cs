/*
 * Exports the node's input heightfield as mesh files and previews how large they will be. Build
 * checks that an input is connected and, for the adaptive topology, that a mesh export service is
 * registered, then passes a copy of the input on. StartExport builds the file name and hands the
 * copy to ExportMap. ExportMap picks the offset, base and skirt values for the active unit,
 * validates everything, fills one TerrainMeshOptions and writes one file or tile set per level of
 * detail, halving the vertex side at each level. UpdateUI repeats the tiling and halving
 * arithmetic to fill MeshInfo with expected counts and to toggle which parameters are shown.
 */
using System.Numerics;
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Services.Export;

namespace DalsaTec.Gaea.Nodes;

[Name("Mesher")]
[Family("Assets")]
[Toolbox(NodeCategory.Export)]
[ShortCode("me")]
[Classification(Classification.Export)]
[Icon("x-mesher")]
public class Mesher : Node
{
    /// <summary>
    /// Backing fields for the node parameters. The offset, base and skirt values each come as a
    /// Normalized, Meters and Kilometers triple, and ExportMap reads only the one that matches
    /// Scale.
    /// </summary>
    private MesherFormats format;
    private Topology topology;
    /// <summary>
    /// Derived by UpdateUI from Topology and Format, so it is never stored through the JsonIgnore
    /// property.
    /// </summary>
    private string topologyWarning;
    private MeshScale scale;
    private bool createNormals;
    private TextureCoordinateMode uvMode;
    private TextureVOrigin uvOrigin;
    private bool centerPivot;
    private ObjEdgeGeometry edge;
    private float heightOffsetNormalized;
    private float heightOffsetMeters;
    private float heightOffsetKilometers;
    private float baseHeightNormalized;
    private float baseHeightMeters;
    private float baseHeightKilometers;
    private float skirtDepthNormalized;
    private float skirtDepthMeters;
    private float skirtDepthKilometers;
    private bool splitToTiles;
    private int tilesPerAxis;
    private int verticesPerSide;
    private int adaptiveTargetVertices;
    private int lods;
    /// <summary>
    /// Text summary of expected counts, rebuilt by UpdateUI whenever the UI refreshes.
    /// </summary>
    private string meshInfo;

    /// <summary>
    /// Defaults are set here as well as in the Parameter attributes. Name and CanMask are assigned
    /// after the fields.
    /// </summary>
    public Mesher()
    {
        topologyWarning = "";
        uvMode = TextureCoordinateMode.RepeatTiled;
        centerPivot = Bridge.aOe(1) != 0;
        skirtDepthNormalized = Bridge.htz(93);
        skirtDepthMeters = Bridge.htz(81);
        skirtDepthKilometers = Bridge.htz(97);
        tilesPerAxis = Bridge.aOe(1);
        verticesPerSide = Bridge.aOe(62);
        adaptiveTargetVertices = Bridge.aOe(103);
        meshInfo = "";
        Name = Bridge.mSm("CreS");
        CanMask = Bridge.aOe(0) != 0;
    }

    [IsPrime]
    [Parameter(Parameters.Enum, MesherFormats.OBJ, 0, 1)]
    public MesherFormats Format
    {
        get => format;
        set => format = value;
    }

    [Parameter(Parameters.Enum, default(Topology), 0, 1)]
    [ForceRegenerate(false)]
    public Topology Topology
    {
        get => topology;
        set => topology = value;
    }

    [Parameter(Parameters.Hidden)]
    [JsonIgnore]
    public string TopologyWarning
    {
        get => topologyWarning;
        set => topologyWarning = value;
    }

    [Parameter(Parameters.Enum, MeshScale.Normalized01, 0, 1)]
    public MeshScale Scale
    {
        get => scale;
        set => scale = value;
    }

    [Separator]
    [Parameter(false, 0, 1)]
    public bool CreateNormals
    {
        get => createNormals;
        set => createNormals = value;
    }

    [Parameter(Parameters.Enum, TextureCoordinateMode.RepeatTiled, 0, 1)]
    public TextureCoordinateMode UVMode
    {
        get => uvMode;
        set => uvMode = value;
    }

    [Parameter(Parameters.Enum, default(TextureVOrigin), 0, 1)]
    [Name("UV Origin")]
    public TextureVOrigin UVOrigin
    {
        get => uvOrigin;
        set => uvOrigin = value;
    }

    [Separator]
    [Parameter(true, 0, 1)]
    public bool CenterPivot
    {
        get => centerPivot;
        set => centerPivot = value;
    }

    [Parameter(Parameters.Enum, ObjEdgeGeometry.None, 0, 1)]
    public ObjEdgeGeometry Edge
    {
        get => edge;
        set => edge = value;
    }

    [Parameter(0, 0, 1)]
    [Name("Height Offset")]
    public float HeightOffsetNormalized
    {
        get => heightOffsetNormalized;
        set => heightOffsetNormalized = value;
    }

    [Parameter(0, 0, 1)]
    [Name("Height Offset")]
    public float HeightOffsetMeters
    {
        get => heightOffsetMeters;
        set => heightOffsetMeters = value;
    }

    [Parameter(0, 0, 1)]
    [Name("Height Offset")]
    public float HeightOffsetKilometers
    {
        get => heightOffsetKilometers;
        set => heightOffsetKilometers = value;
    }

    [Parameter(0, 0, 1)]
    [Name("Base Elevation")]
    public float BaseHeightNormalized
    {
        get => baseHeightNormalized;
        set => baseHeightNormalized = value;
    }

    [Parameter(0, 0, 1)]
    [Name("Base Elevation")]
    public float BaseHeightMeters
    {
        get => baseHeightMeters;
        set => baseHeightMeters = value;
    }

    [Parameter(0, 0, 1)]
    [Name("Base Elevation")]
    public float BaseHeightKilometers
    {
        get => baseHeightKilometers;
        set => baseHeightKilometers = value;
    }

    [Parameter(0.1f, 0, 1)]
    [Name("Skirt Depth")]
    public float SkirtDepthNormalized
    {
        get => skirtDepthNormalized;
        set => skirtDepthNormalized = value;
    }

    [Parameter(10, 0, 1)]
    [Name("Skirt Depth")]
    public float SkirtDepthMeters
    {
        get => skirtDepthMeters;
        set => skirtDepthMeters = value;
    }

    [Parameter(0.01f, 0, 1)]
    [Name("Skirt Depth")]
    public float SkirtDepthKilometers
    {
        get => skirtDepthKilometers;
        set => skirtDepthKilometers = value;
    }

    [Separator]
    [Parameter(false, 0, 1)]
    public bool SplitToTiles
    {
        get => splitToTiles;
        set => splitToTiles = value;
    }

    [Parameter(1, 1, 64)]
    public int TilesPerAxis
    {
        get => tilesPerAxis;
        set => tilesPerAxis = value;
    }

    [Separator]
    [Parameter(2049, 2, 16385)]
    [Name("Vertices Per Side")]
    [ForceRegenerate(true)]
    public int VerticesPerSide
    {
        get => verticesPerSide;
        set => verticesPerSide = value;
    }

    [Parameter(50000f, 4, 10000000)]
    [Name("Adaptive Target Vertices")]
    public int AdaptiveTargetVertices
    {
        get => adaptiveTargetVertices;
        set => adaptiveTargetVertices = value;
    }

    [Parameter(0, 0, 8)]
    [Name("Generate LODs")]
    public int LODs
    {
        get => lods;
        set => lods = value;
    }

    [Parameter(Parameters.Hidden)]
    [TextFormat(false, true, "")]
    [JsonIgnore]
    public string MeshInfo
    {
        get => meshInfo;
        set => meshInfo = value;
    }

    /// <summary>
    /// Recomputes parameter visibility, the topology warning and the MeshInfo summary from the
    /// current settings, without touching the map.
    /// </summary>
    internal override void UpdateUI()
    {
        // GLTF and GLB cannot be combined with the GaeaGrid topology. ExportMap throws
        // NotSupportedException for the same combination, so the warning shown here matches that
        // failure.
        var unsupportedFormat = Topology == Topology.GaeaGrid
            && (Format == MesherFormats.GLTF || Format == MesherFormats.GLB);
        // This entry is shown under exactly the conditions that give TopologyWarning a non-empty
        // value.
        VisibilityTable[Bridge.mSm("Y+")] = unsupportedFormat || Topology == Topology.GaeaAdaptive;
        TopologyWarning = unsupportedFormat
            ? Bridge.yqj(18)
            : Topology == Topology.GaeaAdaptive ? Bridge.ytr(15) : string.Empty;
        VisibilityTable[Bridge.cNf(162, 39)] = Bridge.aOe(1) != 0;
        VisibilityTable[Bridge.hNL(212, 125)] = Bridge.aOe(1) != 0;
        VisibilityTable[Bridge.iyQ(235, 139)] = Bridge.aOe(1) != 0;
        VisibilityTable[Bridge.cNf(197, 187)] = Bridge.aOe(1) != 0;
        VisibilityTable[Bridge.hNL(227, 144)] = Topology == Topology.GaeaAdaptive;
        VisibilityTable[Bridge.AXQ(197, 166)] = Bridge.aOe(1) != 0;
        // Exactly one entry of each per-unit group is visible, chosen by the active Scale.
        VisibilityTable[Bridge.krx(125, 145)] = Scale == MeshScale.Normalized01;
        VisibilityTable[Bridge.jOT(110, 110)] = Scale == MeshScale.Meter;
        VisibilityTable[Bridge.dZf(53, 257)] = Scale == MeshScale.Kilometer;
        // These visibility flags combine the chosen Edge geometry with the active Scale. A Solid
        // edge and a Skirt edge each drive a separate group of three.
        VisibilityTable[Bridge.soz(79, 201)] = (Edge == ObjEdgeGeometry.Solid ? Bridge.aOe(1) : Bridge.aOe(0)) != 0
            && Scale == MeshScale.Normalized01;
        VisibilityTable[Bridge.AHq(134, 90)] = (Edge == ObjEdgeGeometry.Solid ? Bridge.aOe(1) : Bridge.aOe(0)) != 0
            && Scale == MeshScale.Meter;
        VisibilityTable[Bridge.qJm(205, 163)] = (Edge == ObjEdgeGeometry.Solid ? Bridge.aOe(1) : Bridge.aOe(0)) != 0
            && Scale == MeshScale.Kilometer;
        VisibilityTable[Bridge.ezA(150, 84)] = (Edge == ObjEdgeGeometry.Skirt ? Bridge.aOe(1) : Bridge.aOe(0)) != 0
            && Scale == MeshScale.Normalized01;
        VisibilityTable[Bridge.qDu(255, 192)] = (Edge == ObjEdgeGeometry.Skirt ? Bridge.aOe(1) : Bridge.aOe(0)) != 0
            && Scale == MeshScale.Meter;
        VisibilityTable[Bridge.hPh(232, 255)] = (Edge == ObjEdgeGeometry.Skirt ? Bridge.aOe(1) : Bridge.aOe(0)) != 0
            && Scale == MeshScale.Kilometer;
        var solidBase = Edge == ObjEdgeGeometry.Solid;
        var hasSkirt = Edge == ObjEdgeGeometry.Skirt;
        VisibilityTable[Bridge.eaU(168, 211)] = UVMode != TextureCoordinateMode.None;
        VisibilityTable[Bridge.jWG(91, 76)] = Bridge.aOe(1) != 0;
        VisibilityTable[Bridge.nCg(142, 136)] = splitToTiles;
        // The tile count is forced to at least the same constant that ExportMap uses for an
        // untiled export. When tiling is off, that constant replaces TilesPerAxis entirely.
        var rootTiles = SplitToTiles ? Math.Max(Bridge.aOe(1), TilesPerAxis) : Bridge.aOe(1);
        var countFormat = Bridge.sFm(2958);
        // The adaptive path cannot predict exact counts, so it reports the target vertex count and
        // the halving sample side per level, then returns early.
        if (Topology == Topology.GaeaAdaptive)
        {
            var adaptiveInfo = new System.Text.StringBuilder();
            adaptiveInfo.AppendLine(
                $"{Bridge.fTt(207, 71)}{AdaptiveTargetVertices.ToString(countFormat)}{Bridge.QE7(199)}");
            var adaptiveRoot = Math.Max(2, VerticesPerSide);
            // Runs LODs + 1 times, so LODs = 0 still lists the base level. The side halves as it
            // does in ExportMap, for example 2049, then 1025, then 513.
            for (var level = 0; level <= LODs; level++)
            {
                adaptiveInfo.AppendLine(
                    $"{(level != 0 ? $"{Bridge.fKO(108, 96, 1, true)}{level}" : Bridge.edX(23, 11, 112))}{Bridge.ysS(32)}{Bridge.osr(83, 28, 160)}{adaptiveRoot.ToString(countFormat)}{Bridge.HSH(139, 232, 237)}{(rootTiles * rootTiles).ToString(countFormat)}{Bridge.ZrC(103, 57, 158)}{Bridge.ZrC(103, 62, 158)}");
                adaptiveRoot = Math.Max(2, (adaptiveRoot + 1) / 2);
            }
            if (rootTiles > 1)
            {
                // A note is added when the adaptive export will be split into several tiles.
                adaptiveInfo.AppendLine(Bridge.Vyg(11));
            }
            MeshInfo = adaptiveInfo.ToString();
            return;
        }
        var info = new System.Text.StringBuilder();
        info.AppendLine(Topology.ToString());
        // Grid path. Each level's counts are summed over every tile, and the side halves after
        // each level with a floor of 2.
        var vertices = Math.Max(2, VerticesPerSide);
        var levels = Math.Max(1, LODs + 1);
        for (var level = 0; level < levels; level++)
        {
            // A level whose sample span is smaller than the tile count cannot give each tile at
            // least one quad. It is reported and skipped here, while ExportMap throws for the same
            // case.
            if (vertices - 1 < rootTiles)
            {
                info.AppendLine($"{Bridge.FaP(214, 159, 90)}{level}{Bridge.RhD(11, 88, 166)}{rootTiles}{Bridge.RhD(11, 52, 166)}");
                vertices = Math.Max(2, (vertices + 1) / 2);
                continue;
            }
            long totalVertices = 0;
            long totalFaces = 0;
            long totalTiles = 0;
            for (var tileY = 0; tileY < rootTiles; tileY++)
            {
                for (var tileX = 0; tileX < rootTiles; tileX++)
                {
                    // Splits the side's spans evenly with integer floors, and neighbouring tiles
                    // share their border samples. For example, 2049 vertices over 3 tiles gives
                    // 683, 684 and 684 samples, whose spans of 682, 683 and 683 add up to 2048.
                    var tileSamples = (int)((long)(tileX + 1) * (vertices - 1) / rootTiles)
                        - (int)((long)tileX * (vertices - 1) / rootTiles)
                        + 1;
                    var tileRows = (int)((long)(tileY + 1) * (vertices - 1) / rootTiles)
                        - (int)((long)tileY * (vertices - 1) / rootTiles)
                        + 1;
                    var interiorEdges = solidBase || hasSkirt;
                    // The perimeter of the tile in sample spans. Solid and Skirt edges add wall
                    // geometry along it.
                    var boundaryEdgeLengths = (long)2 * (tileSamples - 1) + (long)2 * (tileRows - 1);
                    // The grid samples, plus two vertices per perimeter step and a constant when
                    // an edge is present, plus another constant for the bottom cap of a solid
                    // base.
                    var tileVertices = (long)tileSamples * tileRows
                        + (interiorEdges ? 2 * (boundaryEdgeLengths + Bridge.aOe(5)) : 0)
                        + (solidBase ? Bridge.aOe(5) : 0);
                    // One quad per grid cell, one per perimeter step for the wall, and one for the
                    // solid base cap.
                    var tileQuads = (long)(tileSamples - 1) * (tileRows - 1)
                        + (interiorEdges ? boundaryEdgeLengths : 0)
                        + (solidBase ? 1 : 0);
                    totalVertices += tileVertices;
                    // GaeaGrid counts each quad as one face, and the other topology counts it as
                    // two triangles. For example, a 683 by 683 tile has 682 × 682 = 465,124 quads,
                    // which is 930,248 triangles.
                    totalFaces += tileQuads * (Topology == Topology.GaeaGrid ? 1 : 2);
                    totalTiles++;
                }
            }
            info.AppendLine(
                $"{(level == 0 ? Bridge.edX(23, 11, 112) : $"{Bridge.fKO(108, 96, 1, true)}{level}")}{Bridge.fKm(168, 53, 182)}{vertices.ToString(countFormat)}{Bridge.OYD(204, 206)}{vertices.ToString(countFormat)}{Bridge.ZrC(103, 54, 158)}{Bridge.rQc(239, 111)}{totalVertices.ToString(countFormat)}{Bridge.vwD(251, 9, 137)}{totalFaces.ToString(countFormat)}{Bridge.Ths(106, 170, 105)}{totalTiles.ToString(countFormat)}");
            vertices = Math.Max(2, (vertices + 1) / 2);
        }
        if (rootTiles > 1)
            info.AppendLine(
                $"{Bridge.jHG(36, 65, 123, true)}{rootTiles}{Bridge.OYD(204, 206)}{rootTiles}{Bridge.Ovf(81, 241, 82)}");
        // A UDIM note is added for UdimTiled, and the V origin is listed whenever UVs are
        // generated.
        if (UVMode == TextureCoordinateMode.UdimTiled)
        {
            info.AppendLine(Bridge.ExB(159, 213, 196, true));
        }
        if (UVMode != TextureCoordinateMode.None)
        {
            info.AppendLine(
                $"{Bridge.DmO(4, 40, 109)}{UVOrigin}{Bridge.Fdb(57, 234, 29)}");
        }
        MeshInfo = info.ToString();
    }

    /// <summary>
    /// Fails early when the adaptive topology has no mesh export service, so the problem shows at
    /// build time rather than at export.
    /// </summary>
    internal override void Build()
    {
        if (Topology == Topology.GaeaAdaptive && GaeaServices.MeshExportService is null)
        {
            throw ExHelper.NodeFailed(Bridge.Lc6(138, 121, 234, true));
        }
        // The node does not change the heightfield. It commits a copy of the upstream map and
        // throws when the input is not connected.
        var output = GetUpstreamMap(In)?.Copy();
        if (output is null) throw ExHelper.RequiredNotConnected(Bridge.Lc6(138, 121, 234, true));

        Commit(output, Bridge.aOe(1) != 0, Bridge.aOe(1) != 0);
    }

    /// <summary>
    /// Writes the export into the global export directory. The name joins the node name, the
    /// context bucket's postfix and the format's extension.
    /// </summary>
    internal override void StartExport()
    {
        var exportFile = Path.Combine(GlobalExportDirectory, Name + Bucket.FromContext(Context).ExportPostFix + Extension);
        NodeProgressStart(exportFile);
        try
        {
            var output = GetUpstreamMap(In)?.Copy();
            if (output is null) throw ExHelper.RequiredNotConnected(Bridge.Lc6(125, 134, 186, true));

            ExportMap(output, exportFile);
        }
        finally
        {
            NodeProgressFinish(exportFile);
        }
    }

    /// <summary>
    /// Validates settings, prepares the map and options, then writes every level of detail. The
    /// file extension is always replaced with the one Format selects.
    /// </summary>
    internal override void ExportMap(Map map, string filename, Port port = null, params object[] extraObjects)
    {
        ArgumentNullException.ThrowIfNull(map, Bridge.gw2(185, 126));

        if (Topology == Topology.GaeaAdaptive && GaeaServices.MeshExportService is null)
        {
            throw ExHelper.NodeFailed(Bridge.Lc6(51, 169, 164, true));
        }

        filename = Path.ChangeExtension(filename, Extension);
        if (Topology == Topology.GaeaGrid && (Format == MesherFormats.GLTF || Format == MesherFormats.GLB))
        {
            throw new NotSupportedException(Bridge.jQi(38, 103, 208));
        }

        var useSolidBase = Edge == ObjEdgeGeometry.Solid;
        var useSkirt = Edge == ObjEdgeGeometry.Skirt;
        // Each of the three switch expressions uses the Normalized value for any Scale other than
        // Meters or Kilometers.
        var heightOffset = Scale switch
        {
            MeshScale.Meter => HeightOffsetMeters,
            MeshScale.Kilometer => HeightOffsetKilometers,
            _ => HeightOffsetNormalized
        };
        var baseHeight = Scale switch
        {
            MeshScale.Meter => BaseHeightMeters,
            MeshScale.Kilometer => BaseHeightKilometers,
            _ => BaseHeightNormalized
        };
        var skirtDepth = Scale switch
        {
            MeshScale.Meter => SkirtDepthMeters,
            MeshScale.Kilometer => SkirtDepthKilometers,
            _ => SkirtDepthNormalized
        };
        // Infinite and NaN values are rejected. A base height is checked only with a Solid edge,
        // and a skirt depth only with a Skirt edge, where it must also be above the threshold
        // constant.
        if (!float.IsFinite(heightOffset)) throw new ArgumentOutOfRangeException(Bridge.jQi(10, 168, 221));
        if (useSolidBase && !float.IsFinite(baseHeight))
            throw new ArgumentOutOfRangeException(Bridge.Lc6(39, 241, 227, true));
        if (useSkirt && (!float.IsFinite(skirtDepth) || skirtDepth <= Bridge.htz(0))) throw new ArgumentOutOfRangeException(Bridge.Lc6(39, 170, 227, true));

        // Each tile needs at least one span per axis, so the tile count is capped by
        // VerticesPerSide - 1.
        var tilesPerAxis = SplitToTiles ? TilesPerAxis : Bridge.aOe(1);
        if (tilesPerAxis < Bridge.aOe(1) || tilesPerAxis > VerticesPerSide - Bridge.aOe(1)) throw new ArgumentOutOfRangeException(Bridge.bfw(185, 167));

        // Converts the map to continuous values and applies the global output modifiers before
        // meshing. The reassigned map is the one every level and tile uses.
        map = Logic.ToContinuous(map.Copy());
        map = GlobalOutputMods(map);
        var scaleUnit = Scale switch
        {
            MeshScale.Meter => Bridge.htz(5),
            MeshScale.Kilometer => Bridge.htz(163),
            _ => Bridge.htz(5)
        };
        // X and Y both take Terrain.Width, and Z takes Terrain.Height. All three are multiplied by
        // the same unit factor for the active Scale.
        var opt = new TerrainMeshOptions
        {
            TerrainSize = new Vector3(
                Terrain.Width * scaleUnit,
                Terrain.Width * scaleUnit,
                Terrain.Height * scaleUnit),
            UseWorldScale = Scale != MeshScale.Normalized01,
            CenterMesh = CenterPivot,
            Topology = Topology == Topology.GaeaGrid ? MeshTopology.GaeaGrid : MeshTopology.Grid3225,
            UVMode = UVMode,
            VOrigin = UVOrigin,
            GenerateNormals = CreateNormals,
            SolidBase = useSolidBase,
            HeightOffset = heightOffset,
            BaseHeight = baseHeight,
            SkirtDepth = useSkirt ? skirtDepth : Bridge.htz(0)
        };

        // Export that is driven by an external Tile object is rejected.
        if (extraObjects is not null && extraObjects.Length > 0 && extraObjects[Bridge.aOe(0)] is Tile)
        {
            throw new NotSupportedException(Bridge.wmt(191, 78));
        }

        var directory = Path.GetDirectoryName(filename) ?? "";
        var stem = Path.GetFileNameWithoutExtension(filename);
        var extension = Extension;
        var perLevelSide = VerticesPerSide;
        // VerticesPerSide and LODs are range-checked before any directory or file is created.
        if (perLevelSide < Bridge.aOe(3) || perLevelSide > Bridge.aOe(107))
            throw new ArgumentOutOfRangeException(Bridge.es9(257, 308));
 
        var levels = LODs;
        if (levels < Bridge.aOe(0) || levels > Bridge.aOe(9))
            throw new ArgumentOutOfRangeException(Bridge.es9(270, 319));
        if (Topology == Topology.GaeaAdaptive && perLevelSide < Bridge.aOe(2))
            throw new ArgumentOutOfRangeException(Bridge.es9(257, 308), Bridge.es9(275, 338));
        // An empty directory part, as when the filename has no folder, is replaced by a fixed
        // fallback path.
        if (string.IsNullOrEmpty(directory)) directory = Bridge.yqj(28);
        Directory.CreateDirectory(directory);

        // This first pass checks every level before anything is written, so a level that fails
        // midway cannot leave earlier levels already exported.
        var levelCount = Math.Max(1, levels + 1);
        var levelSide = perLevelSide;
        for (var level = 0; level < levelCount; level++)
        {
            // Each level's side must leave at least one span per tile. For example, 3 tiles with a
            // base side of 9 gives sides of 9 and then 5, both fine, but the next level at side 3
            // has only 2 spans and fails.
            if (tilesPerAxis > levelSide - 1)
            {
                throw new InvalidOperationException(
                    $"{Bridge.yRE(120, 44)}{level}{Bridge.ePJ(48, 84, 147)}{tilesPerAxis}{Bridge.ePJ(48, 50, 147)}");
            }
            if (Topology == Topology.GaeaAdaptive && levelSide < Bridge.aOe(2))
            {
                throw new InvalidOperationException(
                    $"{Bridge.BAU(110, 180)}{level}{Bridge.HNG(117, 164, 46)}");
            }
            if (level + 1 < levelCount)
            {
                var nextSide = Math.Max(2, (levelSide + 1) / 2);
                if (nextSide >= levelSide) throw new InvalidOperationException(Bridge.mS3(102, 98, 242, true));
                levelSide = nextSide;
            }
        }

        // The second pass writes the levels. It reuses opt and sets only SamplesPerSide for each
        // level.
        for (var level = 0; level < levelCount; level++)
        {
            if (tilesPerAxis > perLevelSide - 1)
            {
                throw new InvalidOperationException(
                    $"{Bridge.yRE(120, 95)}{level}{Bridge.ePJ(48, 84, 198)}{tilesPerAxis}{Bridge.HNG(46, 25, 245)}");
            }
            opt.SamplesPerSide = perLevelSide;
            // The base level keeps the plain stem. Every later level gets a suffix ending in its
            // level number.
            var levelStem = stem + (level != 0 ? $"{Bridge.ALW(163, 139, 98)}{level}" : string.Empty);
            if (Topology == Topology.GaeaAdaptive)
            {
                if (tilesPerAxis == 1)
                {
                    // An untiled adaptive export gets the same 0, 0, 1 arguments that Write
                    // receives for a whole map.
                    AdaptiveTerrainExporter.Export(
                        map,
                        Path.Combine(directory, levelStem + extension),
                        opt,
                        AdaptiveTargetVertices,
                        0,
                        0,
                        1,
                        perLevelSide);
                }
                else
                {
                    // The file name for each tile is built lazily from its x and y with the same
                    // suffix rules as grid tiles.
                    AdaptiveTerrainExporter.ExportGrid(
                        map,
                        (x, y) => Path.Combine(directory, levelStem + TileSuffix(opt, x, y, tilesPerAxis) + extension),
                        opt,
                        AdaptiveTargetVertices,
                        tilesPerAxis,
                        perLevelSide,
                        Bridge.htz(101));
                }
            }
            else if (!SplitToTiles)
            {
                // An untiled grid export writes the whole map to one file.
                Write(map, opt, Path.Combine(directory, levelStem + extension), Bridge.aOe(0), Bridge.aOe(0), Bridge.aOe(1));
            }
            else
            {
                // The loop runs row by row, producing tilesPerAxis² files per level.
                for (var y = 0; y < tilesPerAxis; y++)
                {
                    for (var x = 0; x < tilesPerAxis; x++)
                    {
                        WriteTile(map, opt, directory, levelStem, extension, x, y, tilesPerAxis);
                    }
                }
            }

            if (level + 1 < levelCount)
            {
                // The side halves with a floor of 2, for example 1025 becomes 513. The guard is
                // always false after the pre-check above, which already rejects a level that
                // cannot shrink.
                var nextLevelSide = Math.Max(2, (perLevelSide + 1) / 2);
                if (nextLevelSide >= perLevelSide) throw new InvalidOperationException(Bridge.mS3(102, 98, 242, true));
                perLevelSide = nextLevelSide;
            }
        }
    }

    private void WriteTile(Map source, TerrainMeshOptions opt, string directory, string stem, string extension,
        int x, int y, int n)
    {
        Write(source, opt, Path.Combine(directory, stem + TileSuffix(opt, x, y, n) + extension), x, y, n);
    }

    /// <summary>
    /// A count of 1 exports the full map. Any other count exports only tile (x, y) of an n × n
    /// grid.
    /// </summary>
    private void Write(Map source, TerrainMeshOptions opt, string path, int x, int y, int n)
    {
        if (n == 1)
        {
            TerrainMeshExporter.Export(source, path, opt);
        }
        else
        {
            TerrainMeshExporter.ExportTile(source, x, y, n, path, opt);
        }
    }

    /// <summary>
    /// Produces the tile part of a file name with x and y padded to two digits, so x = 3, y = 12
    /// gives 03 and 12. UdimTiled also appends the tile's UDIM number.
    /// </summary>
    private static string TileSuffix(TerrainMeshOptions opt, int x, int y, int n)
    {
        var suffix = $"{Bridge.kMR(51, 90, 110, true)}{x:00}{Bridge.vkG(37, 225, 226, true)}{y:00}";
        if (opt.UVMode == TextureCoordinateMode.UdimTiled)
            suffix += $"{Bridge.jgp(40, 121, 5)}{TerrainMeshExporter.GetUdim(x, y, n)}";
        return suffix;
    }

    /// <summary>
    /// Maps Format to the file extension used by both StartExport and ExportMap. Any value outside
    /// the five formats throws.
    /// </summary>
    private string Extension => Format switch
    {
        MesherFormats.OBJ => Bridge.gw2(220, 68),
        MesherFormats.FBX => Bridge.xNA(37),
        MesherFormats.DAE => Bridge.xNA(2),
        MesherFormats.GLTF => Bridge.xNA(8),
        MesherFormats.GLB => Bridge.xNA(13),
        _ => throw new ArgumentOutOfRangeException(Bridge.xNA(31))
    };
}
