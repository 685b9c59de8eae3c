using System;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea;

/// <summary>
/// The 3D scene an annotation view is attached to (the viewport's renderer provides it).
/// </summary>
public interface IAnnotationScene
{
}

/// <summary>
/// The 3D view of the shared annotations over a scene. Nothing in the editor attaches one yet
/// (AnnotationHost.Attach3D has no caller), so it only holds its controller and scene.
/// </summary>
public sealed class AnnotationManager3D : IDisposable
{
    public AnnotationManager3D(AnnotationController controller, IAnnotationScene scene)
    {
        Controller = controller;
        Scene = scene;
    }

    public AnnotationController Controller { get; }

    public IAnnotationScene Scene { get; }

    /// <summary>
    /// Called after the terrain was rebuilt; the view has no terrain-bound geometry of its own.
    /// </summary>
    public void RefreshTerrain()
    {
    }

    public void Dispose()
    {
    }
}
