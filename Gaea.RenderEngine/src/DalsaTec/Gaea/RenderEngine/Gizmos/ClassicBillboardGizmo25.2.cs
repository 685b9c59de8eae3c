/*
 * A draggable textured marker with the same press, move and release flow as the annotation
 * billboard, but with no identifier and no events. Pointer down starts a Drag25D, each successful
 * move sets the position and snaps it to the terrain, and pointer up ends the drag. Its renderer
 * treats Size as world units for width, height and lift. Only the offset toward the camera is
 * converted from pixels.
 */
using System.Numerics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.RenderEngine.Core;
using DalsaTec.Gaea.RenderEngine.Interaction;
using DalsaTec.Gaea.RenderEngine.Rendering;

namespace DalsaTec.Gaea.RenderEngine.Gizmos
{
    public sealed class ClassicBillboardGizmo25 : SceneObject, IInteractable, ISceneContextAware
    {
        public Vector3 WorldPosition => Transform.Position;
        /// <summary>
        /// Drawn each frame by the renderer; the renderer's Dispose leaves it alone.
        /// </summary>
        public Texture2D Texture;

        // ---------------- Visual ----------------

        public Vector2 Size = new(10f * 1f, 10f);
        /// <summary>
        /// RGBA tint handed as is to the billboard draw call.
        /// </summary>
        public Vector4 Color = new(1f, 1f, 1f, 1f);
        public BillboardMode BillboardMode = BillboardMode.Cylindrical;

        // ---------------- Drag Handling ----------------

        private Drag25D _drag = new();

        // ---------------- Constructor ----------------

        public ClassicBillboardGizmo25(string name, Texture2D texture)
            : base(name)
        {
            // Pickable world object in the opaque stage, so pointer input can reach the handlers
            // below.
            Layer = RenderLayer.World;
            RenderStage = WorldStage.Opaque;
            IsPickable = true;
            Texture = texture;
        }

        /// <summary>
        /// Re-snaps to the terrain of the new scene context, if it has one.
        /// </summary>
        public void OnSceneContextChanged(SceneModel scene)
                => SnapToTerrain(scene.Terrain);

        public void SetPosition(Vector3 p) => Transform.Position = p;

        /// <summary>
        /// Snaps this gizmo to terrain height if terrain data is present.
        /// </summary>
        /// <param name="terrain"></param>
        public void SnapToTerrain(TerrainData? terrain)
        {
            // With no terrain the position is kept unchanged.
            if (terrain == null) return;
            SetPosition(terrain.ProjectToTerrain(WorldPosition));
        }

        // ------------------------------------------------------------
        // Renderer
        // ------------------------------------------------------------

        internal override GizmoRenderable CreateGpuResources(RenderDevice device) =>
            new ClassicBillboardGizmo25Renderer(device, this);

        // ------------------------------------------------------------

        public bool OnPointerDown(in InteractionContext ctx, in PointerEvent e)
        {
            // Begin stores the state later TryMove calls depend on, so it must precede moves.
            _drag.Begin(ctx, e.ScreenPosPx, WorldPosition);
            ctx.Scene.IsInteracting = true;
            return true;
        }

        public void OnPointerMove(in InteractionContext ctx, in PointerEvent e)
        {
            // A move that yields no new point changes nothing.
            if (!_drag.TryMove(ctx.Render, e.ScreenPosPx, out var newPos))
                return;

            ctx.Scene.IsInteracting = true;
            SetPosition(newPos);
            // Projection runs after the drag result is applied, so terrain decides the final
            // position when present.
            SnapToTerrain(ctx.Scene.Terrain);
        }

        public void OnPointerUp(in InteractionContext ctx, in PointerEvent e)
        {
            // Clears the interaction flag on every release, whether or not the gizmo moved.
            ctx.Scene.IsInteracting = false;
            _drag.End();
        }

        // ------------------------------------------------------------
        // IInteractable explicit glue (since they're also public on the class)

        bool IInteractable.HitTest(in InteractionContext ctx, in PointerEvent e)
            => OnPointerDown(ctx, e);

        /// <summary>
        /// HitTest above starts a drag and answers true; this down callback maps to OnPointerMove
        /// and OnPointerUp2 to OnPointerUp.
        /// </summary>
        void IInteractable.OnPointerDown2(in InteractionContext ctx, in PointerEvent e)
            => OnPointerMove(ctx, e);

        void IInteractable.OnPointerUp2(in InteractionContext ctx, in PointerEvent e)
            => OnPointerUp(ctx, e);

    }
}

// ========================================================================
// Renderer Node
// ========================================================================

internal sealed class ClassicBillboardGizmo25Renderer : ObjectRendererBase<DalsaTec.Gaea.RenderEngine.Gizmos.ClassicBillboardGizmo25>
{
    public ClassicBillboardGizmo25Renderer(RenderDevice device, DalsaTec.Gaea.RenderEngine.Gizmos.ClassicBillboardGizmo25 o)
        : base(device, o) { }

    public override void Draw(in DrawContext ctx)
    {
        // Lifts by half of Size.Y in world units, so Size 10 raises the centre 5 units regardless
        // of distance.
        var pos = sceneObject.WorldPosition + Vector3.UnitZ * sceneObject.Size.Y * 0.5f;
        // Unlike the lift, this toward-camera offset converts half the pixel height to meters at
        // the unlifted anchor.
        pos += ctx.DirectionToCamera(sceneObject.WorldPosition) * ctx.PixelsToMeters(sceneObject.WorldPosition, sceneObject.Size.Y * 0.5f);

        // Width and height are passed as raw Size values, not converted from pixels.
        ctx.DrawTexturedBillboard(
            pos,
            sceneObject.Size.X,
            sceneObject.Size.Y,
            sceneObject.Texture,
            sceneObject.BillboardMode,
            sceneObject.Color);
    }

    public override void Dispose()
    {
        // Texture not owned
    }
}
