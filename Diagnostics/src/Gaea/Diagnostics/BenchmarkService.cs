/*
 * Benchmarks each usable compute device and ranks them. RunAsync lets only one run at a time go
 * ahead, then Execute runs on the thread pool: it activates compatible devices, renders a shared
 * random buffer on each active device, turns the elapsed time into a score, and writes the JSON
 * scores, device logs and an optional desktop report. Every device still active is deactivated in
 * a finally block before the scores are ranked and returned. Progress and log lines go through the
 * inherited Report and Write.
 */
using Gaea.Diagnostics.SYCL;
using Newtonsoft.Json;
using static Gaea.Diagnostics.Sycl;
using System.IO;
using System.Text;

namespace Gaea.Diagnostics;

public sealed class BenchmarkService : OperationService
{
    /// <summary>
    /// Static, so at most one benchmark runs across all instances of this service, not only per
    /// instance.
    /// </summary>
    private static readonly SemaphoreSlim BenchmarkOperationLock = new(1, 1);

    /// <summary>
    ///     Runs a benchmark inside this service's single-operation boundary.
    ///     <para/>
    ///     Only one benchmark runs at a time; further calls wait until the running one has finished.
    /// </summary>
    /// <param name="iterations">Positive number of Mandelbulb render cycles per candidate device.</param>
    /// <param name="automatic">Lets launch scripts suppress desktop report creation in automated runs.</param>
    /// <param name="token">Caller cancellation token; both the wait for the running operation and the worker honor it.</param>
    /// <returns>Result containing score rankings, JSON path, and optional desktop report path.</returns>
    public async Task<BenchmarkResult> RunAsync(int iterations, bool automatic, CancellationToken token)
    {
        // Checked before waiting, so a bad argument never waits on the lock or holds it.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(iterations);

        // If cancellation hits while waiting, WaitAsync throws before the try block is entered, so
        // Release is only called after a successful acquire.
        await BenchmarkOperationLock.WaitAsync(token).ConfigureAwait(false);
        try
        {
            return await InvokeRunAsync(iterations, automatic, token).ConfigureAwait(false);
        }
        finally
        {
            BenchmarkOperationLock.Release();
        }
    }

    /// <summary>
    ///     Executes the benchmark worker.
    ///     <para/>
    ///     Every device activation is paired with a `finally` cleanup path.
    /// </summary>
    Task<BenchmarkResult> InvokeRunAsync(int iterations, bool automatic, CancellationToken token) => Task.Run(() => Execute(iterations, automatic, token), token);

