/*
 * Keeps a draggable hexagon marker on the terrain surface. A pointer down starts a Drag25D and
 * sets the scene's IsInteracting flag. Each successful move applies the new position and then
 * drops it onto the heightmap height. Pointer up clears the flag and ends the drag. It snaps again
 * whenever the scene's terrain changes, and HexGizmoRenderer draws it.
 */
using System.Numerics;
using DalsaTec.Gaea.RenderEngine.Core;
using DalsaTec.Gaea.RenderEngine.Interaction;
using DalsaTec.Gaea.RenderEngine.Rendering;

namespace DalsaTec.Gaea.RenderEngine.Gizmos;

public sealed class HexGizmo25 : SceneObject, IInteractable, ISceneContextAware
{
    public Vector3 WorldPosition => Transform.Position;
    /// <summary>
    /// RadiusPx is the outer hexagon radius handed to FillPolygon, and the inner fill uses RadiusPx
    /// / 1.2.
    /// </summary>
    public float RadiusPx = 16f;
    public Vector4 InnerColor = new(0.75f, 0.7f, 1f, 1f);
    public Vector4 OuterColor = new(0f, 0f, 0f, 1f);
    private readonly Drag25D drag = new();
    public HexGizmo25(string name) : base(name)
    {
        Layer = RenderLayer.World;
        RenderStage = WorldStage.Opaque;
        IsPickable = true;
    }

    public void OnSceneContextChanged(SceneModel scene) => SnapToTerrain(scene.Terrain);

    public void SetPosition(Vector3 p) => Transform.Position = p;

    public void SnapToTerrain(TerrainData? terrain)
    {
        if (terrain is null) return;
        SetPosition(terrain.ProjectToTerrain(WorldPosition));
    }

    internal override ObjectRenderer CreateRenderer(RenderDevice device) => new HexGizmoRenderer(device, this);

    public bool OnPointerDown(in InteractionContext ctx, in PointerEvent e)
    {
        drag.Begin(in ctx, e.ScreenPosPx, WorldPosition);
        ctx.Scene.IsInteracting = true;
        return true;
    }

    public void OnPointerMove(in InteractionContext ctx, in PointerEvent e)
    {
        // When TryMove reports no position, nothing changes and the marker stays where it was.
        if (drag.TryMove(in ctx.Render, e.ScreenPosPx, out var np))
        {
            ctx.Scene.IsInteracting = true;

            SetPosition(np);
            SnapToTerrain(ctx.Scene.Terrain);
        }
    }

    public void OnPointerUp(in InteractionContext ctx, in PointerEvent e)
    {
        ctx.Scene.IsInteracting = false;

        drag.End();
    }
}
