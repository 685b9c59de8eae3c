/*
 * Compiles a vertex and a fragment shader into one linked GL program and exposes it through the
 * engine's ShaderProgram API. Each setter first turns a uniform name into a location through a
 * per-program cache. It skips the GL call when the location is negative, so setting a uniform the
 * program lacks does nothing. Call Bind first, because the Uniform calls write to whichever
 * program is current. Matrices are handed over in System.Numerics layout without transposition.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using OpenTK.Graphics.OpenGL4;
using DalsaTec.Gaea.RenderEngine.Backends;
using DalsaTec.Gaea.RenderEngine.Rendering;
using OpenTKShaderType = OpenTK.Graphics.OpenGL4.ShaderType;

/// <summary>OpenGL-specific <see cref="ShaderProgram"/> with cached uniform locations.</summary>
internal sealed class GlShaderProgram : ShaderProgram
{
    public int ProgramHandle { get; private set; }

    /// <summary>
    /// Every lookup result is cached, including -1 for names the linker dropped, so each name costs
    /// only one GL query per program.
    /// </summary>
    private readonly Dictionary<string, int> _uniformLocations = new();

    public GlShaderProgram(OpenTKRenderDevice device, string vertexSource, string fragmentSource)
        : base(device)
    {
        int vert = Compile(OpenTKShaderType.VertexShader, vertexSource);
        int frag;
        try
        {
            frag = Compile(OpenTKShaderType.FragmentShader, fragmentSource);
        }
        catch
        {
            GL.DeleteShader(vert);
            throw;
        }
        ProgramHandle = GL.CreateProgram();
        GL.AttachShader(ProgramHandle, vert);
        GL.AttachShader(ProgramHandle, frag);
        GL.LinkProgram(ProgramHandle);
        GL.GetProgram(ProgramHandle, GetProgramParameterName.LinkStatus, out int linked);
        if (linked == 0)
        {
            string log = GL.GetProgramInfoLog(ProgramHandle);
            GL.DeleteProgram(ProgramHandle);
            GL.DeleteShader(vert);
            GL.DeleteShader(frag);
            ProgramHandle = 0;
            throw new InvalidOperationException("Shader link failed: " + log);
        }
        // A linked program keeps its own binary, so the shader objects are detached and deleted
        // here instead of being held until Dispose.
        GL.DetachShader(ProgramHandle, vert);
        GL.DetachShader(ProgramHandle, frag);
        GL.DeleteShader(vert);
        GL.DeleteShader(frag);
    }

    public override void Bind() => GL.UseProgram(ProgramHandle);

    public override void SetTexture(string name, int unit, Texture2D tex)
    {
        ((GlTexture2D)tex).BindToUnit(unit);
        SetUniform(name, unit);
    }

    public override void SetUniform(string name, in Matrix4x4 m)
    {
        int loc = GetLoc(name);
        if (loc < 0) return;
        var mOpenTK = ToOpenTKMatrix(m);
        GL.UniformMatrix4(loc, false, ref mOpenTK);
    }

    public override void SetUniform(string name, in Vector3 v)
    {
        int loc = GetLoc(name);
        if (loc < 0) return;
        GL.Uniform3(loc, v.X, v.Y, v.Z);
    }

    public override void SetUniform(string name, in Vector2 v)
    {
        int loc = GetLoc(name);
        if (loc < 0) return;
        GL.Uniform2(loc, v.X, v.Y);
    }

    public override void SetUniform(string name, in Vector4 v)
    {
        int loc = GetLoc(name);
        if (loc < 0) return;
        GL.Uniform4(loc, v.X, v.Y, v.Z, v.W);
    }

    public override void SetUniform(string name, float v)
    {
        int loc = GetLoc(name);
        if (loc < 0) return;
        GL.Uniform1(loc, v);
    }

    public override void SetUniform(string name, int v)
    {
        int loc = GetLoc(name);
        if (loc < 0) return;
        GL.Uniform1(loc, v);
    }

    public override void SetUniform(string name, uint v)
    {
        int loc = GetLoc(name);
        if (loc < 0) return;
        GL.Uniform1(loc, v);
    }

    /// <summary>
    /// Zeroing the handle makes a second Dispose do nothing.
    /// </summary>
    public override void Dispose()
    {
        if (ProgramHandle != 0)
        {
            GL.DeleteProgram(ProgramHandle);
            ProgramHandle = 0;
        }
    }

    private int GetLoc(string name)
    {
        if (_uniformLocations.TryGetValue(name, out int loc)) return loc;
        loc = GL.GetUniformLocation(ProgramHandle, name);
        _uniformLocations[name] = loc;
        return loc;
    }

    private static int Compile(OpenTKShaderType type, string source)
    {
        int handle = GL.CreateShader(type);
        GL.ShaderSource(handle, source);
        GL.CompileShader(handle);
        GL.GetShader(handle, ShaderParameter.CompileStatus, out int compiled);
        if (compiled == 0)
        {
            string log = GL.GetShaderInfoLog(handle);
            GL.DeleteShader(handle);
            throw new InvalidOperationException($"{type} compile error: {log}");
        }
        return handle;
    }

    /// <summary>
    /// Copies elements one for one, M11..M14 first. With transpose=false, GL then reads the
    /// System.Numerics rows as columns, which turns its row-vector convention (v*M) into the
    /// column-vector product (M*v) that the shaders write.
    /// </summary>
    private static OpenTK.Mathematics.Matrix4 ToOpenTKMatrix(in Matrix4x4 m) =>
        new(m.M11, m.M12, m.M13, m.M14,
            m.M21, m.M22, m.M23, m.M24,
            m.M31, m.M32, m.M33, m.M34,
            m.M41, m.M42, m.M43, m.M44);
}