    /// <summary>
    /// Runs on the thread pool. Cancellation is checked before activation and before each device,
    /// so a run stopped midway still reaches the deactivation cleanup.
    /// </summary>
    BenchmarkResult Execute(int iterations, bool automatic, CancellationToken token)
    {
        // 2048 × 2048 = 4194304, the element count of both buffers and the figure in the heading
        // below.
        const int Resolution                = 2048;

        string dataPath                     = Path.Combine(Paths.Data, "Benchmark.json");
        string diagnosticsPath              = Path.Combine(Paths.Data, "Diagnostics.log");
        string devicesPath                  = Path.Combine(Paths.Data, "Devices.log");
        
        // The second-level stamp gives each run its own backup file in the ##Diagnostics folder
        // created below.
        string diagnosticsBackup            = Path.Combine(Paths.Data, "##Diagnostics", $"Diagnostics.{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.log");

        // Stays null in automatic runs; it decides both the log lines and the report path in the
        // result.
        string? desktopPath                 = null;

        Sycollector.Clear();

        token.ThrowIfCancellationRequested();
        Report("Discovering devices...");

        // Keyed by DeviceInfo and read after the finally block to build the rankings.
        var scores                          = new Dictionary<DeviceInfo, double>();

        WriteRule("Mandelbulb Benchmark 2048×2048 (4194304 bytes)");
        Write($"Resolution: {Resolution} x {Resolution}, Iterations: {iterations}");
        Write("");

        try
        {
            Directory.CreateDirectory(Paths.Data);
            Directory.CreateDirectory(Paths.Data + "\\##Diagnostics");
            File.WriteAllText(diagnosticsPath, Diagnostics.GetHardwareInfo());
            Sycollector.Information("SYCL Collection - " + DateTime.Now.ToLongTimeString());

            List<DeviceInfo> devices        = Sycl.GetAvailableDevices(verbose: true);

            WriteRule("Device Activation");
            Write($"Detected {devices.Count} device(s).");
            Write("");
            foreach (DeviceInfo device in devices)
            {
                token.ThrowIfCancellationRequested();

                // Devices flagged RequiresDriverUpdate are never activated. A failed activation is
                // only logged; the run stops only if no device ends up active.
                if (device.RequiresDriverUpdate)
                {
                    Write("Skipping incompatible device/driver combination: " + device.DeviceName + ".");
                }
                else
                {
                    Write($"Activating {device.DeviceName} ({device.BackendName})");
                    if (Sycl.Device.TryActivate(device.Id))
                        Write("Device activated.");
                    else
                        Write("Device did not activate.");
                }
            }
            // The active list is read back from Sycl rather than built from the TryActivate
            // results, so this list is what gets benchmarked.
            List<DeviceInfo> activeDevices = Sycl.GetActiveDevices();
            if (activeDevices.Count == 0)
            {
                throw new InvalidOperationException("No SYCL devices were successfully activated.");
            }

            // One random buffer is filled once and reused for every device, so all devices work on
            // the same input; outputData is overwritten on each call.
            float[] inputData = new float[4194304];
            float[] outputData = new float[inputData.Length];
            for (int i = 0; i < inputData.Length; i++)
            {
                inputData[i] = Random.Shared.NextSingle();
            }

            // Keyed by id string for the JSON file; a repeated id replaces the earlier score here,
            // while scores keeps one entry per DeviceInfo.
            var scoreByDeviceId = new Dictionary<string, double>();

            WriteRule("Execution");

            int deviceIndex = 0;
            foreach (DeviceInfo device in activeDevices)
            {
                token.ThrowIfCancellationRequested();

                Report($"Benchmarking device {++deviceIndex}/{activeDevices.Count}: {device.DeviceName}");
                Write($"Device {deviceIndex}/{activeDevices.Count}: {device.DeviceName}");
                Write($"Backend: {device.BackendName}, Iterations: {iterations}");

                // A list with a single id is passed, so each call measures one device alone and
                // returns its elapsed time in totalMs.
                NativeResult inferenceResult = Sycl.Functions.ThermalBenchmarkWithTransfer.Invoke(new List<string> { device.Id }, inputData, outputData, Resolution, 60, iterations, out double totalMs, InteropBridge.defaultInteropBridge);

                // Score is 5000 / totalMs; for example, 2500 ms gives 2.0. A failed call, or a
                // time that is zero, negative, NaN or infinite, gives 0, which is logged as
                // unavailable and shown as "-" in the report.
                double score                 = inferenceResult == NativeResult.Success && totalMs > 0 && double.IsFinite(totalMs)
                                                ? 5000d / totalMs
                                                : 0d;

                scoreByDeviceId[device.Id]   = score;
                scores[device]               = score;
                Write(score > 0 ? $"Score: {score:0.00} inferences/sec" : "Score: unavailable");
                Write("");
            }

            token.ThrowIfCancellationRequested();

            // Written only when every device has finished and no cancellation came after the loop.
            File.WriteAllText(dataPath, JsonConvert.SerializeObject(scoreByDeviceId, Formatting.Indented));

            string deviceOutput     = Sycollector.Flush(true);

            // These writes finish before the result is returned, and their errors propagate from
            // here.
            File.WriteAllText(devicesPath, deviceOutput);
            File.WriteAllText(diagnosticsBackup, deviceOutput);

            if (!automatic)
            {
                string desktopFilePath  = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), $"Gaea 2048x2048 Benchmark Result {DateTime.Now:yyyy-MM-dd_HH-mm-ss}.txt");
                desktopPath             = desktopFilePath;

                // The report is built by reading back the JSON just written and the hardware info
                // written at the start.
                File.WriteAllText(desktopFilePath, File.ReadAllText(dataPath) + Environment.NewLine + File.ReadAllText(diagnosticsPath));
            }
        }
        finally
        {
            // Runs on success, failure and cancellation alike. Each device's failure is caught
            // separately so one failure doesn't stop the rest, and nothing is rethrown, so an
            // earlier exception still propagates.
            try
            {
                foreach (var activeDevice in Sycl.GetActiveDevices())
                {
                    try
                    {
                        if (!Sycl.Device.TryDeactivate(activeDevice.Id))
                        {
                            Write($"Warning: Cleanup could not deactivate device {activeDevice.DeviceName}.");
                        }
                    }
                    catch (Exception ex)
                    {
                        Write($"Warning: Cleanup failed to deactivate device: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Write($"Warning: Cleanup failed to obtain active device list: {ex.Message}");
            }
        }

        // Only reached when the try block completed. The sort is descending and stable, so tied
        // scores keep the dictionary's enumeration order.
        BenchmarkScore[] rankings   = [.. scores.Select(item => new BenchmarkScore(item.Key.Id, item.Key.DeviceName, item.Key.VendorName, item.Key.DeviceType.ToString(), item.Key.BackendName, item.Value)).OrderByDescending(item => item.Score)];
        
        Write(FormatReport(rankings));

        WriteRule("Results");
        Write("Benchmark output written to:");
        Write($"  {dataPath}");
        if (desktopPath != null)
        {
            Write("");
            Write("Diagnostics written to:");
            Write($"  {desktopPath}");
        }
        Write("");
        // Throws even though the files are already written when every score is 0.
        if (!rankings.Any(item => item.Score > 0d))
        {
            throw new InvalidOperationException("Benchmark completed, but no benchmark scores were produced.");
        }

        Report("Benchmark complete.", 100);
        return new BenchmarkResult(Array.AsReadOnly(rankings), dataPath, desktopPath);
    }

    private void WriteRule(string message)
    {
        Write("");
        Write(message);
        Write(new string('─', 64));
    }

    /// <summary>
    /// Sorts again so callers may pass unsorted scores.
    /// </summary>
    internal static string FormatReport(IEnumerable<BenchmarkScore> scores)
    {
        BenchmarkScore[] rankings = [.. scores.OrderByDescending(item => item.Score)];
        var builder = new StringBuilder();
        builder.AppendLine();
        builder.AppendLine("Rankings");
        builder.AppendLine(new string('─', 64));
        builder.AppendLine("Scores are inferences per second; higher is faster.");

        builder.AppendLine();
        builder.AppendLine($"  {"#",2}  {"Device",-42} {"Score",12}");
        builder.AppendLine("  " + new string('─', 60));

        for (int i = 0; i < rankings.Length; i++)
        {
            BenchmarkScore item                      = rankings[i];
            // A name longer than 42 characters is cut to its first 41 plus "#", so a 50-character
            // name still fills exactly 42 columns.
            string         device                    = item.DeviceName.Length <= 42 ? item.DeviceName : item.DeviceName[..41] + "#";
            string         score                     = item.Score > 0d ? item.Score.ToString("0.000") : "-";
            builder.AppendLine($"  {i + 1,2}  {device,-42} {score,12}");
            builder.AppendLine($"  {item.Backend} - {FormatDeviceType(item.DeviceType)} - {item.Vendor}");
            builder.AppendLine();
        }

        if (rankings.Any(item => item.Score > 0d))
        {
            // After sorting, index 0 holds the highest score; this line is only reached when at
            // least one score is positive.
            builder.AppendLine($"{rankings[0].DeviceName} is the fastest processor, with backend {rankings[0].Backend}");
            builder.AppendLine($"at {rankings[0].Score:0.000} inferences/sec");
        }
        else
        {
            builder.AppendLine("No backend completed successfully.");
        }
        
        // TrimEnd drops the blank line appended after the last entry.
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Maps lower-case type names for display, shows "accelerator" as GPU, and passes any other
    /// value through unchanged.
    /// </summary>
    private static string FormatDeviceType(string deviceType) => deviceType switch
    {
        "cpu"        => "CPU",
        "host"       => "Host",
        "gpu"        => "GPU",
        "accelerator"=> "GPU",
        _            => deviceType
    };
}
