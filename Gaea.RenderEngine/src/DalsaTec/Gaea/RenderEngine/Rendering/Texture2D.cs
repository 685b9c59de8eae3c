/*
 * Base for device-created textures. It keeps the owning RenderDevice, and each subclass releases
 * its GPU data in Dispose.
 */
namespace DalsaTec.Gaea.RenderEngine.Rendering;

public abstract class Texture2D : IDisposable
{
    public RenderDevice Device { get; }
    
    protected Texture2D(RenderDevice device)
        => Device = device;
    
    public abstract void Dispose();
}
