/*
 * Fills a convex polygon given as 2D points offset from a world origin. Draw turns the polygon
 * into a triangle list fanned from its first point and uploads it into a reusable dynamic vertex
 * buffer. It then draws with either a tint program or a picking program that writes the pick id's
 * bits, both sharing one vertex shader. The previously bound vertex array, array buffer and
 * program are restored afterwards.
 */
using System;
using System.Numerics;
using OpenTK.Graphics.OpenGL4;
using DalsaTec.Gaea.RenderEngine.Backends;
using DalsaTec.Gaea.RenderEngine.Rendering;

/// <summary>OpenGL convex-polygon renderer — triangle-fan fill.</summary>
internal sealed class PolygonRenderer : IDisposable
{
    private readonly OpenTKRenderDevice _device;
    private PickingShaderPair _shaders;
    private int _vao, _vbo;
    private int _vboCapacity;
    /// <summary>
    /// The fan array is kept between calls, so repeated draws of similar size do not allocate.
    /// </summary>
    private Vector2[] _fanVerts = Array.Empty<Vector2>();

    public PolygonRenderer(OpenTKRenderDevice device)
    {
        _device = device;
        _vao   = GL.GenVertexArray();
        _vbo   = GL.GenBuffer();
        _vboCapacity = 0;
        string vertex = ShaderIncludeResolver.Resolve(@"
#version 450
layout(location=0) in vec2 aPos;
uniform mat4 _mvp;
uniform vec3 _transform;

void main()
{
    gl_Position = _mvp * vec4(_transform + vec3(aPos, 0.0), 1.0);
}
");
        ShaderProgram normal = device.CreateProgram(vertex, ShaderIncludeResolver.Resolve(@"
#version 450
out vec4 FragColor;
uniform vec4 _tintColor;

void main()
{
    FragColor = _tintColor;
}
"));
        ShaderProgram picking = device.CreateProgram(vertex, ShaderIncludeResolver.Resolve(@"
#version 450
out vec4 FragColor;
uniform uint _pickId;

void main()
{
    FragColor = vec4(uintBitsToFloat(_pickId));
}
"));
        _shaders = new PickingShaderPair(normal, picking);
    }

    /// <summary>Draws a convex polygon offset by <paramref name="origin"/> using a triangle fan.</summary>
    public void Draw(in DrawContext ctx, in Vector3 origin, ReadOnlySpan<Vector2> points,
        float borderThicknessPixels, in Vector4 tint)
    {
        // A disposed renderer draws nothing.
        if (_shaders == null) return;
        int n = points.Length;
        if (n < 3) return;

        // Build triangle-fan vertex array: first point + each consecutive pair
        int required = (n - 2) * 3;
        if (_fanVerts.Length < required)
            _fanVerts = new Vector2[Math.Max(required, _fanVerts.Length * 2)];
        int vi = 0;
        Vector2 fanCenter = points[0];
        for (int i = 1; i < n - 1; i++)
        {
            _fanVerts[vi++] = fanCenter;
            _fanVerts[vi++] = points[i];
            _fanVerts[vi++] = points[i + 1];
        }

        int prevVao  = GL.GetInteger(GetPName.VertexArrayBinding);
        int prevVbo  = GL.GetInteger(GetPName.ArrayBufferBinding);
        int prevPrg  = GL.GetInteger(GetPName.CurrentProgram);

        int neededBytes = required * 2 * sizeof(float);
        GL.BindVertexArray(_vao);
        GL.BindBuffer(BufferTarget.ArrayBuffer, _vbo);
        // The GPU buffer likewise only grows, and smaller uploads overwrite its start with
        // BufferSubData.
        if (neededBytes > _vboCapacity)
        {
            GL.BufferData(BufferTarget.ArrayBuffer, neededBytes, _fanVerts, BufferUsageHint.DynamicDraw);
            _vboCapacity = neededBytes;
        }
        else
            GL.BufferSubData(BufferTarget.ArrayBuffer, IntPtr.Zero, neededBytes, _fanVerts);
        // The attribute layout is set on every draw while the VAO and this buffer are bound, so
        // the VAO records this buffer as the source.
        GL.EnableVertexAttribArray(0);
        GL.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, 2 * sizeof(float), 0);

        ShaderProgram shader = _shaders.SelectProgram(ctx);
        shader.Bind();
        Matrix4x4 identity = Matrix4x4.Identity;
        // With an identity model matrix this is the plain world-to-clip transform. The shader adds
        // origin to each point at z = 0, so the points are XY offsets in world units.
        var mvp = ctx.WorldViewProj(in identity);
        shader.SetUniform("_mvp",       in mvp);
        shader.SetUniform("_transform", in origin);
        var vp = new Vector2(ctx.Viewport.Width, ctx.Viewport.Height);
        shader.SetUniform("_viewportSize",       in vp);
        shader.SetUniform("_borderThicknessPixels", borderThicknessPixels);
        if (ctx.IsPicking)
        {
            uint id = ctx.PickId;
            shader.SetUniform("_pickId", id);
        }
        else
        {
            shader.SetUniform("_tintColor", in tint);
        }

        GL.BindVertexArray(_vao);
        GL.DrawArrays(PrimitiveType.Triangles, 0, required);

        GL.UseProgram(prevPrg);
        GL.BindBuffer(BufferTarget.ArrayBuffer, prevVbo);
        GL.BindVertexArray(prevVao);
    }

    public void Dispose()
    {
        _shaders?.Dispose();
        _shaders = null;
        if (_vbo != 0) { GL.DeleteBuffer(_vbo); _vbo = 0; }
        if (_vao != 0) { GL.DeleteVertexArray(_vao); _vao = 0; }
    }
}
