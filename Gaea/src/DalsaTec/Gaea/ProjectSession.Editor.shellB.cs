// Members the open, save and bake code of the Shell reads on the engine's ProjectSession.
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea;

internal static class ProjectSessionEditorMembersshellB
{
    extension(ProjectSession)
    {
        /// <summary>The node elements take their nodes' cache status again (after caches were dropped or read back).</summary>
        internal static void TriggerCacheStatusChanged()
        {
            foreach (NodeElement element in O.Graph.Source.Values)
                element.CacheStatus = element.Node.CacheStatus;
        }

        /// <summary>Before another file replaces it, an unsaved project is kept as an autosave.</summary>
        internal static void SaveStartupProject()
        {
            if (ProjectSession.IsModified) ProjectSession.AutoSaveProject("Before opening another file");
        }

        /// <summary>True when every cache of the project is already offloaded to disk.</summary>
        internal static bool IsDiskCacheFrozen => ProjectSession.GetAllCaches().All(x => x.State == CacheState.Offloaded);

        /// <summary>Marks the session as baked at least once.</summary>
        internal static void BakedAtLeastOnce() => ProjectSession.SessionFlags["BakedAtLeastOnce"] = true;

        /// <summary>A save is pending: the file opened is to be saved under a new name.</summary>
        internal static bool PendSave
        {
            get => ProjectSession.SessionFlags.GetValueOrDefault("PendSave");
            set => ProjectSession.SessionFlags["PendSave"] = value;
        }
    }
}
