/*
 * Draws a world-space polyline as a ribbon of constant pixel width and builds every triangle on
 * the GPU. The public Draw packs the points as vec4s into a shader storage buffer. An
 * attribute-less vertex array then drives count·6 vertices, and the vertex shader turns each group
 * of six into a quad between two consecutive points. The private overload saves and restores the
 * bound program, vertex array and storage buffer, so the surrounding GL state is unchanged.
 */
using System;
using System.Numerics;
using OpenTK.Graphics.OpenGL4;
using DalsaTec.Gaea.RenderEngine.Backends;
using DalsaTec.Gaea.RenderEngine.Rendering;

/// <summary>OpenGL screen-space line renderer (GPU triangle expansion).</summary>
internal sealed class RibbonRenderer : IDisposable
{
    /// <summary>
    /// Segment s spans _points[s+1] and _points[s+2]. Corners 0-2 form a+, b+, a- and corners 3-5
    /// form a-, b+, b-, making one quad. The pixel-space direction is turned 90°, divided by half
    /// the viewport to reach NDC, then multiplied by w so it survives the perspective divide: 4 px
    /// on an 800 px wide viewport gives 2/400 = 0.005 NDC per side.
    /// </summary>
    private const string VertexSource = @"
#version 450
layout(std430, binding = 0) readonly buffer Segments { vec4 _points[]; };

uniform mat4 _projection;
uniform vec2 _viewportSize;
uniform float _thickness;

void main()
{
    int seg    = gl_VertexID / 6;
    int corner = gl_VertexID % 6;
    vec4 a = _projection * _points[seg + 1];
    vec4 b = _projection * _points[seg + 2];
    vec2 halfSize = _viewportSize * 0.5;
    vec2 dir = (b.xy / b.w - a.xy / a.w) * halfSize;
    dir = length(dir) > 1e-6 ? normalize(dir) : vec2(1.0, 0.0);
    vec2 offset = vec2(-dir.y, dir.x) * (_thickness * 0.5) / halfSize;
    bool useB  = corner == 1 || corner == 4 || corner == 5;
    float side = (corner == 0 || corner == 1 || corner == 4) ? 1.0 : -1.0;
    vec4 p = useB ? b : a;
    gl_Position = p + vec4(offset * side * p.w, 0.0, 0.0);
}
";

    private const string FragmentSource = @"
#version 450
out vec4 FragColor;
uniform vec4 _tintColor;

void main()
{
    FragColor = _tintColor;
}
";

    private const string PickFragmentSource = @"
#version 450
out vec4 FragColor;
uniform uint _pickId;

void main()
{
    FragColor = vec4(uintBitsToFloat(_pickId));
}
";

    private readonly OpenTKRenderDevice _device;
    private int _vao, _ssbo;
    private int _ssboCapacity;
    private PickingShaderPair _shaders;

    public RibbonRenderer(OpenTKRenderDevice device)
    {
        _device  = device;
        _vao     = GL.GenVertexArray();
        _ssbo    = GL.GenBuffer();
        _ssboCapacity = 0;
        ShaderProgram normal = device.CreateProgram(VertexSource, FragmentSource);
        ShaderProgram picking = device.CreateProgram(VertexSource, PickFragmentSource);
        _shaders = new PickingShaderPair(normal, picking);
    }

