/*
 * Writes a point cloud as text, one "X,Y,Z" line per point, using invariant-culture formatting so
 * decimals always use a dot. An existing file is overwritten, and an empty array yields an empty
 * file.
 */
#region Using Directives

using System.Numerics;
using System.Text;

#endregion

namespace DalsaTec.Gaea.Engine.Services.Export.Formats;

public sealed class CSV : FileFormat
{
    #region Methods

    public override string Extension => ".csv";

    public override string Name => "Comma Separated Vector";

    public override bool CanWritePointCloud => true;

    public override void WritePointCloud(string filename, Vector3[] points)
    {
        using var writer = new StreamWriter(filename, false, Encoding.Default, 1024 * 50);

        for (int i = 0; i < points.Length; i++)
        {
            var v = points[i];
            writer.WriteLine(FormattableString.Invariant($"{v.X},{v.Y},{v.Z}"));
        }
    }

    #endregion
}
