/*
 * Turns command-line arguments into one request for the swarm engine, runs it and writes the
 * outcome to the console, either as indented JSON or as labelled text sections. Main parses the
 * arguments, builds the request with the shared settings and then at most one command-specific
 * option set, and passes a shared cancellation token and a progress sink to a SwarmRunner. Analyze
 * goes through AnalyzeAsync and returns early. Every other operation goes through RunAsync, and
 * its text output is built from whichever result parts are non-null. The exit code is 2 for
 * argument errors, 1 for thrown exceptions or an Error result status, and 0 otherwise.
 */
using System.Text.Json;
using Ookii.CommandLine;
using Ookii.CommandLine.Commands;
using DalsaTec.Gaea.Swarm;

namespace DalsaTec.Gaea.Swarm.Cli;

internal static class Program
{
    /// <summary>
    /// Control runs in this order: parse, build the request, run, print, return the exit code. Each
    /// step after parsing depends on argumentValues being non-null, which the early returns ensure.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        // The same token reaches SwarmRunner below, so Ctrl+C cancels whatever operation is
        // running; the using disposes the source when Main returns.
        using var cancellation = new CancellationTokenSource();

        Console.CancelKeyPress += (_, eventArgs) =>
        {
            // Setting Cancel to true keeps the process alive after Ctrl+C, so the runner can
            // observe the token and Main can still print a result and return an exit code.
            eventArgs.Cancel = true;
            cancellation.Cancel();
        };
        Arguments? argumentValues;
        // The parser reads its argument definitions from the Arguments type, so GetUsage in the
        // error paths describes that same set of options.
        var commandLineParser = new CommandLineParser(typeof(Arguments));

        try
        {
            // The cast accepts null, which the check below treats as a request to show usage
            // rather than as an error.
            argumentValues = (Arguments?)commandLineParser.Parse(args);
        }
        catch (CommandLineArgumentException ex)
        {
            Console.Error.WriteLine("Error: " + ex.Message);
            Console.Error.WriteLine();
            Console.Error.WriteLine(commandLineParser.GetUsage());

            // Argument errors exit with 2, which keeps them apart from runtime failures (1) and
            // success (0).
            return 2;
        }
        catch (Exception ex)
        {
            // Any other exception thrown while parsing gets the same message, usage text and exit
            // code 2 as an argument error.
            Console.Error.WriteLine("Error: " + ex.Message);
            Console.Error.WriteLine();
            Console.Error.WriteLine(commandLineParser.GetUsage());

            return 2;
        }
        // When parsing yields no Arguments value, usage goes to standard output and the exit code
        // is 0, because nothing failed.
        if (argumentValues is null)
        {
            Console.WriteLine(commandLineParser.GetUsage());

            return 0;
        }
        SwarmOperation operation = argumentValues.Command;

        // Every operation receives all shared settings, whether or not its command uses them. Each
        // With call's return value is what the chain keeps, so any later step that changes the
        // request must reassign the variable, as the branches below do.
        var request = new SwarmRequest(operation)
        .WithProject(argumentValues.Project)
        .WithPort(argumentValues.Port)
        .WithBackend(argumentValues.Backend)
        .WithProfile(argumentValues.Profile)
        .WithBaseDirectory(argumentValues.BaseDirectory)
        .WithOutputDirectory(argumentValues.OutputDirectory)
        .WithKeepAlive(argumentValues.KeepAlive)
        .WithStrictErrors(argumentValues.StrictErrors)
        .WithAllowReturnsInExpressions(argumentValues.AllowRie)
        .WithLogServer(argumentValues.LogServer)
        .WithResolutionParallelism(argumentValues.ResolutionParallelism);

