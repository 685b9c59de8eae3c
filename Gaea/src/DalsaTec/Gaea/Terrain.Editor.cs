// Members the editor reads on Terrain, Project and State as the open project's current terrain, region and portion.
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea;

internal static class TerrainEditorMembers
{
    private static WorldPortion region;

    extension(Terrain)
    {
        internal static Asset CurrentTerrain => ProjectSession.project?.CurrentTerrain;
        internal static Engine.ExecutionContext State { get => ProjectSession.CurrentExecutionContext; set => ProjectSession.CurrentExecutionContext = value; }
        internal static bool EmptyTerrain => ProjectSession.Terrain == null;
        internal static Engine.CurrentPortion? CurrentPortion { get => ProjectSession.Portion; set => ProjectSession.Portion = value ?? Engine.CurrentPortion.Whole; }
        /// <summary>The region the previews are cut to (null: the whole terrain).</summary>
        internal static WorldPortion Region { get => region; set => region = value; }
    }

}

internal static class ProjectEditorMembers
{
    extension(Project)
    {
        internal static Terrain Terrain => ProjectSession.Terrain;
        internal static int GraphIndex => NodeGraphHub.graphIndex;
        internal static Dictionary<int, Group> Groups => ProjectSession.Terrain?.Groups ?? [];
        internal static Dictionary<int, Note> Notes => ProjectSession.Terrain?.Notes ?? [];
        internal static string CurrentFile => ProjectSession.ProjectPath;
        internal static BuildScopeSettings Scope => ProjectSession.CurrentBuildDefinition?.Scope;
        /// <summary>The project's build (sizing) resolution.</summary>
        internal static Resolution Resolution => ProjectSession.SizingResolution;
        /// <summary>The full build output folder for the current settings.</summary>
        internal static string CompleteOutput => BuildOrchestrator.ComputeOutputFolder();

        /// <summary>Bakes the nodes that require baking (the gates); false when none can be baked.</summary>
        internal static async Task<bool> BakeGates()
        {
            if (NodeCacheBaker.GetBakeableNodes().Count == 0) return false;
            await Task.Run(() => NodeCacheBaker.RunBake());
            return true;
        }
    }

    extension(Project project)
    {
        internal string FilePath => ProjectSession.ProjectPath;
    }

}

internal static class StateEditorMembers
{
    extension(State)
    {
        internal static Terrain Terrain => ProjectSession.Terrain;
    }

    extension(Terrain terrain)
    {
        internal int ActiveNodeGraphIndex => NodeGraphHub.graphIndex;
        internal void SetDirty() => ProjectSession.MarkModified();
    }

    extension(Node node)
    {
        /// <summary>The id of the terrain's underlay node (0: none).</summary>
        internal int UnderlayNode { get => ProjectSession.CurrentTerrainState.UnderlayNode; set => ProjectSession.CurrentTerrainState.UnderlayNode = value; }

        /// <summary>Gives the target copies of this node's modifiers, parented to it; returns the copies.</summary>
        internal List<Modifier> CopyModifiersTo(Node target)
        {
            List<Modifier> copies = node.CloneModifiers();
            copies.ForEach(x => x.Parent = target);
            target.Modifiers = copies;
            return copies;
        }
    }
}
