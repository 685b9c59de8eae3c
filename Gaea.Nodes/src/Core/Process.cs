/* The map process the morphology filters call as Process.Invert. */
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea.Nodes.Core;

internal static class Process
{
    internal static Map Invert(Map map) => map.Invert();
}
