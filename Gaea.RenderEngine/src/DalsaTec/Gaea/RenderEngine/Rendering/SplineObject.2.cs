/*
 * A scene object holding control points and a version counter, visible in both viewport kinds. Its
 * renderer is EmptyRenderer, whose GizmoRenderable.Draw calls an empty Render and whose Dispose
 * does nothing.
 */
using System.Numerics;
using DalsaTec.Gaea.RenderEngine.Core;
using DalsaTec.Gaea.RenderEngine.Rendering;

namespace DalsaTec.Gaea.RenderEngine.Rendering
{
    public sealed class SplineObject : SceneObject
    {
        /// <summary>
        /// Only the list reference is readonly, and its contents can change freely. Version changes
        /// only through MarkDirty, so editors call it after changing the points.
        /// </summary>
        public readonly List<Vector3> ControlPoints = new();

        public int Version { get; private set; }

        public SplineObject(string name) : base(name)
        {
            VisibilityMask = ViewportVisibility.Both;
        }
        
        public void MarkDirty()
            => Version++;

        internal override GizmoRenderable CreateGpuResources(RenderDevice device)
            => new EmptyRenderer();
    }
}

internal sealed class EmptyRenderer : GizmoRenderable, IDisposable
{
    public void Render(in DrawContext dc)
    {
        
    }

    public void Dispose()
    {
    }

    void GizmoRenderable.Draw(in DrawContext dc)
        => Render(in dc);
}
