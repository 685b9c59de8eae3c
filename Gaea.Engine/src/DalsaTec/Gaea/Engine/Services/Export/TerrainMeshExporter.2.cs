/*
 * Builds a heightfield mesh from a Map and either returns it or writes it to a model file.
 * TileGrid checks the options, picks the sample range of one tile and turns sample coordinates
 * into positions, normals and texture coordinates. GenerateMeshCore fills a MeshBuffer in two
 * passes: WriteMesh emits vertices in a fixed order (grid rows, then skirt pairs side by side,
 * then base corners), and WriteFaces emits indices that depend on that exact order. ExportMesh
 * splits any topology into triangles for the native library, and WriteExportedFile saves the
 * result, usually through a temporary file that is then moved over the target.
 */
using System;
using System.IO;
using System.Numerics;
using MeshPortInterop = NativeInterop.MeshPortInterop;

namespace DalsaTec.Gaea.Engine.Services.Export;

/// <summary>
/// Generates and exports heightfield meshes from map values.
/// </summary>
public static class TerrainMeshExporter
{
    /// <summary>
    /// Holds one tile's sample range, scales and precomputed buffer sizes; every other method reads
    /// its layout from here, so the counts must stay in step with WriteMesh and WriteFaces.
    /// </summary>
    private sealed class TileGrid
    {
        private readonly Map _map;
        public readonly TerrainMeshOptions Options;
        public readonly int StartX;
        public readonly int EndX;
        public readonly int StartY;
        public readonly int EndY;
        public readonly int TileWidth;
        public readonly int TileHeight;
        public readonly int TileX;
        public readonly int TileY;
        public readonly int TilesPerAxis;
        public readonly int SourceSamplesX;
        public readonly int SourceSamplesY;
        public readonly float ScaleX;
        public readonly float ScaleY;
        public readonly float HeightScale;
        public readonly float OffsetX;
        public readonly float OffsetY;
        public readonly bool HasSkirt;
        public readonly int GridVertexCount;
        public readonly int SolidBaseVertexCount;
        public readonly int VertexCount;
        public readonly int IndexCount;
        public readonly int IndicesPerPrimitive;

