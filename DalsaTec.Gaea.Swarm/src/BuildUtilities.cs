/*
 * Helpers that a Swarm build calls around its main work, all reading and changing the shared
 * static BuildSession and BuildEvents state. CreateBuildPathWithFallback settles
 * BuildEvents.BuildPath and records it in the report, so it has to run before the other helpers,
 * which all read that path. The terrain copy, the "Latest" mirror and the post-build script each
 * act only when the build definition asks for them. SaveReport writes report.txt, and at one level
 * report.json, into that same folder.
 */
using System.Diagnostics;

using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Statistics;

using Serilog;

namespace DalsaTec.Gaea.Swarm;

internal static class BuildUtilities
{
    /// <summary>
    /// Tries the configured path first. If that fails, it rewrites the current terrain's output
    /// destination to the default Builds pattern and tries again. That change stays on the build
    /// definition, and an exception from the second attempt goes to the caller.
    /// </summary>
    public static void CreateBuildPathWithFallback(SwarmContext context)
    {
        try
        {
            BuildEvents.CreateBuildPath();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Could not create build path {BuildPath}. Falling back to the default Builds folder.", BuildEvents.BuildPath);

            context.Report(new SwarmProgress(
                SwarmProgressKind.Warning,
                "The configured build path could not be created. Using the default Builds folder."));

            BuildSession.CurrentProject.CurrentTerrain.BuildDefinition.Output.Destination = @"<Builds>\[Filename]\[+++]";
            BuildEvents.BuildPath = BuildSession.CurrentProject.CurrentTerrain.BuildDefinition.Output.Destination;

            BuildEvents.CreateBuildPath();
        }

        // The report records whichever path was actually created, so SaveReport later writes into
        // the folder that exists.
        context.BuildReport.BuildPath = BuildEvents.BuildPath;
    }

    public static void CopyTerrainIfRequested()
    {
        if (!BuildSession.CurrentProject.CurrentTerrain.BuildDefinition.Runtime.CopyTerrain)
        {
            return;
        }

        try
        {
            // Copies under the terrain's own file name and overwrites an earlier copy. A failure
            // is only logged and does not stop the build.
            File.Copy(BuildSession.TerrainFilePath, Path.Combine(BuildEvents.BuildPath, Path.GetFileName(BuildSession.TerrainFilePath)), true);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to copy terrain file into build output.");
        }
    }

    public static void MaintainPrimeFolderIfRequested()
    {
        // Runs only when the definition asks to maintain the folder and this is a prime build.
        if (!BuildSession.CurrentProject.CurrentTerrain.BuildDefinition.Output.MaintainPrimeFolder || !BuildEvents.PrimeBuild)
        {
            return;
        }

        // Only a backslash counts as a separator. If there is none (-1), or it sits at index 0,
        // there is no parent folder and nothing is mirrored.
        int lastSlash = BuildEvents.BuildPath.LastIndexOf('\\');
        if (lastSlash <= 0)
        {
            return;
        }

        // The sibling folder comes from the parent of the build folder. For example,
        // C:\Builds\Map\003 gives C:\Builds\Map\Latest.
        string primePath = BuildEvents.BuildPath.Substring(0, lastSlash) + @"\Latest";

        // The old mirror is removed completely first, so files from an earlier build do not stay
        // next to the new copy.
        if (Directory.Exists(primePath))
        {
            Directory.Delete(primePath, true);
        }

        Serializer.CopyDirectory(BuildEvents.BuildPath, primePath);
    }

    public static void ExecutePostBuildScript(SwarmContext context)
    {
        string script = BuildSession.CurrentProject.CurrentTerrain.BuildDefinition.Runtime.PostBuildScript;
        if (string.IsNullOrWhiteSpace(script))
        {
            return;
        }

        context.Report(new SwarmProgress(SwarmProgressKind.Integrating, "Executing post-build script..."));

        // The script text is saved as a .bat inside the build folder and then run through the
        // shell. The process handle is disposed right away, and the build does not wait for the
        // script to finish.
        string output = Path.Combine(BuildEvents.BuildPath, "PostBuildScript.bat");
        File.WriteAllText(output, script);
        Process.Start(new ProcessStartInfo
        {
            FileName = output,
            UseShellExecute = true,
        })?.Dispose();
    }

    public static void SaveReport(SwarmBuildReport report)
    {
        // With no path, or a folder that does not exist, no report is written at all.
        if (string.IsNullOrWhiteSpace(report.BuildPath)
            || !Directory.Exists(report.BuildPath))
        {
            return;
        }

        try
        {
            // report.json is written only at exactly the Enhanced level. The timing lines below
            // are added at Enhanced and every higher level.
            if (report.Level == StatisticsLevel.Enhanced)
            {
                SwarmProduction.Write(Path.Combine(report.BuildPath, "report.json"), report);
            }

            string text =
                $"Result: {report.Result}\nProject: {report.ProjectFile}\nBuild Path: {report.BuildPath}\nResolution: {report.Resolution}\nNodes: {report.NodeCount}\nStart: {report.StartTime:O}\nEnd: {report.EndTime:O}\nDuration: {report.Duration}";

            if (report.Level >= StatisticsLevel.Enhanced)
            {
                text += $"\nPeak sampled working set: {report.PeakSampledWorkingSetBytes} bytes\n"
                    + string.Join(
                        "\n",
                        report.NodeTimings
                            .OrderByDescending(x => x.Duration)
                            .Select(x => $"{x.NodeId}: {x.NodeName} - {x.Duration}"));
            }

            text +=
                $"\nNode failure events: {report.NodeFailureEvents}\nExport completion events: {report.ExportCompletionEvents}\nTile completion events: {report.TileCompletionEvents}\n"
                + string.Join("\n", report.Warnings);

            File.WriteAllText(Path.Combine(report.BuildPath, "report.txt"), text);
        }
        catch (Exception ex)
        {
            // A failure while saving is logged as a warning and does not fail the build.
            Log.Warning(ex, "Could not save Swarm build report.");
        }
    }
}
