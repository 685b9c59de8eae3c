/*
 * Builds points on the unit sphere by subdividing an icosahedron a given number of times. dpu
 * starts from a 12-vertex, 30-edge, 20-face mesh whose faces list edge indices. Each pass gives
 * every edge a normalized midpoint vertex and two half-edges, and splits every face into four by
 * adding three interior edges. It then swaps the new mesh in as the current one and returns only
 * the vertex array. D is a separate integer formula that dpu does not use.
 */
using System;
using System.Numerics;

namespace A
{
	internal static class RCF
	{
        /// <summary>
        /// Points[0] and Points[1] are vertex indices, and Points[2] receives the midpoint vertex
        /// during a subdivision pass. Halves[0] and Halves[1] receive the next level's half-edges
        /// that touch Points[0] and Points[1] respectively.
        /// </summary>
        private struct Edge
        {
            public int[] Points;

            public int[] Halves;

            public Edge(int first, int second)
            {
                int[] points = VXB.D(3);
                points[0] = first;
                points[1] = second;
				// -1 marks that no midpoint has been assigned yet.
				points[2] = -1;
				Points = points;
                Halves = VXB.D(3);
            }
        }

        private struct Face
        {
            /// <summary>
            /// Indices into the mesh's edge array, not vertex indices.
            /// </summary>
            public int[] Edges;

            public Face(int first, int second, int third)
            {
                int[] edges = VXB.D(3);
                edges[0] = first;
                edges[1] = second;
                edges[2] = third;
                Edges = edges;
            }
        }

		private struct Mesh
		{
			public Face[] Faces;

			public Edge[] Edges;

			public Vector3[] Vertices;
		}

		public static int D(int a)
		{
			try
			{
				// Computes 3·8^a + 1: a = 0 gives 4, 1 gives 25, 2 gives 193. C# uses only the low
				// five bits of an int shift count, so 3a of 32 or more wraps. For a = 11, 33
				// shifts by 1 and gives 7.
				return 3 * (1 << (a * 3 & 127)) + 1;
			}
			catch (Exception e)
			{
				IDU.D(e, a);
				throw;
			}
		}