        public TileGrid(
            Map map,
            TerrainMeshOptions options,
            int tileX,
            int tileY,
            int tilesPerAxis,
            bool useWorldScale)
        {
            ArgumentNullException.ThrowIfNull(map);
            ArgumentNullException.ThrowIfNull(options);

            // Central differences and per-tile faces need several samples per axis, so maps
            // smaller than 4x4 are rejected.
            if (map.Width < 4 || map.Height < 4)
            {
                throw new ArgumentException("Terrain mesh export requires a map with at least 4x4 vertices.", nameof(map));
            }

            // tileX and tileY must lie in 0..tilesPerAxis-1.
            if (tilesPerAxis < 1 ||
                tileX < 0 ||
                tileY < 0 ||
                tileX >= tilesPerAxis ||
                tileY >= tilesPerAxis)
            {
                throw new ArgumentOutOfRangeException(nameof(tilesPerAxis),
                    "Tile coordinates must be 1-based and lie inside the tile count.");
            }

            // Zero means "use the map's own width and height"; any other value resamples both axes
            // to that count and must be at least 4.
            if (options.SamplesPerSide != 0 && options.SamplesPerSide < 4)
            {
                throw new ArgumentOutOfRangeException(nameof(options.SamplesPerSide));
            }

            int sourceSamplesX = options.SamplesPerSide == 0 ? map.Width : options.SamplesPerSide;
            int sourceSamplesY = options.SamplesPerSide == 0 ? map.Height : options.SamplesPerSide;
            // With at least one source cell per tile, each tile spans at least one face: for 4
            // samples (3 cells) and 3 tiles the ranges are 0..1, 1..2 and 2..3. This also keeps
            // EndX - StartX nonzero for the tile-local UV division.
            if (tilesPerAxis > Math.Min(sourceSamplesX - 1, sourceSamplesY - 1))
            {
                throw new ArgumentException("The subgrid cannot provide every requested external tile at least one face.",
                    nameof(tilesPerAxis));
            }

            if (options.SkirtDepth < 0 || !float.IsFinite(options.SkirtDepth))
            {
                throw new ArgumentOutOfRangeException(nameof(options.SkirtDepth));
            }

            // A solid base drops its walls to BaseHeight, so it cannot be combined with a positive
            // skirt depth; one or the other may be set.
            if (options.SolidBase && options.SkirtDepth > 0)
            {
                throw new ArgumentException(
                    "A zero-thickness skirt would require child/parent edge sharing and cannot produce a conforming exterior.",
                    nameof(options));
            }

            if (!float.IsFinite(options.HeightOffset) || !float.IsFinite(options.BaseHeight))
            {
                throw new ArgumentException("Generated mesh offsets must be finite.", nameof(options));
            }

            // All three extents must be positive because they are used as divisors and scale
            // factors below, including TerrainSize.X in the normalised height scale.
            if (!float.IsFinite(options.TerrainSize.X) || options.TerrainSize.X <= 0 ||
                !float.IsFinite(options.TerrainSize.Y) || options.TerrainSize.Y <= 0 ||
                !float.IsFinite(options.TerrainSize.Z) || options.TerrainSize.Z <= 0)
            {
                throw new ArgumentException("Terrain dimensions must be finite and positive.", nameof(options));
            }

            // The external tile only feeds the texture coordinates (Global and Udim layouts), and
            // it is checked here even when ExternalTileMap is off.
            if (options.ExternalTilesPerAxis < 1 ||
                options.ExternalTileX < 0 ||
                options.ExternalTileY < 0 ||
                options.ExternalTileX >= options.ExternalTilesPerAxis ||
                options.ExternalTileY >= options.ExternalTilesPerAxis)
            {
                throw new ArgumentException("Tile coordinates must be 1-based and lie inside the tile count.", nameof(options));
            }

            if (!float.IsFinite(options.WorldOffset.X) || !float.IsFinite(options.WorldOffset.Y))
            {
                throw new ArgumentException("World offsets must be finite.", nameof(options));
            }

            // Topology, UVMode and VOrigin are compared against specific members later, so an
            // undefined value would silently fall into a default branch.
            if (!Enum.IsDefined(options.Topology) ||
                !Enum.IsDefined(options.UVMode) ||
                !Enum.IsDefined(options.VOrigin))
            {
                throw new ArgumentException("Terrain mesh options contain an invalid enum value.", nameof(options));
            }

            _map = map;
            Options = options;
            TileX = tileX;
            TileY = tileY;
            TilesPerAxis = tilesPerAxis;
            SourceSamplesX = sourceSamplesX;
            SourceSamplesY = sourceSamplesY;

            // Adjacent tiles share faces on the same array boundary. Flooring both endpoints
            // gives them identical subgrid coordinates.
            StartX = (int)((long)(sourceSamplesX - 1) * tileX / tilesPerAxis);
            // Example: 8 samples (7 cells) and 3 tiles give 7*1/3 = 2 and 7*2/3 = 4, so the tiles
            // cover 0..2, 2..4 and 4..7. Neighbours share their boundary column.
            EndX = (int)((long)(sourceSamplesX - 1) * (tileX + 1) / tilesPerAxis);
            StartY = (int)((long)(sourceSamplesY - 1) * tileY / tilesPerAxis);
            EndY = (int)((long)(sourceSamplesY - 1) * (tileY + 1) / tilesPerAxis);
            TileWidth = EndX - StartX + 1;
            TileHeight = EndY - StartY + 1;
            // World scale spans TerrainSize.X across the sample range; otherwise the mesh spans
            // 0..1 in X, so 11 samples give a step of 0.1.
            ScaleX = options.UseWorldScale
                ? options.TerrainSize.X / (sourceSamplesX - 1)
                : 1f / (sourceSamplesX - 1);
            ScaleY = options.UseWorldScale
                ? options.TerrainSize.Y / (sourceSamplesY - 1)
                : 1f / (sourceSamplesY - 1);
            // Without world scale, heights are divided by the X extent so they keep their
            // proportion to the unit-width mesh.
            HeightScale = options.UseWorldScale
                ? options.TerrainSize.Z
                : options.TerrainSize.Z / options.TerrainSize.X;
            // Centering subtracts half the full extent of the source grid, not of the tile, so
            // every tile of one map lands in the same frame.
            OffsetX = (options.CenterMesh ? -(sourceSamplesX - 1) * ScaleX * 0.5f : 0f) + options.WorldOffset.X;
            OffsetY = (options.CenterMesh ? -(sourceSamplesY - 1) * ScaleY * 0.5f : 0f) + options.WorldOffset.Y;
            HasSkirt = options.SolidBase || options.SkirtDepth > 0f;
            IndicesPerPrimitive = options.Topology == MeshTopology.Quads ? 4 : 3;

            // Counts the boundary cells of the tile. A 4x4 tile has 2*3 + 2*3 = 12, one skirt wall
            // face per boundary cell.
            long topGridPrimitives = 2L * (TileWidth - 1) + 2L * (TileHeight - 1);
            // Each side emits cellCount + 1 boundary samples, with a top and a bottom vertex each.
            // That is 2 * (12 + 4) = 32 vertices for a 4x4 tile.
            long skirtVertices = HasSkirt ? 2L * (topGridPrimitives + 4L) : 0L;
            GridVertexCount = checked(TileWidth * TileHeight);
            SolidBaseVertexCount = checked((int)(skirtVertices + (options.SolidBase ? 4L : 0L)));
            VertexCount = checked(GridVertexCount + SolidBaseVertexCount);
            // Faces are the grid cells, the skirt walls and one base quad. For a 4x4 tile with
            // skirt and base this is 9 + 12 + 1 = 22.
            long topFaces = (long)(TileWidth - 1) * (TileHeight - 1) +
                           (HasSkirt ? topGridPrimitives : 0L) +
                           (options.SolidBase ? 1L : 0L);
            // IndexCount counts primitives, not indices: quads keep 22, triangles double it to 44.
            // The index array length is this times IndicesPerPrimitive (132 for triangles).
            IndexCount = checked((int)(topFaces * (options.Topology == MeshTopology.Quads ? 1L : 2L)));
            checked
            {
                // Forces any overflow of the final index array length to throw here, before any
                // buffers are allocated.
                _ = IndexCount * IndicesPerPrimitive;
            }
        }

