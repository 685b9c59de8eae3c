// B (build engine): the members the graph area calls when a build of the selected node finishes.
using DalsaTec.Gaea.Engine;
using Humanizer;

namespace DalsaTec.Gaea;

internal static partial class B
{
    /// <summary>Shows in the status bar how long the last build of the selected node took.</summary>
    internal static void EmitEnginLastRunTime()
    {
        if (ProjectSession.SelectedNode is { } node)
            O.UpdateStatus($"{node.Name}: {TimeSpan.FromMilliseconds(node.BuildTime).Humanize(minUnit: TimeUnit.Millisecond)}");
    }
}
