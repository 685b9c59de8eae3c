using DalsaTec.Gaea.RenderEngine.Rendering;

namespace DalsaTec.Gaea.RenderEngine.Interaction;

/// <summary>
/// Owns a projection-specific input adapter and is responsible for applying
/// pending events to <see cref="InputState"/>.
/// </summary>
public interface IInputAdapter : IDisposable
{
    /// <summary>
    /// Applies all pending input events to <see cref="InputState"/>.
    /// </summary>
    void ProcessPending(RenderContext rc);
}
