/*
 * Writes a heightfield map as OBJ meshes, one file per level of detail. Adaptive topology builds a
 * single SophiaOld instance from the height array, computes its errors once, and reuses it for
 * every level. Every other topology goes to MeshExporter.ExportLods.
 */
using System;

namespace DalsaTec.Gaea.Engine.Services.Export.Formats;

public sealed class OBJ : FileFormat
{
    #region FILE INFO
    public override string Extension { get { return ".obj"; } }
    public override string Name { get { return "Wavefront Object"; } }
    #endregion

    /// <summary>
    /// If active, the file can be written.
    /// </summary>
    public override bool CanWriteMesh
    {
        get { return true; }
    }

    /// <summary>
    /// Write a mesh file.
    /// </summary>
    /// <param name="filename">The file to write.</param>
    /// <param name="map">The map data to write.</param>
    /// <param name="options">Export options.</param>
    public override void WriteMesh(string filename, Map map, Topology topology, MeshExportOptions options)
    {
        if (topology == Topology.Adaptive)
        {
            // The budget is Vertices squared, capped at the map's sample count, then halved once
            // per LOD. For example, Vertices 1024 on a 1024x1024 map with 3 LODs gives 1,048,576,
            // halved to 131,072.
            int verts = Math.Min(GeneralExtensions.Square(options.Vertices), map.Resolution.Area);
            for (int i = 0; i < options.LODCount; i++)
                verts /= 2;

            float[] heightData = map.ToArray();
            var sophia = new SophiaOld(ref heightData, verts);
            sophia.CalculateErrors();
            sophia.TargetPolycount = verts;

            // Files go from coarsest suffix to base, and the target doubles after each save: _2,
            // _1 and the unsuffixed file get 131,072, 262,144 and 524,288.
            for (int i = options.LODCount - 1; i >= 0; i--)
            {
                string suffix = i == 0 ? "" : $"_{i}";
                string newFile = MeshExporter.AppendSuffix(filename, suffix);
                sophia.ProcessMesh();
                sophia.SaveMesh(newFile, options.Scale, options.Centered, options.CreateNormals, options.CreateTextureCoordinates, options.UVOrigin, options.TopLeft, options.BottomRight);
                sophia.TargetPolycount *= 2;
                ProgressTracker.Advance(1);
            }
        }
        else
            MeshExporter.ExportLods(filename, map, topology, options);
    }
}
