/*
 * Writes a point cloud as comma-separated text, one X,Y,Z line per point, with no header row.
 */
using System.IO;
using System.Numerics;
using System.Text;

namespace DalsaTec.Gaea.Engine.Services.Export.Formats;

public sealed class CSV : FileFormat
{
    public override string Extension => ".csv";
    public override string Name => "CSV";
    public override bool CanWritePointCloud => true;

    public override void WritePointCloud(string filename, Vector3[] points)
    {
        // The file is overwritten, and disposal at method end flushes the buffered writer.
        using var o = new StreamWriter(filename, false, Encoding.Default, 1024 * 100);
            
        for(var i = 0; i < points.Length; i++ )
        {
            var p = points[i];
            o.WriteLine(System.FormattableString.Invariant($"{p.X},{p.Y},{p.Z}"));
        }
    }
}
