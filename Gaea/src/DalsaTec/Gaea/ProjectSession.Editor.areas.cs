// Members the editor's areas (assets, viewport toolbar) read from the engine's ProjectSession under the names they use for them.
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea;

internal static class ProjectSessionEditorMembersareas
{
    private static Action exportableAssetChanged;

    // A node marked or unmarked for export changes the exportable assets.
    static ProjectSessionEditorMembersareas() => NodeGraphHub.NodeExportChanged += _ => exportableAssetChanged?.Invoke();

    extension(ProjectSession)
    {
        /// <summary>Raised when the set of nodes marked for export, or their file names, changed.</summary>
        internal static Action ExportableAssetChanged { get => exportableAssetChanged; set => exportableAssetChanged = value; }

        /// <summary>Gives clashing export file names their node id (as marking a node does), then tells the listeners.</summary>
        internal static void InvokeExportAssetChanged()
        {
            NodeGraphHub.UpdateAllSaveDefinitions();
            exportableAssetChanged?.Invoke();
        }

        /// <summary>Relights the terrain's material with the viewport's sky settings and renders the shown node again.</summary>
        internal static void SetMaterial()
        {
            if (B.Current == null || LastRender.Width == 0) return;
            B.Current.RefreshLighting(new Resolution(LastRender.Width, LastRender.Height), 0, 0);
            B.Rerender();
        }

        /// <summary>The folder camera files are saved to and loaded from.</summary>
        internal static string Cameras => System.IO.Path.Combine(Paths.Docs, "Cameras");
    }
}
