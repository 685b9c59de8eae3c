/*
 * A textured marker tied to an annotation Guid that the user can drag over the terrain. Pointer
 * down starts a Drag25D from the current position. Each move that yields a new point sets it,
 * projects it onto the scene terrain and raises Dragged, and pointer up ends the drag.
 * DragStarted, Dragged and DragCompleted all carry AnnotationId. The companion renderer converts
 * the pixel Size to meters at the marker each frame and draws a billboard above it.
 */
using System;
using System.Numerics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.RenderEngine.Core;
using DalsaTec.Gaea.RenderEngine.Interaction;
using DalsaTec.Gaea.RenderEngine.Rendering;

namespace DalsaTec.Gaea.RenderEngine.Gizmos
{
    public sealed class BillboardGizmo25 : SceneObject, IInteractable, ISceneContextAware
    {
        /// <summary>
        /// Read only when raising events; subscribers use it to tell which annotation moved.
        /// </summary>
        private Guid _annotationId;

        /// <summary>
        /// Backing delegates for the events below; the custom add/remove accessors combine into
        /// these, and ?.Invoke skips them when nobody subscribed.
        /// </summary>
        private Action<Guid, Vector3>? _dragged;
        private Action<Guid>? _dragStarted;
        private Action<Guid>? _dragCompleted;

        private Action<Guid>? _activated;

        public Vector3 WorldPosition => Transform.Position;
        public Texture2D Texture;

        public Guid AnnotationId
        {
            get => _annotationId;
            set => _annotationId = value;
        }

        public event Action<Guid, Vector3>? Dragged
            { add => _dragged += value; remove => _dragged -= value; }

        public event Action<Guid>? DragStarted
            { add => _dragStarted += value; remove => _dragStarted -= value; }

        public event Action<Guid>? DragCompleted
            { add => _dragCompleted += value; remove => _dragCompleted -= value; }

        public event Action<Guid>? Activated
            { add => _activated += value; remove => _activated -= value; }

        // ---------------- Visual ----------------

        public Vector2 Size = new(10f * 1f, 10f);
        public Vector4 Color = new(1f, 1f, 1f, 1f);
        public BillboardMode BillboardMode = BillboardMode.Cylindrical;

        // ---------------- Drag Handling ----------------

        private Drag25D _drag = new();

        // ---------------- Constructor ----------------

        public BillboardGizmo25(string name, Texture2D texture)
            : base(name)
        {
            // World layer, opaque stage and pickable, so picking can route pointer input to the
            // IInteractable handlers.
            Layer = RenderLayer.World;
            RenderStage = WorldStage.Opaque;
            IsPickable = true;
            Texture = texture;
        }

        /// <summary>
        /// Re-snaps whenever the scene context changes, so a new or changed terrain moves the gizmo
        /// onto its surface.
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
            // Without terrain the position stays exactly as set.
            if (terrain == null) return;
            SetPosition(terrain.ProjectToTerrain(WorldPosition));
        }

        // ------------------------------------------------------------
        // Renderer
        // ------------------------------------------------------------

        internal override GizmoRenderable CreateGpuResources(RenderDevice device) =>
            new BillboardGizmo25Renderer(device, this);

        // ------------------------------------------------------------

        public bool OnPointerDown(in InteractionContext ctx, in PointerEvent e)
        {
            // Records the press point and starting position; later TryMove calls work from this
            // state, so Begin must come before any move.
            _drag.Begin(ctx, e.ScreenPosPx, WorldPosition);
            // Stays set until OnPointerUp clears it.
            ctx.Scene.IsInteracting = true;
            
            _dragStarted?.Invoke(AnnotationId);
            return true;
        }

        public void OnPointerMove(in InteractionContext ctx, in PointerEvent e)
        {
            // When TryMove yields no position, the gizmo neither moves nor raises Dragged.
            if (!_drag.TryMove(ctx.Render, e.ScreenPosPx, out var newPos))
                return;

            ctx.Scene.IsInteracting = true;
            SetPosition(newPos);
            // Projecting after SetPosition means the final position comes from the terrain
            // whenever terrain exists.
            SnapToTerrain(ctx.Scene.Terrain);

            // Subscribers get the snapped position, read back after SnapToTerrain.
            _dragged?.Invoke(AnnotationId, WorldPosition);
        }

        public void OnPointerUp(in InteractionContext ctx, in PointerEvent e)
        {
            // Runs on every pointer up, even with no move in between, so DragCompleted follows
            // each press that reaches here.
            ctx.Scene.IsInteracting = false;

            _drag.End();

            _dragCompleted?.Invoke(AnnotationId);
        }

        // ------------------------------------------------------------
        // IInteractable explicit glue (since they're also public on the class)

        bool IInteractable.HitTest(in InteractionContext ctx, in PointerEvent e)
            => OnPointerDown(ctx, e);

        /// <summary>
        /// Interface routing: HitTest runs OnPointerDown, so answering a hit test starts the drag
        /// and returns true; this second down callback runs OnPointerMove, and OnPointerUp2 runs
        /// OnPointerUp.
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

internal sealed class BillboardGizmo25Renderer : ObjectRendererBase<DalsaTec.Gaea.RenderEngine.Gizmos.BillboardGizmo25>
{
    public BillboardGizmo25Renderer(RenderDevice device, DalsaTec.Gaea.RenderEngine.Gizmos.BillboardGizmo25 o)
        : base(device, o) { }

    public override void Draw(in DrawContext ctx)
    {
        var pos = sceneObject.WorldPosition;

        float w = sceneObject.Size.X;
        float h = sceneObject.Size.Y;

        // Pixel Size becomes meters at the anchor; if PixelsToMeters gives 0.2 m per px, the
        // default 10×10 becomes 2×2 m.
        float wm = ctx.PixelsToMeters(pos, w);
        float hm = ctx.PixelsToMeters(pos, h);

        // Lifts by half the height so that, if the billboard is centred on p, its bottom edge sits
        // at the anchor, then shifts toward the camera by the same half height; with hm = 2, p is
        // 1 m up and 1 m toward the camera.
        var p = pos
              + Vector3.UnitZ * hm * 0.500f
              + ctx.DirectionToCamera(pos) * ctx.PixelsToMeters(pos, h * 0.5f);

        ctx.DrawTexturedBillboard(
            p,
            wm,
            hm,
            sceneObject.Texture,
            sceneObject.BillboardMode,
            sceneObject.Color);
    }

    public override void Dispose()
    {
        // Texture not owned
    }
}
