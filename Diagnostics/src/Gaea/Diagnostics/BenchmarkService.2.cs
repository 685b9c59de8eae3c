/*
 * Runs a device benchmark. RunAsync takes a static lock, moves to the thread pool, activates each
 * eligible Sycl device, and runs the same random 2048 x 2048 matrix test on every active one,
 * turning each native result into points. Scores, the collector's CSV and, for manual runs, a
 * Desktop report are written to disk. Devices are then deactivated in a finally block before
 * results are ranked, printed through FormatReport and returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Serilog;
using static Gaea.Diagnostics.Messages;

namespace Gaea.Diagnostics;

public sealed class BenchmarkService : OperationService
{
    /// <summary>
    /// Static, so all instances share it: with a count of one, only one benchmark runs at a time in
    /// the process.
    /// </summary>
    private static readonly SemaphoreSlim syncLock = new(1, 1);

    public async Task<BenchmarkResult> RunAsync(int iterations, bool automatic, CancellationToken token)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(iterations, nameof(iterations));
        // Taken before the try, so a cancellation while waiting throws without reaching the
        // Release in the finally block.
        await syncLock.WaitAsync(token).ConfigureAwait(false);

        try
        {
            // The blocking native calls run on the thread pool, and the task is cancelled if the
            // token fires before it starts.
            return await Task.Run(() =>
            {
                var path = Path.Combine(Paths.Data, BenchFile);
                var log = Path.Combine(Paths.Data, SycLog);
                var result = Path.Combine(Paths.Data, SyclCode);
                var report = Path.Combine(Paths.Data, LogBenchmark, $"Benchmark {DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss")}.txt");
                string desktopFile = null!;

                // Cleared first so the CSV flushed later holds only this run's entries.
                Sycollector.Clear();
                token.ThrowIfCancellationRequested();
                Report(Working, null);

                var scores = new Dictionary<Sycl.DeviceInfo, double>();

                BeginStage(StageBenchmark);
                Write($"Illustrative test across {2048} x {2048} matrix with {iterations} iterations");
                Write("");

                // The finally block deactivates devices whether this block completes, is cancelled
                // or throws.
                try
                {
                    // 1. Create output folders
                    Directory.CreateDirectory(Paths.Data);
                    Directory.CreateDirectory(Path.Combine(Paths.Data, "Logs"));
                    // Hardware details are written first because the Desktop report later reads
                    // this file back.
                    System.IO.File.WriteAllText(log, Diagnostics.GetHardwareInfo());

                    Sycollector.Information($"Benchmark started at {DateTime.Now.ToLongTimeString()}");

                    // 2. Gather all eligible devices
                    var devices = Sycl.GetAvailableDevices(true);

                    BeginStage(StageDetect);
                    Write($"Detected {devices.Count} devices, ready to activate if permitted...");
                    Write("");

                    foreach (var device in devices)
                    {
                        token.ThrowIfCancellationRequested();

                        if (device.RequiresDriverUpdate)
                        {
                            Write($"{Yield}{device.DeviceName} requires a driver update and will be excluded.");
                            continue;
                        }
                        
                        Write($"{device.DeviceName} - {device.BackendName}{Enabling}");

                        // A failed activation is only reported; which devices are tested is
                        // decided by GetActiveDevices below.
                        if (Sycl.Device.TryActivate(device.Id))
                            Write($"{Enabled}");
                        else
                            Write($"{Disable}");
                    }

                    var active = Sycl.GetActiveDevices();
                    // With nothing active the run stops here; the finally block still runs and the
                    // exception leaves RunAsync.
                    if (active.Count == 0) throw new InvalidOperationException("No eligible device was activated for the benchmark.");

                    // 4194304 is 2048 x 2048, one float per cell; matrixA holds values in [0, 1)
                    // and is reused, so every device gets the same input.
                    var matrixA = new float[4194304];
                    var matrixB = new float[matrixA.Length];
                    for (var index = 0; index < matrixA.Length; index++)
                        matrixA[index] = Random.Shared.NextSingle();

                    var rawScores = new Dictionary<string, double>();

                    BeginStage(StageTest);

                    var interval = 0;
                    foreach (var device in active)
                    {
                        token.ThrowIfCancellationRequested();

                        Report($"Testing card {++interval} of {active.Count}: {device.DeviceName}", null);
                        Write($"{Testing} [{interval}/{active.Count}] {device.DeviceName}");
                        Write($"with {device.BackendName}... with {iterations} iterations");

                        var status = Sycl.Functions.ThermalBenchmarkWithTransfer.Invoke([device.Id],
                                                               matrixA,
                                                               matrixB,
                                                               2048,
                                                               60,
                                                               iterations,
                                                               out var score,
                                                               SYCL.InteropBridge.defaultInteropBridge);

                        // Points are 5000 divided by the raw score, so lower raw values rank
                        // higher: a raw 2.5 gives 2000. A failed status, a zero or negative score,
                        // NaN or infinity all give 0.
                        var interpreted = status == SYCL.NativeResult.Success && score > 0 && double.IsFinite(score) ? 5000.0 / score : 0.0;

                        rawScores[device.Id] = interpreted;
                        scores[device] = interpreted;

                        Write($"{(interpreted > 0 ? $"Score: {interpreted:0.0000} Core Score" : "No valid score available")}");
                        Write("");
                    }

                    // Checked once more so a cancellation during the last device stops the run
                    // before any file is written.
                    token.ThrowIfCancellationRequested();

                    File.WriteAllText(path, Newtonsoft.Json.JsonConvert.SerializeObject(rawScores, Newtonsoft.Json.Formatting.Indented));

                    // The same CSV goes to a fixed path, replaced on each run, and to a
                    // timestamped report that is kept per run.
                    var csv = Sycollector.Flush(true);
                    // These writes complete before the method returns.
                    File.WriteAllText(result, csv);
                    File.WriteAllText(report, csv);

                    // Only manual runs write the Desktop report: the JSON scores followed by the
                    // hardware details, both read back from disk.
                    if (!automatic)
                    {
                        var destop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), $"Device Report {DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss")}.txt");
                        desktopFile = destop;

                        File.WriteAllText(destop, File.ReadAllText(path) + Environment.NewLine + File.ReadAllText(log));
                    }
                }
                finally
                {
                    // The outer try covers GetActiveDevices itself, and the inner one lets the
                    // other devices still be deactivated after one fails; errors are only written,
                    // so they never replace an exception already leaving the try block.
                    try
                    {
                        foreach (var device in Sycl.GetActiveDevices())
                        {
                            try
                            {
                                if (!Sycl.Device.TryDeactivate(device.Id))
                                    Write($"{Yield}Failed to deactivate {device.DeviceName}; another process may still be using it.");
                            }
                            catch (Exception ex)
                            {
                                Write($"{Warning}{ex.Message}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Write($"{Warning}{ex.Message}");
                    }
                }

                // Reached only if the try block completed; the ranking puts the highest points
                // first.
                var results = scores
                .Select(pair => new BenchmarkScore(
                    pair.Key.Id,
                    pair.Key.DeviceName,
                    pair.Key.VendorName,
                    pair.Key.DeviceType.ToString(),
                    pair.Key.BackendName,
                    pair.Value))
                .OrderByDescending(score => score.Score)
                            .ToArray();

                Write(FormatReport(results));

                BeginStage(StageResults);
                Write($"Result running in background. This window will close when it is complete.");
                Write($"Raw JSON: {path}");
                if (desktopFile is not null)
                {
                    Write($"");
                    Write("Device Report generated on your Desktop. A copy is also stored in this installation's data folder for safe-keeping.");
                    Write($"Device Report: {desktopFile}");
                }
                Write($"");

                // All files are written and the summary printed before this check, so a run where
                // every score is 0 still leaves its output but throws instead of reporting Done.
                if (!results.Any(score => score.Score > 0)) throw new InvalidOperationException("Benchmark completed without a valid score.");

                Report(Done, 100);

                return new BenchmarkResult(
                        Array.AsReadOnly(results),
                        path,
                        desktopFile
                    );
            }, token).ConfigureAwait(false);
        }
        finally
        {
            // Released only after the whole task, deactivation included, has finished or failed.
            syncLock.Release();
        }
    }

    /// <summary>
    /// Marks a section of output: a blank line, the title, then a 64-character rule.
    /// </summary>
    private void BeginStage(string title)
    {
        Write("");
        Write(title);
        Write(new string('─', 64));
    }

    /// <summary>
    /// Ranks by score and prints two lines per device, then the best device if any score is
    /// positive. Names over 42 characters keep 41 plus an ellipsis, and scores of 0 print as n/a.
    /// </summary>
    internal static string FormatReport(IEnumerable<BenchmarkScore> scores)
    {
        var ranked = scores.OrderByDescending(score => score.Score).ToArray();
        var builder = new StringBuilder();

        builder.AppendLine();
        builder.AppendLine("Benchmark Summary");
        builder.AppendLine(new string('─', 64));
        builder.AppendLine("Higher scores indicate faster devices.");
        builder.AppendLine();
        builder.AppendLine($"  {"#",2}  {"Device",-42} {"Score",12}");
        builder.AppendLine("  " + new string('─', 60));

        for (var index = 0; index < ranked.Length; index++)
        {
            var entry = ranked[index];
            var name = entry.DeviceName.Length <= 42 ? entry.DeviceName : entry.DeviceName.Substring(0, 41) + "…";
            var value = entry.Score > 0 ? entry.Score.ToString("0.00") : "n/a";

            builder.AppendLine($"  {index + 1,2}  {name,-42} {value,12}");
            builder.AppendLine($"      {entry.Backend} · {DescribeDeviceType(entry.DeviceType)} · {entry.Vendor}");
            builder.AppendLine();
        }

        if (ranked.Any(score => score.Score > 0))
        {
            builder.AppendLine($"  Best device: {ranked[0].DeviceName} ({ranked[0].Backend})");
            builder.AppendLine($"  Top score: {ranked[0].Score:0.00} points");
        }
        else builder.AppendLine("  No valid scores recorded.");

        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Turns DeviceType names into labels; Fpga is shown as Accelerator and any other name passes
    /// through unchanged.
    /// </summary>
    private static string DescribeDeviceType(string deviceType) => deviceType switch
    {
        "Gpu" => "GPU",
        "Cpu" => "CPU",
        "Accelerator" => "Accelerator",
        "Fpga" => "Accelerator",
        _ => deviceType
    };
}
