/*
 * Draws three vertices from an empty vertex array that is created on first use and deleted on
 * Dispose.
 */
using System;
using OpenTK.Graphics.OpenGL4;

internal sealed class FullscreenTriangle : IDisposable
{
    private int vertexArray;

    public int VertexArray
    {
        get
        {
            // Zero means not yet created or already disposed, so reading VertexArray after Dispose
            // creates a new one.
            if (vertexArray == 0)
            {
                vertexArray = GL.GenVertexArray();
            }

            return vertexArray;
        }
    }

    public void Draw()
    {
        GL.BindVertexArray(VertexArray);
        // Empty attribute-less VAO: the vertex shader synthesizes the fullscreen triangle.
        GL.DrawArrays(PrimitiveType.Triangles, 0, 3);
    }

    public void Dispose()
    {
        if (vertexArray != 0)
        {
            GL.DeleteVertexArray(vertexArray);
            vertexArray = 0;
        }
    }
}
