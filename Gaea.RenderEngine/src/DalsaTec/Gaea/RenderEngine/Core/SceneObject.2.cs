/*
 * Base type for everything a SceneModel holds: it carries the id, pick flag, transform and
 * visibility settings the model reads, an Update hook that does nothing by default, and the
 * abstract factory for the object's GPU renderable.
 */
using DalsaTec.Gaea.RenderEngine.Rendering;

namespace DalsaTec.Gaea.RenderEngine.Core;

public abstract class SceneObject {

    protected SceneObject(string? name) {
        Name = name;
    }

    public string? Name { get; set; }

    public uint Id { get; internal set; }

    public bool IsPickable { get; set; }

    public Transform Transform { get; } = new();

    public bool Visible { get; set; } = true;

    public RenderLayer Layer { get; set; } = RenderLayer.World;

    /// <summary>World-stage assignment.</summary>
    public WorldStage RenderStage { get; set; } = WorldStage.Opaque;

    public ViewportVisibility VisibilityMask { get; set; } = ViewportVisibility.Both;

    public virtual void Update(UpdateContext context) {
    }

    internal abstract GizmoRenderable CreateGpuResources(RenderDevice device);

}
