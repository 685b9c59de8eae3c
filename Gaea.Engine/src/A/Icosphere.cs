/*
 * Builds points on a unit sphere from twelve unit-length points joined by thirty edges into twenty
 * triangles, splitting every triangle into four once per subdivision level. Each pass keeps the
 * old points and adds one normalized midpoint per old edge. It then cuts each old edge into two
 * child edges recorded in its Halves, and builds four child faces per old face from those halves
 * plus three new inner edges. Only the point array is returned, and VertexCount gives its length
 * for the same level count.
 */
using System;
using System.Numerics;
namespace A {
	internal static class Icosphere {
		/// <summary>
		/// Halves[0] runs from Vertices[0] to the midpoint and Halves[1] from the midpoint to
		/// Vertices[1]; the face pass picks halves by that order.
		/// </summary>
		private struct Edge
		{
			public int[] Vertices;   // end points and midpoint
			public int[] Halves;     // edges of the next level

			public Edge(int first, int second) {
				this.Vertices = new int[] { first, second, -1 };
				this.Halves = new int[2];
			}
		}

		/// <summary>
		/// A triangle is stored only as three edge indices, and its corners are reached through the
		/// edges; the face pass needs edges 0 and 1 to share a vertex.
		/// </summary>
		private struct Face
		{
			public int[] Edges;   // edge indices

			public Face(int first, int second, int third) {
				this.Edges = new int[] { first, second, third };
			}
		}

		private struct Mesh
		{
			public Face[] Faces;
			public Edge[] Edges;
			public Vector3[] Vertices;
		}

		/// <summary>
		/// Each level multiplies the face count by four, so points follow 10 × 4^n + 2: n = 0 gives
		/// 12, n = 1 gives 42 and n = 2 gives 162, matching what Generate returns.
		/// </summary>
		public static int VertexCount(int subdivisions)
		{
			return 10 * (1 << (subdivisions * 2)) + 2;
		}

