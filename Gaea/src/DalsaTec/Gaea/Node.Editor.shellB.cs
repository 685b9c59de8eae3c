// The node member the open code calls when old data is pruned.
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea;

internal static class NodeEditorMembersshellB
{
    extension(Node node)
    {
        /// <summary>Drops the modifiers that did not load (null entries).</summary>
        internal void PruneModifiers() => node.Modifiers.RemoveAll(x => x == null);
    }
}