        /// <summary>
        /// Returns a raw map value when no resampling is needed; otherwise it bilinearly
        /// interpolates the four surrounding map samples.
        /// </summary>
        public float SampleHeight(int sampleX, int sampleY)
        {
            if (SourceSamplesX == _map.Width && SourceSamplesY == _map.Height)
            {
                return _map[sampleX, sampleY];
            }

            // Maps the resampled index linearly onto map coordinates. With a map width of 5 and 9
            // samples, sampleX 3 gives 3*4/8 = 1.5: x0 = 1, x1 = 2, fractionX = 0.5.
            double sourceX = (double)sampleX * (_map.Width - 1) / (SourceSamplesX - 1);
            double sourceY = (double)sampleY * (_map.Height - 1) / (SourceSamplesY - 1);
            int x0 = Math.Min((int)sourceX, _map.Width - 1);
            int y0 = Math.Min((int)sourceY, _map.Height - 1);
            // At the last sample sourceX equals Width - 1, so x1 is clamped to x0 and the fraction
            // is zero.
            int x1 = Math.Min(x0 + 1, _map.Width - 1);
            int y1 = Math.Min(y0 + 1, _map.Height - 1);
            float fractionX = (float)(sourceX - x0);
            float fractionY = (float)(sourceY - y0);
            float h00 = _map[x0, y0];
            float h10 = _map[x1, y0];
            float h01 = _map[x0, y1];
            float h11 = _map[x1, y1];
            return (h00 + (h10 - h00) * fractionX) * (1f - fractionY) + (h01 + (h11 - h01) * fractionX) * fractionY;
        }

        public Vector3 GetVertexPosition(int sampleX, int sampleY)
            => new(sampleX * ScaleX + OffsetX, sampleY * ScaleY + OffsetY, SampleHeight(sampleX, sampleY) * HeightScale + Options.HeightOffset);

        public Vector3 MakePosition(int sampleX, int sampleY, float height)
            => new(sampleX * ScaleX + OffsetX, sampleY * ScaleY + OffsetY, height);

        /// <summary>
        /// Takes central differences over the whole source grid rather than the tile, so vertices
        /// on a shared tile edge get the same normal in both tiles. At the grid border the
        /// difference is one-sided.
        /// </summary>
        public Vector3 GetNormal(int sampleX, int sampleY)
        {
            int left = Math.Max(0, sampleX - 1);
            int right = Math.Min(SourceSamplesX - 1, sampleX + 1);
            int down = Math.Max(0, sampleY - 1);
            int up = Math.Min(SourceSamplesY - 1, sampleY + 1);
            float slopeX = (SampleHeight(right, sampleY) - SampleHeight(left, sampleY)) * HeightScale / ((right - left) * ScaleX);
            float slopeY = (SampleHeight(sampleX, up) - SampleHeight(sampleX, down)) * HeightScale / ((up - down) * ScaleY);
            // For a surface z = h(x, y) the upward normal is (-dh/dx, -dh/dy, 1); Z is the up axis
            // throughout.
            return Vector3.Normalize(new Vector3(-slopeX, -slopeY, 1f));
        }

