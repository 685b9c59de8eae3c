/*
 * Combines several gradient files into one. Repeated gradients are dropped by the SHA-256 hash of
 * their stop bytes, keeping the first copy in source order. The survivors are written as a
 * gradient count followed by each stop's R, G and B, going through a temporary file. The call
 * returns the file, gradient, unique and duplicate totals.
 */
using System.Security.Cryptography;
using Byte3 = DalsaTec.Gaea.Engine.Fx.Byte3;
using System.IO;

namespace DalsaTec.Gaea.ColorAnalysis;

public sealed record GradientMergeResult(int SourceFileCount, int SourceGradientCount, int UniqueGradientCount, int DuplicateCount);

public static class GradientFileMerger
{
    public const int StopCount = 512;

    /// <summary>
    /// Duplicates are detected both across and within files; the running total is checked, so an
    /// overflowing count throws OverflowException.
    /// </summary>
    public static GradientMergeResult Merge(IReadOnlyList<string> sourceFiles, string outputPath)
    {
        ArgumentNullException.ThrowIfNull(sourceFiles);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        if (sourceFiles.Count == 0) throw new ArgumentException("At least one source file is required.", nameof(sourceFiles));

        var gradients = new List<Byte3[]>();
        var hashes = new HashSet<string>(StringComparer.Ordinal);
        int total = 0;
        foreach (var file in sourceFiles)
        {
            var data = GradientFileReader.Read(file);
            total = checked(total + data.Gradients.Count);
            foreach (var gradient in data.Gradients)
            {
                string hash = ComputeHash(gradient);
                if (hashes.Add(hash)) gradients.Add(gradient);
            }
        }

        string output = Path.GetFullPath(outputPath);
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        // The writer is disposed before File.Move replaces any existing output, so the output path
        // only receives a complete file; if writing or moving fails, finally deletes the leftover
        // temporary.
        string temporary = output + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(gradients.Count);
                foreach (var gradient in gradients)
                    foreach (var stop in gradient) { writer.Write(stop.R); writer.Write(stop.G); writer.Write(stop.B); }
            }
            File.Move(temporary, output, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
        return new GradientMergeResult(sourceFiles.Count, total, gradients.Count, total - gradients.Count);
    }

    private static string ComputeHash(IReadOnlyList<Byte3> gradient)
    {
        // Identical stops in identical order give equal hashes, and differing stop counts give
        // differing input lengths.
        byte[] bytes = new byte[checked(gradient.Count * 3)];
        int offset = 0;
        foreach (var stop in gradient) { bytes[offset++] = stop.R; bytes[offset++] = stop.G; bytes[offset++] = stop.B; }
        return Convert.ToHexString(SHA256.HashData(bytes));
    }
}
