/*
 * Base for everything placed in the scene. It carries a name, an Id, picking and visibility flags,
 * render layer and stage, a viewport mask and its own Transform. The Id stays 0 until
 * SceneModel.AddObject assigns one. Subclasses must supply their renderer through CreateRenderer
 * and may override Update.
 */
using DalsaTec.Gaea.RenderEngine.Rendering;

namespace DalsaTec.Gaea.RenderEngine.Core;

public abstract class SceneObject
{
    public string Name
    {
        get => name;
        set => name = value;
    }

    public uint Id
    {
        get => id;
        internal set => id = value;
    }

    /// <summary>
    /// SceneModel reads this only inside AddObject, so changing it later does not add or remove the
    /// object from picking.
    /// </summary>
    public bool IsPickable
    {
        get => pickable;
        set => pickable = value;
    }

    public bool Visible
    {
        get => visible;
        set => visible = value;
    }

    public RenderLayer Layer
    {
        get => layer;
        set => layer = value;
    }

    public WorldStage RenderStage
    {
        get => renderStage;
        set => renderStage = value;
    }

    public ViewportVisibility VisibilityMask
    {
        get => visibility;
        set => visibility = value;
    }

    public Transform Transform => transform;

    private string name;
    private uint id;
    private bool pickable;
    /// <summary>
    /// Objects start visible, and SceneModel.Update skips any whose Visible is false.
    /// </summary>
    private bool visible = true;
    private RenderLayer layer;
    private WorldStage renderStage = WorldStage.Opaque;
    private ViewportVisibility visibility = ViewportVisibility.Both;
    private readonly Transform transform = new();

    protected SceneObject(string name)
    {
        this.name = name;
    }

    public virtual void Update(UpdateContext context)
    {
    }

    internal abstract ObjectRenderer CreateRenderer(RenderDevice device);
}
