// Globals: editor-wide view state that the Shell's commands read.
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea;

internal static class Globals
{
    /// <summary>True while the graph shows each node's metrics label.</summary>
    internal static bool ShowMetrics { get; set; }

    /// <summary>The node under the mouse in the graph (null when none), whose connections the popup shows.</summary>
    internal static Node HoveredConnectionView => O.Graph?.Source.Values.FirstOrDefault(x => x.IsMouseOver)?.Node;
}
