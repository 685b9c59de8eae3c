/*
 * Turns heightmaps into mesh files. It picks a scale from MeshScale, adds suffixes to LOD
 * filenames, runs a uniform-grid LOD loop through the native mesh port, and can pad the map by one
 * row and column or set its edges to 8. ExportLods changes the options object it receives, so the
 * caller sees the scaled TopLeft and the halved Vertices afterward.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Services.Export;
using DalsaTec.Gaea.Engine.Utilities;

static class MeshExporter
{
    #region SCALING
    public static float GetScale(MeshScale scale)
    {
        // Meter uses the terrain width as is, and Kilometer divides it by 1000, so width 8000
        // gives 8. Normalized and any unlisted value give 1.
        return scale switch
        {
            MeshScale.Normalized => 1,
            MeshScale.Meter => ProjectSession.Terrain.Width,
            MeshScale.Kilometer => ProjectSession.Terrain.Width / 1000.0f,
            _ => 1.0f
        };
    }

    public static float GetScaleForFile(string filename, MeshScale scale)
    {
        float result = GetScale(scale);
        // OBJ files get ten times the base scale, so Kilometer with width 8000 becomes 80. The
        // extension check ignores case.
        if (Path.GetExtension(filename).Equals(".obj", StringComparison.OrdinalIgnoreCase))
            result *= 10;
        return result;
    }
    #endregion

    #region PATH
    public static string AppendSuffix(string path, string end)
    {
        // Inserts end between name and extension, so maps/terrain.obj with _1 becomes
        // maps/terrain_1.obj. A null directory becomes empty so that Path.Combine gets a non-null
        // part.
        string directory = Path.GetDirectoryName(path);
        if (directory == null)
            directory = "";
        string filenameWithoutExtension = Path.GetFileNameWithoutExtension(path);
        string ext = Path.GetExtension(path);
        return Path.Combine(directory, filenameWithoutExtension + end + ext);
    }
    #endregion

    #region GENERIC MESH PROCESSING
    public static void ExportLods(string filename, Map map, Topology topology, MeshExportOptions options)
    {
        float scale = GetScaleForFile(filename, options.Scale);
        // TopLeft is scaled in place on the caller's options object.
        options.TopLeft *= scale;
        string suffix = string.Empty;
        for (int lod = 0; lod < options.LODCount; lod++)
        {
            // Each level starts from a fresh copy of the full map and is resized to the current
            // Vertices.
            Map lodMap = map.Copy();
            int vertices = options.Vertices;
            lodMap = Transformer.Resize(lodMap, GeneralExtensions.ToResolution(vertices), Transformer.ResizeMethod.LinearFast);
            if (options.PlusOne || options.CreateWalls)
            {
                Map previous = lodMap;
                lodMap = AddEdgeRows(lodMap, options.PlusOne, options.CreateWalls);
                // The resized map is disposed once its bordered copy replaces it.
                previous.Dispose();
            }
            var file = AppendSuffix(filename, suffix);
            NativeBindings.MeshPort.MeshHandle mesh = NativeBindings.MeshPort.HeightmapToMesh(lodMap, false, 0);
            try
            {
                BuildOrchestrator.RaiseNodeMessage(BuildOrchestrator.nodeUnderConstruction, file);
                NativeBindings.MeshPort.Save(file, mesh, scale, options.Centered, options.CreateNormals, topology == Topology.Triangular, options.CreateTextureCoordinates, options.UVOrigin, options.TopLeft, options.BottomRight);
                // With Vertices 1024 and 3 LODs, the levels use 1024, 512 and 256 and are saved as
                // the base name, _1 and _2.
                options.Vertices /= 2;
                suffix = $"_{lod + 1}";
            }
            finally
            {
                // The mesh and the level map are disposed whether or not Save throws.
                mesh?.Dispose();
                lodMap.Dispose();
            }
        }
    }

    internal static Map AddEdgeRows(Map map, bool plusOne, bool walls = false)
    {
        Map result;

        // With plusOne, a 512x512 map becomes 513x513. The new column 512 copies column 511, the
        // new row copies the row above it, and the corner copies sample [511,511].
        if (plusOne)
        {
            var r = map.Resolution;
            result = new Map(r + 1, 1);

            Parallel.For(0, r.Y, y =>
            {
                for (int x = 0; x < r.X; x++)
                {
                    result[x,y] = map[x,y];
                }
            });

            Parallel.For(0, r.Y, y => result[r.X, y] = result[r.X - 1, y]);
            Parallel.For(0, r.X, x => result[x, r.Y] = result[x, r.Y - 1]);

            result[r.X, r.Y] = result[r.X - 1, r.Y - 1];
        }
        else
            result = map.Copy();

        // A single loop over r.X writes all four edges, using the same index as the row for two
        // edges and as the column for the other two. This reaches every border sample when width
        // equals height.
        if (walls)
        {
            var r = result.Resolution;

            Parallel.For(0, r.X, y =>
            {
                result[0, y] = 8;
                result[r.X - 1, y] = 8;
                result[y, 0] = 8;
                result[y, r.X - 1] = 8;
            });
        }

        return result;
    }
    #endregion
}
