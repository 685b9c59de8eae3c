/*
 * Writes a point cloud as plain text with one point per line, replacing any existing file.
 */
using System.IO;
using System.Numerics;
using System.Text;

namespace DalsaTec.Gaea.Engine.Services.Export.Formats;

/// <summary>
/// Describes the XYZ (text) format.
/// </summary>
public sealed class XYZ : FileFormat
{
	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override bool CanWritePointCloud => true;

	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override string Extension => ".xyz";

	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override string Name => "XYZ";
	
	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override void WritePointCloud(string filename, Vector3[] points, MeshExportOptions options)
	{
		// Passing false overwrites rather than appends, and the 64 KB buffer cuts the number of
		// write calls for large clouds.
		using var sw = new StreamWriter(filename, false, Encoding.Default, 65536);
		
		for (var i = 0; i < points.Length; i++)
		{
			var pt = points[i];
			// Coordinates are separated by spaces and formatted with the invariant culture, so the
			// decimal separator is always a period.
			sw.WriteLine(System.FormattableString.Invariant($"{pt.X} {pt.Y} {pt.Z}"));
		}
	}
}
