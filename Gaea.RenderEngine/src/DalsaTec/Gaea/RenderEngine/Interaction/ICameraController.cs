using DalsaTec.Gaea.RenderEngine.Core;
using DalsaTec.Gaea.RenderEngine.Rendering;

namespace DalsaTec.Gaea.RenderEngine.Interaction;

/// <summary>
/// Per-frame adapter mapping input state onto camera movement.
/// </summary>
public interface ICameraController
{
    /// <summary>
    /// Applies camera movement based on the current input state.
    /// </summary>
    void Update(
        Camera camera,
        InputState input,
        float dtSeconds,
        in RenderContext render);

    /// <summary>
    /// The camera action currently in progress, or <see cref="Interaction.CameraAction.None"/> when idle.
    /// Used by the projection layer to provide appropriate cursor feedback.
    /// </summary>
    CameraAction CurrentAction { get; }
}
