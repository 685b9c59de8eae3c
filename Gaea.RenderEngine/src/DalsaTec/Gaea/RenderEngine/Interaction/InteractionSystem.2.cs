/*
 * Sends pointer events to at most one captured interactable. A Down with only the left button
 * picks the object under the cursor through the renderer and captures it if its own hit test
 * agrees. Later Move and Up events reach that object only when their pointer id matches, and Up
 * ends the capture.
 */
using System.Numerics;
using DalsaTec.Gaea.RenderEngine.Rendering;

namespace DalsaTec.Gaea.RenderEngine.Interaction;

public sealed class InteractionSystem
{
    private IInteractable? _active;
    /// <summary>
    /// -1 means nothing is captured; it is always cleared together with _active.
    /// </summary>
    private int _activePointerId = -1;

    public void Process(in InteractionContext ctx, in PointerEvent e)
    {
        switch (e.Type)
        {
            case PointerEventType.Down: Begin(ctx, e); break;
            case PointerEventType.Move: Move(ctx, e); break;
            case PointerEventType.Up: End(ctx, e); break;
        }
    }

    private void Begin(in InteractionContext ctx, in PointerEvent e)
    {
        // Exact equality, so any other Buttons value starts nothing.
        if (e.Buttons != PointerButtons.Left) return;

        var target = PickInteractable(ctx, e.ScreenPosPx);
        if (target is null) return;

        if (target.HitTest(ctx, e))
        {
            _active = target;
            _activePointerId = e.PointerId;
        }
    }

    private void Move(in InteractionContext ctx, in PointerEvent e)
    {
        if (_active is null) return;
        // Events from other pointers are dropped, so a second pointer cannot steer the captured
        // object.
        if (e.PointerId != _activePointerId) return;
        _active.OnPointerDown2(ctx, e);
    }

    private void End(in InteractionContext ctx, in PointerEvent e)
    {
        if (_active is null) return;
        if (e.PointerId != _activePointerId) return;

        // Notified before the capture is cleared; Moves are then ignored until the next Down.
        _active.OnPointerUp2(ctx, e);
        _active = null;
        _activePointerId = -1;
    }

    private static IInteractable? PickInteractable(in InteractionContext ctx, in Vector2 screenPosPx)
    {
        ctx.Renderer.RenderPick(ctx.Scene, ctx.Render, screenPosPx, out var hit);
        // A hit that is not an IInteractable yields null, and Begin then does nothing.
        return hit as IInteractable;
    }
    
    /// <summary>
    /// Drops the capture without calling OnPointerUp2.
    /// </summary>
    public void Reset()
    {
        _active = null;
        _activePointerId = -1;
    }
}
