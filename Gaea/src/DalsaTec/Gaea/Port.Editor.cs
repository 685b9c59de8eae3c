// The map a port's connection carries, as the editor's god-mode panels read it.
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea;

internal static class PortEditorMembers
{
    /// <summary>The port's connected map as T (null when unconnected or of another kind).</summary>
    internal static T GetData<T>(this Port port) where T : class => port.GetMap() as T;
}
