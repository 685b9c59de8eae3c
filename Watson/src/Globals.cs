// Folders and files of the Gaea installation that Tasker collects, cleans and resets.
using System.IO;

namespace Watson;

internal static class Globals
{
    /// <summary>
    /// Gaea's data folder, picked as ExportLogsData picks it: a Gaea folder beside this program,
    /// else the user's LocalApplicationData\Gaea.
    /// </summary>
    private static string Data => Directory.Exists(Path.Combine(Tasker.CommonData, "Gaea"))
        ? Path.Combine(Tasker.CommonData, "Gaea")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Gaea");

    internal static string LogFolder => Path.Combine(Data, "Logs");

    /// <summary>The machine-wide Gaea logs, under ProgramData.</summary>
    internal static string SystemLogFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Gaea", "Logs");

    internal static string ConfigFolder => Path.Combine(Data, "Config");

    internal static string SettingsFile => Path.Combine(Data, "Settings.json");

    /// <summary>The terrain the benchmark program builds, shipped beside this program.</summary>
    internal static string BenchmarkFile => Path.Combine(Tasker.CommonData, "Benchmark.terrain");
}
