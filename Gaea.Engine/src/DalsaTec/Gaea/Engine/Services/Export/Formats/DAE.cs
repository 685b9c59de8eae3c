/*
 * Registers the Collada file type for mesh export and passes every write unchanged to
 * MeshExporter.WriteMeshFiles.
 */
namespace DalsaTec.Gaea.Engine.Services.Export.Formats;

public sealed class DAE : FileFormat
{
    public override string Extension => ".dae";

    public override string Name => "Collada 3D";

    public override bool CanWriteMesh => true;

    public override void WriteMesh(string filename, Map map, Topology topology, MeshExportOptions options)
    {
        MeshExporter.WriteMeshFiles(filename, map, topology, options);
    }
}
