namespace DalsaTec.Gaea.RenderEngine.Rendering;

/// <summary>
/// A post-processing effect applied to the final composited frame.
/// </summary>
public interface IPostProcessEffect : IDisposable
{
    /// <summary>
    /// Whether this effect should run.
    /// </summary>
    bool Enabled { get; }

    /// <summary>
    /// Executes the effect.
    /// </summary>
    void Execute();
}