        // Listing takes precedence over every command-specific option. For example, the list flag
        // together with the Doctor command builds a listing request, and
        // WithEnvironmentDiagnostics is never applied. When no list kind is given, it defaults to
        // Eligible.
        if (argumentValues.List)
        {
            request = request.WithListing(argumentValues.ListKind.GetValueOrDefault(SwarmSelection.Eligible), argumentValues.Verbose);
        }
        else if (argumentValues.Command == SwarmOperation.Doctor)
        {
            request = request.WithEnvironmentDiagnostics(argumentValues.GlobalPacks, argumentValues.Verbose);
        }
        else if (argumentValues.Command == SwarmOperation.InstallPacks)
        {
            // Install and check both pass the package list and the VScript stub and SDK options;
            // only install also carries the all, update and force flags.
            request = request.WithPackInstall(argumentValues.Packages, argumentValues.InstallAll, argumentValues.Update, argumentValues.Force, argumentValues.VScriptStubs, argumentValues.VScriptSdk);
        }
        else if (argumentValues.Command == SwarmOperation.CheckPacks)
        {
            request = request.WithPackCheck(argumentValues.Packages, argumentValues.VScriptStubs, argumentValues.VScriptSdk);
        }
        else if (argumentValues.Command == SwarmOperation.InitializeProject)
        {
            // The version numbers, description and git flag are attached only for
            // InitializeProject; all other commands get no project-initialization data.
            request = request.WithProjectInitialization(argumentValues.Major, argumentValues.Minor, argumentValues.Patch, argumentValues.Description, argumentValues.NoGit);
        }

        // Progress<T> calls WriteProgress for each report through the synchronization context
        // captured here, or the thread pool when there is none. Progress lines are therefore
        // written asynchronously and are not ordered against the result output below.
        var progress = new Progress<SwarmProgress>(WriteProgress);
        var swarm = new SwarmRunner(progress, cancellation.Token);

        // Analyze is branched on request.Operation rather than the parsed command, and it returns
        // inside this block, so none of the RunAsync output sections ever run for it.
        if (request.Operation == SwarmOperation.Analyze)
        {
            SwarmResult analysisResult;

            try
            {
                analysisResult = await swarm.AnalyzeAsync(request);
            }
            catch (Exception ex)
            {
                // An exception from the analysis is reduced to its message on standard error with
                // exit code 1; the usage text is not shown, because the arguments themselves
                // parsed.
                Console.Error.WriteLine("Error: " + ex.Message);

                return 1;
            }
            if (argumentValues.Json)
            {
                // Only the Analysis part of the result is serialized, and null properties are left
                // out of the indented JSON.
                Console.WriteLine(JsonSerializer.Serialize(analysisResult.Analysis, new JsonSerializerOptions { WriteIndented = true, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull }));
            }
            else
            {
                Console.WriteLine("Analysis: " + analysisResult.Analysis!.ProjectName);
                Console.WriteLine("  Project: " + analysisResult.Analysis.ProjectPath);
                Console.WriteLine("  Profile: " + analysisResult.Analysis.RuntimeProfile);
                Console.WriteLine("  Graphs: " + analysisResult.Analysis.GraphCount);
                Console.WriteLine("  Eligible: " + analysisResult.Analysis.EligibleCount);
                Console.WriteLine("  Ineligible: " + analysisResult.Analysis.IneligibleCount);
                // Each check is printed with its status in front of its message, in the order the
                // analysis returned them.
                foreach (var check in analysisResult.Analysis.Checks)
                {
                    Console.WriteLine("  Check " + check.Status + ": " + check.Message);
                }
            }
            // The exit code follows the result status: a completed analysis with status Error
            // still exits with 1 even though nothing was thrown.
            return analysisResult.Status == SwarmResultStatus.Error ? 1 : 0;
        }
        SwarmResult result;

