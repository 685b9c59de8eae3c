using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace Weltevel.Diagnostics;

/// A built diagnostics package archive with its workspace, size and warnings.
public sealed record DiagnosticsPackage(string ArchivePath, string WorkspacePath, long Bytes, IReadOnlyList<string> Warnings);

/// Receipt returned for a submitted package.
public sealed record SubmissionResult(string ReceiptCode);

/// One scored device from benchmark execution.
public sealed record BenchmarkScore(string DeviceId, string DeviceName, string Vendor, string DeviceType, string Backend, double Score);

/// Aggregate benchmark output.
public sealed record BenchmarkResult(IReadOnlyList<BenchmarkScore> Scores, string ResultsPath, string ReportPath);