        public Vector2 GetUV(int sampleX, int sampleY)
        {
            if (Options.UVMode == TextureCoordinateMode.None)
            {
                return default;
            }

            TextureCoordinateMode mode = Options.UVMode;
            // Tile and Udim layouts stretch 0..1 over this tile alone; other modes use the
            // position in the whole source grid.
            bool tileLocal = mode == TextureCoordinateMode.Tile || mode == TextureCoordinateMode.Udim;
            float u = tileLocal
                ? (float)(sampleX - StartX) / (EndX - StartX)
                : (float)sampleX / (SourceSamplesX - 1);
            // V is flipped, so the StartY row gets v = 1 and the EndY row gets v = 0.
            float v = tileLocal
                ? 1f - (float)(sampleY - StartY) / (EndY - StartY)
                : 1f - (float)sampleY / (SourceSamplesY - 1);
            int tileX = Options.ExternalTileMap ? Options.ExternalTileX : TileX;
            int tileY = Options.ExternalTileMap ? Options.ExternalTileY : TileY;
            int tilesPerAxis = Options.ExternalTileMap ? Options.ExternalTilesPerAxis : TilesPerAxis;

            // Places the tile's 0..1 range into its slot of the external atlas, with row 0 at the
            // top. For 2 tiles, tileX 1 and u 0.5 give 0.75, and tileY 0 and v 0.5 give (1 + 0.5)
            // / 2 = 0.75.
            if (Options.ExternalTileMap && Options.UVMode == TextureCoordinateMode.Global)
            {
                u = (tileX + u) / tilesPerAxis;
                v = (tilesPerAxis - 1 - tileY + v) / tilesPerAxis;
            }

            if (Options.UVMode == TextureCoordinateMode.Udim)
            {
                // Moves the UVs by whole units to the tile's UDIM cell, ten cells per row. tileX 3
                // and tileY 2 of 4 give index 11, so u and v each gain 1.
                int udimIndex = checked(tileY * tilesPerAxis + tileX);
                u += udimIndex % 10;
                v += udimIndex / 10;
            }

            return new Vector2(u, v);
        }

        /// <summary>
        /// Row-major position inside this tile, the same order in which WriteMesh emits the grid
        /// vertices.
        /// </summary>
        public int GetGridIndex(int sampleX, int sampleY)
            => (sampleY - StartY) * TileWidth + (sampleX - StartX);
    }

    /// <summary>Generates an independent mesh value. Nothing is streamed or exported by this method.</summary>
    public static Mesh GenerateMesh(Map map, TerrainMeshOptions? options = null)
    {
        // Null options fall back to the default option set.
        options ??= new();
        // The whole map is treated as tile 0 of 1, so the tile range covers every sample.
        var grid = new TileGrid(map, options, 0, 0, 1, false);
        return GenerateMeshCore(grid);
    }

    /// <summary>Generates one shared tile from a larger map.</summary>
    public static Mesh GenerateTile(Map map, int tileX, int tileY, int tilesPerAxis, TerrainMeshOptions? options = null)
    {
        options ??= new();
        // Tile ranges share boundary samples, so neighbouring tiles built with the same options
        // meet without gaps.
        var grid = new TileGrid(map, options, tileX, tileY, tilesPerAxis, true);
        return GenerateMeshCore(grid);
    }

    public static void Export(Map map, string path, TerrainMeshOptions? options = null)
    {
        options ??= new();
        // Builds the same single-tile grid as GenerateMesh, then hands it to the shared export
        // path.
        var grid = new TileGrid(map, options, 0, 0, 1, false);
        ExportMeshCore(map, grid, path);
    }

    public static void ExportTile(Map map, int tileX, int tileY, int tilesPerAxis, string path, TerrainMeshOptions? options = null)
    {
        options ??= new();
        var grid = new TileGrid(map, options, tileX, tileY, tilesPerAxis, true);
        ExportMeshCore(map, grid, path);
    }

    /// <summary>
    /// Forwards to Export; the file format follows the extension of path, as in every export here.
    /// </summary>
    public static void ExportObj(Map map, string path, TerrainMeshOptions? options = null, string objectName = "Terrain")
        => Export(map, path, options);

    public static void ExportTileObj(Map map, int tileX, int tileY, int tilesPerAxis, string path, TerrainMeshOptions? options = null, string objectName = "Terrain")
        => ExportTile(map, tileX, tileY, tilesPerAxis, path, options);

    public static void ExportMeshObj(Mesh mesh, string path, string objectName = "Terrain")
        => ExportMesh(mesh, path);

    public static void ExportMesh(
        Mesh mesh,
        string path,
        Resolution resolution = default,
        UVOrigin uvOrigin = UVOrigin.BottomLeft,
        bool exportAsQuads = false)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        ValidatePath(path);

        // Only triangles and quads can be converted into the triangle faces the native library
        // accepts.
        bool isQuadSource = mesh.Topology == MeshTopology.Quads;
        if (!isQuadSource && mesh.Topology != MeshTopology.Triangles)
        {
            throw new ArgumentException("Mesh topology is not supported for export.", nameof(mesh));
        }

