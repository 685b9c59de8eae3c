/*
 * Turns a heightmap into a simplified terrain mesh for one tile of a square tile grid and writes
 * it out, or does this for every tile while checking the seams between them. GenerateTile checks
 * its inputs and splits the map's cells into tile ranges. It resamples the tile onto a grid whose
 * side is a power of two plus one, then gives that grid to Sophia with a normal callback that
 * reads the full map, and checks that the result is a quad mesh. ExportGrid walks the tiles row by
 * row and keeps only the boundary vertices of each tile's left and upper neighbours.
 * ValidateSharedEdge and BuildEdge compare those vertices after sorting them along the edge.
 */
using System.Numerics;

namespace DalsaTec.Gaea.Engine.Services.Export;

/// <summary>Exports adaptive terrain meshes as single tiles or as complete tile grids.</summary>
public static class AdaptiveTerrainExporter
{
    /// <summary>Exports one adaptive terrain tile mesh to the requested file format.</summary>
    /// <param name="source">Raw source heightmap.</param>
    /// <param name="filename">Destination mesh path.</param>
    /// <param name="options">Mesh coordinate and material options.</param>
    /// <param name="targetVertexCount">Target vertex count of the simplified mesh.</param>
    /// <param name="tileX">Zero-based X tile coordinate.</param>
    /// <param name="tileY">Zero-based Y tile coordinate.</param>
    /// <param name="tilesPerAxis">Number of logical tiles along each axis.</param>
    /// <param name="maxSamplesPerSide">Upper bound of samples per tile side; zero derives it from the source size.</param>
    public static void Export(Map source, string filename, TerrainMeshOptions options, int targetVertexCount,
        int tileX = 0, int tileY = 0, int tilesPerAxis = 1, int maxSamplesPerSide = 0)
    {
        // All validation and tile geometry happen in GenerateTile; this method only adds the
        // write, passing the map's Resolution.
        Mesh mesh = GenerateTile(source, options, targetVertexCount, tileX, tileY, tilesPerAxis,
            maxSamplesPerSide);
        TerrainMeshExporter.ExportMesh(mesh, filename, source.Resolution);
    }

    /// <summary>Compatibility wrapper for Runtime's existing OBJ contract.</summary>
    public static void ExportObj(Map source, string filename, TerrainMeshOptions options, int targetVertexCount,
        int tileX = 0, int tileY = 0, int tilesPerAxis = 1, int maxSamplesPerSide = 0)
    {
        // Forwards every argument unchanged to Export; nothing OBJ-specific happens here.
        Export(source, filename, options, targetVertexCount, tileX, tileY, tilesPerAxis,
            maxSamplesPerSide);
    }

    /// <summary>
    /// Generates the simplified mesh of a selected tile. When the terrain is split into several
    /// tiles, the tile boundary is constrained so that neighboring tiles share their edge vertices.
    /// </summary>
    public static Mesh GenerateTile(Map source, TerrainMeshOptions options, int targetVertexCount,
        int tileX = 0, int tileY = 0, int tilesPerAxis = 1, int maxSamplesPerSide = 0)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(options);
        if (source.Width < 2 || source.Height < 2)
        {
            throw new ArgumentException("Source map must be at least 3×3.", nameof(source));
        }

        if (targetVertexCount < 2)
        {
            throw new ArgumentOutOfRangeException(nameof(targetVertexCount));
        }

        // Each tile must span at least one source cell on both axes, so tilesPerAxis is capped by
        // the smaller cell count. Tile coordinates outside the grid are also reported under
        // tilesPerAxis's name.
        if (tilesPerAxis < 1 || tilesPerAxis > Math.Min(source.Width - 1, source.Height - 1) ||
            tileX < 0 || tileX >= tilesPerAxis || tileY < 0 || tileY >= tilesPerAxis)
        {
            throw new ArgumentOutOfRangeException(nameof(tilesPerAxis));
        }

        // A zero value picks one plus a power of two that reaches the larger cell count, with the
        // doubling stopped at a fixed bound. For example, a 9×5 map has 8 cells on its longer
        // side, so samples doubles 1→2→4→8 and the result is 9.
        if (maxSamplesPerSide == 0)
        {
            int interiorCells = Math.Max(source.Width - 1, source.Height - 1);
            int samples = 1;
            while (samples < interiorCells && samples < 77)
            {
                samples *= 2;
            }

            maxSamplesPerSide = samples + 1;
        }

        // This range check applies to explicit and derived values alike.
        if (maxSamplesPerSide < 4 || maxSamplesPerSide > 148)
        {
            throw new ArgumentOutOfRangeException(nameof(maxSamplesPerSide));
        }

