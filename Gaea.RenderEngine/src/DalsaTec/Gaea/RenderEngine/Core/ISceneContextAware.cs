namespace DalsaTec.Gaea.RenderEngine.Core;

/// <summary>
/// Optional lifecycle hook for viewport controllers that adopt/recreate scene context.
/// </summary>
public interface ISceneContextAware
{
    /// <summary>
    /// Called when the controller adopts or recreates the scene it works on.
    /// </summary>
    void OnSceneContextChanged(SceneModel scene);
}
