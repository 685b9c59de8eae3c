/*
 * Builds the vertex positions of a subdivided icosahedron: a fixed base mesh of 12 vertices, 30
 * edges and 20 triangles is split again at each level, which adds one normalized vertex per edge
 * and turns every triangle into four. Triangles store edge indices and edges store vertex indices,
 * so faces reach positions only through edges. Each level first bisects every edge and writes the
 * new vertex and the two half-edge indices back into the current edges. The face pass then reads
 * those values back to connect the child triangles, so the two passes must run in that order.
 */
using System.Numerics;

/// <summary>
/// Subdivided icosahedron generation.
/// </summary>
internal static class MeshBuilder
{
  /// <summary>
  /// Vertex count after n levels is 10·4^n + 2: 12 for zero levels, 42 for one and 162 for two,
  /// which matches the vertexCount + edgeCount growth in BuildIcosphere. With int arithmetic the
  /// result stays in range only up to 13 levels.
  /// </summary>
  public static int LevelVertexCount(int iterations)
  {
    return 10 * (1 << (iterations * 2)) + 2;
  }

  /// <summary>
  /// Zero or negative iterations return the 12 base vertices, because the loop body never runs.
  /// Otherwise old vertices keep their indices and each level's midpoints are appended after them
  /// in edge order.
  /// </summary>
  public static Vector3[] BuildIcosphere(int iterations)
  {
    Vector3[] vertices =
    [
      new(ResourceArrays.GetSingle(1), ResourceArrays.GetSingle(7), ResourceArrays.GetSingle(7)),
      new(ResourceArrays.GetSingle(105), ResourceArrays.GetSingle(7), ResourceArrays.GetSingle(106)),
      new(ResourceArrays.GetSingle(105), ResourceArrays.GetSingle(107), ResourceArrays.GetSingle(108)),
      new(ResourceArrays.GetSingle(105), ResourceArrays.GetSingle(109), ResourceArrays.GetSingle(110)),
      new(ResourceArrays.GetSingle(105), ResourceArrays.GetSingle(111), ResourceArrays.GetSingle(110)),
      new(ResourceArrays.GetSingle(105), ResourceArrays.GetSingle(112), ResourceArrays.GetSingle(108)),
      new(ResourceArrays.GetSingle(113), ResourceArrays.GetSingle(7), ResourceArrays.GetSingle(114)),
      new(ResourceArrays.GetSingle(113), ResourceArrays.GetSingle(112), ResourceArrays.GetSingle(115)),
      new(ResourceArrays.GetSingle(113), ResourceArrays.GetSingle(111), ResourceArrays.GetSingle(116)),
      new(ResourceArrays.GetSingle(113), ResourceArrays.GetSingle(109), ResourceArrays.GetSingle(116)),
      new(ResourceArrays.GetSingle(113), ResourceArrays.GetSingle(107), ResourceArrays.GetSingle(115)),
      new(ResourceArrays.GetSingle(40), ResourceArrays.GetSingle(7), ResourceArrays.GetSingle(7))
    ];

    // Each entry joins two vertex indices, and the order of the entries fixes the order in which
    // the first level's midpoints are appended.
    MeshEdge[] edges =
    [
      new(0, 1),
      new(0, 2),
      new(0, 3),
      new(0, 4),
      new(0, 5),
      new(1, 2),
      new(2, 3),
      new(3, 4),
      new(4, 5),
      new(5, 1),
      new(1, 9),
      new(9, 2),
      new(2, 10),
      new(10, 3),
      new(3, 6),
      new(6, 4),
      new(4, 7),
      new(7, 5),
      new(5, 8),
      new(8, 1),
      new(8, 9),
      new(9, 10),
      new(10, 6),
      new(6, 7),
      new(7, 8),
      new(6, 11),
      new(9, 11),
      new(10, 11),
      new(7, 11),
      new(8, 11)
    ];
    
    // Each triangle lists three indices into edges, not into vertices, and the three edges must
    // close a loop. For example, triangle 0 uses edges (0,1), (0,2) and (1,2), which form the
    // triangle on vertices 0, 1 and 2.
    MeshTriangle[] triangles =
    [
      new(0, 1, 5),
      new(1, 2, 6),
      new(2, 3, 7),
      new(3, 4, 8),
      new(0, 4, 9),
      new(9, 18, 19),
      new(10, 19, 20),
      new(5, 11, 10),
      new(6, 12, 13),
      new(13, 14, 22),
      new(7, 14, 15),
      new(15, 16, 23),
      new(8, 16, 17),
      new(29, 24, 28),
      new(20, 29, 26),
      new(21, 26, 27),
      new(22, 25, 27),
      new(23, 25, 28),
      new(11, 12, 21),
      new(17, 18, 24)
    ];

    LevelVertexCount(iterations);

    int faceCount = 20;
    int edgeCount = 30;
    int vertexCount = 12;

    MeshData current = default;
    MeshData next = default;
    current.Vertices = vertices;
    current.Edges = edges;
    current.Triangles = triangles;

    for (int i = 0; i < iterations; i++)
    {
      // Each triangle becomes four and every edge borders two triangles, so the edge count is
      // faces × 3 / 2, and each old edge adds one vertex. For the first level that gives 80 faces,
      // 120 edges and 12 + 30 = 42 vertices.
      int newFaceCount = faceCount * 4;
      int newEdgeCount = newFaceCount * 3 / 2;
      int newVertexCount = vertexCount + edgeCount;
      
      // Make space for new points, new triangles (faces), and new edges.
      next.Edges = new MeshEdge[newEdgeCount];
      // Each entry needs its own arrays because default struct entries hold nulls. Slot 2 of
      // VertexIndices is only filled once this array becomes the current level in a later
      // iteration.
      for (int j = 0; j < newEdgeCount; j++)
      {
        next.Edges[j].VertexIndices = new int[3];
        next.Edges[j].NeighbourIndices = new int[2];
      }
      next.Vertices = new Vector3[newVertexCount];
      next.Triangles = new MeshTriangle[newFaceCount];
      for (int j = 0; j < newFaceCount; j++)
      { 
        next.Triangles[j].EdgeIndices = new int[3];
      }
      
      // These are write cursors shared by the passes below. edgeIndex first fills 2·edgeCount
      // half-edges and then three inner edges per face, ending at exactly newEdgeCount (60 + 60 =
      // 120 on the first level).
      int point = 0;
      int edgeIndex = 0;
      int faceIndex = 0;
      
      // Copy points from original array.
      for (; point < vertexCount; point++)
      {
        next.Vertices[point] = current.Vertices[point];
      }
      
      // Create points in middle of every edge.
      for (int i1 = 0; i1 < edgeCount; i1++)
      {
        // The sum of the two endpoints is normalized, so each midpoint lies at unit length between
        // them; its index is vertexCount plus the edge index, for example 12 for edge 0 on the
        // first level.
        next.Vertices[point] = current.Vertices[current.Edges[i1].VertexIndices[0]] +
                               current.Vertices[current.Edges[i1].VertexIndices[1]];
        next.Vertices[point] = Vector3.Normalize(next.Vertices[point]);
        // The midpoint index goes into the old edge's third slot, where the face pass reads it as
        // p1, p2 and p3.
        current.Edges[i1].VertexIndices[2] = point;

        // Update and bisect edges
        next.Edges[edgeIndex].VertexIndices[0] = current.Edges[i1].VertexIndices[0];
        next.Edges[edgeIndex].VertexIndices[1] = point;
        // NeighbourIndices[k] is the half that touches endpoint k: [0] runs from endpoint 0 to the
        // midpoint and [1] from the midpoint to endpoint 1. Edge i1 therefore yields new edges
        // 2·i1 and 2·i1 + 1.
        current.Edges[i1].NeighbourIndices[0] = edgeIndex;
        ++edgeIndex;

        next.Edges[edgeIndex].VertexIndices[0] = point;
        next.Edges[edgeIndex].VertexIndices[1] = current.Edges[i1].VertexIndices[1];
        current.Edges[i1].NeighbourIndices[1] = edgeIndex;
        ++edgeIndex;

        // Increase point
        ++point;
      }
      
      // Subdivide faces
      for (int i1 = 0; i1 < faceCount; i1++)
      {
        // This copies the struct, but the EdgeIndices array is shared rather than cloned; it is
        // only read here.
        MeshTriangle face = current.Triangles[i1];

        // The loop tries the pairings of the endpoints of edges 0 and 1, where bit 0 of fp picks
        // the end of edge 0 and bit 1 picks the end of edge 1, and it stops at their shared
        // corner. For base triangle 0, edges (0,1) and (0,2) match at fp = 0, which is vertex 0.
        int fp = -1;
        do
        {
          fp++;
        }
        while (current.Edges[face.EdgeIndices[0]].VertexIndices[fp & 1] !=
               current.Edges[face.EdgeIndices[1]].VertexIndices[(fp & 2) >> 1]);

        int p1 = current.Edges[face.EdgeIndices[0]].VertexIndices[2];
        int p2 = current.Edges[face.EdgeIndices[1]].VertexIndices[2];
        int p3 = current.Edges[face.EdgeIndices[2]].VertexIndices[2];

        // Create new ones
        next.Edges[edgeIndex].VertexIndices[0] = p1;
        next.Edges[edgeIndex].VertexIndices[1] = p2;
        // The corner triangle at the shared vertex takes the halves of edges 0 and 1 that touch
        // that vertex and is closed by the new edge p1–p2.
        next.Triangles[faceIndex].EdgeIndices[0] = current.Edges[face.EdgeIndices[0]].NeighbourIndices[fp & 1];
        next.Triangles[faceIndex].EdgeIndices[1] = current.Edges[face.EdgeIndices[1]].NeighbourIndices[(fp & 2) >> 1];
        next.Triangles[faceIndex].EdgeIndices[2] = edgeIndex;
        ++faceIndex;
        ++edgeIndex;

        // Edge 0's other endpoint, (fp & 1) ^ 1, is the corner that edge 0 shares with edge 2. id
        // becomes the position of that corner within edge 2, so id ^ 1 is the end of edge 2 at the
        // corner it shares with edge 1.
        int id = 0;
        if (current.Edges[face.EdgeIndices[0]].VertexIndices[(fp & 1) ^ 1] != current.Edges[face.EdgeIndices[2]].VertexIndices[id])
            id = 1;

        next.Edges[edgeIndex].VertexIndices[0] = p1;
        next.Edges[edgeIndex].VertexIndices[1] = p3;
        // The second corner triangle takes the halves that meet at that corner and is closed by
        // p1–p3.
        next.Triangles[faceIndex].EdgeIndices[0] = current.Edges[face.EdgeIndices[0]].NeighbourIndices[(fp & 1) ^ 1];
        next.Triangles[faceIndex].EdgeIndices[1] = current.Edges[face.EdgeIndices[2]].NeighbourIndices[id];
        next.Triangles[faceIndex].EdgeIndices[2] = edgeIndex;
        ++faceIndex;
        ++edgeIndex;

        next.Edges[edgeIndex].VertexIndices[0] = p2;
        next.Edges[edgeIndex].VertexIndices[1] = p3;
        // The third corner triangle takes the remaining halves of edges 2 and 1 and is closed by
        // p2–p3.
        next.Triangles[faceIndex].EdgeIndices[0] = current.Edges[face.EdgeIndices[2]].NeighbourIndices[id ^ 1];
        next.Triangles[faceIndex].EdgeIndices[1] = current.Edges[face.EdgeIndices[1]].NeighbourIndices[((fp & 2) >> 1) ^ 1];
        next.Triangles[faceIndex].EdgeIndices[2] = edgeIndex;
        ++faceIndex;
        ++edgeIndex;

        // Inner triangle
        next.Triangles[faceIndex].EdgeIndices[0] = edgeIndex - 3;
        // These are the three edges written last by edgeIndex in this face's step.
        next.Triangles[faceIndex].EdgeIndices[1] = edgeIndex - 2;
        next.Triangles[faceIndex].EdgeIndices[2] = edgeIndex - 1;
        ++faceIndex;
      }

      // Copy new data
      current.Triangles = next.Triangles;
      // current takes over next's arrays by reference. The next iteration allocates new arrays for
      // next before it writes anything, so this level's data is not overwritten while it is being
      // read.
      current.Edges = next.Edges;
      current.Vertices = next.Vertices;
      faceCount = newFaceCount;
      edgeCount = newEdgeCount;
      vertexCount = newVertexCount;
    }
    
    return current.Vertices;
  }
  
  /// <summary>
  /// Slot 2 holds -1 until the edge is bisected. NeighbourIndices name the two half-edges in the
  /// following level; copies of the struct share both arrays.
  /// </summary>
  private struct MeshEdge(int a, int b)
  {
    public int[] VertexIndices = [a, b, -1];
    public int[] NeighbourIndices = new int[2];
  }
  
  private struct MeshTriangle(int a, int b, int c)
  {
    public int[] EdgeIndices = [a, b, c];
  }
  
  private struct MeshData()
  {
    public MeshTriangle[] Triangles;
    public MeshEdge[] Edges;
    public Vector3[] Vertices;
  }
}
