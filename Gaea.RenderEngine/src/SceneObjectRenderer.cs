/*
 * Base class for renderers tied to one scene object type. It keeps the device and the typed object
 * for subclasses, and WorldMatrix reads the object's transform fresh on every access.
 */
using System;
using DalsaTec.Gaea.RenderEngine.Core;
using DalsaTec.Gaea.RenderEngine.Rendering;

internal abstract class SceneObjectRenderer<TObject> : ObjectRenderer, IDisposable where TObject : SceneObject
{
	protected readonly RenderDevice device;

	protected readonly TObject sceneObject;

	public abstract void Draw(in DrawContext dc);

	public abstract void Dispose();

	protected SceneObjectRenderer(RenderDevice device, TObject sceneObject)
	{
		this.device = device;
		this.sceneObject = sceneObject;
	}

	protected System.Numerics.Matrix4x4 WorldMatrix => sceneObject.Transform.WorldMatrix;
}
