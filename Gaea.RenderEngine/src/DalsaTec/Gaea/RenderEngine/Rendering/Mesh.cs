/*
 * Base for device-created meshes. It records the owning RenderDevice and leaves the release of GPU
 * data to each subclass's Dispose.
 */
namespace DalsaTec.Gaea.RenderEngine.Rendering;

public abstract class Mesh : IDisposable
{
    public RenderDevice Device { get; }
    
    protected Mesh(RenderDevice device)
        => Device = device;
    
    public abstract void Dispose();
}