        try
        {
            // Every operation other than Analyze, including listing, Doctor, pack commands and
            // project initialization, goes through RunAsync; which result parts it fills decides
            // which of the sections below print.
            result = await swarm.RunAsync(request);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Error: " + ex.Message);

            return 1;
        }
        if (argumentValues.Json)
        {
            // Unlike the analysis path, the whole result object is serialized here, with null
            // properties left out.
            Console.WriteLine(JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull }));
        }
        else if (request.Operation == SwarmOperation.CheckPacks)
        {
            // A pack check run that returns no PackCheck part prints nothing in this section.
            if (result.PackCheck is not null)
            {
                Console.WriteLine("Pack check: " + result.PackCheck.Status);
                foreach (var package in result.PackCheck.Packages)
                {
                    Console.WriteLine("  " + package.DisplayName + " [" + package.Status + "]");
                    // Optional package fields are printed only when they have content, so a
                    // package with no range, description or versions shows just its name and
                    // status line.
                    if (!string.IsNullOrWhiteSpace(package.RequestedRange))
                        Console.WriteLine("    Requested: " + package.RequestedRange);
                    if (!string.IsNullOrWhiteSpace(package.Metadata?.Description))
                        Console.WriteLine("    Description: " + package.Metadata.Description);
                    if (package.ResolvedVersion is not null)
                        Console.WriteLine("    Version: " + package.ResolvedVersion);
                    if (package.InstalledVersion is not null)
                        Console.WriteLine("    Installed: " + package.InstalledVersion);
                    foreach (var check in package.Checks)
                    {
                        Console.WriteLine("    Check " + check.Status + ": " + check.Message);
                        if (!string.IsNullOrWhiteSpace(check.ImpactCode))
                            Console.WriteLine("      Code: " + check.ImpactCode);
                        if (!string.IsNullOrWhiteSpace(check.Details))
                            Console.WriteLine("      Details: " + check.Details);
                    }
                    if (package.Conflicts.Count > 0)
                    {
                        Console.WriteLine("    Conflicts:");
                        foreach (var conflict in package.Conflicts)
                        {
                            // The conflict label takes the first non-null of message, package id,
                            // conflict type and role. For example, a conflict that has only a type
                            // "x" prints "x [x]", because the type is also appended as a tag
                            // whenever it is non-blank.
                            var line = "      - " + (conflict.Message ?? conflict.PackageId ?? conflict.ConflictType ?? conflict.Role ?? "Unknown conflict");
                            if (!string.IsNullOrWhiteSpace(conflict.ConflictType))
                                line += " [" + conflict.ConflictType + "]";
                            Console.WriteLine(line);
                        }
                    }
                    // Graphs with role "included-project" are never listed, and at most 25 of the
                    // rest are printed, in their original order.
                    foreach (var graph in package.Graphs.Where(static g => g.Role != "included-project").Take(25))
                    {
                        var graphLine = "    Graph: Id=" + (graph.GraphId ?? "(unknown)") + ", Role=" + (graph.Role ?? "(unknown)");
                        if (!string.IsNullOrWhiteSpace(graph.Name))
                            graphLine += ", Name=" + graph.Name;
                        if (!string.IsNullOrWhiteSpace(graph.Type))
                            graphLine += ", Type=" + graph.Type;
                        if (!string.IsNullOrWhiteSpace(graph.GraphCategory))
                            graphLine += ", GraphCategory=" + graph.GraphCategory;
                        if (!string.IsNullOrWhiteSpace(graph.Code))
                            graphLine += ", Code=" + graph.Code;
                        if (!string.IsNullOrWhiteSpace(graph.GroupGuid))
                            graphLine += ", ParentGroupId=" + graph.GroupGuid;
                        // The child count is appended only when positive, so zero and negative
                        // counts never appear.
                        if (graph.ChildNodeCount > 0)
                            graphLine += ", ChildNodeCount=" + graph.ChildNodeCount;
                        Console.WriteLine(graphLine);
                    }
                    // The omitted count is measured over the same filtered set. With 30
                    // non-included graphs, 30 minus min(30, 25) gives 5 omitted; with 10, the
                    // result is 0 and no line is printed.
                    var remainingGraphs = package.Graphs.Count(static g => g.Role != "included-project") - Math.Min(package.Graphs.Count(static g => g.Role != "included-project"), 25);
                    if (remainingGraphs > 0)
                        Console.WriteLine("    Graphs omitted: " + remainingGraphs);
                }
            }
        }
        else if (request.Operation == SwarmOperation.Doctor)
        {
            // A Doctor run that returns no Diagnostics part prints nothing in this section.
            if (result.Diagnostics is not null)
            {
                Console.WriteLine("Environment: " + result.Diagnostics.Status);
                if (!string.IsNullOrWhiteSpace(result.Diagnostics.CurrentDirectory))
                    Console.WriteLine("  Current directory: " + result.Diagnostics.CurrentDirectory);
                foreach (var runtime in result.Diagnostics.Runtimes)
                {
                    Console.WriteLine("  Runtime " + runtime.Name + ": " + runtime.Version + " [" + runtime.RuntimeType + ", " + runtime.RuntimeIdentifier + "]");
                }
                // At most 10 SDKs are listed. With 14 entries, the line below reports 4 omitted.
                foreach (var sdk in result.Diagnostics.Sdks.Take(10))
                {
                    Console.WriteLine("  SDK " + sdk.Name + ": " + sdk.Version + " [" + sdk.RuntimeType + ", " + sdk.RuntimeIdentifier + "]");
                }
                if (result.Diagnostics.Sdks.Count > 10)
                    Console.WriteLine("  SDK entries omitted: " + (result.Diagnostics.Sdks.Count - 10));
                // Each package group prints its checks, its index files and its packages, and each
                // of the three sub-sections is skipped when its list is empty.
                foreach (var group in result.Diagnostics.PackageGroups)
                {
                    Console.WriteLine("  Package group " + group.GroupKind + ": " + group.RootPath + " (" + group.PackageCount + ")");
                    if (group.Checks.Count != 0)
                    {
                        foreach (var check in group.Checks)
                        {
                            Console.WriteLine("    Check " + check.Status + ": " + check.Message);
                            if (!string.IsNullOrWhiteSpace(check.ExpectedState))
                                Console.WriteLine("      Expected: " + check.ExpectedState);
                            if (!string.IsNullOrWhiteSpace(check.ActualState))
                                Console.WriteLine("      Actual: " + check.ActualState);
                            if (!string.IsNullOrWhiteSpace(check.RecommendedAction))
                                Console.WriteLine("      Recommended action: " + check.RecommendedAction);
                            // The parent count is shown only when positive, so a check with no
                            // referencing parents prints no count line.
                            if (check.ParentPackageCount > 0)
                                Console.WriteLine("      Parents referencing this package: " + check.ParentPackageCount);
                            if (!string.IsNullOrWhiteSpace(check.ProbeResult))
                                Console.WriteLine("      Probe result: " + check.ProbeResult);
                        }
                    }
                    if (group.IndexFiles.Count != 0)
                    {
                        Console.WriteLine("    Index files:");
                        foreach (var indexFile in group.IndexFiles)
                        {
                            // A missing role is shown as "unknown", and the word "excluded" is
                            // appended to files marked as excluded from restore.
                            var indexLine = "      - " + indexFile.Path + " [" + (indexFile.Role ?? "unknown") + "]";
                            if (indexFile.ExcludedFromRestore)
                                indexLine += " excluded";
                            Console.WriteLine(indexLine);
                            if (!string.IsNullOrWhiteSpace(indexFile.Name))
                                Console.WriteLine("        Name: " + indexFile.Name);
                            if (!string.IsNullOrWhiteSpace(indexFile.RootPackageVersion))
                                Console.WriteLine("        Package version: " + indexFile.RootPackageVersion);
                            // This line prints when either level or style is non-blank, and a null
                            // one is shown as "(none)". For example, level "a" with no style
                            // prints "a / (none)".
                            if (!string.IsNullOrWhiteSpace(indexFile.Level) || !string.IsNullOrWhiteSpace(indexFile.Style))
                                Console.WriteLine("        Level/Style: " + (indexFile.Level ?? "(none)") + " / " + (indexFile.Style ?? "(none)"));
                            // The source kind is always printed for each index file, unlike the
                            // optional fields around it.
                            Console.WriteLine("        Source kind: " + indexFile.Kind);
                            if (!string.IsNullOrWhiteSpace(indexFile.SourcePath))
                                Console.WriteLine("        Source path: " + indexFile.SourcePath);
                            if (!string.IsNullOrWhiteSpace(indexFile.HomeUri))
                                Console.WriteLine("        Home: " + indexFile.HomeUri);
                        }
                    }
                    if (group.Packages.Count != 0)
                    {
                        Console.WriteLine("    Packages:");
                        foreach (var package in group.Packages)
                        {
                            // Each package is printed on one line with all five fields, whatever
                            // their values.
                            Console.WriteLine("      - Id=" + package.Id + "; Version=" + package.Version + "; Origin=" + package.Origin + "; Role=" + package.Role + "; Folder=" + package.FolderPath);
                        }
                    }
                }
                // Environment-wide checks come after all package groups.
                if (result.Diagnostics.Checks.Count != 0)
                {
                    Console.WriteLine("  Checks:");
                    foreach (var check in result.Diagnostics.Checks)
                    {
                        Console.WriteLine("    " + check.Status + ": " + check.Message);
                    }
                }
            }
        }

        // This section prints for any operation whose result carries a Runtime part, unless JSON
        // output was requested.
        if (!argumentValues.Json && result.Runtime is not null)
        {
            Console.WriteLine("Runtime: " + result.Runtime.RuntimeProfile);
            // Summary lines are looked up by fixed check ids; only the first check with each id is
            // printed, and a missing id prints nothing.
            var buildSummary = result.Runtime.Checks.FirstOrDefault(check => check.Id == "build.summary");
            if (buildSummary is not null)
                Console.WriteLine(buildSummary.Message);
            var buildComplete = result.Runtime.Checks.FirstOrDefault(check => check.Id == "build.complete");
            if (buildComplete is not null)
                Console.WriteLine(buildComplete.Message);
            if (result.Runtime.Project is not null)
            {
                Console.WriteLine("Project: " + result.Runtime.Project.Name);
            }
            if (result.Runtime.Applications.Count != 0)
            {
                Console.WriteLine("Resolved applications:");
                // The application list stops at 25 entries; the arrow and path are added only when
                // an assembly path is present.
                foreach (var application in result.Runtime.Applications.Take(25))
                {
                    Console.WriteLine("  - " + application.DisplayName + (application.AssemblyPath is null ? "" : " -> " + application.AssemblyPath));
                }
                if (result.Runtime.Applications.Count > 25)
                    Console.WriteLine("  Applications omitted: " + (result.Runtime.Applications.Count - 25));
                // Build qualities are counted case-insensitively, with the most frequent first and
                // ties ordered by name. For example, Release, release and Debug give "Release:2,
                // Debug:1", with the group key taking the casing of the first match.
                var selectedBuildQualities = result.Runtime.Applications
                    .Where(static application => !string.IsNullOrWhiteSpace(application.BuildQuality))
                    .GroupBy(static application => application.BuildQuality!, StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(static group => group.Count())
                    .ThenBy(static group => group.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(static group => group.Key + ":" + group.Count())
                    .ToArray();
                if (selectedBuildQualities.Length != 0)
                {
                    Console.WriteLine("Selected artifact quality: " + string.Join(", ", selectedBuildQualities));
                }
                // Capabilities from all applications are merged into one list, with blanks
                // removed, duplicates dropped regardless of case and the rest sorted
                // alphabetically.
                var capabilities = result.Runtime.Applications
                    .SelectMany(static application => application.Capabilities)
                    .Where(static value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(static value => value, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                if (capabilities.Length != 0)
                {
                    Console.WriteLine("Selected application capabilities: " + string.Join(", ", capabilities));
                }
            }
            if (result.Runtime.Engines.Count != 0)
            {
                Console.WriteLine("Resolved engines:");
                // Engines follow the same 25-entry limit and omitted count as applications.
                foreach (var engine in result.Runtime.Engines.Take(25))
                {
                    Console.WriteLine("  - " + engine.DisplayName + (engine.AssemblyPath is null ? "" : " -> " + engine.AssemblyPath));
                }
                if (result.Runtime.Engines.Count > 25)
                    Console.WriteLine("  Engines omitted: " + (result.Runtime.Engines.Count - 25));
            }
            if (result.Runtime.Backends.Count != 0)
            {
                Console.WriteLine("Resolved backends:");
                foreach (var backend in result.Runtime.Backends.Take(25))
                {
                    Console.WriteLine("  - " + backend.DisplayName + (backend.AssemblyPath is null ? "" : " -> " + backend.AssemblyPath));
                }
                if (result.Runtime.Backends.Count > 25)
                    Console.WriteLine("  Backends omitted: " + (result.Runtime.Backends.Count - 25));
                var capabilities = result.Runtime.Backends
                    .SelectMany(static backend => backend.Capabilities)
                    .Where(static value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(static value => value, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                if (capabilities.Length != 0)
                {
                    // Only "dual-mode" is reworded; "normal-mode", "ipc" and any other value are
                    // printed as they are.
                    Console.WriteLine("Selected backend capabilities: " + string.Join(", ", capabilities.Select(static value => value switch
                    {
                        "dual-mode" => "dual-mode (normal and IPC)",
                        "normal-mode" => "normal-mode",
                        "ipc" => "ipc",
                        _ => value
                    })));
                }
                // Distinct backend versions keep their first-seen order. A single version gets the
                // singular label; two or more are joined with commas, and no versions means no
                // line.
                var resolvedVersions = result.Runtime.Backends
                    .Select(static backend => backend.Version)
                    .Where(static value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                if (resolvedVersions.Length == 1)
                {
                    Console.WriteLine("Selected backend version: " + resolvedVersions[0]);
                }
                else if (resolvedVersions.Length > 1)
                {
                    Console.WriteLine("Selected backend versions: " + string.Join(", ", resolvedVersions));
                }
            }
            // The runtime checks are listed only when their count differs from the number of
            // top-level result checks; when the counts match, this list is not printed at all.
            if (result.Runtime.Checks.Count != result.Checks.Count)
            {
                Console.WriteLine("Runtime checks:");
                foreach (var check in result.Runtime.Checks)
                {
                    Console.WriteLine(check.Status + ": " + check.Message);
                }
            }
        }

        // The pack-operation part serves both project initialization and pack install, and the
        // header chosen below depends on which operation ran.
        if (!argumentValues.Json && result.PackOperation is not null)
        {
            if (request.Operation == SwarmOperation.InitializeProject)
            {
                // For a new project, the projected version doubles as the created project's
                // version, and "(no version)" is printed when it is null.
                Console.WriteLine("New project created: " + (result.PackOperation.ProjectedVersion ?? "(no version)"));
            }
            else
            {
                Console.WriteLine("Pack install: " + result.PackOperation.Status);
                if (result.PackOperation.ProjectedVersion is not null)
                {
                    Console.WriteLine("Projected project version: " + result.PackOperation.ProjectedVersion);
                }
            }
            if (result.PackOperation.Packages.Count != 0)
            {
                Console.WriteLine("Packages:");
                // Only the first 10 packages are listed; the resolved version follows the status
                // only when it is present.
                foreach (var package in result.PackOperation.Packages.Take(10))
                {
                    Console.WriteLine("  - " + package.DisplayName + " [" + package.Status + "]" + (package.ResolvedVersion is null ? "" : " " + package.ResolvedVersion));
                }
                if (result.PackOperation.Packages.Count > 10)
                {
                    Console.WriteLine("  Packages omitted: " + (result.PackOperation.Packages.Count - 10));
                }
            }
            // The preflight header prints if either list has entries, so an empty list only
            // suppresses its own lines.
            if (result.PackOperation.RestoreSources.Count != 0 || result.PackOperation.CustomRepositories.Count != 0)
            {
                Console.WriteLine("Repository preflight:");
                foreach (var source in result.PackOperation.RestoreSources)
                {
                    // The requested name is preferred as the label, and the configured source name
                    // is used when no name was requested.
                    var sourceLine = "  Restore source '" + (source.RequestedName ?? source.SourceName) + "' -> " + source.ResolvedSource;
                    if (!string.IsNullOrWhiteSpace(source.ConfigurationFile))
                        sourceLine += " [" + source.ConfigurationFile + "]";
                    Console.WriteLine(sourceLine);
                }
                foreach (var repository in result.PackOperation.CustomRepositories)
                {
                    // The repository label falls back from name to repository id to "(unnamed)".
                    var repoLine = "  Custom repo '" + (repository.Name ?? repository.RepositoryId ?? "(unnamed)") + "' -> " + repository.RootPath;
                    if (!string.IsNullOrWhiteSpace(repository.StorageRootSource))
                        repoLine += " [source=" + repository.StorageRootSource + "]";
                    Console.WriteLine(repoLine);
                }
            }
            if (result.PackOperation.Targets.Count != 0)
            {
                Console.WriteLine("Runtime roots:");
                // Each runtime root prints "(unresolved)" when it has no path, followed by that
                // target's own checks.
                foreach (var target in result.PackOperation.Targets)
                {
                    Console.WriteLine("  " + (target.TargetPath ?? "(unresolved)") + " [" + target.Status + "]");
                    foreach (var check in target.Checks)
                    {
                        Console.WriteLine("    " + check.Status + ": " + check.Message);
                    }
                }
            }
        }

        if (!argumentValues.Json && result.Elements.Count != 0)
        {
            Console.WriteLine("Runtime elements:");
            // The limits are 10 elements, the first 5 reused and 5 recompiled artifacts per
            // element, and the first 3 failures per element.
            foreach (var element in result.Elements.Take(10))
            {
                Console.WriteLine("  - " + element.DisplayName + (element.OutputPath is null ? "" : " -> " + element.OutputPath));
                if (element.ReusedArtifacts.Count != 0)
                {
                    Console.WriteLine("    Reused artifacts: " + string.Join(", ", element.ReusedArtifacts.Take(5)));
                }
                if (element.RecompiledArtifacts.Count != 0)
                {
                    Console.WriteLine("    Recompiled artifacts: " + string.Join(", ", element.RecompiledArtifacts.Take(5)));
                }
                if (element.Failures.Count != 0)
                {
                    Console.WriteLine("    Failures: " + string.Join("; ",element.Failures.Take(3)));
                }
            }
            if (result.Elements.Count > 10)
                Console.WriteLine("  Elements omitted: " + (result.Elements.Count - 10));
        }
        // These backend-run messages come last, printed in a fixed order of depiction, connection,
        // ownership and lifecycle, and each one only when a check with its id exists.
        if (!argumentValues.Json && request.Operation == SwarmOperation.RunBackend && result.Runtime is not null)
        {
            var depiction = result.Runtime.Checks.FirstOrDefault(static check => check.Id == "backend.depiction-summary");
            if (depiction is not null)
                Console.WriteLine(depiction.Message);
            var connection = result.Runtime.Checks.FirstOrDefault(static check => check.Id == "backend.connection");
            if (connection is not null)
                Console.WriteLine(connection.Message);
            var ownership = result.Runtime.Checks.FirstOrDefault(static check => check.Id == "harness.ownership");
            if (ownership is not null)
                Console.WriteLine(ownership.Message);
            var lifecycleObservation = result.Runtime.Checks.FirstOrDefault(static check => check.Id == "harness.lifecycle-observation");
            if (lifecycleObservation is not null)
                Console.WriteLine(lifecycleObservation.Message);
        }

        // A result with status Error exits with 1 even when all of its output was printed; every
        // other status exits with 0.
        return result.Status == SwarmResultStatus.Error ? 1 : 0;

    }

    /// <summary>
    /// Receives every progress report from the runner, routes warnings and errors to standard error
    /// with a prefix, and writes ordinary messages to standard output.
    /// </summary>
    static void WriteProgress(SwarmProgress progress)
    {
        // Reports without a non-blank message are dropped whatever their kind, so a kind with no
        // text is never printed.
        if (string.IsNullOrWhiteSpace(progress.Message))
        {
            return;
        }

        switch (progress.Kind)
        {
            case SwarmProgressKind.Warning:
                Console.Error.WriteLine("Warning: " + progress.Message);
                break;
            case SwarmProgressKind.Error:
                Console.Error.WriteLine("Error: " + progress.Message);
                break;
            // Recompiling and reusing reports are never printed, which keeps per-artifact noise
            // out of the console while a build runs.
            case SwarmProgressKind.Recompiling:
            case SwarmProgressKind.Reusing:
                break;
            // Every other kind, including any kind added later, is printed to standard output
            // without a prefix.
            default:
                Console.WriteLine(progress.Message);
                break;

        }
    }

    private static string? NullIfEmpty(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

}
