// BuildNotifier, the editor's name for the engine's BuildOrchestrator, with the members the editor adds.
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea;

internal static class BuildEditorMembers
{
    private static bool devModeTile;

    extension(BuildOrchestrator)
    {
        /// <summary>Tiles are built in the developer's tile test mode (set by SwarmBuilder).</summary>
        internal static bool DevModeTile { get => devModeTile; set => devModeTile = value; }
        internal static string BuildPath => BuildOrchestrator.OutputFolder;
        internal static void ResetSeed() => ProjectSession.RandomSeed = Global.GetRandomSeed();
        internal static void RaiseChanged() => ProjectSession.MarkModified();
    }
}
