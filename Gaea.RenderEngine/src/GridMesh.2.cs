/*
 * Builds an indexed triangle grid over the unit square and uploads it to a vertex array with a
 * position buffer and an index buffer. Positions and triangle indices are filled on worker threads
 * into plain arrays, and all GL calls run afterwards on the calling thread. Each vertex is just
 * (u, v) in [0, 1], two floats at attribute 0.
 */
using System.Threading.Tasks;
using OpenTK.Graphics.OpenGL4;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.RenderEngine.Backends;
using DalsaTec.Gaea.RenderEngine.Rendering;

internal sealed class GridMesh : Mesh
{
    public int VertexArrayId { get; private set; }
    public int VertexBufferId { get; private set; }
    public int IndexBufferId { get; private set; }
    public int IndexCount { get; private set; }

    private GridMesh(OpenTKRenderDevice device) : base(device) { }

    public static GridMesh CreateGrid(OpenTKRenderDevice device, Resolution resolution)
    {
        GridBuildState state = new GridBuildState();
        state.Resolution = resolution;
        // Each axis is raised to at least 2 so the (X - 1) and (Y - 1) divisors and the quad
        // counts are non-zero.
        if (state.Resolution.X < 2)
        {
            state.Resolution.X = 2;
        }

        if (state.Resolution.Y < 2)
        {
            state.Resolution.Y = 2;
        }

        int vertexCount = state.Resolution.X * state.Resolution.Y;
        // Example: a 3x2 grid has 6 vertices and 2 quads, so 12 indices.
        int indexCount = (state.Resolution.X - 1) * (state.Resolution.Y - 1) * 6;
        state.positions = new float[vertexCount * 2];
        state.indices = new uint[indexCount];
        // Each row writes its own slice of the arrays, so the parallel loops need no locking; a
        // quad spans row and row + 1, hence one fewer quad row.
        Parallel.For(0, state.Resolution.Y, state.BuildRow);
        Parallel.For(0, state.Resolution.Y - 1, state.BuildQuads);
        GridMesh mesh = new GridMesh(device);
        mesh.IndexCount = indexCount;
        mesh.VertexArrayId = GL.GenVertexArray();
        mesh.VertexBufferId = GL.GenBuffer();
        mesh.IndexBufferId = GL.GenBuffer();
        GL.BindVertexArray(mesh.VertexArrayId);
        GL.BindBuffer(BufferTarget.ArrayBuffer, mesh.VertexBufferId);
        GL.BufferData(BufferTarget.ArrayBuffer, state.positions.Length * 4, state.positions, BufferUsageHint.StaticDraw);
        // The element buffer binding is stored in the bound vertex array, so it is bound while
        // that array is bound; unbinding the array at the end keeps later buffer binds from
        // changing it.
        GL.BindBuffer(BufferTarget.ElementArrayBuffer, mesh.IndexBufferId);
        GL.BufferData(BufferTarget.ElementArrayBuffer, state.indices.Length * 4, state.indices, BufferUsageHint.StaticDraw);
        int attributeBytes = 8;
        GL.EnableVertexAttribArray(0);
        GL.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, normalized: false, attributeBytes, 0);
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
        // Each handle is zeroed after deletion, so repeated Dispose calls do nothing.
        if (IndexBufferId != 0)
        {
            GL.DeleteBuffer(IndexBufferId);
            IndexBufferId = 0;
        }

        if (VertexBufferId != 0)
        {
            GL.DeleteBuffer(VertexBufferId);
            VertexBufferId = 0;
        }

        if (VertexArrayId != 0)
        {
            GL.DeleteVertexArray(VertexArrayId);
            VertexArrayId = 0;
        }
    }

    private sealed class GridBuildState
    {
        public Resolution Resolution;
        public float[] positions;
        public uint[] indices;

        internal void BuildRow(int row)
        {
            float v = (float)row / (float)(Resolution.Y - 1);
            // Vertex (column, row) starts at float index (row * X + column) * 2; for X = 3, row 1
            // starts at 6.
            int offset = row * Resolution.X * 2;
            for (int column = 0; column < Resolution.X; column++)
            {
                float u = (float)column / (float)(Resolution.X - 1);
                positions[offset] = u;
                positions[offset + 1] = v;
                offset += 2;
            }
        }

        internal void BuildQuads(int row)
        {
            int offset = row * (Resolution.X - 1) * 6;
            for (int column = 0; column < Resolution.X - 1; column++)
            {
                // Two triangles per cell: for X = 2, row 0, column 0 the indices are 0, 1, 2 and
                // 1, 3, 2.
                uint topLeft = (uint)(row * Resolution.X + column);
                uint topRight = (uint)(row * Resolution.X + column + 1);
                uint bottomLeft = (uint)((row + 1) * Resolution.X + column);
                uint bottomRight = (uint)((row + 1) * Resolution.X + column + 1);
                indices[offset++] = topLeft;
                indices[offset++] = topRight;
                indices[offset++] = bottomLeft;
                indices[offset++] = topRight;
                indices[offset++] = bottomRight;
                indices[offset++] = bottomLeft;
            }
        }
    }
}
