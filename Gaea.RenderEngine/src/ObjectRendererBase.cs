/*
 * Generic base for renderers tied to one scene object type. It stores the device and the typed
 * object for subclasses, which supply Draw and Dispose.
 */
using System.Numerics;
using DalsaTec.Gaea.RenderEngine.Core;
using DalsaTec.Gaea.RenderEngine.Rendering;

internal abstract class ObjectRendererBase<T> : GizmoRenderable
    where T : SceneObject
{
    protected readonly RenderDevice device;
    protected readonly T sceneObject;
    
    public abstract void Draw(in DrawContext dc);
    
    public abstract void Dispose();

    protected ObjectRendererBase(RenderDevice device, T obj)
    {
        this.device = device;
        sceneObject = obj;
    }

    /// <summary>
    /// Read through the object's Transform on each access, so it always reflects the object's
    /// current placement.
    /// </summary>
    protected Matrix4x4 WorldMatrix => sceneObject.Transform.WorldMatrix;
}