        if (!float.IsFinite(options.TerrainSize.X) || options.TerrainSize.X <= 0 ||
            !float.IsFinite(options.TerrainSize.Y) || options.TerrainSize.Y <= 0 ||
            !float.IsFinite(options.TerrainSize.Z) || options.TerrainSize.Z <= 0)
        {
            throw new ArgumentException("Terrain export options must be finite and positive.",
                nameof(options));
        }

        // Skirt depth must be non-negative, and a skirt and a solid base cannot both be requested.
        if (!float.IsFinite(options.WorldOffset.X) || !float.IsFinite(options.WorldOffset.Y) ||
            !float.IsFinite(options.HeightOffset) || !float.IsFinite(options.BaseHeight) ||
            !float.IsFinite(options.SkirtDepth) || options.SkirtDepth < 0 ||
            (options.SolidBase && options.SkirtDepth > 0))
        {
            throw new ArgumentException("Terrain export offsets and skirt settings are invalid.",
                nameof(options));
        }

        // Only Grid is accepted, so the Adaptive default of TerrainMeshOptions is rejected here.
        if (options.Topology != MeshTopology.Grid)
        {
            throw new NotSupportedException(
                "Runtime mesh export is limited to the adaptive split topology.");
        }

        int sourceMaxX = source.Width - 1;
        int sourceMaxY = source.Height - 1;
        // Tile bounds come from integer division of the cell count, computed in long to avoid
        // overflow. A tile's end uses the same formula as the next tile's start, so neighbours
        // meet on the same source column. For example, 10 cells in 3 tiles give the ranges 0–3,
        // 3–6 and 6–10.
        int fixedStartX = (int)((long)tileX * sourceMaxX / tilesPerAxis);
        int fixedEndX = (int)((long)(tileX + 1) * sourceMaxX / tilesPerAxis);
        int fixedStartY = (int)((long)tileY * sourceMaxY / tilesPerAxis);
        int fixedEndY = (int)((long)(tileY + 1) * sourceMaxY / tilesPerAxis);
        // Size of the widest tile on either axis, as a rounded-up division: 10 cells over 3 tiles
        // gives 4.
        int fixedCells = Math.Max((sourceMaxX + tilesPerAxis - 1) / tilesPerAxis,
            (sourceMaxY + tilesPerAxis - 1) / tilesPerAxis);
        // Doubles to the first power of two not below fixedCells, but stops once the value exceeds
        // (maxSamplesPerSide − 1) / 2, so it never exceeds maxSamplesPerSide − 1. For example,
        // fixedCells 4 with maxSamplesPerSide 9 goes 1, 2, 4 and yields 5 samples; fixedCells 100
        // with maxSamplesPerSide 33 stops at 32 and yields 33.
        int velocityCells = 1;
        while (velocityCells < fixedCells &&
               velocityCells <= (maxSamplesPerSide - 1) / 2)
        {
            velocityCells *= 2;
        }

        int samplesPerSide = velocityCells + 1;
        // The squared sample count is compared with Sophia.MaxPossibleTriangles and rejected if it
        // is larger.
        if ((long)samplesPerSide * samplesPerSide > Sophia.MaxPossibleTriangles)
        {
            throw new ArgumentOutOfRangeException(nameof(maxSamplesPerSide),
                "The sample grid exceeds the simplifier's capacity.");
        }

        // With world scale, a cell is TerrainSize divided by the cell count. Otherwise the whole
        // map spans 0–1 horizontally, and heights scale by Z/X so proportions match that unit
        // width.
        float cellWidth = options.UseWorldScale
            ? options.TerrainSize.X / sourceMaxX
            : 1f / sourceMaxX;
        float cellDepth = options.UseWorldScale
            ? options.TerrainSize.Y / sourceMaxY
            : 1f / sourceMaxY;
        float heightScale = options.UseWorldScale
            ? options.TerrainSize.Z
            : options.TerrainSize.Z / options.TerrainSize.X;
        // Row-major grid indexed y * samplesPerSide + x, and checked guards the multiplication.
        // Samples are evenly spaced from the tile's start to its end, so the first and last land
        // exactly on the shared boundary columns; for example, range 0–3 with 4 cells samples X at
        // 0, 0.75, 1.5, 2.25 and 3.
        float[] heights = new float[checked(samplesPerSide * samplesPerSide)];
        for (int y = 0; y < samplesPerSide; y++)
        {
            float sourceY = fixedStartY + (float)((double)(fixedEndY - fixedStartY) * y / velocityCells);
            for (int x = 0; x < samplesPerSide; x++)
            {
                float sourceX = fixedStartX + (float)((double)(fixedEndX - fixedStartX) * x / velocityCells);
                heights[y * samplesPerSide + x] = SampleHeight(source, sourceX, sourceY);
            }
        }

