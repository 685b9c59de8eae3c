/*
 * Fills a polygon given as 2D points by splitting it into a triangle fan around its first point.
 * The triangles are drawn with the draw or pick program that the context selects. The managed
 * vertex array and the GL buffer are kept between calls and reallocated only when a larger polygon
 * arrives. The caller's vertex array, array buffer and program bindings are read before drawing
 * and restored afterwards.
 */
using System;
using System.Numerics;
using OpenTK.Graphics.OpenGL4;
using DalsaTec.Gaea.RenderEngine.Backends;
using DalsaTec.Gaea.RenderEngine.Rendering;

internal sealed class PolygonRenderer : IDisposable
{
    private readonly OpenTKRenderDevice device;
    private PickingShaderSet shaders;
    private int vertexArray;
    private int vertexBuffer;
    private int bufferCapacity;
    private Vector2[] fanVertices = Array.Empty<Vector2>();

    public PolygonRenderer(OpenTKRenderDevice device)
    {
        this.device = device;
        vertexArray = GL.GenVertexArray();
        vertexBuffer = GL.GenBuffer();
        bufferCapacity = 0;

        string vertexSource = ShaderIncluder.ExpandIncludes("Gaea.RenderEngine.Shaders.Picking.Triangle.VS.hlsl");
        ShaderProgram drawProgram = device.CreateProgram(vertexSource, ShaderIncluder.ExpandIncludes("Gaea.RenderEngine.Shaders.Picking.Triangle.PS.hlsl"));
        ShaderProgram pickProgram = device.CreateProgram(vertexSource, ShaderIncluder.ExpandIncludes("Gaea.RenderEngine.Shaders.Picking.Triangle.Pick.PS.hlsl"));
        shaders = new PickingShaderSet(drawProgram, pickProgram);
    }

    public void DrawFan(in DrawContext context, in Vector3 freeVertexPosition, ReadOnlySpan<Vector2> points, float lineWidth, in Vector4 color)
    {
        // After Dispose the shader set is null and calls do nothing; fewer than three points form
        // no triangle.
        if (shaders == null) return;
        int count = points.Length;
        if (count < 3) return;

        int vertexCount = (count - 2) * 3;
        if (fanVertices.Length < vertexCount)
        {
            // Grows to the larger of the need and double the old size, so a run of slightly bigger
            // polygons rarely reallocates.
            fanVertices = new Vector2[Math.Max(vertexCount, fanVertices.Length * 2)];
        }

        int index = 0;
        Vector2 center = points[0];
        // Example: five points give triangles (p0,p1,p2), (p0,p2,p3) and (p0,p3,p4), nine
        // vertices.
        for (int i = 1; i < count - 1; i++)
        {
            fanVertices[index++] = center;
            fanVertices[index++] = points[i];
            fanVertices[index++] = points[i + 1];
        }

        int previousVertexArray = GL.GetInteger(GetPName.VertexArrayBinding);
        int previousArrayBuffer = GL.GetInteger(GetPName.ArrayBufferBinding);
        int previousProgram = GL.GetInteger(GetPName.CurrentProgram);
        // Two four-byte floats per vertex, so nine vertices give 72 bytes.
        int byteCount = vertexCount * 2 * 4;
        GL.BindVertexArray(vertexArray);
        GL.BindBuffer(BufferTarget.ArrayBuffer, vertexBuffer);
        // bufferCapacity counts vertices; the store is resized only when too small, otherwise its
        // prefix is overwritten in place.
        if (vertexCount > bufferCapacity)
        {
            GL.BufferData(BufferTarget.ArrayBuffer, byteCount, fanVertices, BufferUsageHint.DynamicDraw);
            bufferCapacity = vertexCount;
        }
        else
        {
            GL.BufferSubData(BufferTarget.ArrayBuffer, IntPtr.Zero, byteCount, fanVertices);
        }

        GL.EnableVertexAttribArray(0);
        // The pointer records the buffer bound at this moment into the vertex array.
        GL.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, 8, 0);
        ShaderProgram program = shaders.SelectShader(context);
        program.Bind();
        // An identity local matrix, so the points get no transform of their own.
        Matrix4x4 localToClip = context.WorldViewProj(Matrix4x4.Identity);
        program.SetUniform("LocalToClipMatrix", in localToClip);
        program.SetUniform("FreeVertexPosition", in freeVertexPosition);
        ShaderProgram target = program;
        string uniformName = "ViewportResolution";
        Vector2 viewportResolution = new Vector2(context.Viewport.Width, context.Viewport.Height);
        target.SetUniform(uniformName, in viewportResolution);
        program.SetUniform("TriangleLineWidthMultiplier", lineWidth);
        // Only one of PickID and Color is set, depending on the pass.
        if (context.IsPicking)
        {
            uint pickId = context.PickId;
            program.SetUniform("PickID", pickId);
        }
        else
        {
            program.SetUniform("Color", in color);
        }

        GL.BindVertexArray(vertexArray);
        GL.DrawArrays(PrimitiveType.Triangles, 0, vertexCount);
        GL.UseProgram(previousProgram);
        GL.BindBuffer(BufferTarget.ArrayBuffer, previousArrayBuffer);
        GL.BindVertexArray(previousVertexArray);
    }

    public void Dispose()
    {
        shaders?.Dispose();
        shaders = null;
        if (vertexBuffer != 0)
        {
            GL.DeleteBuffer(vertexBuffer);
            vertexBuffer = 0;
        }
        if (vertexArray != 0)
        {
            GL.DeleteVertexArray(vertexArray);
            vertexArray = 0;
        }
    }
}
