/*
 * Keeps a dragged gizmo at the same screen offset from the cursor as when it was grabbed, and maps
 * each new cursor position to a world point through a terrain lookup. TryMove returns false until
 * Begin succeeds and again after End.
 */
using DalsaTec.Gaea.RenderEngine.Interaction;
using DalsaTec.Gaea.RenderEngine.Rendering;
using System.Numerics;

namespace DalsaTec.Gaea.RenderEngine.Interaction;

public sealed class Drag25D
{
    private bool _active;
    private Vector2 _offsetPx;

    public bool Begin(in InteractionContext ctx, in Vector2 cursorScreenPx, Vector3 gizmoCenterWorld)
    {
        var gizmoScreenPx = Geometry.WorldToScreen(ctx.Render, gizmoCenterWorld);
        // An unprojectable center is signalled by NaN, so the drag never starts.
        if (float.IsNaN(gizmoScreenPx.X) || float.IsNaN(gizmoScreenPx.Y)) return false;

        // Example: gizmo at (100,50) and cursor at (90,55) give an offset of (10,-5), which
        // TryMove adds back to the cursor.
        _offsetPx = gizmoScreenPx - cursorScreenPx;
        _active = true;
        return true;
    }

    public void End()
    {
        _active = false;
        _offsetPx = default;
    }

    public bool TryMove(in RenderContext rc, in Vector2 cursorScreenPx, out Vector3 newCenterWorld)
    {
        newCenterWorld = default;
        if (!_active) return false;
        var desired = cursorScreenPx + _offsetPx;
        return Geometry.TryGetTerrainPoint(rc, desired, out newCenterWorld);
    }
}
