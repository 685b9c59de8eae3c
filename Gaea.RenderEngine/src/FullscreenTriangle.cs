/*
 * Issues a three-vertex draw with no buffers, so the bound vertex shader must make its positions
 * from gl_VertexID. The empty vertex array is created on first use, because core-profile GL
 * rejects draws without one.
 */
using System;
using OpenTK.Graphics.OpenGL4;

/// <summary>Draws a single attribute-less triangle, e.g. for fullscreen passes.</summary>
internal sealed class FullscreenTriangle : IDisposable
{
    private int _vao;

    /// <summary>Vertex array object, created on first use.</summary>
    public int VertexArray
    {
        get
        {
            if (_vao == 0)
                _vao = GL.GenVertexArray();
            return _vao;
        }
    }

    public void Draw()
    {
        GL.BindVertexArray(VertexArray);
        GL.DrawArrays(PrimitiveType.Triangles, 0, 3);
    }

    public void Dispose()
    {
        if (_vao != 0) { GL.DeleteVertexArray(_vao); _vao = 0; }
    }
}
