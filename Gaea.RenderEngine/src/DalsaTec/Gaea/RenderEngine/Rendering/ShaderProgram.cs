/*
 * Abstract shader program created by a RenderDevice. Bind makes it current, and the typed
 * SetUniform overloads and SetTexture assign values by their name in the shader. Matrix and vector
 * overloads take in parameters.
 */
using System.Numerics;

namespace DalsaTec.Gaea.RenderEngine.Rendering;

public abstract class ShaderProgram : IDisposable
{
    public RenderDevice Device { get; }
    
    protected ShaderProgram(RenderDevice device)
        => Device = device;
    
    public abstract void Bind();

    public abstract void SetUniform(string name, in Matrix4x4 value);
    public abstract void SetUniform(string name, in Vector3 value);
    public abstract void SetUniform(string name, in Vector2 value);
    public abstract void SetUniform(string name, in Vector4 value);
    public abstract void SetUniform(string name, float value);
    public abstract void SetUniform(string name, int value);
    public abstract void SetUniform(string name, uint value); 
    
    /// <summary>
    /// slot chooses the texture unit that the sampler named samplerName reads from.
    /// </summary>
    public abstract void SetTexture(string samplerName, int slot, Texture2D texture);
    
    public abstract void Dispose();
}
