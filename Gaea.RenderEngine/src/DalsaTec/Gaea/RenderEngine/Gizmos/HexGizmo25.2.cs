/*
 * A draggable hexagon marker whose radius is given in screen pixels. Pointer down starts a
 * Drag25D, each successful move sets the position and snaps it to the scene terrain, and pointer
 * up clears the interaction flag. The renderer pushes the hex toward the camera by 1.5 radii in
 * meters. It then fills the outer colour at full radius and the inner colour at a smaller radius
 * over it, leaving a border ring. The six unit vertices are computed once and shared by every
 * instance.
 */
using System;
using System.Numerics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.RenderEngine.Core;
using DalsaTec.Gaea.RenderEngine.Interaction;
using DalsaTec.Gaea.RenderEngine.Rendering;

namespace DalsaTec.Gaea.RenderEngine.Gizmos
{
    public sealed class HexGizmo25 : SceneObject, IInteractable, ISceneContextAware
    {
        // ---------------- Pose ----------------

        public Vector3 WorldPosition => Transform.Position;

        // ---------------- Visual ----------------

        /// <summary>
        /// Hex radius in screen pixels (world size = PixelsToMeters(...)).
        /// </summary>
        public float RadiusPx = 16f;

        /// <summary>
        /// Fill for the smaller inner hex drawn over the outer one.
        /// </summary>
        public Vector4 InnerColor = new(0.75f, 0.70f, 1.0f, 1.0f);
        /// <summary>
        /// Visible only as the ring left between the two radii.
        /// </summary>
        public Vector4 OuterColor = new(0f, 0f, 0f, 1f);

        // ---------------- Drag Handling ----------------

        private Drag25D _drag = new();

        // ---------------- Constructor ----------------

        public HexGizmo25(string name)
            : base(name)
        {
            // Pickable world object in the opaque stage, so pointer input can reach the handlers
            // below.
            Layer = RenderLayer.World;
            RenderStage = WorldStage.Opaque;
            IsPickable = true;
        }

        /// <summary>
        /// Re-snaps to the scene terrain whenever the context changes.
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
            // No terrain leaves the position untouched.
            if (terrain == null) return;
            SetPosition(terrain.ProjectToTerrain(WorldPosition));
        }

        // ---------------- Interaction ----------------

        public bool OnPointerDown(in InteractionContext ctx, in PointerEvent e)
        {
            // Begin must run before moves, since TryMove works from the state it records.
            _drag.Begin(ctx, e.ScreenPosPx, WorldPosition);
            ctx.Scene.IsInteracting = true;
            return true;
        }

        public void OnPointerMove(in InteractionContext ctx, in PointerEvent e)
        {
            // A failed move leaves position and the interaction flag untouched.
            if (!_drag.TryMove(ctx.Render, e.ScreenPosPx, out var newPos))
                return;

            ctx.Scene.IsInteracting = true;
            SetPosition(newPos);
            // Projection after SetPosition lets the terrain decide the final point when present.
            SnapToTerrain(ctx.Scene.Terrain);
        }

        public void OnPointerUp(in InteractionContext ctx, in PointerEvent e)
        {
            // Cleared on every release, moved or not.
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

        // ---------------- Renderer Node ----------------

        internal override GizmoRenderable CreateGpuResources(RenderDevice device) =>
            new HexGizmo25Renderer(device, this);
    }
}

// ========================================================================
// Renderer Node
// ========================================================================

internal sealed class HexGizmo25Renderer : ObjectRendererBase<DalsaTec.Gaea.RenderEngine.Gizmos.HexGizmo25>
{
    public HexGizmo25Renderer(RenderDevice device, DalsaTec.Gaea.RenderEngine.Gizmos.HexGizmo25 o)
        : base(device, o) { }

    public override void Draw(in DrawContext ctx)
    {
        var pos = sceneObject.WorldPosition;
        // Shifts toward the camera by 1.5 radii converted to meters; with the default 16 px, that
        // is 24 px worth of distance at the anchor.
        var p = pos + (ctx.DirectionToCamera(pos) * ctx.PixelsToMeters(pos, sceneObject.RadiusPx*1.5f));

        // Drawn first so the inner fill covers its centre.
        ctx.FillPolygon(p, s_unitHexVertices, sceneObject.RadiusPx, sceneObject.OuterColor, PolygonFillMode.Fan);
        // Divides the radius by 1.2, so 16 px becomes about 13.3 px and a ring about 2.7 px wide
        // stays in OuterColor.
        ctx.FillPolygon(p, s_unitHexVertices, sceneObject.RadiusPx/1.2f, sceneObject.InnerColor, PolygonFillMode.Fan);
    }

    /// <summary>
    /// Built once per process and shared by all renderers; FillPolygon scales it by the radius.
    /// </summary>
    private static readonly Vector2[] s_unitHexVertices = CreateUnitHex();

    private static Vector2[] CreateUnitHex()
    {
        var v = new Vector2[6];
        // Steps 60 degrees per vertex, starting at (1, 0).
        for (int i = 0; i < 6; i++)
        {
            float a = (float)((Math.PI / 3.0) * i);
            // Sine is negated, so i = 1 gives about (0.5, -0.866) and the vertices run the
            // opposite way round from the standard counterclockwise order.
            v[i] = new Vector2((float)Math.Cos(a), -(float)Math.Sin(a));
        }
        return v;
    }

    public override void Dispose()
    {
        // Nothing owned
    }
}
