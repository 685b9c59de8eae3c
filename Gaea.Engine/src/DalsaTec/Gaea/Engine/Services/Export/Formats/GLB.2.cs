/*
 * Exports meshes only: WriteMesh forwards every argument to MeshExporter.ExportLods, and the
 * remaining operations throw NotSupportedException from the base.
 */
namespace DalsaTec.Gaea.Engine.Services.Export.Formats;

public sealed class GLB : FileFormat
{
    public override string Extension => ".glb";

    public override string Name => "GL Binary";

    public override bool CanWriteMesh => true;

    public override void WriteMesh(string filename, Map map, Topology topology, MeshExportOptions options)
        => MeshExporter.ExportLods(filename, map, topology, options);

}
