// G (current-graph globals): the graph tab the previews belong to, as the graph area sets it.
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea;

internal static partial class G
{
    /// <summary>New nodes, groups and notes, and the previews, go to this tab (none: the index stays).</summary>
    internal static void SetPreviewGraphIndex(GraphTab tab)
    {
        if (tab != null) GraphTabIndex = tab.Index;
    }
}
