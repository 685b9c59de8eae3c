/*
 * Builds a flat indexed grid whose vertices carry only a normalized (u, v) coordinate in [0,1],
 * uploads it once into static GL buffers and draws it as a triangle list. Vertex and index arrays
 * are filled in parallel, one row per task, because each row writes its own slice.
 */
using System.Threading.Tasks;
using OpenTK.Graphics.OpenGL4;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.RenderEngine.Backends;
using DalsaTec.Gaea.RenderEngine.Rendering;

/// <summary>OpenGL-specific <see cref="Mesh"/> implementation.</summary>
internal sealed class GridMesh : Mesh
{
    public int VertexArrayId { get; private set; }
    public int VertexBuffer { get; private set; }
    public int IndexBuffer { get; private set; }
    public int IndexCount { get; private set; }

    private GridMesh(OpenTKRenderDevice device) : base(device) { }

    public static GridMesh Create(OpenTKRenderDevice device, Resolution resolution)
    {
        // Clamping to at least 2 keeps width - 1 and height - 1 nonzero for the divisions below. A
        // 3×3 grid gives 9 vertices and 2·2·6 = 24 indices.
        if (resolution.X < 2) resolution.X = 2;
        if (resolution.Y < 2) resolution.Y = 2;

        int width = resolution.X, height = resolution.Y;
        int verts = width * height, idxCount = (width - 1) * (height - 1) * 6;
        var vertices = new float[verts * 2];
        var indices = new uint[idxCount];
        Parallel.For(0, height, y =>
        {
            float v = (float)y / (height - 1);
            // Row y starts at float y·width·2, so rows never overlap and the parallel writes need
            // no locking.
            int off = y * width * 2;
            for (int x = 0; x < width; x++)
            {
                float u = (float)x / (width - 1);
                vertices[off] = u; vertices[off + 1] = v;
                off += 2;
            }
        });
        Parallel.For(0, height - 1, y =>
        {
            int off = y * (width - 1) * 6;
            for (int x = 0; x < width - 1; x++)
            {
                uint a = (uint)(y * width + x);
                uint b = (uint)(y * width + x + 1);
                uint c = (uint)((y + 1) * width + x);
                uint d = (uint)((y + 1) * width + x + 1);
                // a and b are neighbours in row y, and c and d sit below them in row y+1. They
                // form triangles a-b-c and b-d-c, so for width 3, cell (0,0) yields 0,1,3 and
                // 1,4,3.
                indices[off++] = a; indices[off++] = b; indices[off++] = c;
                indices[off++] = b; indices[off++] = d; indices[off++] = c;
            }
        });

        var mesh = new GridMesh(device);
        mesh.IndexCount = idxCount;
        mesh.VertexArrayId = GL.GenVertexArray();
        mesh.VertexBuffer = GL.GenBuffer();
        mesh.IndexBuffer = GL.GenBuffer();
        GL.BindVertexArray(mesh.VertexArrayId);
        GL.BindBuffer(BufferTarget.ArrayBuffer, mesh.VertexBuffer);
        GL.BufferData(BufferTarget.ArrayBuffer, vertices.Length * sizeof(float), vertices, BufferUsageHint.StaticDraw);
        // The element buffer binding is recorded in the bound VAO, so it must be bound while the
        // VAO is.
        GL.BindBuffer(BufferTarget.ElementArrayBuffer, mesh.IndexBuffer);
        GL.BufferData(BufferTarget.ElementArrayBuffer, indices.Length * sizeof(uint), indices, BufferUsageHint.StaticDraw);
        int stride = 2 * sizeof(float);
        GL.EnableVertexAttribArray(0);
        GL.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, stride, 0);
        // Unbinding the VAO keeps later buffer binds from being recorded into this mesh.
        GL.BindVertexArray(0);
        return mesh;
    }

    public void Draw()
    {
        GL.BindVertexArray(VertexArrayId);
        GL.DrawElements(PrimitiveType.Triangles, IndexCount, DrawElementsType.UnsignedInt, 0);
        GL.BindVertexArray(0);
    }

    public override void Dispose()
    {
        if (IndexBuffer != 0) { GL.DeleteBuffer(IndexBuffer); IndexBuffer = 0; }
        if (VertexBuffer != 0) { GL.DeleteBuffer(VertexBuffer); VertexBuffer = 0; }
        if (VertexArrayId != 0) { GL.DeleteVertexArray(VertexArrayId); VertexArrayId = 0; }
    }
}
