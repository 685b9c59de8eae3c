/*
 * Builds an OpenGL program from vertex and fragment source and forwards typed uniform and texture
 * setters to it by name. Construction compiles both stages, then links. If either step fails, it
 * deletes every GL object made so far and throws InvalidOperationException carrying the driver
 * log. On success the shader objects are freed and only the program is kept. Uniform locations are
 * looked up once per name and cached, and every setter writes to the current program, so Bind must
 * come first.
 */
using System.Collections.Generic;
using System.Numerics;
using OpenTK.Graphics.OpenGL4;
using DalsaTec.Gaea.RenderEngine.Backends;
using DalsaTec.Gaea.RenderEngine.Rendering;
using Matrix4 = OpenTK.Mathematics.Matrix4;
using Texture2D = DalsaTec.Gaea.RenderEngine.Rendering.Texture2D;

internal sealed class GlShaderProgram : ShaderProgram
{
    public int ProgramId { get; private set; }
    private readonly Dictionary<string, int> uniformLocations = new Dictionary<string, int>();

    public GlShaderProgram(OpenTKRenderDevice device, string vertexSource, string fragmentSource) : base(device)
    {
        int vertexShader = CompileShader(ShaderType.VertexShader, vertexSource);
        int fragmentShader;
        try
        {
            fragmentShader = CompileShader(ShaderType.FragmentShader, fragmentSource);
        }
        catch
        {
            // The fragment compile failed and CompileShader already deleted that shader, so only
            // the vertex shader remains to free.
            GL.DeleteShader(vertexShader);
            throw;
        }
        // The shaders compiled separately above; if linking fails they are deleted here along with
        // the program.
        ProgramId = GL.CreateProgram();
        GL.AttachShader(ProgramId, vertexShader);
        GL.AttachShader(ProgramId, fragmentShader);
        GL.LinkProgram(ProgramId);
        GL.GetProgram(ProgramId, GetProgramParameterName.LinkStatus, out int linkStatus);
        if (linkStatus == 0)
        {
            string log = GL.GetProgramInfoLog(ProgramId);
            GL.DeleteShader(vertexShader);
            GL.DeleteShader(fragmentShader);
            GL.DeleteProgram(ProgramId);
            ProgramId = 0;
            throw new System.InvalidOperationException("Program link failed: " + log);
        }
        // A linked program no longer needs its shader objects; detaching before deleting lets the
        // driver free them now rather than when the program is deleted.
        GL.DetachShader(ProgramId, vertexShader);
        GL.DetachShader(ProgramId, fragmentShader);
        GL.DeleteShader(vertexShader);
        GL.DeleteShader(fragmentShader);
    }

    public override void Bind() => GL.UseProgram(ProgramId);

    public override void SetTexture(string name, int unit, Texture2D texture)
    {
        ((GlTexture2D)texture).BindToUnit(unit);
        SetUniform(name, unit);
    }

    public override void SetUniform(string name, in Matrix4x4 value)
    {
        int location = GetUniformLocation(name);
        // A location of -1 means the name is not an active uniform in this program, and the value
        // is dropped without error.
        if (location < 0)
        {
            return;
        }

        Matrix4 matrix = ToOpenTkMatrix(in value);
        // Elements are copied in the same order and uploaded with transpose false, so no
        // transposition happens anywhere here.
        GL.UniformMatrix4(location, transpose: false, ref matrix);
    }

    public override void SetUniform(string name, in Vector3 value)
    {
        int location = GetUniformLocation(name);
        if (location < 0)
        {
            return;
        }

        GL.Uniform3(location, value.X, value.Y, value.Z);
    }

    public override void SetUniform(string name, in Vector2 value)
    {
        int location = GetUniformLocation(name);
        if (location < 0)
        {
            return;
        }

        GL.Uniform2(location, value.X, value.Y);
    }

    public override void SetUniform(string name, in Vector4 value)
    {
        int location = GetUniformLocation(name);
        if (location < 0)
        {
            return;
        }

        GL.Uniform4(location, value.X, value.Y, value.Z, value.W);
    }

    public override void SetUniform(string name, float value)
    {
        int location = GetUniformLocation(name);
        if (location < 0)
        {
            return;
        }

        GL.Uniform1(location, value);
    }

    public override void SetUniform(string name, int value)
    {
        int location = GetUniformLocation(name);
        if (location < 0)
        {
            return;
        }

        GL.Uniform1(location, value);
    }

    public override void SetUniform(string name, uint value)
    {
        int location = GetUniformLocation(name);
        if (location < 0)
        {
            return;
        }

        GL.Uniform1(location, value);
    }

    public override void Dispose()
    {
        // Zeroing the ID makes a second Dispose a no-op.
        if (ProgramId != 0)
        {
            GL.DeleteProgram(ProgramId);
            ProgramId = 0;
        }
    }

    private int GetUniformLocation(string name)
    {
        if (uniformLocations.TryGetValue(name, out int location))
        {
            return location;
        }

        // Misses are cached too, so an absent name costs one driver query per program.
        location = GL.GetUniformLocation(ProgramId, name);
        uniformLocations[name] = location;
        return location;
    }

    private static int CompileShader(ShaderType type, string source)
    {
        int shader = GL.CreateShader(type);
        GL.ShaderSource(shader, source);
        GL.CompileShader(shader);
        GL.GetShader(shader, ShaderParameter.CompileStatus, out int compileStatus);
        // The shader is deleted before throwing, leaving the caller nothing to clean up.
        if (compileStatus == 0)
        {
            string log = GL.GetShaderInfoLog(shader);
            GL.DeleteShader(shader);
            throw new System.InvalidOperationException(type.ToString() + " compile failed: " + log);
        }

        return shader;
    }

    private static Matrix4 ToOpenTkMatrix(in Matrix4x4 matrix) =>
        new Matrix4(
            matrix.M11, matrix.M12, matrix.M13, matrix.M14,
            matrix.M21, matrix.M22, matrix.M23, matrix.M24,
            matrix.M31, matrix.M32, matrix.M33, matrix.M34,
            matrix.M41, matrix.M42, matrix.M43, matrix.M44);
}
