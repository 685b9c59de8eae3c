// Members the editor reads from the engine's VariableStore (the project's variables).
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea;

internal static class VariableStoreEditorMembers
{
    extension(VariableStore)
    {
        /// <summary>The variables as Gaea.Swarm arguments on one line: -v key=value for each, values quoted when needed.</summary>
        internal static string ToCommandLine() =>
            string.Join(" ", VariableStore.Variables.Select(x => $"-v {x.Key}={x.Value.Value.ToString().QuoteIfNeeded()}"));
    }
}