        // The tile is described in units already scaled above, so UseWorldScale is forced on.
        // Centering is applied here by subtracting half of the whole map from the offset, and
        // CenterMesh is off so the tile is not recentred on its own. Caller-supplied external tile
        // data wins; otherwise a multi-tile grid records this tile's position.
        TerrainMeshOptions tileOptions = new()
        {
            Topology = MeshTopology.Grid,
            TerrainSize = new Vector3((fixedEndX - fixedStartX) * cellWidth,
                (fixedEndY - fixedStartY) * cellDepth, heightScale),
            UseWorldScale = true,
            CenterMesh = false,
            WorldOffset = options.WorldOffset + new Vector2(
                fixedStartX * cellWidth - (options.CenterMesh
                    ? (source.Width - 1) * cellWidth * 0.5f
                    : 0f),
                fixedStartY * cellDepth - (options.CenterMesh
                    ? (source.Height - 1) * cellDepth * 0.5f
                    : 0f)),
            ExternalTileMap = options.ExternalTileMap || tilesPerAxis > 1,
            ExternalTileX = options.ExternalTileMap ? options.ExternalTileX : tileX,
            ExternalTileY = options.ExternalTileMap ? options.ExternalTileY : tileY,
            ExternalTilesPerAxis = options.ExternalTileMap
                ? options.ExternalTilesPerAxis : tilesPerAxis,
            UVMode = options.UVMode,
            FlipV = options.FlipV,
            VOrigin = options.VOrigin,
            UpAxis = options.UpAxis,
            HeightOffset = options.HeightOffset,
            GenerateNormals = options.GenerateNormals,
            SkirtDepth = options.SkirtDepth,
            SolidBase = options.SolidBase,
            BaseHeight = options.BaseHeight
        };
        // Normal callback for the simplifier: it maps a local sample to source coordinates and
        // takes central differences one source cell to each side on the full map. A boundary
        // sample therefore maps to the same source point in both neighbouring tiles and gets the
        // same normal. At the map border the span shrinks to one cell; for example, sourceX 0 uses
        // columns 0 and 1.
        Vector3 Normal(int localX, int localY)
        {
            float sourceX = fixedStartX +
                (float)((double)(fixedEndX - fixedStartX) * localX / velocityCells);
            float sourceY = fixedStartY +
                (float)((double)(fixedEndY - fixedStartY) * localY / velocityCells);
            float leftX = Math.Max(0, sourceX - 1);
            float rightX = Math.Min(source.Width - 1, sourceX + 1);
            float topY = Math.Max(0, sourceY - 1);
            float bottomY = Math.Min(source.Height - 1, sourceY + 1);
            float slopeX = (SampleHeight(source, rightX, sourceY) -
                SampleHeight(source, leftX, sourceY)) * heightScale / ((rightX - leftX) * cellWidth);
            float slopeY = (SampleHeight(source, sourceX, bottomY) -
                SampleHeight(source, sourceX, topY)) * heightScale
                    / ((bottomY - topY) * cellDepth);
            // A surface z = h(x, y) has the normal (−∂h/∂x, −∂h/∂y, 1) before normalizing.
            Vector3 normal = new(-slopeX, -slopeY, 1);
            // With Y up, the vertical component moves to Y and the source Y slope moves to Z with
            // its sign flipped.
            if (options.UpAxis == TerrainUpAxis.Y)
            {
                normal = new Vector3(normal.X, normal.Z, -normal.Y);
            }

            return Vector3.Normalize(normal);
        }

        // heights is passed by ref, and the boundary is constrained only when the tile has
        // neighbours. The calls below run in this order: error calculation, simplification, then
        // mesh creation with tileOptions.
        Sophia sophia = new(ref heights, targetVertexCount)
        {
            ConstrainBoundary = tilesPerAxis > 1,
            ExternalNormal = Normal
        };
        sophia.CalculateErrors();
        sophia.ProcessMesh();
        Mesh mesh = sophia.CreateTerrainMesh(tileOptions);
        // Rejects any result that is not Grid or whose index count is not a multiple of four.
        if (mesh.Topology != MeshTopology.Grid || mesh.Indices.Length % 4 != 0)
        {
            throw new InvalidOperationException(
                "Split topology did not produce a boundary-compatible quad mesh.");
        }

