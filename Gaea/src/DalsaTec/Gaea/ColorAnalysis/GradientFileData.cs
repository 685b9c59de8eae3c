using DalsaTec.Gaea.Engine.Fx;

using System.Security.Cryptography;

namespace DalsaTec.Gaea.ColorAnalysis;

/// <summary>
/// Represents the parsed contents of a binary gradient file.
/// </summary>
public sealed record GradientFileData(
        int StopCount,
        IReadOnlyList<Byte3[]> Gradients,
        string SourceHash)
{
}
