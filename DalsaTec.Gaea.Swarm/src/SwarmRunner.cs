/*
 * Runs one terrain build request while holding a process-wide lock, so only one run proceeds at a
 * time. It first fixes the statistics level from the license and what the request asks for, then
 * validates the operation, its input files and the report path. After that, diagnostics go live
 * and control takes one of three routes: Compare only reads two report files, Preflight and
 * Statistics open the project and analyze it, and the build modes open the project and run a
 * builder on a worker thread. Local functions share the report, the timer and the diagnostics,
 * which are finished by Finish or by the success, cancel or failure blocks. The final block always
 * releases the license and the lock.
 */
using System.Diagnostics;
using System.Text.Json;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Statistics;
using Serilog;
using Build = DalsaTec.Gaea.Swarm.Builders;

namespace DalsaTec.Gaea.Swarm;

/// <summary>
/// Runs one swarm build and returns a structured result.
/// </summary>
public sealed class SwarmRunner
{
    /// <summary>
    /// A static semaphore with one slot, so every SwarmRunner instance in the process shares it and
    /// builds run one after another.
    /// </summary>
    private static readonly SemaphoreSlim BuildLock = new(1, 1);

    /// <summary>
    /// Raised with human-readable progress lines.
    /// </summary>
    public event Action<SwarmProgress>? ProgressChanged;

