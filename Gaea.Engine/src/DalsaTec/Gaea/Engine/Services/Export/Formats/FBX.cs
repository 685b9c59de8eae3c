/*
 * Registers the FBX file type for mesh export and passes every write unchanged to
 * MeshExporter.WriteMeshFiles.
 */
namespace DalsaTec.Gaea.Engine.Services.Export.Formats;

public sealed class FBX : FileFormat
{
    public override string Extension => ".fbx";

    public override string Name => "Autodesk FBX";

    public override bool CanWriteMesh => true;

    public override void WriteMesh(string filename, Map map, Topology topology, MeshExportOptions options)
    {
        MeshExporter.WriteMeshFiles(filename, map, topology, options);
    }
}
