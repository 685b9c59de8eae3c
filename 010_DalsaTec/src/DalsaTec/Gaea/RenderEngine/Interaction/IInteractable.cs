namespace DalsaTec.Gaea.RenderEngine.Interaction;

/// <summary>
/// Opt-in interface for scene elements that receive pointer input when a controller is attached.
/// </summary>
public interface IInteractable
{
    /// <summary>
    /// Hit-test entry point used by controllers.
    /// Returns <see langword="true"/> when the pointer hits this element.
    /// </summary>
    bool HitTest(in InteractionContext ctx, in PointerEvent e);

    /// <summary>
    /// Receives a pointer-down event for this element.
    /// </summary>
    void OnPointerDown2(in InteractionContext ctx, in PointerEvent e);

    /// <summary>
    /// Receives a pointer-up event for this element.
    /// </summary>
    void OnPointerUp2(in InteractionContext ctx, in PointerEvent e);
}
