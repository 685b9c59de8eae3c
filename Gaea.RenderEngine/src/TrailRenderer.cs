/*
 * Draws a line through 3D points by placing them, padded with neighbor points, in a shader storage
 * buffer at binding 0. It then issues six vertices per segment from a vertex array with no
 * attributes. Open lines gain a mirrored point beyond each end. Closed lines wrap by prepending
 * the last point and appending the first two, so every segment has a point before and after it.
 * The storage buffer is kept and grown between calls, and the caller's vertex array, program and
 * storage buffer bindings are restored after drawing.
 */
using System;
using System.Numerics;
using OpenTK.Graphics.OpenGL4;
using DalsaTec.Gaea.RenderEngine.Backends;
using DalsaTec.Gaea.RenderEngine.Rendering;

internal sealed class TrailRenderer : IDisposable
{
    private readonly OpenTKRenderDevice device;
    private int vertexArray;
    private int storageBuffer;
    private int storageCapacity;
    private PickingShaderSet shaders;

    public TrailRenderer(OpenTKRenderDevice device)
    {
        this.device = device;
        vertexArray = GL.GenVertexArray();
        storageBuffer = GL.GenBuffer();
        storageCapacity = 0;
        string vertexSource = ShaderIncluder.ExpandIncludes("Gaea.RenderEngine.Shaders.Picking.Line.VS.hlsl");
        string pixelSource = ShaderIncluder.ExpandIncludes("Gaea.RenderEngine.Shaders.Picking.Line.PS.hlsl");
        ShaderProgram drawProgram = device.CreateProgram(vertexSource, pixelSource);
        ShaderProgram pickProgram = device.CreateProgram(vertexSource, pixelSource);
        shaders = new PickingShaderSet(drawProgram, pickProgram);
    }

    public void DrawSpline(in DrawContext context, in Matrix4x4 localToWorld, ReadOnlySpan<Vector3> points, float lineWidth, in Vector4 color, bool closed)
    {
        if (shaders == null) return;
        int count = points.Length;
        Vector4[] controlPoints;
        if (!closed)
        {
            // Open lines need at least two points and draw count - 1 segments.
            if (count < 2) return;
            controlPoints = new Vector4[count + 2];
            Vector3 first = points[0];
            Vector3 second = points[1];
            Vector3 beforeLast = points[count - 2];
            Vector3 last = points[count - 1];
            // Each end point is reflected through its neighbor: first (0,0,0) and second (1,0,0)
            // give (-1,0,0).
            Vector3 startExtension = first + (first - second);
            Vector3 endExtension = last + (last - beforeLast);
            controlPoints[0] = new Vector4(startExtension.X, startExtension.Y, startExtension.Z, 1f);
            for (int i = 0; i < count; i++)
            {
                Vector3 point = points[i];
                controlPoints[i + 1] = new Vector4(point.X, point.Y, point.Z, 1f);
            }
            controlPoints[count + 1] = new Vector4(endExtension.X, endExtension.Y, endExtension.Z, 1f);
            // Example: A, B, C become 2A - B, A, B, C, 2C - B, five points for two segments and
            // twelve vertices.
            UploadAndDraw(context, localToWorld, controlPoints, count - 1, lineWidth, color);
            return;
        }
        // Closed lines need at least three points, and the closing segment makes count segments.
        if (count < 3) return;
        controlPoints = new Vector4[count + 3];
        Vector3 lastPoint = points[count - 1];
        Vector3 firstPoint = points[0];
        Vector3 secondPoint = points[1];
        controlPoints[0] = new Vector4(lastPoint.X, lastPoint.Y, lastPoint.Z, 1f);
        for (int j = 0; j < count; j++)
        {
            Vector3 point = points[j];
            controlPoints[j + 1] = new Vector4(point.X, point.Y, point.Z, 1f);
        }
        controlPoints[count + 1] = new Vector4(firstPoint.X, firstPoint.Y, firstPoint.Z, 1f);
        controlPoints[count + 2] = new Vector4(secondPoint.X, secondPoint.Y, secondPoint.Z, 1f);
        // Example: A, B, C, D become D, A, B, C, D, A, B, seven points for four segments including
        // D to A.
        UploadAndDraw(context, localToWorld, controlPoints, count, lineWidth, color);
    }

    private void UploadAndDraw(in DrawContext context, in Matrix4x4 localToWorld, Vector4[] controlPoints, int segmentCount, float lineWidth, in Vector4 color)
    {
        int previousVertexArray = GL.GetInteger(GetPName.VertexArrayBinding);
        int previousProgram = GL.GetInteger(GetPName.CurrentProgram);
        int previousStorageBuffer = GL.GetInteger(GetPName.ShaderStorageBufferBinding);
        // Sixteen bytes per point, since each is stored as a Vector4 with w = 1.
        int byteCount = controlPoints.Length * 4 * 4;
        GL.BindBuffer(BufferTarget.ShaderStorageBuffer, storageBuffer);
        // storageCapacity counts bytes; the store is reallocated only when too small, otherwise
        // its prefix is overwritten.
        if (byteCount > storageCapacity)
        {
            GL.BufferData(BufferTarget.ShaderStorageBuffer, byteCount, controlPoints, BufferUsageHint.DynamicDraw);
            storageCapacity = byteCount;
        }
        else
        {
            GL.BufferSubData(BufferTarget.ShaderStorageBuffer, IntPtr.Zero, byteCount, controlPoints);
        }
        // Binding point 0 stays attached to this buffer after the call; only the generic binding
        // is cleared here and later restored.
        GL.BindBufferBase(BufferRangeTarget.ShaderStorageBuffer, 0, storageBuffer);
        GL.BindBuffer(BufferTarget.ShaderStorageBuffer, 0);
        ShaderProgram program = shaders.SelectShader(context);
        program.Bind();
        // localToWorld goes into the clip transform, so the points are given in that local space.
        Matrix4x4 localToClip = context.WorldViewProj(localToWorld);
        program.SetUniform("LocalToClipMatrix", in localToClip);
        ShaderProgram target = program;
        string uniformName = "ViewportResolution";
        Vector2 viewportResolution = new Vector2(context.Viewport.Width, context.Viewport.Height);
        target.SetUniform(uniformName, in viewportResolution);
        program.SetUniform("LineWidthMultiplier", lineWidth);
        program.SetUniform("Color", in color);
        GL.BindVertexArray(vertexArray);
        // Six vertices per segment, two triangles' worth.
        GL.DrawArrays(PrimitiveType.Triangles, 0, segmentCount * 6);
        GL.UseProgram(previousProgram);
        GL.BindBuffer(BufferTarget.ShaderStorageBuffer, previousStorageBuffer);
        GL.BindVertexArray(previousVertexArray);
    }

    public void Dispose()
    {
        // Nulling the shader set makes later DrawSpline calls return at once, and zeroed handles
        // make a second Dispose a no-op.
        shaders?.Dispose();
        shaders = null;
        if (storageBuffer != 0)
        {
            GL.DeleteBuffer(storageBuffer);
            storageBuffer = 0;
        }
        if (vertexArray != 0)
        {
            GL.DeleteVertexArray(vertexArray);
            vertexArray = 0;
        }
    }
}
