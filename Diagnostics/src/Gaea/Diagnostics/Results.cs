/*
 * Immutable records carry each operation's outcome: the built package with its size and warnings,
 * the submission receipt, and per-device benchmark scores with their result and report paths.
 */
namespace Gaea.Diagnostics;

public sealed record DiagnosticsPackage(
    string ArchivePath,
    string WorkspacePath,
    long Bytes,
    IReadOnlyList<string> Warnings
);

public sealed record SubmissionResult(string ReceiptCode);

public sealed record BenchmarkScore(
    string DeviceId,
    string DeviceName,
    string Vendor,
    string DeviceType,
    string Backend,
    double Score
);

public sealed record BenchmarkResult(
    IReadOnlyList<BenchmarkScore> Scores,
    string ResultsPath,
    string ReportPath
);
