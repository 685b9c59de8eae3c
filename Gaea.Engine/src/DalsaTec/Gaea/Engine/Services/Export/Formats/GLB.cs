namespace DalsaTec.Gaea.Engine.Services.Export.Formats;

/// <summary>
/// Describes the GLB format.
/// </summary>
public sealed class GLB : FileFormat
{
	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override bool CanWriteMesh => true;

	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override string Extension => ".glb";

	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override string Name => "GLB";
	
	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override void WriteMesh(string filename, Map map, Topology topology, MeshExportOptions options)
		=> MeshExporter.ExportLods(filename, map, topology, options);
}
