/*
 * A scene object placed on the HUD layer and visible in both viewport kinds. Its GPU side is an
 * EmptyRenderer, which draws nothing.
 */
using DalsaTec.Gaea.RenderEngine.Core;

namespace DalsaTec.Gaea.RenderEngine.Rendering;

public sealed class CompassObject : SceneObject
{
    public CompassObject(string name) : base(name)
    {
        Layer = RenderLayer.Hud;
        VisibilityMask = ViewportVisibility.Both;
    }

    internal override GizmoRenderable CreateGpuResources(RenderDevice device)
        => new EmptyRenderer();
}
