// Members the shell calls on Terrain (the open terrain's portion and notices), Project, Group, Node and MacroAsset.
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;

namespace DalsaTec.Gaea;

internal static class TerrainEditorMembersshellA
{
    extension(Terrain)
    {
        /// <summary>The open terrain changed (undo, portion): the views reload it.</summary>
        internal static void CurrentTerrainChanged() => NodeGraphHub.RaiseTerrainReloaded();

        /// <summary>Tells the listeners of the named terrain values (resolutions; anything else refreshes the views).</summary>
        internal static void RaisePropertyChanged(params string[] names)
        {
            foreach (var name in names)
            {
                if (name == "ProjectResolution") ProjectSession.RaiseSizingResolutionChanged(ProjectSession.CurrentBuildDefinition.Sizing.Resolution);
                else if (name == "Resolution") ProjectSession.RaisePreviewResolutionChanged(ProjectSession.CurrentTerrainState.PreviewResolution);
                else NodeGraphHub.RaiseRefreshRequested();
            }
        }

        /// <summary>A build succeeded: the asset lists catch up.</summary>
        internal static void RaiseAssetUsageChanged() => ProjectSession.ExportableAssetChanged?.Invoke();

        /// <summary>Previews stay as they are while the renderer is suspended.</summary>
        internal static bool FreezePreviews => B.Current?.IsSuspended ?? false;

        /// <summary>The portion changed: every node's caches are stale and the views refresh.</summary>
        internal static void Update()
        {
            foreach (var node in G.Nodes) ProjectSession.MarkNodeCachesStale(node.Id);
            ProjectSession.RequestRefresh();
        }
    }

    extension(Terrain terrain)
    {
        /// <summary>The terrain is previewed over the given portion.</summary>
        internal void SetAsCurrent(CurrentPortion portion) => ProjectSession.Portion = portion;
    }

    extension(Project)
    {
        /// <summary>After baking changes: node states are read again from their caches and the views refresh.</summary>
        internal static void RefreshMessages()
        {
            ProjectSession.RefreshNodeStates();
            NodeGraphHub.RaiseRefreshRequested();
        }
    }

    extension(Group group)
    {
        /// <summary>The group's position and size are grown to take in its children (nodes and notes of the terrain).</summary>
        internal void AutomaticResize(Terrain terrain)
        {
            const float padding = 20f;
            var points = group.Children
                .Select(id => terrain.Nodes.TryGetValue(id, out var n) ? n.Position : terrain.Notes.TryGetValue(id, out var t) ? t.Position : (Float2?)null)
                .Where(p => p.HasValue).Select(p => p.Value).ToArray();
            if (points.Length == 0) return;
            var left = points.Min(p => p.X) - padding;
            var top = points.Min(p => p.Y) - padding;
            group.Position = new Float2(left, top);
            group.Size = new Float2(Math.Max(group.Size.X, points.Max(p => p.X) + padding - left), Math.Max(group.Size.Y, points.Max(p => p.Y) + padding - top));
        }
    }

    extension(Node node)
    {
        /// <summary>Each input's connection record is written from its live connection.</summary>
        internal void LinkPorts()
        {
            foreach (var port in node.Ins) port.UpdateConnectionRecord();
        }
    }

    extension(MacroAsset)
    {
        /// <summary>A macro used inside the macro takes its variables (and ports) from its own asset again.</summary>
        internal static void AjustBuiltInVariables(Node node)
        {
            if (node is Macro macro) macro.SetupMacro();
        }
    }
}