        int sourceVertexPerPrimitive = isQuadSource ? 4 : 3;
        if (mesh.Vertices is null || mesh.Indices is null ||
            mesh.Indices.Length % sourceVertexPerPrimitive != 0)
        {
            throw new ArgumentException(
                "Mesh topology and index count do not describe valid triangle or quad primitives.", nameof(mesh));
        }

        // A triangle mesh can still be written as quads when asked; a quad source is always
        // written as quads.
        bool exportQuadFaces = exportAsQuads || isQuadSource;
        ValidateExportPath(path, exportQuadFaces);

        // Quad output from triangles needs whole triangle pairs, so the index count must be a
        // multiple of 6.
        if (!isQuadSource && exportQuadFaces && mesh.Indices.Length % 6 != 0)
        {
            // Triangle sources exported as quads must consist of triangle pairs (6 indices each).
            throw new ArgumentException(
                "Quad+export requires mesh topology to be a valid quad grid (vertex indices aligned to 24-index cells).",
                nameof(mesh));
        }

        Vector2[]? textureCoordinates = mesh.TextureCoordinates;
        // An empty array counts as absent, which is how MeshBuffer marks disabled UVs or normals.
        bool hasTextureCoordinates = textureCoordinates is not null && textureCoordinates.Length > 0;
        Vector3[]? normals = mesh.Normals;
        bool hasNormals = normals is not null && normals.Length > 0;
        if (hasTextureCoordinates && textureCoordinates!.Length != mesh.Vertices.Length)
        {
            throw new ArgumentException("Mesh texture coordinates do not match Vertices.", nameof(mesh));
        }

        if (hasNormals && normals!.Length != mesh.Vertices.Length)
        {
            throw new ArgumentException("Mesh normals do not match Vertices.", nameof(mesh));
        }

        // Each quad becomes two triangles, so a quad source needs half as many face slots again as
        // it has indices.
        var faces = new MeshPortInterop.TriangleIndices[isQuadSource ? checked(mesh.Indices.Length / 4 * 2) : mesh.Indices.Length / 3];
        if (isQuadSource)
        {
            for (int i = 0, faceIndex = 0; i < mesh.Indices.Length; i += 4)
            {
                uint i0 = ReadIndex(i);
                uint i1 = ReadIndex(i + 1);
                uint i2 = ReadIndex(i + 2);
                uint i3 = ReadIndex(i + 3);
                // Splits along the i1–i3 diagonal. For quads written by Face this is the same
                // diagonal that the triangle topology uses.
                faces[faceIndex++] = new MeshPortInterop.TriangleIndices(i0, i1, i3);
                faces[faceIndex++] = new MeshPortInterop.TriangleIndices(i3, i1, i2);
            }
        }
        else
        {
            for (int i = 0, faceIndex = 0; i < mesh.Indices.Length; i += 3)
            {
                uint i0 = ReadIndex(i);
                uint i1 = ReadIndex(i + 1);
                uint i2 = ReadIndex(i + 2);

                // Checks each pair at its first triangle. Because the length is a multiple of 6,
                // reading i + 3 to i + 5 stays in range.
                if (exportQuadFaces && i % 6 == 0)
                {
                    // Each quad is a pair of triangles sharing the diagonal: (a, b, c) and (c, b, d).
                    uint i3 = ReadIndex(i + 3);
                    uint i4 = ReadIndex(i + 4);
                    uint i5 = ReadIndex(i + 5);
                    // The pair must share the edge i1–i2 in the order Face writes it, and its four
                    // corners must be distinct, or it cannot form one quad.
                    if (i3 != i2 || i4 != i1 ||
                        i0 == i1 || i0 == i2 || i0 == i5 || i1 == i2 || i1 == i5 || i2 == i5)
                    {
                        throw new ArgumentException(
                            "Mesh quad connectivity changes at a split boundary. Re-export as triangles or use a valid quad grid.",
                            nameof(mesh));
                    }
                }

                faces[faceIndex++] = new MeshPortInterop.TriangleIndices(i0, i1, i2);
            }
        }

        using MeshPortInterop.MeshHandle output = hasTextureCoordinates
            ? MeshPortInterop.TrianglesToMesh(mesh.Vertices, faces, mesh.TextureCoordinates!, resolution, hasNormals)
            : MeshPortInterop.TrianglesToMesh(mesh.Vertices, faces, resolution, hasNormals);

        // The native handle lives until the save returns and is then disposed; the quad flag and
        // UV origin are passed on unchanged.
        WriteExportedFile(path, filePath => MeshPortInterop.SaveMesh(
            filePath,
            output,
            1f,
            false,
            hasNormals,
            exportQuadFaces,
            hasTextureCoordinates,
            uvOrigin,
            default,
            default));

