namespace DalsaTec.Gaea.Engine.Services.Export.Formats;

/// <summary>
/// Describes the basic GLTF format.
/// </summary>
public sealed class GLTF : FileFormat
{
	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override bool CanWriteMesh => true;

	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override string Extension => ".gltf";

	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override string Name => "GLTF";
	
	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override void WriteMesh(string filename, Map map, Topology topology, MeshExportOptions options)
		=> MeshExporter.ExportLods(filename, map, topology, options);
}
