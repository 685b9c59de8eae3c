/*
 * Routes pointer events to scene objects that implement IInteractable. A left-only press renders a
 * pick pass at the cursor, and if the object hit accepts the press, it becomes the capture owner
 * for that pointer id. Later moves and the release with the same id go only to that owner, and the
 * release ends the capture. Other event types, and presses that hit nothing, are ignored.
 */
using System.Numerics;
using DalsaTec.Gaea.RenderEngine.Core;

namespace DalsaTec.Gaea.RenderEngine.Interaction;

/// <summary>
/// Dispatches pointer events to interactable objects based on pick hits and active capture.
/// </summary>
public sealed class InteractionSystem
{
    /// <summary>
    /// Processes a pointer event against the scene; routes to capture owner or new hit.
    /// </summary>
    public void Process(in InteractionContext ctx, in PointerEvent e)
    {
        switch (e.Type)
        {
            case PointerEventType.Down:
                HandleDown(in ctx, in e);
                break;
            case PointerEventType.Move:
                HandleMove(in ctx, in e);
                break;
            case PointerEventType.Up:
                HandleUp(in ctx, in e);
                break;
            default:
                break;
        }
    }

    private void HandleDown(in InteractionContext ctx, in PointerEvent e)
    {
        // Only the left mouse button starts an interaction
        if (e.Buttons == PointerButtons.Left)
        {
            // The check above is equality, not a flag test, so Left held together with another
            // button does not start an interaction.
            IInteractable? target = PickInteractable(in ctx, e.ScreenPosPx);
            if (target is not null)
            {
                // Returning false from OnPointerDown declines capture, so the object receives no
                // moves or release for this press.
                if (target.OnPointerDown(in ctx, in e))
                {
                    _captureOwner = target;
                    _capturePointerId = e.PointerId;
                }
            }
        }
    }

    private void HandleMove(in InteractionContext ctx, in PointerEvent e)
    {
        if (_captureOwner is not null && e.PointerId == _capturePointerId)
        {
            _captureOwner.OnPointerMove(in ctx, in e);
        }
    }

    private void HandleUp(in InteractionContext ctx, in PointerEvent e)
    {
        if (_captureOwner is not null && e.PointerId == _capturePointerId)
        {
            _captureOwner.OnPointerUp(in ctx, in e);
            _captureOwner = null;
            // -1 marks that there is no capture; the matching check also requires a non-null
            // owner.
            _capturePointerId = -1;
        }
    }

    /// <summary>
    /// Drops the capture without calling OnPointerUp on the owner.
    /// </summary>
    public void Reset()
    {
        _captureOwner = null;
        _capturePointerId = -1;
    }

    private static IInteractable? PickInteractable(in InteractionContext ctx, in Vector2 screenPos)
    {
        // Render a pick frame; renderer owns pick buffer management.
        ctx.Renderer.RenderPick(ctx.Scene, ctx.Render, screenPos, out SceneObject? hit);

        // Objects hit by the pick that do not implement IInteractable are treated as a miss.
        if (hit is IInteractable interactable)
        {
            return interactable;
        }
        
        return null;
    }

    private IInteractable? _captureOwner;
    private int _capturePointerId = -1;
}
