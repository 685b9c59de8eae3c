/*
 * Turns a height map into a triangle or quad grid mesh, for the whole map or for one tile of an
 * even split, and writes such meshes to files. Every mesh-building path creates a TileGrid, which
 * checks the options, fixes the sample window and scales, and precomputes every vertex and index
 * count. BuildMesh then sizes a MeshBuilder from those counts and fills it in two passes: AddGrid
 * emits the vertices and AddFaces emits the indices. The index arithmetic in AddFaces depends on
 * the exact vertex order that AddGrid writes, so the two methods must change together. File export
 * checks the extension first, then sends the mesh through the NativeBindings.MeshPort conversion
 * and through AtomicWrite.
 */
using System;
using System.IO;
using System.Numerics;

namespace DalsaTec.Gaea.Engine.Services.Export;

/// <summary>
/// Converts a Map into a renderer-neutral Mesh and exports terrain meshes to files.
/// </summary>
public static class TerrainMeshExporter
{
    /// <summary>
    /// A single tile at (0,0) with tilesPerAxis 1 makes the sample window cover every column and
    /// row of the map.
    /// </summary>
    public static Mesh GenerateMesh(Map map, TerrainMeshOptions? options = null)
    {
        options ??= new TerrainMeshOptions();
        return BuildMesh(new TileGrid(map, options, tileX: 0, tileY: 0, tilesPerAxis: 1, isTile: false));
    }

    /// <summary>
    /// Tile bounds come from integer division in TileGrid, so neighbouring tiles share their border
    /// row or column of samples and their edges meet exactly.
    /// </summary>
    public static Mesh GenerateTile(Map map, int tileX, int tileY, int tilesPerAxis,
                                    TerrainMeshOptions? options = null)
    {
        options ??= new TerrainMeshOptions();
        return BuildMesh(new TileGrid(map, options, tileX, tileY, tilesPerAxis, isTile: true));
    }

    /// <summary>
    /// The mesh is built only when the triangle path is taken; the quad path hands the map directly
    /// to the native grid export.
    /// </summary>
    public static void Export(Map map, string path, TerrainMeshOptions? options = null)
    {
        options ??= new TerrainMeshOptions();
        var context = new TileGrid(map, options, tileX: 0, tileY: 0, tilesPerAxis: 1, isTile: false);
        ExportMesh(map, context, path, isFullMap: true);
    }

    public static void ExportTile(Map map, int tileX, int tileY, int tilesPerAxis,
                                  string path, TerrainMeshOptions? options = null)
    {
        options ??= new TerrainMeshOptions();
        var context = new TileGrid(map, options, tileX, tileY, tilesPerAxis, isTile: true);
        ExportMesh(map, context, path, isFullMap: false);
    }

    /// <summary>Compatibility overload; objectName is ignored.</summary>
    public static void ExportObj(Map map, string path, TerrainMeshOptions? options = null, string objectName = "Terrain")
        => Export(map, path, options);

    /// <summary>Compatibility overload; objectName is ignored.</summary>
    public static void ExportTileObj(Map map, int tileX, int tileY, int tilesPerAxis, string path,
                                     TerrainMeshOptions? options = null, string objectName = "Terrain")
        => ExportTile(map, tileX, tileY, tilesPerAxis, path, options);

    /// <summary>Compatibility overload; objectName is ignored.</summary>
    public static void ExportMeshObj(Mesh mesh, string path, string objectName = "Terrain")
        => ExportMesh(mesh, path);