        return mesh;
    }

    /// <summary>
    /// Exports a complete tile grid row by row. Each tile is validated against the edges of its
    /// already exported left and upper neighbors; only those boundary vertices are kept in memory.
    /// </summary>
    public static void ExportGrid(Map source, Func<int, int, string> filename,
        TerrainMeshOptions options, int targetVertexCount, int tilesPerAxis,
        int maxSamplesPerSide = 0, float seamTolerance = 1e-4f)
    {
        ArgumentNullException.ThrowIfNull(filename);
        ArgumentNullException.ThrowIfNull(options);
        if (tilesPerAxis < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(tilesPerAxis));
        }

        // previousRow[cx] holds the edge that the tile above column cx shares with the next row.
        // previous holds the right edge of the tile just to the left and is reset at the start of
        // each row.
        Mesh?[] previousRow = new Mesh?[tilesPerAxis];
        for (int cy = 0; cy < tilesPerAxis; cy++)
        {
            Mesh? previous = null;
            for (int cx = 0; cx < tilesPerAxis; cx++)
            {
                Mesh mesh = GenerateTile(source, options, targetVertexCount, cx, cy, tilesPerAxis,
                    maxSamplesPerSide);
                // The first tile of a row has no left neighbour and the first row has no upper
                // neighbour, so the matching check is skipped.
                if (previous != null)
                {
                    ValidateSharedEdge(previous, mesh, alongX: true, options.UpAxis, seamTolerance);
                }
                if (previousRow[cx] != null)
                {
                    ValidateSharedEdge(previousRow[cx]!, mesh, alongX: false, options.UpAxis,
                        seamTolerance);
                }

                // Validation comes before writing, so a seam mismatch throws before this tile's
                // file exists, while earlier tiles stay written.
                string path = filename(cx, cy);
                TerrainMeshExporter.ExportMesh(mesh, path, source.Resolution);
                // Only edge vertices are kept, so each remembered tile costs one boundary instead
                // of a full mesh.
                previous = WithoutIndices(mesh, alongX: true, options.UpAxis, seamTolerance);
                previousRow[cx] = WithoutIndices(mesh, alongX: false, options.UpAxis, seamTolerance);
            }
        }
    }

    /// <summary>
    /// Reduces a mesh to the vertices on the edge the next tile will touch: maximum X for alongX,
    /// otherwise maximum Y with Z up or minimum Z with Y up. This matches the side
    /// ValidateSharedEdge reads from its first mesh. Because only those vertices remain, that
    /// method's min or max over the reduced mesh finds the same edge again.
    /// </summary>
    private static Mesh WithoutIndices(Mesh mesh, bool alongX, TerrainUpAxis upAxis,
        float tolerance)
    {
        int coordinateIndex = alongX ? 0 : upAxis == TerrainUpAxis.Y ? 2 : 1;
        float extreme = !alongX && upAxis == TerrainUpAxis.Y
            ? mesh.Vertices.Min(v => Value(v, coordinateIndex))
            : mesh.Vertices.Max(v => Value(v, coordinateIndex));
        List<Vector3> edge = BuildEdge(mesh, coordinateIndex, extreme, upAxis, tolerance);
        return new Mesh
        {
            Vertices = edge.ToArray(),
            Indices = [],
            Normals = [],
            TextureCoordinates = [],
            Topology = MeshTopology.Grid
        };
    }

    /// <summary>
    /// Validates that exactly two meshes have identical vertex positions on their explicit
    /// mesh-space edge. The caller must name across which source axis they are adjacent.
    /// </summary>
    public static void ValidateSharedEdge(Mesh a, Mesh b, bool alongX, float tolerance = 1e-4f)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        if (tolerance <= 0 || !float.IsFinite(tolerance))
        {
            throw new ArgumentOutOfRangeException(nameof(tolerance));
        }

        // Uses the Z-up axis layout.
        ValidateSharedEdge(a, b, alongX, TerrainUpAxis.Z, tolerance);
    }

    /// <summary>Validates a shared edge using the mesh's actual vertical coordinate axis.</summary>
    public static void ValidateSharedEdge(Mesh a, Mesh b, bool alongX,
        TerrainUpAxis upAxis, float tolerance = 1e-4f)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        if (tolerance <= 0 || !float.IsFinite(tolerance))
        {
            throw new ArgumentOutOfRangeException(nameof(tolerance));
        }

        // alongX compares X edges; otherwise the across-row axis is Y with Z up and Z with Y up.
        int coordinateIndex = alongX ? 0 : upAxis == TerrainUpAxis.Y ? 2 : 1;
        // a is the earlier tile, so its far edge is the axis maximum and b's near edge is the
        // minimum; with Y up across rows, the direction is reversed. If the two values differ by
        // more than tolerance, the meshes are not neighbours.
        float aEdge = !alongX && upAxis == TerrainUpAxis.Y
            ? a.Vertices.Min(v => Value(v, coordinateIndex))
            : a.Vertices.Max(v => Value(v, coordinateIndex));
        float bEdge = !alongX && upAxis == TerrainUpAxis.Y
            ? b.Vertices.Max(v => Value(v, coordinateIndex))
            : b.Vertices.Min(v => Value(v, coordinateIndex));
        if (Math.Abs(aEdge - bEdge) > tolerance)
        {
            throw new InvalidOperationException("The supplied mesh pair is not adjacent.");
        }

        // Both edges are sorted along the boundary and deduplicated. Equal counts and pointwise
        // distances within tolerance therefore mean matching seam vertices, heights included.
        List<Vector3> ae = BuildEdge(a, coordinateIndex, aEdge, upAxis, tolerance);
        List<Vector3> be = BuildEdge(b, coordinateIndex, bEdge, upAxis, tolerance);
        if (ae.Count != be.Count)
        {
            throw new InvalidOperationException(
                $"Shared edge has {ae.Count} vertices in one tile and {be.Count} in the other.");
        }

        for (int i = 0; i < ae.Count; i++)
        {
            if (Vector3.Distance(ae[i], be[i]) > tolerance)
            {
                throw new InvalidOperationException($"Shared edge differs at boundary index {i}.");
            }
        }
    }

    private static List<Vector3> BuildEdge(Mesh mesh, int coordinateIndex, float targetValue,
        TerrainUpAxis upAxis, float tolerance)
    {
        // The along-edge axis is the other horizontal axis: Y or Z for an X edge, depending on the
        // up axis, and X otherwise.
        int alongIndex = coordinateIndex == 0
            ? upAxis == TerrainUpAxis.Y ? 2 : 1
            : 0;
        float Along(Vector3 v) => alongIndex switch
        {
            0 => v.X,
            1 => v.Y,
            _ => v.Z
        };
        List<Vector3> result = new();
        foreach (Vector3 vertex in mesh.Vertices)
        {
            // Every vertex within tolerance of the edge value counts, whatever its height.
            if (Math.Abs(Value(vertex, coordinateIndex) - targetValue) <= tolerance)
            {
                result.Add(vertex);
            }
        }

        // Sorts along the edge; at equal positions, the higher vertex comes first.
        result.Sort((a, b) =>
        {
            int comparison = Along(a).CompareTo(Along(b));
            if (comparison != 0)
            {
                return comparison;
            }

            float upA = upAxis == TerrainUpAxis.Y ? a.Y : a.Z;
            float upB = upAxis == TerrainUpAxis.Y ? b.Y : b.Z;
            return upB.CompareTo(upA);
        });
        // Keeps the first, and so the highest, vertex at each position and drops any within
        // tolerance of the last one kept. For example, (along, height) pairs (0,3), (0,−1),
        // (0.5,2) yield (0,3), (0.5,2).
        List<Vector3> unique = new(result.Count);
        foreach (Vector3 vertex in result)
        {
            if (unique.Count == 0 || Math.Abs(Along(vertex) - Along(unique[^1])) > tolerance)
            {
                unique.Add(vertex);
            }
        }

        return unique;
    }

    private static float Value(Vector3 vertex, int index) => index switch
    {
        0 => vertex.X,
        1 => vertex.Y,
        _ => vertex.Z
    };

    /// <summary>
    /// Bilinear interpolation after clamping to the map. At the last column, right equals left and
    /// fx is 0, so nothing is read past the edge. For example, x = 2.25 blends columns 2 and 3 with
    /// weights 0.75 and 0.25.
    /// </summary>
    private static float SampleHeight(Map source, float x, float y)
    {
        x = Math.Clamp(x, 0, source.Width - 1);
        y = Math.Clamp(y, 0, source.Height - 1);
        int left = (int)x;
        int top = (int)y;
        int right = Math.Min(left + 1, source.Width - 1);
        int bottom = Math.Min(top + 1, source.Height - 1);
        float fx = x - left;
        float fy = y - top;

        return (source[left, top] * (1 - fx) + source[right, top] * fx) * (1 - fy) +
            (source[left, bottom] * (1 - fx) + source[right, bottom] * fx) * fy;
    }
}
