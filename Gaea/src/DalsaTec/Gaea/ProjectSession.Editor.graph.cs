// Members the graph canvas calls on the engine's ProjectSession (under its name SessionManager) when exports change.
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea;

internal static class ProjectSessionEditorMembersgraph
{
    extension(ProjectSession)
    {
        /// <summary>The export filenames of the nodes marked for export are made unique again.</summary>
        internal static void RefreshExport() => NodeGraphHub.UpdateAllSaveDefinitions();

        /// <summary>The set of nodes marked for export changed: the export view is rebuilt.</summary>
        internal static void SetExports() => O.AssetArea?.RecreateExportView();
    }
}
