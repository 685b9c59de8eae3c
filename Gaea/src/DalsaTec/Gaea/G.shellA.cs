// G (current-graph globals): the graph refreshes the shell asks for after an undo, a build and on exit.
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea;

internal static partial class G
{
    /// <summary>The graph is rebuilt from the restored project, its elements placed again.</summary>
    internal static void Animate() => O.Graph?.Reconstruct();

    /// <summary>Node states are read again from their caches; <paramref name="build"/> also rebuilds the shown node.</summary>
    internal static void RefreshNodes(bool build)
    {
        ProjectSession.RefreshNodeStates();
        O.Graph?.RedrawConnections();
        if (build && ProjectSession.ActiveNode is { } node) B.SafelyBuildNode(node);
    }

    /// <summary>The 2D preview shows the latest build.</summary>
    internal static void RefreshPreviewImage() => O.View2D?.Rerender();

    /// <summary>On exit: the session values are dropped and the graph views reset.</summary>
    internal static void Unload()
    {
        Current.Clear();
        NodeGraphHub.ResetGraph();
    }
}
