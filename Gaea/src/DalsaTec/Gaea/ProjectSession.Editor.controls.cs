// Members the property controls read from the engine's ProjectSession.
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea;

internal static class ProjectSessionEditorMemberscontrols
{
    extension(ProjectSession)
    {
        /// <summary>True while the graph shown is not the project's terrain but a macro's network inside it.</summary>
        internal static bool IsInNetwork => ProjectSession.project is { } p && p.CurrentAsset != p.CurrentTerrain;
    }
}