    /// <summary>
    /// Runs one validated build request.
    /// </summary>
    /// <param name="request">Request to execute.</param>
    /// <param name="cancellationToken">Token used to cancel the build.</param>
    /// <returns>Build result that can be embedded in a CLI report.</returns>
    public async Task<SwarmResult> RunAsync(SwarmRequest request, CancellationToken cancellationToken = default)
    {
        // The null check comes before the lock, so a null request never takes the slot.
        ArgumentNullException.ThrowIfNull(request);
        // The wait sits outside the try, so if it is cancelled, the finally block that calls
        // Release does not run for a slot that was never taken.
        await BuildLock.WaitAsync(cancellationToken);
        // Started after the lock is acquired, so time spent waiting for another build is not
        // counted.
        Stopwatch totalTimer = Stopwatch.StartNew();
        SwarmBuildReport report = new()
        {
            StartTime = DateTime.Now,
            ProjectFile = request.ProjectFile,
        };
        SwarmDiagnostics? diagnostics = null;
        SwarmContext context = new()
        {
            Request = request,
            CancellationToken = cancellationToken,
            Report = ForwardProgress,
            BuildReport = report,
        };
        string? buildPath = null;
        // Stays false through validation, so an early rejection never writes a diagnostic report.
        bool diagnosticsActive = false;

        // Closes out the Compare, Preflight and Statistics routes. SaveDiagnosticReport is not
        // guarded here, so a write error goes to the general catch and the run is reported as
        // failed.
        SwarmResult Finish(SwarmResultStatus status, string message)
        {
            diagnostics?.Dispose();
            totalTimer.Stop();
            report.EndTime = DateTime.Now;
            report.ElapsedMilliseconds = totalTimer.Elapsed.TotalMilliseconds;
            report.Result = status.ToString();
            SaveDiagnosticReport();
            return new SwarmResult
            {
                Status = status,
                Message = message,
                Duration = totalTimer.Elapsed,
                Report = report,
            };
        }

        void SaveDiagnosticReport()
        {
            // Writes only after diagnostics went live, at Enterprise level, and when a report path
            // was given.
            if (diagnosticsActive &&
                report.Level == StatisticsLevel.Enhanced &&
                !string.IsNullOrWhiteSpace(request.ReportPath))
            {
                SwarmProduction.Write(request.ReportPath, report);
            }
        }

        void TrySaveDiagnosticReport()
        {
            try
            {
                SaveDiagnosticReport();
            }
            catch (Exception ex)
            {
                report.Warnings.Add("Could not save requested diagnostic report.");
                Log.Warning(ex, "Could not save diagnostic report.");
            }
        }

        // Handed to builders through the context. Until diagnostics exist, progress reaches only
        // the event.
        void ForwardProgress(SwarmProgress progress)
        {
            diagnostics?.Progress(progress);
            Report(progress);
        }

        try
        {
            // The engine starts once per process, before the run takes its mode and checks the licence.
            await EngineBootstrapper.InitializeAsync(context);
            BuildSession.RuntimeMode = ApplicationMode.SwarmAutomated;
            Report(new SwarmProgress(SwarmProgressKind.Stage, "Validating..."));
            await BuildSession.EstablishCLIMode();
            StatisticsLevel entitlement = StatisticsEntitlements.Current;
            // Any operation other than Build, detailed diagnostics, or a report path needs
            // Enterprise. For example, a plain Build with neither option runs at Basic, or at
            // Disabled when the license grants nothing.
            bool diagnosticsRequested = request.Operation != SwarmOperation.Build ||
                request.DetailedDiagnostics ||
                !string.IsNullOrWhiteSpace(request.ReportPath);
            if (!diagnosticsRequested)
            {
                report.Level = entitlement == StatisticsLevel.Off
                    ? StatisticsLevel.Off
                    : StatisticsLevel.Basic;
            }
            else
            {
                if (entitlement != StatisticsLevel.Enhanced)
                {
                    // Early rejections return without Finish, so the result carries no report, but
                    // the finally block still releases the license and the lock.
                    return new SwarmResult
                    {
                        Status = SwarmResultStatus.LicenseInsufficient,
                        Message = "Enterprise is required for this operation.",
                        Duration = totalTimer.Elapsed,
                    };
                }
                report.Level = StatisticsLevel.Enhanced;
            }
            report.Operation = request.Operation.ToString();
            // An undefined operation value is not Build, so it counts as a diagnostics request and
            // is only rejected here once Enterprise has been confirmed.
            if (!Enum.IsDefined(request.Operation))
            {
                return new SwarmResult
                {
                    Status = SwarmResultStatus.InvalidSpecification,
                    Message = "Unknown operation.",
                    Duration = totalTimer.Elapsed,
                };
            }
            if ((request.Operation == SwarmOperation.Preflight && string.IsNullOrWhiteSpace(request.BudgetPath)) ||
                (request.Operation == SwarmOperation.Compare &&
                 (string.IsNullOrWhiteSpace(request.BaselinePath) ||
                  string.IsNullOrWhiteSpace(request.ComparisonPath))))
            {
                return new SwarmResult
                {
                    Status = SwarmResultStatus.InvalidSpecification,
                    Message = "Required budget or comparison file missing.",
                    Duration = totalTimer.Elapsed,
                };
            }
            // The report must end in .json, ignoring case. No input file may equal the report path
            // or its .html sibling. For example, a report at out/r.json is rejected if the project
            // file is out/r.html.
            if (!string.IsNullOrWhiteSpace(request.ReportPath))
            {
                string reportFullPath = Path.GetFullPath(request.ReportPath);
                string[] inputPaths =
                {
                    request.ProjectFile, request.BudgetPath, request.BaselinePath,
                    request.ComparisonPath, request.VariablesFile,
                };
                if (!string.Equals(Path.GetExtension(reportFullPath), ".json", StringComparison.OrdinalIgnoreCase) ||
                    inputPaths.Any(x => !string.IsNullOrWhiteSpace(x) &&
                    (string.Equals(Path.GetFullPath(x), reportFullPath, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(Path.GetFullPath(x), Path.ChangeExtension(reportFullPath, ".html"), StringComparison.OrdinalIgnoreCase))))
                {
                    return new SwarmResult
                    {
                        Status = SwarmResultStatus.InvalidSpecification,
                        Message = "Report must be a separate JSON output file.",
                        Duration = totalTimer.Elapsed,
                    };
                }
            }
            report.Version = typeof(SwarmRunner).Assembly.GetName().Version?.ToString();
            // From here on, failures and cancellations write the diagnostic report.
            diagnosticsActive = true;
            context.Diagnostics = diagnostics = new SwarmDiagnostics(report);

            // Compare never opens the project. It passes only when the comparison returns true.
            if (request.Operation == SwarmOperation.Compare)
            {
                bool ignoreUntraceable = SwarmProduction.Compare(
                    report, request.BaselinePath, request.ComparisonPath);
                return Finish(ignoreUntraceable ? SwarmResultStatus.Success : SwarmResultStatus.RegressionDetected,
                    ignoreUntraceable
                    ? "Comparison passed."
                    : "Regression or missing measurement detected.");
            }

            // Opening the project comes before reading the node count and build mode, which depend
            // on it.
            ProjectConfigurator.OpenAndConfigure(context);
            report.NodeCount = BuildSession.Graph.Length;
            report.BuildType = BuildSession.Mode.Type.ToString();
            // Request settings are recorded in the report only at Enterprise level.
            if (report.Level == StatisticsLevel.Enhanced)
            {
                report.Profile = request.Profile;
                report.TargetNode = request.TargetNode;
                report.IgnoreCache = request.IgnoreCache;
                report.Region = request.Region;
                report.Seed = request.Seed;
            }
            if (request.Operation is SwarmOperation.Preflight or SwarmOperation.Statistics)
            {
                report.Analysis = SwarmProduction.Analyze(request);
                // Statistics always passes. Preflight passes only if the budget check does.
                bool ok = request.Operation == SwarmOperation.Statistics ||
                          SwarmProduction.Preflight(report, request.BudgetPath);
                return Finish(ok ? SwarmResultStatus.Success : SwarmResultStatus.GateFailed,
                    ok ? "Analysis completed." : "Preflight failed or could not be verified.");
            }
            // This is the last explicit cancellation check before device setup and the build.
            cancellationToken.ThrowIfCancellationRequested();

            global::DalsaTec.Gaea.Engine.Sycl.Initialize();
            // User-chosen compute backends load only when no device override is set and the list
            // is not empty.
            if (!ApplicationContext.HasDeviceOverride &&
                ApplicationContext.Settings.Compute?.Backends != null &&
                ApplicationContext.Settings.Compute?.Backends.Count > 0)
            {
                Log.Information("Loading user preferred devices.");
                await SyclLoader.LoadBackendsAsync(ApplicationContext.Settings.Compute!.Backends);
            }
            if (BuildSession.Mode.Type == BuildType.Region)
            {
                BuildEvents.Scope = CurrentPortion.Region;
                BuildGate.ValidateRegionalBuild(true);
            }
            // An unknown build type throws here and is reported through the general failure path.
            Build.BuildRunnerBase builder = BuildSession.Mode.Type switch
            {
                BuildType.Standard => new Build.StandardBuildRunner(context),
                BuildType.Region => new Build.RegionBuildRunner(context),
                BuildType.Hybrid => new Build.TiledBuildRunner(context),
                BuildType.HQ => new Build.HQRunner(context),
                _ => throw new ArgumentOutOfRangeException(nameof(BuildSession.Mode.Type)),
            };

            Stopwatch buildTimer = Stopwatch.StartNew();
            try
            {
                // The token only stops the delegate from starting. Once Execute is running,
                // cancelling it depends on the context the builder received.
                await Task.Run(() =>
                {
                    try
                    {
                        builder.Execute();
                    }
                    finally
                    {
                        // Build time is recorded even if Execute throws. The engine snapshot is
                        // taken only after a successful Execute.
                        report.BuildExecutionMilliseconds = buildTimer.Elapsed.TotalMilliseconds;
                    }
                    diagnostics.CaptureEngineSnapshot();
                }, cancellationToken);
            }
            finally
            {
                // Covers the case where the delegate never ran because the token was already
                // cancelled. If the inner finally set the time, that value is kept.
                report.BuildExecutionMilliseconds =
                    report.BuildExecutionMilliseconds ?? buildTimer.Elapsed.TotalMilliseconds;
            }
            // Node failures only add a warning. The build still counts as succeeded.
            if (report.NodeFailureEvents > 0)
            {
                report.Warnings.Add("Node failure events were observed; inspect the execution results.");
            }
            // The build path is captured before the post-build steps, so a failure in them can
            // still put a crash log in the build folder.
            buildPath = BuildEvents.BuildPath;
            BuildUtilities.MaintainPrimeFolderIfRequested();
            BuildUtilities.ExecutePostBuildScript(context);
            diagnostics.Dispose();
            report.Result = "Success";
            report.EndTime = DateTime.Now;
            totalTimer.Stop();
            report.ElapsedMilliseconds = totalTimer.Elapsed.TotalMilliseconds;
            // SaveReport is not guarded, so if it throws, the run becomes a failure. A failed
            // diagnostic report save only adds a warning.
            BuildUtilities.SaveReport(report);
            TrySaveDiagnosticReport();
            Report(new SwarmProgress(SwarmProgressKind.Completed, "Build completed.", 1, 1));
            SwarmResult succeeded = SwarmResult.Succeeded(buildPath, totalTimer.Elapsed);
            succeeded.Report = report;
            return succeeded;
        }
        catch (OperationCanceledException)
        {
            totalTimer.Stop();
            // If the failure happened before the build path was read, whatever path the report
            // already holds is used, and the report is given the path when it has none.
            buildPath ??= report.BuildPath;
            report.Result = "Cancelled";
            report.EndTime = DateTime.Now;
            report.BuildPath ??= buildPath;
            diagnostics?.Dispose();
            report.ElapsedMilliseconds = totalTimer.Elapsed.TotalMilliseconds;
            BuildUtilities.SaveReport(report);
            TrySaveDiagnosticReport();
            Report(new SwarmProgress(SwarmProgressKind.Cancelled, "Build cancelled."));
            SwarmResult cancelled = SwarmResult.Cancelled(buildPath, totalTimer.Elapsed);
            cancelled.Report = report;
            return cancelled;
        }
        catch (Exception ex)
        {
            totalTimer.Stop();
            buildPath ??= report.BuildPath;
            Log.Error(ex, "Swarm build failed.");
            report.Result = "Failed";
            report.EndTime = DateTime.Now;
            report.BuildPath ??= buildPath;
            diagnostics?.Dispose();
            report.ElapsedMilliseconds = totalTimer.Elapsed.TotalMilliseconds;
            report.FailureType = ex.GetType().Name;
            BuildUtilities.SaveReport(report);
            TrySaveDiagnosticReport();
            TryWriteCrashLog(buildPath);
            Report(new SwarmProgress(SwarmProgressKind.Failed, ex.Message));
            // The pattern checks bind tighter than &&. The result is InvalidSpecification only
            // when Preflight or Compare hit an IOException, InvalidDataException, JsonException or
            // ArgumentException. Every other case is Failed.
            bool invalidSpecification = request.Operation is SwarmOperation.Preflight or SwarmOperation.Compare &&
                ex is IOException or InvalidDataException or JsonException or ArgumentException;
            SwarmResult result = invalidSpecification
                ? new SwarmResult
                {
                    Status = SwarmResultStatus.InvalidSpecification,
                    Message = ex.Message,
                    Duration = totalTimer.Elapsed,
                    Exception = ex,
                }
                : SwarmResult.Failed(buildPath, totalTimer.Elapsed, ex);
            result.Report = report;
            return result;
        }
        finally
        {
            // This runs on every path after the lock is taken, including early rejections. A
            // license check-in error is only logged, so the lock is always released last.
            diagnostics?.Dispose();
            try
            {
                await BuildSession.CheckInFloatingLicenseAsync(false);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to release floating license.");
            }
            BuildLock.Release();
        }
    }

    /// <summary>
    /// When no handler is attached, progress is dropped.
    /// </summary>
    private void Report(SwarmProgress progress) => ProgressChanged?.Invoke(progress);

    /// <summary>
    /// Writes the accumulated log text to a timestamped file in the logs folder, and a second copy
    /// into the build folder if it exists. Every error is swallowed, so writing the crash log
    /// cannot replace the failure being reported.
    /// </summary>
    private static void TryWriteCrashLog(string? buildPath)
    {
        try
        {
            string fileName = $"CRASH_SWARM_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.txt";
            File.WriteAllText(Path.Combine(Paths.Logs, fileName), Logging.Messages);
            if (!string.IsNullOrWhiteSpace(buildPath) && Directory.Exists(buildPath))
            {
                File.WriteAllText(Path.Combine(buildPath, "CRASH_LOG.txt"), Logging.Messages);
            }
        }
        catch
        {
        }
    }
}
