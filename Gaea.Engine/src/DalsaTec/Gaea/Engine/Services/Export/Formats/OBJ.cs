namespace DalsaTec.Gaea.Engine.Services.Export.Formats;

/// <summary>
/// Describes the OBJ format.
/// </summary>
public sealed class OBJ : FileFormat
{
	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override bool CanWriteMesh => true;

	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override string Extension => ".obj";

	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override string Name => "OBJ";
	
	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override void WriteMesh(string filename, Map map, Topology topology, MeshExportOptions options)
		=> MeshExporter.WriteMeshFiles(filename, map, topology, options);
}
