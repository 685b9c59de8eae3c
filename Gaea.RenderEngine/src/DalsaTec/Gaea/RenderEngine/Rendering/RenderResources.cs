/*
 * Abstract GPU resource handles created by a RenderDevice. Each one keeps its device and must be
 * disposed by whoever owns it, as GridObjectRenderer does for its program and mesh.
 */
using System;
using System.Numerics;
using DalsaTec.Gaea.RenderEngine.Core;
using DalsaTec.Gaea.RenderEngine.Rendering.Terrain;

namespace DalsaTec.Gaea.RenderEngine.Rendering;

public abstract class Texture2D(RenderDevice device) : IDisposable
{
    public RenderDevice Device { get; } = device;

    public abstract void Dispose();
}

public abstract class Mesh(RenderDevice device) : IDisposable
{
    public RenderDevice Device { get; } = device;

    public abstract void Dispose();
}

public abstract class ShaderProgram(RenderDevice device) : IDisposable
{
    public RenderDevice Device { get; } = device;

    /// <summary>
    /// DrawContext.DrawMesh binds the program again right before drawing, so uniforms set after a
    /// Bind go to the program that the next Device.Draw uses.
    /// </summary>
    public abstract void Bind();

    public abstract void SetUniform(string name, in Matrix4x4 value);

    public abstract void SetUniform(string name, in Vector3 value);

    public abstract void SetUniform(string name, in Vector2 value);

    public abstract void SetUniform(string name, in Vector4 value);

    public abstract void SetUniform(string name, float value);

    public abstract void SetUniform(string name, int value);

    public abstract void SetUniform(string name, uint value);

    public abstract void SetTexture(string samplerName, int slot, Texture2D texture);

    public abstract void Dispose();
}
