/*
 * Bundles the scene, render context, input state and renderer for interaction handlers. The draw
 * context is created once, from the render context, when the struct is constructed rather than on
 * each access.
 */
using DalsaTec.Gaea.RenderEngine.Core;
using DalsaTec.Gaea.RenderEngine.Rendering;

namespace DalsaTec.Gaea.RenderEngine.Interaction;

/// <summary>
/// Context passed to interaction handlers during update/render.
/// </summary>
public readonly struct InteractionContext
{
    public readonly SceneModel Scene;
    public readonly RenderContext Render;
    public readonly DrawContext  Draw;
    /// <summary>Current input state.</summary>
    public readonly InputState Input;

    /// <summary>Scene renderer for pick passes.</summary>
    public readonly RenderScene Renderer;

    public InteractionContext(SceneModel scene, RenderContext render, InputState input, RenderScene renderer)
    {
        Scene = scene;
        Render = render;
        Input = input;
        Draw = render.CreateDrawContext();
        Renderer = renderer;
    }
}
