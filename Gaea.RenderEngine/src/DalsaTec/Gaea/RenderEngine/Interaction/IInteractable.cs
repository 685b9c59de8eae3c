namespace DalsaTec.Gaea.RenderEngine.Interaction;

/// <summary>
/// Opt-in interface for scene elements that receive pointer input when a controller is attached.
/// </summary>
public interface IInteractable
{
    /// <summary>
    /// Pointer-down entry point used by controllers.
    /// Returns <see langword="true"/> when the pointer hits this element and it takes capture.
    /// </summary>
    bool OnPointerDown(in InteractionContext ctx, in PointerEvent e);

    /// <summary>
    /// Receives pointer moves while this element holds capture.
    /// </summary>
    void OnPointerMove(in InteractionContext ctx, in PointerEvent e);

    /// <summary>
    /// Receives a pointer-up event for this element.
    /// </summary>
    void OnPointerUp(in InteractionContext ctx, in PointerEvent e);
}
