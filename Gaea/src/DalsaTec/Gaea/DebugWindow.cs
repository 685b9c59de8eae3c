// DebugWindow: what the open debug consoles show of the loaded project.
using System.Windows;
using DalsaTec.Gaea.Dialogs;

namespace DalsaTec.Gaea;

internal static class DebugWindow
{
    /// <summary>Every open debug console gets a line on the project now loaded (file, nodes, caches).</summary>
    internal static void Refresh()
    {
        foreach (DebugConsole console in Application.Current.Windows.OfType<DebugConsole>())
            console.con.AppendLine($"Loaded {ProjectSession.ProjectPath}: {U.Nodes.Count()} nodes, {ProjectSession.GetAllCaches().Length} caches", false);
    }
}
