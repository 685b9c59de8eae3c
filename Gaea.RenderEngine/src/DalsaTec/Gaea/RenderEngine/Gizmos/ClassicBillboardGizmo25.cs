/*
 * Keeps a draggable, textured billboard marker on the terrain surface. A pointer down starts a
 * Drag25D from the current position and sets the scene's IsInteracting flag. Each move that yields
 * a new position applies it and then re-projects it onto the heightmap, and pointer up clears the
 * flag and ends the drag. When the scene's terrain changes, OnSceneContextChanged snaps the marker
 * again. ClassicBillboardGizmoRenderer draws it through CreateRenderer.
 */
using System.Numerics;
using DalsaTec.Gaea.RenderEngine.Core;
using DalsaTec.Gaea.RenderEngine.Interaction;
using DalsaTec.Gaea.RenderEngine.Rendering;

namespace DalsaTec.Gaea.RenderEngine.Gizmos;

public sealed class ClassicBillboardGizmo25 : SceneObject, IInteractable, ISceneContextAware
{
    public Vector3 WorldPosition => Transform.Position;
    public Vector2 Size = new(10f, 10f);
    public Vector4 Color = new(1f, 1f, 1f, 1f);
    public Texture2D? Texture;
    public BillboardMode BillboardMode = BillboardMode.Cylindrical;
    private readonly Drag25D drag = new();

    public ClassicBillboardGizmo25(string name, Texture2D texture) : base(name)
    {
        Layer = RenderLayer.World;
        RenderStage = WorldStage.Opaque;
        IsPickable = true;
        Texture = texture;
    }

    public void OnSceneContextChanged(SceneModel scene) => SnapToTerrain(scene.Terrain);

    public void SetPosition(Vector3 p) => Transform.Position = p;

    public void SnapToTerrain(TerrainData? terrain)
    {
        // With no terrain the position is left as it is, so Z keeps whatever value was last set.
        if (terrain is null) return;
        SetPosition(terrain.ProjectToTerrain(WorldPosition));
    }

    internal override ObjectRenderer CreateRenderer(RenderDevice device) => new ClassicBillboardGizmoRenderer(device, this);

    public bool OnPointerDown(in InteractionContext ctx, in PointerEvent e)
    {
        drag.Begin(in ctx, e.ScreenPosPx, WorldPosition);
        ctx.Scene.IsInteracting = true;
        return true;
    }

    public void OnPointerMove(in InteractionContext ctx, in PointerEvent e)
    {
        if (drag.TryMove(in ctx.Render, e.ScreenPosPx, out var np))
        {
            ctx.Scene.IsInteracting = true;

            SetPosition(np);
            // This runs after SetPosition, so the drag result supplies only X and Y and the height
            // always comes from the terrain at that spot.
            SnapToTerrain(ctx.Scene.Terrain);
        }
    }

    public void OnPointerUp(in InteractionContext ctx, in PointerEvent e)
    {
        // The flag is cleared before the drag ends; moves that yield no position do not touch it.
        ctx.Scene.IsInteracting = false;

        drag.End();
    }
}
