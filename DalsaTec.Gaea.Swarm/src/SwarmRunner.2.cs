/*
 * Runs one project build at a time and returns a SwarmResult for success, cancellation or failure
 * instead of throwing. RunAsync takes a static lock, then builds a SwarmContext whose Report
 * forwards to ProgressChanged. It validates, opens and configures the project, and initializes
 * compute backends. It picks a runner from the project's build type and runs its Execute on the
 * thread pool. Post-build steps and report saving follow. Cancellation and failure each save the
 * report with their own result, and a failure also writes a crash log. The floating license and
 * the lock are released on every path that acquired the lock.
 */
using System.Diagnostics;
using DalsaTec.Gaea;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Swarm.Builders;
using Serilog;

namespace DalsaTec.Gaea.Swarm;

/// <summary>
/// Executes a project build through the Engine build flow, while reporting structured progress for GUI/automation callers.
/// </summary>
public sealed class SwarmRunner
{
    /// <summary>
    /// The semaphore is static, so the one-at-a-time rule covers every SwarmRunner instance in the
    /// process.
    /// </summary>
    private static readonly SemaphoreSlim BuildLock = new(1, 1);

    /// <summary>Raised for every progress event emitted by the build pipeline.</summary>
    public event Action<SwarmProgress>? ProgressChanged;

    /// <summary>
    /// Runs the requested build to completion, cancellation, or failure.
    /// Only one Swarm build can execute at a time because the existing Gaea Engine build services use shared static state.
    /// </summary>
    public async Task<SwarmResult> RunAsync(SwarmRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // This wait is outside the try. If the token is cancelled while waiting, the exception
        // reaches the caller directly, and the finally never releases a lock that was not taken.
        await BuildLock.WaitAsync(cancellationToken).ConfigureAwait(false);

        Stopwatch stopwatch = Stopwatch.StartNew();
        SwarmBuildReport report = new() { StartTime = DateTime.Now, ProjectFile = request.ProjectFile };
        // Runners report through this context, so their reports reach ProgressChanged through the
        // same Report method.
        SwarmContext context = new()
        {
            Request = request,
            CancellationToken = cancellationToken,
            Report = Report,
            BuildReport = report
        };
        // The output path stays null until Execute returns; the catch blocks fall back to
        // ProjectValues.BuildPath.
        string? outputPath = null;
        SwarmResult finalResult;

        try
        {
            Report(new SwarmProgress(SwarmProgressKind.Initializing, "Validating..."));
            await Init.IsValidAsync().ConfigureAwait(false);
            // Throwing here becomes a Failed result whose message is shown through the Failed
            // progress report.
            if (GaeaValues.Values.Project == null) throw new Exception("Community Edition does not support exports at this moment. Please try again after the Production Ready release.");

            ProjectConfigurator.OpenAndConfigure(context);
            cancellationToken.ThrowIfCancellationRequested();

            Sycl.Initialize();
            // Backends are loaded only when the settings hold a non-empty list; otherwise this
            // loading step is skipped.
            if (Settings.Loaded?.Compute?.Backends != null && Settings.Loaded.Compute.Backends.Count > 0)
            {
                Log.Information("Loading user preferred devices.");
                await SyclLoader.LoadBackendsAsync(Settings.Loaded.Compute.Backends).ConfigureAwait(false);
            }

            // Region builds narrow the scope to the project's portion before the runner is chosen.
            if (GaeaValues.Values.Project.Mode.Type == BuildType.Region)
            {
                ProjectValues.Scope = GaeaValues.Values.Project.Scope.Portion;
                ProjectOperations.RecalculateScope();
            }

            BuildRunnerBase runner = GaeaValues.Values.Project.Mode.Type switch
            {
                BuildType.Standard => new Builders.StandardBuildRunner(context),
                BuildType.Region => new Builders.RegionBuildRunner(context),
                BuildType.Tiled => new Builders.TiledBuildRunner(context),
                BuildType.HQ => new Builders.HQRunner(context),
                _ => throw new ArgumentOutOfRangeException("Type")
            };

            // Task.Run's token only stops Execute from starting if cancellation has already been
            // requested; once it runs, cancellation depends on the runners' CheckCancellation
            // calls. Exceptions from Execute are rethrown at this await.
            await Task.Run(runner.Execute, cancellationToken).ConfigureAwait(false);

            // A throw from any of these post-build steps turns the whole run into Failed, even
            // though Execute succeeded.
            outputPath = ProjectValues.BuildPath;
            BuildUtilities.CaptureTimings(report);
            BuildUtilities.MaintainPrimeFolderIfRequested();
            BuildUtilities.ExecutePostBuildScript(context);
            report.Result = "Success";
            report.EndTime = DateTime.Now;
            BuildUtilities.SaveReport(report);
            stopwatch.Stop();
            Report(new SwarmProgress(SwarmProgressKind.Completed, "Build completed.", 1, 1));
            finalResult = SwarmResult.Succeeded(outputPath, stopwatch.Elapsed);
        }
        catch (OperationCanceledException)
        {
            // Both token cancellation and StopFlag cancellation land here; this catch comes before
            // the general one, so they are not logged as errors or given a crash log.
            stopwatch.Stop();
            outputPath ??= ProjectValues.BuildPath;
            report.Result = "Cancelled";
            report.EndTime = DateTime.Now;
            // An existing BuildPath in the report is kept; the output path fills it only when it
            // is null.
            report.BuildPath ??= outputPath;
            BuildUtilities.SaveReport(report);
            Report(new SwarmProgress(SwarmProgressKind.Cancelled, "Build cancelled."));
            finalResult = SwarmResult.Cancelled(outputPath, stopwatch.Elapsed);
        }
        catch (Exception exception)
        {
            stopwatch.Stop();
            outputPath ??= ProjectValues.BuildPath;
            Log.Error(exception, "Swarm build failed.");
            report.Result = "Failed";
            report.EndTime = DateTime.Now;
            report.BuildPath ??= outputPath;
            BuildUtilities.SaveReport(report);
            // The crash log is written after the report is saved, and it never throws.
            TryWriteCrashLog(outputPath);
            Report(new SwarmProgress(SwarmProgressKind.Failed, exception.Message));
            finalResult = SwarmResult.Failed(outputPath, stopwatch.Elapsed, exception);
        }
        finally
        {
            try
            {
                // A failed license release is only logged, so it cannot replace the result already
                // chosen or stop the lock release.
                await Floating.ReleaseFloatingLicenseAsync(false).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                Log.Warning(exception, "Failed to release floating license.");
            }

            BuildLock.Release();
        }

        return finalResult;
    }

    /// <summary>
    /// Handlers run synchronously on the reporting thread, which during Execute is a thread-pool
    /// thread.
    /// </summary>
    private void Report(SwarmProgress progress) => ProgressChanged?.Invoke(progress);

    private static void TryWriteCrashLog(string? buildPath)
    {
        try
        {
            // The name is stamped to the second, so two crashes within the same second write to
            // the same file, and the later one overwrites the earlier.
            string logPath = Path.Combine(Paths.Logs, $"CRASH_SWARM_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.txt");
            File.WriteAllText(logPath, Logging.CrashLog.ToString());

            // A second copy goes into the build folder only when that folder already exists.
            if (!string.IsNullOrWhiteSpace(buildPath) && Directory.Exists(buildPath))
            {
                File.WriteAllText(Path.Combine(buildPath, "CRASH_LOG.txt"), Logging.CrashLog.ToString());
            }
        }
        catch
        {
            // Crash logging must never hide the original build failure.
        }
    }
}