    /// <summary>
    /// Checks the mesh, converts its triangles to native faces, and then saves. Any mismatch throws
    /// before the path is touched, apart from the extension check.
    /// </summary>
    public static void ExportMesh(Mesh mesh, string path, Resolution resolution = default)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        EnsureWritable(path);
        if (mesh.Topology != MeshTopology.Triangles) throw new NotSupportedException("OBJ export requires triangle topology");
        if (mesh.Vertices is null || mesh.Indices is null || mesh.Indices.Length % 3 != 0)
            throw new ArgumentException("OBJ-native export requires Vertices and triangle Indices", nameof(mesh));
        // The null-conditional comparison treats a null array the same as an empty one, so either
        // counts as "no UVs" or "no normals".
        bool hasUv = mesh.TextureCoordinates?.Length > 0;
        bool hasN = mesh.Normals?.Length > 0;
        if (hasUv && mesh.TextureCoordinates.Length != mesh.Vertices.Length)
            throw new ArgumentException("TextureCoordinates must be empty or match Vertices", nameof(mesh));
        if (hasN && mesh.Normals.Length != mesh.Vertices.Length)
            throw new ArgumentException("Normals must be empty or match Vertices", nameof(mesh));
        var faces = new NativeBindings.MeshPort.MeshTriangle[mesh.Indices.Length / 3];
        for (int i = 0, f = 0; i < mesh.Indices.Length; i += 3, f++)
        {
            int a = mesh.Indices[i], b = mesh.Indices[i + 1], c = mesh.Indices[i + 2];
            // Casting to uint turns a negative index into a very large value, so one comparison
            // rejects both negative and too-large indices.
            if ((uint)a >= (uint)mesh.Vertices.Length || (uint)b >= (uint)mesh.Vertices.Length || (uint)c >= (uint)mesh.Vertices.Length)
                throw new ArgumentException("Mesh index out of range", nameof(mesh));
            faces[f] = new NativeBindings.MeshPort.MeshTriangle((uint)a, (uint)b, (uint)c);
        }
        var data = hasUv
            ? NativeBindings.MeshPort.TrianglesToMeshWithUvs(mesh.Vertices, faces, mesh.TextureCoordinates, resolution, hasN)
            : NativeBindings.MeshPort.TrianglesToMesh(mesh.Vertices, faces, resolution, hasN);
        // The native mesh is disposed in the finally block, so it is released even when the write
        // or the move of the file throws.
        try { AtomicWrite(path, t => NativeBindings.MeshPort.Save(t, data, 1f, false, hasN, false, hasUv, UVOrigin.BottomLeft, default, default)); }
        finally { if (data != null) ((IDisposable)data).Dispose(); }
    }

    private static void ExportMesh(Map map, TileGrid context, string path, bool isFullMap)
    {
        EnsureWritable(path);
        // Quad output is written only for a full map whose options pass
        // CanDeriveTileFromCoordinator; any other quad request throws.
        if (context.Options.Topology == MeshTopology.Quads)
        {
            if (!isFullMap || !CanDeriveTileFromCoordinator(map, context.Options))
                throw new NotSupportedException(ResourceStrings.LookupString(23987));
            ExportGrid(map, context.Options, path);
            return;
        }
        // Triangle output goes through the public ExportMesh, which passes the map's Resolution to
        // the native conversion.
        ExportMesh(BuildMesh(context), path, map.Resolution);
    }

    /// <summary>
    /// True only for native sampling, no skirt or base, zero height and world offsets, Z-up, no
    /// external tile map, a UV mode the grid path handles, no V flip, and a square map.
    /// </summary>
    private static bool CanDeriveTileFromCoordinator(Map map, TerrainMeshOptions options) =>
        options.SamplesPerSide == 0 && options.SkirtDepth == 0 && !options.SolidBase && options.HeightOffset == 0 &&
        options.WorldOffset == Vector2.Zero && options.UpAxis == TerrainUpAxis.ZUp && !options.ExternalTileMap &&
        (options.UVMode is TextureCoordinateMode.None or TextureCoordinateMode.TileRelative or TextureCoordinateMode.GlobalAndTiles) &&
        !options.FlipV && map.Width == map.Height;

    private static void ExportGrid(Map map, TerrainMeshOptions options, string path)
    {
        // Scales come from the session terrain's dimensions rather than from the map. Without
        // world scale, each scale is 1 divided by the terrain extent.
        float terrainWidth = ProjectSession.Terrain.Width;
        float terrainHeight = ProjectSession.Terrain.Height;
        float sizeX = options.UseWorldScale ? options.TerrainSize.X : 1f;
        float sizeY = options.UseWorldScale ? options.TerrainSize.Y : 1f;
        float scale = sizeX / terrainWidth;
        float scaleY = sizeY / terrainHeight;
        // The native save takes one uniform scale, so the X and Y scales must be finite, positive,
        // and equal within a tolerance multiplied by the larger of the two.
        if (!float.IsFinite(scale) || !float.IsFinite(scaleY) || scale <= 0f || scaleY <= 0f
            || MathF.Abs(scale - scaleY) > ResourceArrays.GetSingle(67) * MathF.Max(scale, scaleY))
            throw new NotSupportedException(ResourceStrings.LookupString(24238));
        // The normals flag is passed on here and again at save time, so both steps agree on
        // whether normals exist.
        var result = NativeBindings.MeshPort.HeightmapToMesh(map, options.GenerateNormals, 0);
        try
        {
            AtomicWrite(path, t => NativeBindings.MeshPort.Save(t, result, scale, options.CenterMesh, options.GenerateNormals, true,
                options.UVMode != TextureCoordinateMode.None,
                options.VOrigin == TextureVOrigin.TopLeft ? UVOrigin.TopLeft : UVOrigin.BottomLeft,
                default, default));
        }
        finally { if (result != null) ((IDisposable)result).Dispose(); }
    }

    /// <summary>
    /// The write delegate returns false on failure, and this method turns that into an IOException
    /// that names the target path.
    /// </summary>
    private static void AtomicWrite(string path, Func<string, bool> write)
    {
        string fullPath = Path.GetFullPath(path);
        // Paths with this one extension are written in place with no temporary file.
        if (Path.GetExtension(fullPath).Equals(ResourceStrings.LookupString(24477), StringComparison.OrdinalIgnoreCase))
        {
            if (!write(fullPath)) throw new IOException(ResourceStrings.LookupString(24471) + fullPath);
            return;
        }
        string directory = Path.GetDirectoryName(fullPath);
        string name = Path.GetFileNameWithoutExtension(fullPath);
        string extension = Path.GetExtension(fullPath);
        string separator = ResourceStrings.LookupString(9869);
        // The temporary file sits in the same directory as the target and keeps the target's
        // extension. A new GUID makes its name unique between concurrent writes.
        string tempPath = Path.Combine(directory,
            string.Concat(separator, name, separator, Guid.NewGuid().ToString(ResourceStrings.LookupString(9871)), extension));
        try
        {
            if (!write(tempPath)) throw new IOException(ResourceStrings.LookupString(24471) + fullPath);
            // The move overwrites an existing target, so the target is only replaced once the
            // temporary file has been written in full.
            File.Move(tempPath, fullPath, true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists. This delete removes the
            // partial file left by a failed write.
            if (File.Exists(tempPath)) File.Delete(tempPath);
        }
    }

    private static void EnsureWritable(string path)
    {
        // Rejects null, empty and whitespace-only paths before the extension is read.
        ArgumentException.ThrowIfNullOrWhiteSpace(path, ResourceStrings.LookupString(9823));
        string extension = Path.GetExtension(path);
        // Only five extensions are accepted, compared case-insensitively. Every export entry point
        // calls this before any mesh work.
        if (!extension.Equals(ResourceStrings.LookupString(9815), StringComparison.OrdinalIgnoreCase)
            && !extension.Equals(ResourceStrings.LookupString(9804), StringComparison.OrdinalIgnoreCase)
            && !extension.Equals(ResourceStrings.LookupString(9793), StringComparison.OrdinalIgnoreCase)
            && !extension.Equals(ResourceStrings.LookupString(9845), StringComparison.OrdinalIgnoreCase)
            && !extension.Equals(ResourceStrings.LookupString(9835), StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException(ResourceStrings.LookupString(9824) + extension);
    }

    public static int GetUdim(int tileX, int tileY, int tilesPerAxis)
    {
        if (tilesPerAxis <= 0 || tileX < 0 || tileX >= tilesPerAxis
            || tileY < 0 || tileY >= tilesPerAxis)
            throw new ArgumentOutOfRangeException(nameof(tileX), "USD/Mari tile coordinates are 1-based interior tiles");
        // Row-major tile index. For example, with tilesPerAxis 4, tileX 2 and tileY 1, the index
        // is 6, giving 1001 + 6 + 0 = 1007; index 13 gives 1001 + 3 + 10 = 1014. The checked
        // blocks throw OverflowException on overflow.
        int tileIndex = checked(tileY * tilesPerAxis + tileX);
        return checked(1001 + tileIndex % 10 + (tileIndex / 10) * 10);
    }

    /// <summary>
    /// Vertices are written row by row from MinY to MaxY, then skirt pairs side by side, then four
    /// base corners. AddFaces and GetVertexIndex depend on this order.
    /// </summary>
    private static void AddGrid(TileGrid context, IMeshBuilder writer,
                                bool wantPositions = true, bool wantUVs = true, bool wantNormals = true)
    {
        for (int y = context.MinY; y <= context.MaxY; y++)
            for (int x = context.MinX; x <= context.MaxX; x++)
                writer.Vertex(wantPositions ? context.GetVertexPosition(x, y) : default,
                    wantUVs ? context.GetUv(x, y) : default,
                    wantNormals && context.Options.GenerateNormals ? context.GetNormal(x, y) : default);
        // Without a skirt, the grid vertices match BaseVertexCount exactly.
        if (!context.HasSkirt) return;
        for (int side = 0; side < 4; side++)
        {
            // Each skirt side gets one outward normal: side 0 faces -Y, 1 faces +X, 2 faces +Y and
            // 3 faces -X, turned into the export axes.
            var reference = context.ToExportSpace(side switch
            {
                0 => -Vector3.UnitY,
                1 => Vector3.UnitX,
                2 => Vector3.UnitY,
                _ => -Vector3.UnitX
            });
            // Sides 0 and 2 run along X and sides 1 and 3 along Y. The loop emits count + 1 pairs
            // so that each side includes both of its corners.
            int count = (side % 2 == 0 ? context.VertexCountX : context.VertexCountY) - 1;
            for (int i = 0; i <= count; i++)
            {
                var edge = AdjacentEdge(context, side, i);
                var uv = wantUVs ? context.GetUv(edge.X, edge.Y) : default;
                writer.Vertex(wantPositions ? context.GetVertexPosition(edge.X, edge.Y) : default,
                    uv, wantNormals && context.Options.GenerateNormals ? reference : default);
                // Each pair is the terrain-edge vertex followed by the same X,Y dropped to
                // ElevationAt; both share the edge's UV.
                writer.Vertex(wantPositions ? context.MakeVertexPosition(edge.X, edge.Y, ElevationAt(edge.X, edge.Y)) : default,
                    uv, wantNormals && context.Options.GenerateNormals ? reference : default);
            }
        }
        // The four base corners are emitted in the order (MinX,MinY), (MinX,MaxY), (MaxX,MaxY),
        // (MaxX,MinY). AddFaces closes the base with one quad in this order.
        if (context.Options.SolidBase)
        {
            var reference = context.ToExportSpace(-Vector3.UnitZ);
            (int, int)[] corners = { (context.MinX, context.MinY), (context.MinX, context.MaxY),
                (context.MaxX, context.MaxY), (context.MaxX, context.MinY) };
            foreach (var (x, y) in corners)
            {
                writer.Vertex(wantPositions ? context.MakeVertexPosition(x, y, context.Options.BaseHeight) : default,
                    wantUVs ? context.GetUv(x, y) : default,
                    wantNormals && context.Options.GenerateNormals ? reference : default);
            }
        }

        // With a solid base the skirt drops to BaseHeight; otherwise it hangs SkirtDepth below the
        // scaled and offset terrain height.
        float ElevationAt(int x, int y) =>
            context.Options.SolidBase ? context.Options.BaseHeight : context.SampleTerrainHeight(x, y) * context.HeightScale + context.Options.HeightOffset - context.Options.SkirtDepth;
    }

    /// <summary>
    /// Walks each side so that the four sides join into one loop around the window: +X along the
    /// bottom, +Y up the right, -X along the top and -Y down the left.
    /// </summary>
    private static (int X, int Y) AdjacentEdge(TileGrid context, int side, int i) => side switch
    {
        0 => (context.MinX + i, context.MinY),
        1 => (context.MaxX, context.MinY + i),
        2 => (context.MaxX - i, context.MaxY),
        _ => (context.MinX, context.MaxY - i)
    };

    /// <summary>
    /// Index positions must follow AddGrid's emission order exactly.
    /// </summary>
    private static void AddFaces(TileGrid context, IMeshBuilder writer)
    {
        for (int yy = context.MinY; yy < context.MaxY; yy++)
            for (int xx = context.MinX; xx < context.MaxX; xx++)
            {
                // Grid vertices are row-major, so the right neighbour is +1 and the row below is
                // +VertexCountX.
                int tl = context.GetVertexIndex(xx, yy); int tr = tl + 1;
                int bl = tl + context.VertexCountX; int br = bl + 1;
                AddQuad(context, writer, tl, tr, br, bl);
            }
        if (!context.HasSkirt) return;
        // Skirt vertices start right after the grid vertices.
        int top = context.BaseVertexCount;
        for (int side = 0; side < 4; side++)
        {
            int count = (side % 2 == 0 ? context.VertexCountX : context.VertexCountY) - 1;
            for (int i = 0; i < count; i++)
            {
                // The pair for step i sits at sTop (top) and sTop + 1 (bottom), and the next pair
                // at +2 and +3. The quad runs top i, bottom i, bottom i+1, top i+1.
                int sTop = top + 2 * i;
                AddQuad(context, writer, sTop, sTop + 1, sTop + 3, sTop + 2);
            }
            // Skips past all count + 1 pairs of this side, including the shared corner pair, so
            // the next side starts at its own first pair.
            top += 2 * (count + 1);
        }
        // After the last side, top points at the four base corners.
        if (context.Options.SolidBase) AddQuad(context, writer, top, top + 1, top + 2, top + 3);
    }

    /// <summary>
    /// Triangle mode splits a quad along tl-br into (tl,tr,br) and (tl,br,bl). The -1 tells Face to
    /// write only three indices.
    /// </summary>
    private static void AddQuad(TileGrid c, IMeshBuilder w, int tl, int tr, int br, int bl)
    {
        if (c.Options.Topology == MeshTopology.Quads) w.Face(tl, tr, br, bl);
        else { w.Face(tl, tr, br, -1); w.Face(tl, br, bl, -1); }
    }

    /// <summary>
    /// The builder arrays are sized from TileGrid counts, so the two passes must emit exactly those
    /// numbers of vertices and faces.
    /// </summary>
    private static Mesh BuildMesh(TileGrid context)
    {
        var b = new MeshBuilder(context);
        AddGrid(context, b, true, true, true);
        AddFaces(context, b);
        return new Mesh { Vertices = b.Vertices, TextureCoordinates = b.TexCoords,
            Normals = b.Normals, Indices = b.Indices, Topology = context.Options.Topology };
    }

    /// <summary>
    /// Holds the checked options and the derived sample window, scales, offsets and counts shared
    /// by every vertex and face calculation for one mesh.
    /// </summary>
    private sealed class TileGrid
    {
        /// <summary>
        /// The source heights; SampleTerrainHeight reads it directly or resamples it.
        /// </summary>
        private readonly Map _map;
        public readonly TerrainMeshOptions Options;
        /// <summary>
        /// Inclusive sample bounds of this tile.
        /// </summary>
        public readonly int MinX, MaxX, MinY, MaxY;
        public readonly int VertexCountX, VertexCountY;
        public readonly int TileX, TileY, TilesPerAxis;
        public readonly int SampleWidth, SampleHeight;
        public readonly float ScaleX, ScaleY, HeightScale, OffsetX, OffsetY;
        public readonly bool HasSkirt;
        /// <summary>
        /// IndexCount holds the number of faces after triangle splitting; the length of the index
        /// array is IndexCount times IndicesPerFace.
        /// </summary>
        public readonly int BaseVertexCount, SkirtVertexCount, TotalVertexCount, IndexCount, IndicesPerFace;
        public TileGrid(Map map, TerrainMeshOptions options, int tileX, int tileY, int tilesPerAxis, bool isTile)
        {
            ArgumentNullException.ThrowIfNull(map); ArgumentNullException.ThrowIfNull(options);
            if (map.Width < 2 || map.Height < 2) throw new ArgumentException("Map must be at least 4×4", nameof(map));
            if (tilesPerAxis <= 0 || tileX < 0 || tileY < 0 || tileX >= tilesPerAxis || tileY >= tilesPerAxis)
                throw new ArgumentOutOfRangeException(nameof(tilesPerAxis), "Tile coordinates and tilesPerAxis are invalid");
            if (options.SamplesPerSide != 0 && options.SamplesPerSide < 2)
                throw new ArgumentOutOfRangeException(ResourceStrings.LookupString(11252));
            int sampleWidth = options.SamplesPerSide == 0 ? map.Width : options.SamplesPerSide;
            int sampleHeight = options.SamplesPerSide == 0 ? map.Height : options.SamplesPerSide;
            // Each tile must span at least one cell, so 5 samples per side allow at most 4 tiles
            // per axis.
            if (tilesPerAxis > Math.Min(sampleWidth - 1, sampleHeight - 1)) throw new ArgumentException("Requested too many tiles for this resolution", nameof(tilesPerAxis));
            if (options.SkirtDepth is < 0 or float.NaN or float.PositiveInfinity) throw new ArgumentOutOfRangeException(nameof(options));
            if (options.SolidBase && options.SkirtDepth > 0) throw new ArgumentException("SolidBase is required when SkirtDepth > 0", nameof(options));
            if (!float.IsFinite(options.HeightOffset) || !float.IsFinite(options.BaseHeight))
                throw new ArgumentException("HeightOffset and BaseHeight must be finite", nameof(options));
            if (!float.IsFinite(options.TerrainSize.X) || options.TerrainSize.X <= 0 ||
                !float.IsFinite(options.TerrainSize.Y) || options.TerrainSize.Y <= 0 ||
                !float.IsFinite(options.TerrainSize.Z) || options.TerrainSize.Z <= 0)
                throw new ArgumentException("TerrainSize components must be positive and finite", nameof(options));
            if (options.ExternalTilesPerAxis <= 0 || options.ExternalTileX < 0 || options.ExternalTileY < 0 ||
                options.ExternalTileX >= options.ExternalTilesPerAxis || options.ExternalTileY >= options.ExternalTilesPerAxis)
                throw new ArgumentException("External tile coordinates and size are invalid", nameof(options));
            if (!float.IsFinite(options.WorldOffset.X) || !float.IsFinite(options.WorldOffset.Y))
                throw new ArgumentException("WorldOffset must be finite", nameof(options));
            if (!Enum.IsDefined(options.Topology) || !Enum.IsDefined(options.UVMode) || !Enum.IsDefined(options.UpAxis) || !Enum.IsDefined(options.VOrigin))
                throw new ArgumentException("Options contain an invalid enum value", nameof(options));
            _map = map; Options = options;
            TileX = tileX; TileY = tileY; TilesPerAxis = tilesPerAxis;
            SampleWidth = sampleWidth; SampleHeight = sampleHeight;
            // The long cast keeps the product from overflowing. For example, with 5 samples and 2
            // tiles, tile 1 spans 4*1/2 = 2 to 4*2/2 = 4.
            MinX = (int)((long)(sampleWidth - 1) * tileX / tilesPerAxis);
            MaxX = (int)((long)(sampleWidth - 1) * (tileX + 1) / tilesPerAxis);
            MinY = (int)((long)(sampleHeight - 1) * tileY / tilesPerAxis);
            MaxY = (int)((long)(sampleHeight - 1) * (tileY + 1) / tilesPerAxis);
            VertexCountX = MaxX - MinX + 1; VertexCountY = MaxY - MinY + 1;
            // Without world scale the full grid spans 0 to 1 on each axis.
            ScaleX = options.UseWorldScale ? options.TerrainSize.X / (sampleWidth - 1) : 1f / (sampleWidth - 1);
            ScaleY = options.UseWorldScale ? options.TerrainSize.Y / (sampleHeight - 1) : 1f / (sampleHeight - 1);
            // Without world scale, height is the Z size relative to the X size, which keeps the
            // proportions of the unit-width grid.
            HeightScale = options.UseWorldScale ? options.TerrainSize.Z : options.TerrainSize.Z / options.TerrainSize.X;
            // Centering subtracts half of the full-map extent, so every tile of one map shares the
            // same origin.
            OffsetX = (options.CenterMesh ? -(sampleWidth - 1) * ScaleX * 0.5f : 0f) + options.WorldOffset.X;
            OffsetY = (options.CenterMesh ? -(sampleHeight - 1) * ScaleY * 0.5f : 0f) + options.WorldOffset.Y;
            HasSkirt = options.SolidBase || options.SkirtDepth > 0;
            IndicesPerFace = options.Topology == MeshTopology.Triangles ? 3 : 4;
            // For example, a 3x3-vertex window has perimeter 8 and 2*(8+4) = 24 skirt vertices: 4
            // sides times 3 pairs times 2.
            long perimeter = 2L * (VertexCountX - 1) + 2L * (VertexCountY - 1);
            long skirtVertices = HasSkirt ? 2 * (perimeter + 4) : 0;
            BaseVertexCount = checked(VertexCountX * VertexCountY);
            SkirtVertexCount = checked((int)(skirtVertices + (options.SolidBase ? 4 : 0)));
            TotalVertexCount = checked(BaseVertexCount + SkirtVertexCount);
            // The faces are the grid cells, one per perimeter segment of skirt, and one base quad.
            // Triangle mode doubles the count.
            long faceCount = (long)(VertexCountX - 1) * (VertexCountY - 1) + (HasSkirt ? perimeter : 0) + (options.SolidBase ? 1 : 0);
            IndexCount = checked((int)(faceCount * (options.Topology == MeshTopology.Triangles ? 2 : 1)));
            // Throws OverflowException here if the index array length would overflow int.
            checked
            {
                _ = IndexCount * IndicesPerFace;
            }
        }
        /// <summary>
        /// Y-up output maps (x, y, z) to (x, z, -y).
        /// </summary>
        public Vector3 ToExportSpace(Vector3 p) => Options.UpAxis == TerrainUpAxis.ZUp ? p : new Vector3(p.X, p.Z, -p.Y);
        public float SampleTerrainHeight(int x, int y)
        {
            // At native resolution the heights are read directly, without interpolation.
            if (SampleWidth == _map.Width && SampleHeight == _map.Height) return _map[x, y];
            // Bilinear resampling. For example, map width 3, SampleWidth 5 and x 1 give sx = 0.5,
            // so l = 0, r = 1, fx = 0.5.
            double sx = (double)x * (_map.Width - 1) / (SampleWidth - 1);
            double sy = (double)y * (_map.Height - 1) / (SampleHeight - 1);
            int l = Math.Min((int)sx, _map.Width - 1), t = Math.Min((int)sy, _map.Height - 1);
            int r = Math.Min(l + 1, _map.Width - 1), b = Math.Min(t + 1, _map.Height - 1);
            float fx = (float)(sx - l), fy = (float)(sy - t);
            float a = _map[l, t], br = _map[r, t], c = _map[l, b], d = _map[r, b];
            return (a + (br - a) * fx) * (1 - fy) + (c + (d - c) * fx) * fy;
        }
        public Vector3 GetVertexPosition(int x, int y) => ToExportSpace(new Vector3(x * ScaleX + OffsetX, y * ScaleY + OffsetY,
            SampleTerrainHeight(x, y) * HeightScale + Options.HeightOffset));
        public Vector3 MakeVertexPosition(int x, int y, float z) => ToExportSpace(new Vector3(x * ScaleX + OffsetX, y * ScaleY + OffsetY, z));
        public Vector3 GetNormal(int x, int y)
        {
            // Central differences, clamped at the edges into one-sided differences. At x = 0 the
            // span is 1 cell, so dividing by (e - w) * ScaleX still gives the slope.
            int w = Math.Max(0, x - 1), e = Math.Min(SampleWidth - 1, x + 1);
            int south = Math.Max(0, y - 1), north = Math.Min(SampleHeight - 1, y + 1);
            float dx = (SampleTerrainHeight(e, y) - SampleTerrainHeight(w, y)) * HeightScale / ((e - w) * ScaleX);
            float dy = (SampleTerrainHeight(x, north) - SampleTerrainHeight(x, south)) * HeightScale / ((north - south) * ScaleY);
            return Vector3.Normalize(ToExportSpace(new Vector3(-dx, -dy, 1f)));
        }
        /// <summary>
        /// Returns zero UVs when UVMode is None.
        /// </summary>
        public Vector2 GetUv(int x, int y)
        {
            if (Options.UVMode == TextureCoordinateMode.None) return default;
            bool tileRelative = Options.UVMode is TextureCoordinateMode.TileRelative or TextureCoordinateMode.Udim;
            // Tile-relative modes span 0 to 1 across this tile; the other modes span 0 to 1 across
            // the whole sample grid.
            float u = tileRelative ? (x - MinX) / (float)(MaxX - MinX) : x / (float)(SampleWidth - 1);
            float v = tileRelative ? (y - MinY) / (float)(MaxY - MinY) : y / (float)(SampleHeight - 1);
            int tileX = Options.ExternalTileMap ? Options.ExternalTileX : TileX;
            int tileY = Options.ExternalTileMap ? Options.ExternalTileY : TileY;
            int tilesPerAxis = Options.ExternalTileMap ? Options.ExternalTilesPerAxis : TilesPerAxis;
            // With an external tile map and GlobalAndTiles, the local UV is placed into the
            // external tile's cell, so tile (1,0) of 2 maps u from 0..1 to 0.5..1.
            if (Options.ExternalTileMap && Options.UVMode == TextureCoordinateMode.GlobalAndTiles) { u = (tileX + u) / tilesPerAxis; v = (tileY + v) / tilesPerAxis; }
            // V is flipped when exactly one of FlipV and a top-left V origin is set; with both
            // set, the flips cancel.
            if (Options.FlipV ^ (Options.VOrigin == TextureVOrigin.TopLeft)) v = 1f - v;
            // UDIM mode offsets u by the tile index mod 10 and v by the index divided by 10; for
            // example, index 13 adds 3 to u and 1 to v.
            if (Options.UVMode == TextureCoordinateMode.Udim) { int u1001 = checked(tileY * tilesPerAxis + tileX); u += u1001 % 10; v += u1001 / 10; }
            return new Vector2(u, v);
        }
        /// <summary>
        /// Valid only for grid vertices inside the window; skirt and base vertices come after
        /// BaseVertexCount.
        /// </summary>
        public int GetVertexIndex(int x, int y) => (y - MinY) * VertexCountX + (x - MinX);
    }

    private interface IMeshBuilder { void Vertex(Vector3 p, Vector2 uv, Vector3 normal); void Face(int a, int b, int c, int d); }

    /// <summary>
    /// Fills arrays allocated up front. Writing more vertices or indices than TileGrid counted
    /// throws IndexOutOfRangeException.
    /// </summary>
    private sealed class MeshBuilder : IMeshBuilder
    {
        public readonly Vector3[] Vertices; public readonly Vector2[] TexCoords;
        public readonly Vector3[] Normals; public readonly int[] Indices;
        private int v, i;
        public MeshBuilder(TileGrid c)
        {
            Vertices = new Vector3[c.TotalVertexCount];
            TexCoords = c.Options.UVMode == TextureCoordinateMode.None ? Array.Empty<Vector2>() : new Vector2[c.TotalVertexCount];
            Normals = c.Options.GenerateNormals ? new Vector3[c.TotalVertexCount] : Array.Empty<Vector3>();
            Indices = new int[checked(c.IndexCount * c.IndicesPerFace)];
        }
        /// <summary>
        /// UVs and normals are stored only when their arrays were allocated; otherwise the values
        /// passed in are dropped.
        /// </summary>
        public void Vertex(Vector3 p, Vector2 uv, Vector3 n) { Vertices[v] = p; if (TexCoords.Length != 0) TexCoords[v] = uv; if (Normals.Length != 0) Normals[v] = n; v++; }
        /// <summary>
        /// A negative d marks a triangle, so only three indices are written.
        /// </summary>
        public void Face(int a, int b, int c, int d) { Indices[i++] = a; Indices[i++] = b; Indices[i++] = c; if (d >= 0) Indices[i++] = d; }
    }
}
