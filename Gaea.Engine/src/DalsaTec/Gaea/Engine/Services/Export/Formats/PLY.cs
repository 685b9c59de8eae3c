/*
 * Writes point clouds as PLY by resolving the horizontal scale from the export options and handing
 * points, scale, centering, bounds and the BinaryFormat setting to the native mesh library.
 */
using System.Numerics;

namespace DalsaTec.Gaea.Engine.Services.Export.Formats;

/// <summary>
/// Describes the PLY format.
/// </summary>
public sealed class PLY : FileFormat
{
	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override bool CanWritePointCloud => true;

	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override string Extension => ".ply";

	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override string Name => "PLY";
	
	/// <summary>
	/// Gets or sets a value that specifies if binary format should be used to write the PLY file. 
	/// The default is false. When this value is true, all point and color data is written in binary
	/// format; otherwise points are exported as per-line ASCII X, Y, Z and color values.
	/// </summary>
	public bool BinaryFormat { get; set; }
	
	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override void WritePointCloud(string filename, Vector3[] points, MeshExportOptions options)
	{
		// Normalized gives 1, Meter gives the terrain width, and Kilometer gives that width times
		// 0.001.
		var xyScale = MeshExporter.ToScaleFactor(options.Scale);
		
		// The target filename is reported for the node currently building before the native save
		// starts.
		BuildOrchestrator.RaiseNodeMessage(BuildOrchestrator.CurrentNode, filename);
		
		NativeInterop.MeshPortInterop.SavePointCloud(filename, points, xyScale, options.Centered, BinaryFormat, options.TopLeft, options.BottomRight);
	}
}
