using DalsaTec.Gaea.RenderEngine.Rendering;

namespace DalsaTec.Gaea.RenderEngine.Backends;

/// <summary>
/// A post-processing effect executed by the OpenGL backend.
/// </summary>
public interface IGlPostProcessEffect : IDisposable
{
    /// <summary>
    /// Display name of the effect.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Whether this effect should run.
    /// </summary>
    bool IsEnabled { get; set; }

    /// <summary>
    /// Applies the effect, reading the input color and depth textures and writing to the output framebuffer.
    /// </summary>
    void Apply(
        OpenTKRenderDevice device,
        RenderContext rc,
        int inputColorTex,
        int depthTex,
        int outputFbo,
        int width,
        int height);
}