        // The unsigned compare rejects negative indices and indices at or past the vertex count in
        // one test.
        uint ReadIndex(int index)
        {
            int value = mesh.Indices[index];
            if ((uint)value >= (uint)mesh.Vertices.Length)
            {
                throw new ArgumentException("Mesh index refers to a vertex outside the vertex array.", nameof(Mesh.Indices));
            }

            return (uint)value;
        }
    }

    private static void ExportMeshCore(Map map, TileGrid grid, string path)
    {
        // The path is checked before the mesh is generated, so a bad extension fails before any
        // geometry is computed.
        ValidatePath(path);
        bool exportQuadFaces = grid.Options.Topology == MeshTopology.Quads;
        ValidateExportPath(path, exportQuadFaces);
        var mesh = GenerateMeshCore(grid);
        ExportMesh(mesh, path, map.Resolution, GetUVOrigin(grid.Options), exportQuadFaces);
    }

    private static void ValidateExportPath(string path, bool quadFormat)
    {
        string extension = Path.GetExtension(path);
        // Quad output is refused for .gltf and .glb targets; every other accepted extension may
        // take quads.
        if (quadFormat &&
            (extension.Equals(".gltf", StringComparison.OrdinalIgnoreCase) ||
             extension.Equals(".glb", StringComparison.OrdinalIgnoreCase)))
        {
            throw new NotSupportedException("Quad exports are supported only by the legacy quad-only APIs (ExportObj / ExportMeshObj / '.obj' or '.gltf').");
        }
    }

    internal static UVOrigin GetUVOrigin(TerrainMeshOptions options)
        => options.VOrigin == TextureVOrigin.TopLeft ? UVOrigin.TopLeft : UVOrigin.BottomLeft;

    private static void WriteExportedFile(string path, Func<string, bool> write)
    {
        string fullPath = Path.GetFullPath(path);
        // Creates missing parent folders so the native writer can open the target.
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);

        // A .gltf target is written straight to its final path, with no temporary file.
        if (Path.GetExtension(fullPath).Equals(".gltf", StringComparison.OrdinalIgnoreCase))
        {
            if (!write(fullPath))
            {
                throw new IOException("Failed to write mesh file: " + fullPath);
            }

            return;
        }

        string directory = Path.GetDirectoryName(fullPath)!;
        string name = Path.GetFileNameWithoutExtension(fullPath);
        string extension = Path.GetExtension(fullPath);
        // The temporary name sits in the target folder with a leading dot and a random suffix, and
        // it keeps the target's extension.
        string temporaryPath = Path.Combine(directory, $".{name}.{Guid.NewGuid():N}{extension}");
        try
        {
            if (!write(temporaryPath))
            {
                throw new IOException("Failed to write mesh file: " + fullPath);
            }

            // Moves over any existing file, so the target is replaced only after a write that
            // reported success.
            File.Move(temporaryPath, fullPath, true);
        }
        finally
        {
            // Runs after a failed write or a failed move, so no temporary file is left behind;
            // after a successful move the file is already gone.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    private static void ValidatePath(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // Accepted formats are gltf, fbx, obj, glb and usdz, compared case-insensitively.
        string extension = Path.GetExtension(path);
        if (!extension.Equals(".gltf", StringComparison.OrdinalIgnoreCase) &&
            !extension.Equals(".fbx", StringComparison.OrdinalIgnoreCase) &&
            !extension.Equals(".obj", StringComparison.OrdinalIgnoreCase) &&
            !extension.Equals(".glb", StringComparison.OrdinalIgnoreCase) &&
            !extension.Equals(".usdz", StringComparison.OrdinalIgnoreCase))
        {
            throw new NotSupportedException("Export format is not supported: " + extension);
        }
    }

    /// <summary>
    /// Returns the UDIM tile number of a tile in a grid of tilesPerAxis × tilesPerAxis tiles.
    /// </summary>
    public static int GetUdim(int tileX, int tileY, int tilesPerAxis)
    {
        // tileX and tileY must lie in 0..tilesPerAxis-1.
        if (tilesPerAxis < 1 || tileX < 0 || tileX >= tilesPerAxis || tileY < 0 || tileY >= tilesPerAxis)
        {
            throw new ArgumentOutOfRangeException(nameof(tileX), "Tile coordinates must be 1-based and inside the tile count.");
        }

        int index = checked(tileY * tilesPerAxis + tileX);
        // Equivalent to 1001 plus the row-major tile index. tileX 3 and tileY 2 of 4 give index
        // 11, so the tile number is 1001 + 1 + 10 = 1012.
        return checked(1001 + index % 10 + (index / 10) * 10);
    }

    private static Mesh GenerateMeshCore(TileGrid grid)
    {
        // Buffers are sized exactly from the grid's precomputed counts; any extra vertex or index
        // would overrun them.
        var builder = new MeshBuffer(grid);
        WriteMesh(grid, builder);
        // Faces are written after vertices, and their indices assume the vertex order WriteMesh
        // produced.
        WriteFaces(grid, builder);

        return new Mesh
        {
            Vertices = builder.Positions,
            TextureCoordinates = builder.TextureCoords,
            Normals = builder.Normals,
            Indices = builder.Indices,
            Topology = grid.Options.Topology
        };
    }

    private static void WriteMesh(
        TileGrid grid,
        IMeshBuilder writer,
        bool needsVertices = true,
        bool needsTextureCoordinates = true,
        bool needsTopNormals = true)
    {
        // Grid vertices come first, row by row, matching GetGridIndex.
        for (int sampleY = grid.StartY; sampleY <= grid.EndY; sampleY++)
        {
            for (int sampleX = grid.StartX; sampleX <= grid.EndX; sampleX++)
            {
                writer.Vertex(
                    needsVertices ? grid.GetVertexPosition(sampleX, sampleY) : default,
                    needsTextureCoordinates ? grid.GetUV(sampleX, sampleY) : default,
                    needsTopNormals && grid.Options.GenerateNormals ? grid.GetNormal(sampleX, sampleY) : default);
            }
        }

        if (!grid.HasSkirt)
        {
            return;
        }

        // Outward normals for the four sides, in the same order that BoundarySample walks them.
        Vector3[] sideNormals =
        [
            -Vector3.UnitY,
            Vector3.UnitX,
            Vector3.UnitY,
            -Vector3.UnitX
        ];

        for (int side = 0; side < sideNormals.Length; side++)
        {
            int vertexCountForSide = side % 2 == 0 ? grid.TileWidth - 1 : grid.TileHeight - 1;
            // Each side includes both of its end corners, so corners are duplicated and every wall
            // gets its own flat normal.
            for (int cell = 0; cell <= vertexCountForSide; cell++)
            {
                (int sampleX, int sampleY) = BoundarySample(grid, side, cell);
                // The top of the wall repeats the terrain position but carries the side normal;
                // the next vertex is its bottom partner.
                writer.Vertex(
                    needsVertices ? grid.GetVertexPosition(sampleX, sampleY) : default,
                    needsTextureCoordinates ? grid.GetUV(sampleX, sampleY) : default,
                    needsTopNormals && grid.Options.GenerateNormals ? sideNormals[side] : default);

                writer.Vertex(
                    needsVertices ? grid.MakePosition(sampleX, sampleY, BottomDepth(sampleX, sampleY)) : default,
                    needsTextureCoordinates ? grid.GetUV(sampleX, sampleY) : default,
                    needsTopNormals && grid.Options.GenerateNormals ? sideNormals[side] : default);
            }
        }

        if (!grid.Options.SolidBase)
        {
            return;
        }

        // Base corners go in the order (Start,Start), (Start,End), (End,End), (End,Start), which
        // WriteFaces joins as one quad.
        Vector3 bottomNormal = -Vector3.UnitZ;
        (int sampleX, int sampleY)[] corners =
        [
            (grid.StartX, grid.StartY),
            (grid.StartX, grid.EndY),
            (grid.EndX, grid.EndY),
            (grid.EndX, grid.StartY)
        ];

        foreach ((int sampleX, int sampleY) in corners)
        {
            writer.Vertex(
                needsVertices ? grid.MakePosition(sampleX, sampleY, grid.Options.BaseHeight) : default,
                needsTextureCoordinates ? grid.GetUV(sampleX, sampleY) : default,
                needsTopNormals && grid.Options.GenerateNormals ? bottomNormal : default);
        }

        // A solid base drops every wall to the flat BaseHeight; a skirt hangs SkirtDepth below
        // each edge vertex's terrain height.
        float BottomDepth(int x, int y)
            => grid.Options.SolidBase
                ? grid.Options.BaseHeight
                : grid.SampleHeight(x, y) * grid.HeightScale + grid.Options.HeightOffset - grid.Options.SkirtDepth;
    }

    /// <summary>
    /// Walks the border counterclockwise seen from +Z: StartY row going +X, EndX column going +Y,
    /// EndY row going -X, StartX column going -Y.
    /// </summary>
    private static (int sampleX, int sampleY) BoundarySample(TileGrid grid, int side, int cell)
        => side switch
        {
            0 => (grid.StartX + cell, grid.StartY),
            1 => (grid.EndX, grid.StartY + cell),
            2 => (grid.EndX - cell, grid.EndY),
            _ => (grid.StartX, grid.EndY - cell)
        };

    private static void WriteFaces(TileGrid grid, IMeshBuilder writer)
    {
        for (int sampleY = grid.StartY; sampleY < grid.EndY; sampleY++)
        {
            for (int sampleX = grid.StartX; sampleX < grid.EndX; sampleX++)
            {
                int first = grid.GetGridIndex(sampleX, sampleY);
                int next = first + 1;
                // Corners of the cell whose lower-left sample is (sampleX, sampleY); one row up in
                // the tile is TileWidth indices further.
                int nextRow = first + grid.TileWidth;
                int nextRowNext = nextRow + 1;
                Face(grid, writer, first, next, nextRowNext, nextRow);
            }
        }

        if (!grid.HasSkirt)
        {
            return;
        }

        // Skirt vertices start right after the grid, in top/bottom pairs for each boundary sample.
        int pairStart = grid.GridVertexCount;
        for (int side = 0; side < 4; side++)
        {
            int cellCount = side % 2 == 0 ? grid.TileWidth - 1 : grid.TileHeight - 1;
            for (int cell = 0; cell < cellCount; cell++)
            {
                int index = pairStart + 2 * cell;
                // The wall cell joins pair c (index, index + 1) and pair c + 1 (index + 2, index +
                // 3).
                Face(grid, writer, index, index + 1, index + 3, index + 2);
            }

            // Skips the cellCount + 1 pairs of this side, matching the vertices WriteMesh emitted
            // for it; after the loop pairStart points at the base corners.
            pairStart += 2 * (cellCount + 1);
        }

        if (grid.Options.SolidBase)
        {
            Face(grid, writer, pairStart, pairStart + 1, pairStart + 2, pairStart + 3);
        }
    }

    private static void Face(TileGrid grid, IMeshBuilder writer, int v0, int v1, int v2, int v3)
    {
        if (grid.Options.Topology == MeshTopology.Quads)
        {
            // Quads are written in the reverse of argument order, v0, v3, v2, v1, the order
            // ExportMesh later splits along its i1–i3 diagonal.
            writer.Face(v0, v3, v2, v1);
            return;
        }

        // First triangle: v0 -> v3 -> v1, second triangle v1 -> v3 -> v2
        writer.Face(v0, v3, v1, -1);
        writer.Face(v1, v3, v2, -1);
    }

    /// <summary>
    /// Fills fixed-size arrays in emission order and returns them without copying; the mesh uses
    /// these arrays directly.
    /// </summary>
    private sealed class MeshBuffer : IMeshBuilder
    {
        public readonly Vector3[] Positions;
        public readonly Vector2[] TextureCoords;
        public readonly Vector3[] Normals;
        public readonly int[] Indices;
        private int _vertexWriteIndex;
        private int _indexWriteIndex;

        public MeshBuffer(TileGrid grid)
        {
            Positions = new Vector3[grid.VertexCount];
            // Disabled UVs or normals become empty arrays, which both this builder and ExportMesh
            // read as absent.
            TextureCoords = grid.Options.UVMode == TextureCoordinateMode.None
                ? []
                : new Vector2[grid.VertexCount];
            Normals = grid.Options.GenerateNormals
                ? new Vector3[grid.VertexCount]
                : [];
            Indices = new int[checked(grid.IndexCount * grid.IndicesPerPrimitive)];
        }

        public void Vertex(Vector3 point, Vector2 uv, Vector3 normal)
        {
            Positions[_vertexWriteIndex] = point;
            // The vertex index still advances when UVs or normals are skipped, so positions keep
            // their order.
            if (TextureCoords.Length != 0)
            {
                TextureCoords[_vertexWriteIndex] = uv;
            }

            if (Normals.Length != 0)
            {
                Normals[_vertexWriteIndex] = normal;
            }

            _vertexWriteIndex++;
        }

        public void Face(int first, int second, int third, int fourth)
        {
            Indices[_indexWriteIndex++] = first;
            Indices[_indexWriteIndex++] = second;
            Indices[_indexWriteIndex++] = third;

            // A negative fourth index marks a triangle, so only three indices are stored.
            if (fourth >= 0)
            {
                Indices[_indexWriteIndex++] = fourth;
            }
        }
    }

    private interface IMeshBuilder
    {
        void Vertex(Vector3 position, Vector2 textureCoordinate, Vector3 normal);
        /// <summary>
        /// fourth is negative for triangles and a vertex index for quads.
        /// </summary>
        void Face(int first, int second, int third, int fourth);
    }
}
