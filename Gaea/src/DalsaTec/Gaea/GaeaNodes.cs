// The nodes of the open graph as the statistics window reads them: all of them, and those set for export.
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea;

internal static class GaeaNodes
{
    internal static Node[] All => ProjectSession.Terrain?.Nodes.Values.ToArray() ?? [];
    internal static Node[] Exportables => All.Where(n => n.SaveDefinition?.IsEnabled == true).ToArray();
}