    /// <summary>Draws a world-space polyline with a constant pixel-width on screen.</summary>
    public void Draw(in DrawContext ctx, in Matrix4x4 transform, ReadOnlySpan<Vector3> points,
        float thickness, in Vector4 tint, bool closeLoop)
    {
        // Once Dispose has run, the programs are gone and drawing does nothing.
        if (_shaders == null) return;
        int n = points.Length;

        if (!closeLoop)
        {
            if (n < 2) return;
            // The array holds the n points at indices 1..n plus one extrapolated point on each
            // side, so n - 1 segments are drawn.
            var segs = new Vector4[n + 2];
            Vector3 p0p = points[0]; Vector3 p1p = points[1];
            Vector3 pNp = points[n-2]; Vector3 pNN = points[n-1];
            Vector3 ghost0 = p0p + (p0p - p1p);
            Vector3 ghostN = pNN + (pNN - pNp);
            segs[0] = new Vector4(ghost0.X, ghost0.Y, ghost0.Z, 1f);
            for (int i = 0; i < n; i++) { Vector3 p = points[i]; segs[i+1] = new Vector4(p.X, p.Y, p.Z, 1f); }
            segs[n+1] = new Vector4(ghostN.X, ghostN.Y, ghostN.Z, 1f);
            
            Draw(in ctx, in transform, segs, n - 1, thickness, in tint);
        }
        else
        {
            // A closed loop needs at least a triangle.
            if (n < 3) return;
            var segs = new Vector4[n + 3];
            Vector3 first = points[0];
            Vector3 last  = points[n - 1];
            Vector3 second = points[1];
            
            // The points sit at 1..n and the first point is repeated at n+1, so segment n-1 runs
            // from the last point back to the first, giving n segments in all.
            segs[0] = new Vector4(last.X, last.Y, last.Z, 1f);
            for (int i = 0; i < n; i++) { Vector3 p = points[i]; segs[i+1] = new Vector4(p.X, p.Y, p.Z, 1f); }
            segs[n+1] = new Vector4(first.X, first.Y, first.Z, 1f);
            segs[n+2] = new Vector4(second.X, second.Y, second.Z, 1f);
            
            Draw(in ctx, in transform, segs, n, thickness, in tint);
        }
    }

    private void Draw(in DrawContext ctx, in Matrix4x4 transform, Vector4[] segs,
        int count, float thickness, in Vector4 tint)
    {
        int prevVao     = GL.GetInteger(GetPName.VertexArrayBinding);
        int prevPrg     = GL.GetInteger(GetPName.CurrentProgram);
        int prevSsbo    = GL.GetInteger(GetPName.ShaderStorageBufferBinding);

        // Upload segments to SSBO (binding 0)
        int byteSize = segs.Length * 4 * sizeof(float);
        GL.BindBuffer(BufferTarget.ShaderStorageBuffer, _ssbo);
        // The storage buffer only grows. It is reallocated when a larger array arrives and
        // otherwise overwritten in place from its start.
        if (byteSize > _ssboCapacity)
        {
            GL.BufferData(BufferTarget.ShaderStorageBuffer, byteSize, segs, BufferUsageHint.DynamicDraw);
            _ssboCapacity = byteSize;
        }
        else
            GL.BufferSubData(BufferTarget.ShaderStorageBuffer, IntPtr.Zero, byteSize, segs);
        // Attaches the buffer to indexed binding 0 to match binding = 0 in the shader. The generic
        // binding is then cleared, but the indexed one stays in place for the draw.
        GL.BindBufferBase(BufferRangeTarget.ShaderStorageBuffer, 0, _ssbo);
        GL.BindBuffer(BufferTarget.ShaderStorageBuffer, 0);

        ShaderProgram shader = _shaders.SelectProgram(ctx);
        shader.Bind();
        var mvp = ctx.WorldViewProj(in transform);
        shader.SetUniform("_projection",     in mvp);
        var vpDims = new Vector2(ctx.Viewport.Width, ctx.Viewport.Height);
        shader.SetUniform("_viewportSize", in vpDims);
        shader.SetUniform("_thickness", thickness);
        if (ctx.IsPicking)
            shader.SetUniform("_pickId", ctx.PickId);
        else
            shader.SetUniform("_tintColor",   in tint);

        // This vertex array has no attributes, but core-profile GL still needs one bound for a
        // draw.
        GL.BindVertexArray(_vao);
        GL.DrawArrays(PrimitiveType.Triangles, 0, count * 6);
        GL.UseProgram(prevPrg);
        GL.BindBuffer(BufferTarget.ShaderStorageBuffer, prevSsbo);
        GL.BindVertexArray(prevVao);
    }

    public void Dispose()
    {
        _shaders?.Dispose();
        _shaders = null;
        if (_ssbo != 0) { GL.DeleteBuffer(_ssbo); _ssbo = 0; }
        if (_vao  != 0) { GL.DeleteVertexArray(_vao);  _vao  = 0; }
    }
}