		/// <summary>
		/// a is the number of subdivision passes; zero or negative returns the 12 base vertices.
		/// Each pass multiplies faces by 4, sets edges to 1.5 times faces, and adds one vertex per
		/// old edge: level 1 has 42 vertices, level 2 has 162.
		/// </summary>
		public static Vector3[] dpu(int a)
		{
			Vector3[] vertices = default;
			Edge[] edges = default;
			Face[] faces = default;
			int faceCount = default, edgeCount = default, vertexCount = default, newFaceCount = default, newEdgeCount = default, newVertexCount = default;
			Mesh current = default;
			Mesh next = default;
			int level = default, vertexIndex = default, edgeIndex = default, faceIndex = default, edgeSlot = default, faceSlot = default, oldEdge = default, oldFace = default;
			Face faceEdges = default;
			int midpoint0 = default, midpoint2 = default, midpoint1 = default, corner = default, farIndex = default;
			try
			{
                // Unit vectors with poles at index 0 (z = −1) and 11 (z = 1), plus two five-vertex
                // rings at z = ±0.447214.
                Vector3[] array = EXB.D(12);
                array[0] = new Vector3(0f, 0f, -1f);
                array[1] = new Vector3(0.894427f, 0f, -0.447214f);
                array[2] = new Vector3(0.276393f, 0.850651f, -0.447214f);
                array[3] = new Vector3(-0.723607f, 0.525731f, -0.447214f);
                array[4] = new Vector3(-0.723607f, -0.525731f, -0.447214f);
                array[5] = new Vector3(0.276393f, -0.850651f, -0.447214f);
                array[6] = new Vector3(0.723607f, 0.525731f, 0.447214f);
                array[7] = new Vector3(-0.276393f, 0.850651f, 0.447214f);
                array[8] = new Vector3(-0.894427f, 0f, 0.447214f);
                array[9] = new Vector3(-0.276393f, -0.850651f, 0.447214f);
                array[10] = new Vector3(0.723607f, -0.525731f, 0.447214f);
                array[11] = new Vector3(0f, 0f, 1f);
                vertices = array;
                // Edges 0–4 join the lower pole to its ring, 5–9 circle that ring, 10–19 zigzag
                // between rings, 20–24 circle the upper ring and 25–29 join the upper pole.
                Edge[] initialEdges = new Edge[30]
                {
                    new Edge(0, 1),
                    new Edge(0, 2),
                    new Edge(0, 3),
                    new Edge(0, 4),
                    new Edge(0, 5),
                    new Edge(1, 2),
                    new Edge(2, 3),
                    new Edge(3, 4),
                    new Edge(4, 5),
                    new Edge(5, 1),
                    new Edge(1, 6),
                    new Edge(6, 2),
                    new Edge(2, 7),
                    new Edge(7, 3),
                    new Edge(3, 8),
                    new Edge(8, 4),
                    new Edge(4, 9),
                    new Edge(9, 5),
                    new Edge(5, 10),
                    new Edge(10, 1),
                    new Edge(6, 7),
                    new Edge(7, 8),
                    new Edge(8, 9),
                    new Edge(9, 10),
                    new Edge(10, 6),
                    new Edge(11, 6),
                    new Edge(11, 7),
                    new Edge(11, 8),
                    new Edge(11, 9),
                    new Edge(11, 10)
                };
                edges = initialEdges;
                // Each triple names a triangle by its edges. For example, face 0 uses edges (0,1),
                // (1,2) and (0,2), giving vertices 0, 1 and 2.
                Face[] @in = new Face[20]
                {
                    new Face(0, 5, 1),
                    new Face(1, 6, 2),
                    new Face(2, 7, 3),
                    new Face(3, 8, 4),
                    new Face(4, 9, 0),
                    new Face(5, 11, 10),
                    new Face(6, 13, 12),
                    new Face(7, 15, 14),
                    new Face(8, 17, 16),
                    new Face(9, 19, 18),
                    new Face(20, 12, 11),
                    new Face(21, 14, 13),
                    new Face(22, 16, 15),
                    new Face(23, 18, 17),
                    new Face(24, 10, 19),
                    new Face(25, 20, 26),
                    new Face(26, 21, 27),
                    new Face(27, 22, 28),
                    new Face(28, 23, 29),
                    new Face(29, 24, 25)
                };
                faces = @in;
                faceCount = 20;
                edgeCount = 30;
                vertexCount = 12;
                current.Vertices = vertices;
                current.Edges = edges;
                current.Faces = faces;
                for (level = 0; level < a; level++)
                {
                    newFaceCount = faceCount * 4;
                    newEdgeCount = newFaceCount * 3 / 2;
                    newVertexCount = vertexCount + edgeCount;
                    // The new arrays are fresh each pass. The Points[2] of new edges is first set
                    // by the next pass's edge loop, before any face loop reads it.
                    next.Edges = new Edge[newEdgeCount];
                    for (edgeSlot = 0; edgeSlot < newEdgeCount; edgeSlot++)
                    {
                        next.Edges[edgeSlot].Points = VXB.D(3);
                        next.Edges[edgeSlot].Halves = VXB.D(2);
                    }

                    next.Vertices = EXB.D(newVertexCount);
                    next.Faces = new Face[newFaceCount];

                    for (faceSlot = 0; faceSlot < newFaceCount; faceSlot++)
                    {
                        next.Faces[faceSlot].Edges = VXB.D(3);
                    }

                    edgeIndex = 0;
                    faceIndex = 0;

                    // Old vertices keep their indices. vertexIndex leaves this loop equal to
                    // vertexCount, so midpoints are numbered from there.
                    for (vertexIndex = 0; vertexIndex < vertexCount; vertexIndex++)
                    {
                        next.Vertices[vertexIndex] = current.Vertices[vertexIndex];
                    }

                    for (oldEdge = 0; oldEdge < edgeCount; oldEdge++)
                    {
                        // Old edge e yields midpoint vertex vertexCount + e and half-edges 2e and
                        // 2e + 1. Normalizing puts the midpoint back on the unit sphere. At level
                        // 0, edge 0 yields vertex 12, half-edge 0 (0→12) and half-edge 1 (12→1).
                        next.Vertices[vertexIndex] = current.Vertices[current.Edges[oldEdge].Points[0]] + current.Vertices[current.Edges[oldEdge].Points[1]];
                        next.Vertices[vertexIndex] = Vector3.Normalize(next.Vertices[vertexIndex]);
                        current.Edges[oldEdge].Points[2] = vertexIndex;
                        next.Edges[edgeIndex].Points[0] = (current.Edges[oldEdge].Points[0]);
                        next.Edges[edgeIndex].Points[1] = vertexIndex;
                        current.Edges[oldEdge].Halves[0] = (edgeIndex);
                        edgeIndex++;
                        next.Edges[edgeIndex].Points[0] = vertexIndex;
                        next.Edges[edgeIndex].Points[1] = current.Edges[oldEdge].Points[1];
                        current.Edges[oldEdge].Halves[1] = (edgeIndex);
                        edgeIndex++;
                        vertexIndex++;
                    }

                    for (oldFace = 0; oldFace < faceCount; oldFace++)
                    {
                        faceEdges = current.Faces[oldFace];
                        corner = 0;
                        // Bit 0 of corner picks an endpoint of the face's first edge and bit 1 an
                        // endpoint of its second. Trying 1, 2, 3 and then 4 (both bits 0) covers
                        // all four pairings, and the search stops at the shared vertex. In face 0,
                        // vertex 1 is Points[1] of edge (0,1) and Points[0] of edge (1,2), giving
                        // corner 1.
                        do
                        {
                            corner++;
                        } while (current.Edges[faceEdges.Edges[0]].Points[corner & 1] != current.Edges[faceEdges.Edges[1]].Points[(corner & 2) >> 1]);

                        midpoint0 = current.Edges[faceEdges.Edges[0]].Points[2];
                        midpoint1 = current.Edges[faceEdges.Edges[1]].Points[2];
                        midpoint2 = current.Edges[faceEdges.Edges[2]].Points[2];
                        next.Edges[edgeIndex].Points[0] = midpoint0;
                        next.Edges[edgeIndex].Points[1] = midpoint1;
                        // The first child sits at the shared vertex and uses the half of each edge
                        // touching it, plus the new edge between their midpoints.
                        next.Faces[faceIndex].Edges[0] = current.Edges[faceEdges.Edges[0]].Halves[corner & 1];
                        next.Faces[faceIndex].Edges[1] = current.Edges[faceEdges.Edges[1]].Halves[(corner & 2) >> 1];
                        next.Faces[faceIndex].Edges[2] = edgeIndex;
                        faceIndex++;
                        edgeIndex++;
                        farIndex = 0;
                        // Finds which endpoint of the third edge equals the first edge's other
                        // endpoint.
                        if (current.Edges[faceEdges.Edges[0]].Points[1 ^ (corner & 1)] != current.Edges[faceEdges.Edges[2]].Points[farIndex])
                        {
                            farIndex = 1;
                        }
                        next.Edges[edgeIndex].Points[0] = midpoint0;
                        next.Edges[edgeIndex].Points[1] = midpoint2;
                        next.Faces[faceIndex].Edges[0] = current.Edges[faceEdges.Edges[0]].Halves[1 ^ (corner & 1)];
                        next.Faces[faceIndex].Edges[1] = current.Edges[faceEdges.Edges[2]].Halves[farIndex];
                        next.Faces[faceIndex].Edges[2] = edgeIndex;
                        faceIndex++;
                        edgeIndex++;
                        next.Edges[edgeIndex].Points[0] = midpoint1;
                        next.Edges[edgeIndex].Points[1] = midpoint2;
                        // Shift binds tighter than ^, so this selects the second edge's half away
                        // from the shared vertex.
                        next.Faces[faceIndex].Edges[0] = current.Edges[faceEdges.Edges[2]].Halves[farIndex ^ 1];
                        next.Faces[faceIndex].Edges[1] = current.Edges[faceEdges.Edges[1]].Halves[1 ^ (corner & 2) >> 1];
                        next.Faces[faceIndex].Edges[2] = edgeIndex;
                        faceIndex++;
                        edgeIndex++;
                        // The central child reuses the three interior edges just written.
                        next.Faces[faceIndex].Edges[0] = edgeIndex - 3;
                        next.Faces[faceIndex].Edges[1] = edgeIndex - 2;
                        next.Faces[faceIndex].Edges[2] = edgeIndex - 1;
                        faceIndex++;
                    }

                    // After a pass the edge index equals 2·edgeCount + 3·faceCount, which is
                    // exactly newEdgeCount.
                    current.Faces = next.Faces;
                    current.Edges = next.Edges;
                    current.Vertices = next.Vertices;
                    faceCount = newFaceCount;
                    edgeCount = newEdgeCount;
                    vertexCount = newVertexCount;
                }

                return current.Vertices;
			}
			catch (Exception e)
			{
				// Packs every local into one array for IDU.D before rethrowing.
				object[] values = AVB.D(26);
				values[0] = a;
				values[1] = vertices;
				values[2] = edges;
				values[3] = faces;
				values[4] = faceCount;
				values[5] = edgeCount;
				values[6] = vertexCount;
				values[7] = newFaceCount;
				values[8] = newEdgeCount;
				values[9] = newVertexCount;
				values[10] = current;
				values[11] = next;
				values[12] = level;
				values[13] = vertexIndex;
				values[14] = edgeIndex;
				values[15] = faceIndex;
				values[16] = edgeSlot;
				values[17] = faceSlot;
				values[18] = oldEdge;
				values[19] = oldFace;
				values[20] = faceEdges;
				values[21] = midpoint0;
				values[22] = midpoint2;
				values[23] = midpoint1;
				values[24] = corner;
				values[25] = farIndex;
				IDU.D(e, values);
                throw;
			}
		}
	}
}
