/*
 * Applies every pointer and key event to one shared InputState. Pointer events also go to the
 * interaction system, with a context built fresh from the scene and render state passed in.
 */
using System.Numerics;
using DalsaTec.Gaea.RenderEngine.Core;
using DalsaTec.Gaea.RenderEngine.Interaction;
using DalsaTec.Gaea.RenderEngine.Rendering;

namespace DalsaTec.Gaea.RenderEngine.Interaction;

public sealed class ViewportController
{
    private readonly RenderScene _renderScene;

    public readonly InputState Input = new();
    public readonly InteractionSystem Interaction = new();

    public ViewportController(RenderScene renderScene)
    {
        _renderScene = renderScene;
    }

    public void ProcessPointer(SceneModel scene, RenderContext renderContext, in PointerEvent e)
    {
        // Input is updated first, so the interaction already sees this event in the shared state.
        Input.Apply(e);
        
        var ctx = new InteractionContext(scene, renderContext, Input, _renderScene);
        Interaction.Process(ctx, e);
    }

    /// <summary>
    /// Key events only change input and never reach the interaction system.
    /// </summary>
    public void ProcessKey(SceneModel scene, RenderContext render, in KeyEvent e) => Input.Apply(e);
    /// <summary>
    /// Clears input and any capture, with no Up sent.
    /// </summary>
    public void ResetInput()
    {
        Input.Reset();
        Interaction.Reset();
    }
}
