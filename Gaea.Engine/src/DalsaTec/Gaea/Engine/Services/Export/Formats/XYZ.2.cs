using System.IO;
using System.Numerics;
using DalsaTec.Gaea.Engine.Services.Export;

namespace DalsaTec.Gaea.Engine.Services.Export.Formats;

public sealed class XYZ : FileFormat
{
    #region FILE INFO
    public override string Extension { get { return ".xyz"; } }
    public override string Name { get { return "XYZ"; } }
    #endregion

    /// <summary>
    /// If active, the file can be written.
    /// </summary>
    public override bool CanWritePointCloud
    {
        get { return true; }
    }

    /// <summary>
    /// Write a XYZ file.
    /// </summary>
    /// <param name="filename">The file to write.</param>
    /// <param name="points">The points to write.</param>
    /// <param name="options">Export options.</param>
    public override void WritePointCloud(string filename, Vector3[] points, MeshExportOptions options)
    {
        // Existing files are overwritten. The text uses the process's default encoding and a 64 KB
        // buffer.
        using var writer = new StreamWriter(filename, false, System.Text.Encoding.Default, 65536);

        for (var index = 0; index < points.Length; index++)
        {
            var v = points[index];
            // Numbers are formatted with the invariant culture, so the decimal separator is always
            // a period.
            writer.WriteLine(System.FormattableString.Invariant($"{v.X} {v.Y} {v.Z}"));
        }
    }
}