		public static Vector3[] Generate(int subdivisions)
		{
			var VerticesData = new Vector3[] {
				new Vector3(1f, 0f, 0f),
				new Vector3(0.4472136f, 0f, 0.8944272f),
				new Vector3(0.4472136f, 0.8506508f, 0.2763932f),
				new Vector3(0.4472136f, 0.5257311f, -0.7236068f),
				new Vector3(0.4472136f, -0.5257311f, -0.7236068f),
				new Vector3(0.4472136f, -0.8506508f, 0.2763932f),
				new Vector3(-0.4472136f, 0f, -0.8944272f),
				new Vector3(-0.4472136f, -0.8506508f, -0.2763932f),
				new Vector3(-0.4472136f, -0.5257311f, 0.7236068f),
				new Vector3(-0.4472136f, 0.5257311f, 0.7236068f),
				new Vector3(-0.4472136f, 0.8506508f, -0.2763932f),
				new Vector3(-1f, 0f, 0f)
			};

			// Pairs index into VerticesData. These arrays are built afresh on each call because
			// the first pass writes midpoints and halves into them.
			var TriangleEdges = new Edge[] {
				new Edge(0, 1), new Edge(0, 2), new Edge(0, 3), new Edge(0, 4), new Edge(0, 5),
				new Edge(1, 2), new Edge(2, 3), new Edge(3, 4), new Edge(4, 5), new Edge(5, 1),
				new Edge(1, 9), new Edge(9, 2), new Edge(2, 10), new Edge(10, 3), new Edge(3, 6),
				new Edge(6, 4), new Edge(4, 7), new Edge(7, 5), new Edge(5, 8), new Edge(8, 1),
				new Edge(8, 9), new Edge(9, 10), new Edge(10, 6), new Edge(6, 7), new Edge(7, 8),
				new Edge(6, 11), new Edge(9, 11), new Edge(10, 11), new Edge(7, 11), new Edge(8, 11)
			};

			// Each face lists three indices into TriangleEdges; face 0 uses edges (0,1), (0,2) and
			// (1,2).
			var TriangleFaces = new Face[] {
				new Face(0, 1, 5), new Face(1, 2, 6), new Face(2, 3, 7), new Face(3, 4, 8), new Face(0, 4, 9),
				new Face(9, 18, 19), new Face(10, 19, 20), new Face(5, 11, 10), new Face(6, 12, 13),
				new Face(13, 14, 22), new Face(7, 14, 15), new Face(15, 16, 23), new Face(8, 16, 17),
				new Face(29, 24, 28), new Face(20, 29, 26), new Face(21, 26, 27), new Face(22, 25, 27),
				new Face(23, 25, 28), new Face(11, 12, 21), new Face(17, 18, 24)
			};

			int faceCount = 20;
			int edgeCount = 30;
			int vertexCount = 12;

			int nextFaceCount;
			int nextEdgeCount;
			int nextVertexCount;

			Mesh previousMesh;
			previousMesh.Vertices = VerticesData;
			previousMesh.Edges = TriangleEdges;
			previousMesh.Faces = TriangleFaces;

			for (int i = 0; i < subdivisions; i++)
			{
				// Allocate next-level mesh
				nextFaceCount = faceCount * 4;
				// Every edge borders two faces, so 80 faces give 120 edges. The loops below make 2
				// × edgeCount border halves plus 3 × faceCount inner edges, which is 60 + 60 on
				// the first pass.
				nextEdgeCount = nextFaceCount * 3 / 2;
				// One new point per old edge, so 12 + 30 = 42 on the first pass.
				nextVertexCount = vertexCount + edgeCount;


				Mesh currentMesh;
				currentMesh.Edges = new Edge[nextEdgeCount];
				for (int j = 0; j < nextEdgeCount; j++) {
					// Edge is a struct whose arrays start as null, so each slot needs its own
					// arrays before the indexed writes. Slot 2 starts at 0 here and is filled on
					// the next pass before it is read.
					currentMesh.Edges[j].Vertices = new int[3]; // vertices
					currentMesh.Edges[j].Halves = new int[2]; // child edges
				}
				currentMesh.Vertices = new Vector3[nextVertexCount];
				currentMesh.Faces = new Face[nextFaceCount];
				for (int j = 0; j < nextFaceCount; j++) {
					currentMesh.Faces[j].Edges = new int[3]; // edges
				}

				int vertexIndex = 0;
				int edgeIndex = 0;

				// Copy old vertices
				vertexIndex = 0;
				for (; vertexIndex < vertexCount; ++vertexIndex)
				{
					// Old points keep their indices, so the midpoint of old edge j gets index
					// vertexCount + j.
					currentMesh.Vertices[vertexIndex] = previousMesh.Vertices[vertexIndex];
				}

				// Add new vertices – midpoints, projected to the surface
				for (int j = 0; j < edgeCount; j++, vertexIndex++)
				{
					// The sum of two unit points, once normalized, is the unit-length point
					// halfway along the arc between them.
					currentMesh.Vertices[vertexIndex] = previousMesh.Vertices[previousMesh.Edges[j].Vertices[0]] + previousMesh.Vertices[previousMesh.Edges[j].Vertices[1]];
					currentMesh.Vertices[vertexIndex] = Vector3.Normalize(currentMesh.Vertices[vertexIndex]);

					// The face pass reads this slot to find each old edge's midpoint.
					previousMesh.Edges[j].Vertices[2] = vertexIndex;
				}

				// Create edges
				// border edges
				edgeIndex = 0;
				for (int j = 0; j < edgeCount; j++)
				{
					int midpoint = previousMesh.Edges[j].Vertices[2];
					currentMesh.Edges[edgeIndex].Vertices[0] = previousMesh.Edges[j].Vertices[0];
					currentMesh.Edges[edgeIndex].Vertices[1] = midpoint;
					// Halves[0] touches Vertices[0] and Halves[1] touches Vertices[1]; the corner
					// faces below depend on this pairing.
					previousMesh.Edges[j].Halves[0] = edgeIndex;

					edgeIndex++;
					currentMesh.Edges[edgeIndex].Vertices[0] = midpoint;
					currentMesh.Edges[edgeIndex].Vertices[1] = previousMesh.Edges[j].Vertices[1];
					previousMesh.Edges[j].Halves[1] = edgeIndex;
					edgeIndex++;
				}

				int currentFaceIndex = 0;
				for (int f = 0; f < faceCount; f++)
				{
					Face oldFace = previousMesh.Faces[f];
					int x0;
					int y0;
					int z0;
					// Bit 0 of symmetricChoice picks an end of edge 0 and bit 1 an end of edge 1.
					// Counting up from 0 finds the pair that matches, which is the corner both
					// edges share. For face 0, choice 0 already matches at vertex 0.
					int symmetricChoice = -1;
					int[] edgeVertices;
					do
					{
						edgeVertices = previousMesh.Edges[oldFace.Edges[0]].Vertices;
						symmetricChoice++;
					} while (edgeVertices[symmetricChoice & 1] !=
							 previousMesh.Edges[oldFace.Edges[1]].Vertices[(symmetricChoice & 2) >> 1]);

					// The midpoints of the three old edges become the corners of the inner face.
					x0 = previousMesh.Edges[oldFace.Edges[0]].Vertices[2];
					y0 = previousMesh.Edges[oldFace.Edges[1]].Vertices[2];
					z0 = previousMesh.Edges[oldFace.Edges[2]].Vertices[2];

					// edge 0
					currentMesh.Edges[edgeIndex].Vertices[0] = x0;
					currentMesh.Edges[edgeIndex].Vertices[1] = y0;
					// First corner face: the halves of edges 0 and 1 that touch their shared
					// corner, closed by the new edge between their midpoints.
					currentMesh.Faces[currentFaceIndex].Edges[0] = previousMesh.Edges[oldFace.Edges[0]].Halves[symmetricChoice & 1];
					currentMesh.Faces[currentFaceIndex].Edges[1] = previousMesh.Edges[oldFace.Edges[1]].Halves[(symmetricChoice & 2) >> 1];
					currentMesh.Faces[currentFaceIndex].Edges[2] = edgeIndex;
					currentFaceIndex++;
					edgeIndex++;

					int ctr = 0;
					// ctr becomes the end of edge 2 that equals the far end of edge 0, which is
					// the corner edges 0 and 2 share. In face 0 that is vertex 1 at edge 2's
					// Vertices[0], so ctr stays 0.
					if (previousMesh.Edges[oldFace.Edges[0]].Vertices[(symmetricChoice & 1) ^ 1] != previousMesh.Edges[oldFace.Edges[2]].Vertices[ctr])
					{
						ctr = 1;
					}

					// edge 1
					currentMesh.Edges[edgeIndex].Vertices[0] = x0;
					currentMesh.Edges[edgeIndex].Vertices[1] = z0;
					currentMesh.Faces[currentFaceIndex].Edges[0] = previousMesh.Edges[oldFace.Edges[0]].Halves[(symmetricChoice & 1) ^ 1];
					currentMesh.Faces[currentFaceIndex].Edges[1] = previousMesh.Edges[oldFace.Edges[2]].Halves[ctr];
					currentMesh.Faces[currentFaceIndex].Edges[2] = edgeIndex;
					currentFaceIndex++;
					edgeIndex++;

					// edge 2
					currentMesh.Edges[edgeIndex].Vertices[0] = y0;
					currentMesh.Edges[edgeIndex].Vertices[1] = z0;
					// The remaining halves of edges 2 and 1 meet at the corner those two share.
					currentMesh.Faces[currentFaceIndex].Edges[0] = previousMesh.Edges[oldFace.Edges[2]].Halves[ctr ^ 1];
					currentMesh.Faces[currentFaceIndex].Edges[1] = previousMesh.Edges[oldFace.Edges[1]].Halves[((symmetricChoice & 2) >> 1) ^ 1];
					currentMesh.Faces[currentFaceIndex].Edges[2] = edgeIndex;
					currentFaceIndex++;

					edgeIndex++;

					// add inner face
					currentMesh.Faces[currentFaceIndex].Edges[0] = (edgeIndex - 3);
					currentMesh.Faces[currentFaceIndex].Edges[1] = (edgeIndex - 2);
					currentMesh.Faces[currentFaceIndex].Edges[2] = (edgeIndex - 1);
					currentFaceIndex++;
				}

				// The new level becomes the source for the next pass; the struct copy shares the
				// same arrays.
				previousMesh.Faces = currentMesh.Faces;
				previousMesh.Edges = currentMesh.Edges;
				previousMesh.Vertices = currentMesh.Vertices;

				faceCount = nextFaceCount;
				edgeCount = nextEdgeCount;
				vertexCount = nextVertexCount;
			}

			// With zero or fewer subdivisions the loop is skipped and the twelve start points are
			// returned.
			return previousMesh.Vertices;
		}

	}
}
