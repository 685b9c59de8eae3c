using System.Numerics;
using DalsaTec.Gaea.Engine.Services.Export;

namespace DalsaTec.Gaea.Engine.Services.Export.Formats;

public sealed class PLY : FileFormat
{
    #region FILE INFO
    public override string Extension { get { return ".ply"; } }
    public override string Name { get { return "PLY"; } }
    #endregion

    /// <summary>
    /// If active, the file can be written.
    /// </summary>
    public override bool CanWritePointCloud
    {
        get { return true; }
    }

    bool binaryFormat;

    /// <summary>
    /// Export PLY as binary format.
    /// </summary>
    public bool BinaryFormat
    {
        get { return binaryFormat; }
        set { binaryFormat = value; }
    }

    /// <summary>
    /// Write a ply file.
    /// </summary>
    /// <param name="filename">The file to write.</param>
    /// <param name="points">The points to write.</param>
    /// <param name="options">Export options.</param>
    public override void WritePointCloud(string filename, Vector3[] points, MeshExportOptions options)
    {
        // Converts the chosen mesh scale into a multiplier; a normalized scale gives 1.
        float scale = MeshExporter.GetScale(options.Scale);
        // Reports the file being written as a message on the current build node.
        BuildOrchestrator.RaiseNodeMessage(BuildOrchestrator.nodeUnderConstruction, filename);
        NativeBindings.MeshPort.SavePointCloud(filename, points, scale, options.Centered, BinaryFormat, options.TopLeft, options.BottomRight);
    }
}
