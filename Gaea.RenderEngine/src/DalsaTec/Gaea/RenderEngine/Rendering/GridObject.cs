/*
 * Scene object for the ground grid, shown only in 3D viewports and drawn by a GridObjectRenderer,
 * which sends showGrid to its shader as 1 or 0 on every draw.
 */
using DalsaTec.Gaea.RenderEngine.Core;

namespace DalsaTec.Gaea.RenderEngine.Rendering;

public sealed class GridObject : SceneObject
{
    internal bool showGrid = true;

    public float CellSize = 1f;

    public int LineCount = 100;

    public GridObject(string name)
        : base(name)
    {
        base.VisibilityMask = ViewportVisibility.View3D;
    }

    internal override global::ObjectRenderer CreateRenderer(RenderDevice device)
    {
        return new GridObjectRenderer(device, this);
    }
}
