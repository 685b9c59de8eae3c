/*
 * Builds sphere vertex positions from a hard-coded icosahedron of twelve vertices, thirty edges
 * and twenty faces, refining it a given number of times. Faces store three edge indices and edges
 * store endpoint vertex indices, so faces reach vertices only through edges. Each pass adds one
 * normalized midpoint per edge and splits every edge into two child edges. It then replaces every
 * face with three corner faces and one centre face, joined by three new inner edges. The new
 * arrays become the template for the next pass, and only the final vertex array is returned.
 */
using System;
using System.Numerics;

static class SubdivisionMesh
{
	/// <summary>
	/// One mesh edge. The vertex array holds the two endpoints plus a third slot that receives the
	/// edge's midpoint vertex index during a pass. Despite its name, the face array is used to hold
	/// the indices of the two child edges the edge is split into.
	/// </summary>
	private struct Edge2
	{
		public int[] VertexIndices;
		public int[] FaceIndices;

		public Edge2(int start, int finish)
		{
			VertexIndices = new int[NumericConstants.gnd(5)];
			VertexIndices[NumericConstants.gnd(1)] = start;
			VertexIndices[NumericConstants.gnd(0)] = finish;
			// This third slot is overwritten with the midpoint index when the edge is split, so
			// its initial value only matters before any pass.
			VertexIndices[NumericConstants.gnd(4)] = NumericConstants.gnd(2);
			FaceIndices = new int[NumericConstants.gnd(4)];
		}
	}

	/// <summary>
	/// A face as three edge indices. The split step finds corners by matching endpoints between
	/// these edges, so the three edges must close a triangle.
	/// </summary>
	private struct Triangle
	{
		public int[] EdgeIndices;

		public Triangle(int first, int second, int third)
		{
			EdgeIndices = new int[NumericConstants.gnd(5)];
			EdgeIndices[NumericConstants.gnd(1)] = first;
			EdgeIndices[NumericConstants.gnd(0)] = second;
			EdgeIndices[NumericConstants.gnd(4)] = third;
		}
	}

	/// <summary>
	/// Bundles one refinement level. The template and subdivided instances hand arrays over by
	/// reference at the end of each pass.
	/// </summary>
	private struct MeshData
	{
		public Vector3[] Vertices;
		public Edge2[] Edges;
		public Triangle[] Triangles;
	}

	/// <summary>
	/// Returns a constant times a power of two plus a constant. The exponent is subdivisions scaled
	/// and then masked, so the count grows geometrically with the level.
	/// </summary>
	public static int ComputeIndex(int subdivisions)
	{
		return NumericConstants.gnd(26) * (NumericConstants.gnd(0) << (subdivisions * NumericConstants.gnd(4) & NumericConstants.gnd(25))) + NumericConstants.gnd(4);
	}

	/// <summary>
	/// When subdivisions does not exceed the loop's starting count, no pass runs and the base
	/// vertices come back exactly as listed. Only midpoints created by a pass are normalized here.
	/// </summary>
	public static Vector3[] BuildSubdividedMesh(int subdivisions)
	{
		// base icosahedron

		Vector3[] vertices = new Vector3[NumericConstants.gnd(48)];
		vertices[NumericConstants.gnd(1)] = new Vector3(NumericConstants.hqi(1), NumericConstants.hqi(7), NumericConstants.hqi(7)); // 0
		vertices[NumericConstants.gnd(0)] = new Vector3(NumericConstants.hqi(112), NumericConstants.hqi(7), NumericConstants.hqi(113)); // 1
		vertices[NumericConstants.gnd(4)] = new Vector3(NumericConstants.hqi(112), NumericConstants.hqi(114), NumericConstants.hqi(115)); // 2
		vertices[NumericConstants.gnd(5)] = new Vector3(NumericConstants.hqi(112), NumericConstants.hqi(116), NumericConstants.hqi(117)); // 3
		vertices[NumericConstants.gnd(3)] = new Vector3(NumericConstants.hqi(112), NumericConstants.hqi(118), NumericConstants.hqi(117)); // 4
		vertices[NumericConstants.gnd(19)] = new Vector3(NumericConstants.hqi(112), NumericConstants.hqi(119), NumericConstants.hqi(115)); // 5
		vertices[NumericConstants.gnd(24)] = new Vector3(NumericConstants.hqi(120), NumericConstants.hqi(7), NumericConstants.hqi(121)); // 6
		vertices[NumericConstants.gnd(39)] = new Vector3(NumericConstants.hqi(120), NumericConstants.hqi(119), NumericConstants.hqi(122)); // 7
		vertices[NumericConstants.gnd(29)] = new Vector3(NumericConstants.hqi(120), NumericConstants.hqi(118), NumericConstants.hqi(123)); // 8
		vertices[NumericConstants.gnd(22)] = new Vector3(NumericConstants.hqi(120), NumericConstants.hqi(116), NumericConstants.hqi(123)); // 9
		vertices[NumericConstants.gnd(26)] = new Vector3(NumericConstants.hqi(120), NumericConstants.hqi(114), NumericConstants.hqi(122)); // 10
		vertices[NumericConstants.gnd(49)] = new Vector3(NumericConstants.hqi(47), NumericConstants.hqi(7), NumericConstants.hqi(7)); // 11

		// base references

		Edge2[] edges = new Edge2[NumericConstants.gnd(61)];
		// Faces below refer to these edges by array position, so reordering or inserting edges
		// here silently changes every face that names them.
		edges[NumericConstants.gnd(1)] = new Edge2(NumericConstants.gnd(1), NumericConstants.gnd(0));
		edges[NumericConstants.gnd(0)] = new Edge2(NumericConstants.gnd(1), NumericConstants.gnd(4));
		edges[NumericConstants.gnd(4)] = new Edge2(NumericConstants.gnd(1), NumericConstants.gnd(5));
		edges[NumericConstants.gnd(5)] = new Edge2(NumericConstants.gnd(1), NumericConstants.gnd(3));
		edges[NumericConstants.gnd(3)] = new Edge2(NumericConstants.gnd(1), NumericConstants.gnd(19));
		edges[NumericConstants.gnd(19)] = new Edge2(NumericConstants.gnd(0), NumericConstants.gnd(4));
		edges[NumericConstants.gnd(24)] = new Edge2(NumericConstants.gnd(4), NumericConstants.gnd(5));
		edges[NumericConstants.gnd(39)] = new Edge2(NumericConstants.gnd(5), NumericConstants.gnd(3));
		edges[NumericConstants.gnd(29)] = new Edge2(NumericConstants.gnd(3), NumericConstants.gnd(19));
		edges[NumericConstants.gnd(22)] = new Edge2(NumericConstants.gnd(19), NumericConstants.gnd(0));
		edges[NumericConstants.gnd(26)] = new Edge2(NumericConstants.gnd(0), NumericConstants.gnd(22));
		edges[NumericConstants.gnd(49)] = new Edge2(NumericConstants.gnd(22), NumericConstants.gnd(4));
		edges[NumericConstants.gnd(48)] = new Edge2(NumericConstants.gnd(4), NumericConstants.gnd(26));
		edges[NumericConstants.gnd(75)] = new Edge2(NumericConstants.gnd(26), NumericConstants.gnd(5));
		edges[NumericConstants.gnd(21)] = new Edge2(NumericConstants.gnd(5), NumericConstants.gnd(24));
		edges[NumericConstants.gnd(76)] = new Edge2(NumericConstants.gnd(24), NumericConstants.gnd(3));
		edges[NumericConstants.gnd(44)] = new Edge2(NumericConstants.gnd(3), NumericConstants.gnd(39));
		edges[NumericConstants.gnd(65)] = new Edge2(NumericConstants.gnd(39), NumericConstants.gnd(19));
		edges[NumericConstants.gnd(64)] = new Edge2(NumericConstants.gnd(19), NumericConstants.gnd(29));
		edges[NumericConstants.gnd(122)] = new Edge2(NumericConstants.gnd(29), NumericConstants.gnd(0));
		edges[NumericConstants.gnd(59)] = new Edge2(NumericConstants.gnd(29), NumericConstants.gnd(22));
		edges[NumericConstants.gnd(46)] = new Edge2(NumericConstants.gnd(22), NumericConstants.gnd(26));
		edges[NumericConstants.gnd(45)] = new Edge2(NumericConstants.gnd(26), NumericConstants.gnd(24));
		edges[NumericConstants.gnd(47)] = new Edge2(NumericConstants.gnd(24), NumericConstants.gnd(39));
		edges[NumericConstants.gnd(78)] = new Edge2(NumericConstants.gnd(39), NumericConstants.gnd(29));
		edges[NumericConstants.gnd(63)] = new Edge2(NumericConstants.gnd(24), NumericConstants.gnd(49));
		edges[NumericConstants.gnd(128)] = new Edge2(NumericConstants.gnd(22), NumericConstants.gnd(49));
		edges[NumericConstants.gnd(37)] = new Edge2(NumericConstants.gnd(26), NumericConstants.gnd(49));
		edges[NumericConstants.gnd(82)] = new Edge2(NumericConstants.gnd(39), NumericConstants.gnd(49));
		edges[NumericConstants.gnd(83)] = new Edge2(NumericConstants.gnd(29), NumericConstants.gnd(49));

		Triangle[] faces = new Triangle[NumericConstants.gnd(59)];
		// Each face must name three edges that pairwise share an endpoint. The corner search in
		// the split loop only stops once it finds a shared vertex, so a malformed face makes it
		// spin forever.
		faces[NumericConstants.gnd(1)] = new Triangle(NumericConstants.gnd(1), NumericConstants.gnd(0), NumericConstants.gnd(19));
		faces[NumericConstants.gnd(0)] = new Triangle(NumericConstants.gnd(0), NumericConstants.gnd(4), NumericConstants.gnd(24));
		faces[NumericConstants.gnd(4)] = new Triangle(NumericConstants.gnd(4), NumericConstants.gnd(5), NumericConstants.gnd(39));
		faces[NumericConstants.gnd(5)] = new Triangle(NumericConstants.gnd(5), NumericConstants.gnd(3), NumericConstants.gnd(29));
		faces[NumericConstants.gnd(3)] = new Triangle(NumericConstants.gnd(1), NumericConstants.gnd(3), NumericConstants.gnd(22));
		faces[NumericConstants.gnd(19)] = new Triangle(NumericConstants.gnd(22), NumericConstants.gnd(64), NumericConstants.gnd(122));
		faces[NumericConstants.gnd(24)] = new Triangle(NumericConstants.gnd(26), NumericConstants.gnd(122), NumericConstants.gnd(59));
		faces[NumericConstants.gnd(39)] = new Triangle(NumericConstants.gnd(19), NumericConstants.gnd(49), NumericConstants.gnd(26));
		faces[NumericConstants.gnd(29)] = new Triangle(NumericConstants.gnd(24), NumericConstants.gnd(48), NumericConstants.gnd(75));
		faces[NumericConstants.gnd(22)] = new Triangle(NumericConstants.gnd(75), NumericConstants.gnd(21), NumericConstants.gnd(45));
		faces[NumericConstants.gnd(26)] = new Triangle(NumericConstants.gnd(39), NumericConstants.gnd(21), NumericConstants.gnd(76));
		faces[NumericConstants.gnd(49)] = new Triangle(NumericConstants.gnd(76), NumericConstants.gnd(44), NumericConstants.gnd(47));
		faces[NumericConstants.gnd(48)] = new Triangle(NumericConstants.gnd(29), NumericConstants.gnd(44), NumericConstants.gnd(65));
		faces[NumericConstants.gnd(75)] = new Triangle(NumericConstants.gnd(83), NumericConstants.gnd(78), NumericConstants.gnd(82));
		faces[NumericConstants.gnd(21)] = new Triangle(NumericConstants.gnd(59), NumericConstants.gnd(83), NumericConstants.gnd(128));
		faces[NumericConstants.gnd(76)] = new Triangle(NumericConstants.gnd(46), NumericConstants.gnd(128), NumericConstants.gnd(37));
		faces[NumericConstants.gnd(44)] = new Triangle(NumericConstants.gnd(45), NumericConstants.gnd(63), NumericConstants.gnd(37));
		faces[NumericConstants.gnd(65)] = new Triangle(NumericConstants.gnd(47), NumericConstants.gnd(63), NumericConstants.gnd(82));
		faces[NumericConstants.gnd(64)] = new Triangle(NumericConstants.gnd(49), NumericConstants.gnd(48), NumericConstants.gnd(46));
		faces[NumericConstants.gnd(122)] = new Triangle(NumericConstants.gnd(65), NumericConstants.gnd(64), NumericConstants.gnd(78));

		// subdivide then correct it to sphere after every subdivision

		int vertexTotal = ComputeIndex(subdivisions);
		// As their uses show, vertexCount holds the current number of faces and iterator the
		// current number of vertices. The face loop and the new face total both read vertexCount.
		int vertexCount = NumericConstants.gnd(59);
		int edgeCount = NumericConstants.gnd(61);
		int iterator = NumericConstants.gnd(48);
		MeshData template = default(MeshData);
		MeshData subdivided = default(MeshData);
		template.Vertices = vertices;
		template.Edges = edges;
		template.Triangles = faces;
		for (int i = NumericConstants.gnd(1); i < subdivisions; i += NumericConstants.gnd(0))
		{
			// The face loop writes four faces per old face, so this product must equal that total
			// or the writes run past the array.
			int faceCount1 = vertexCount * NumericConstants.gnd(3);
			// This must equal what the loops write: two child edges per old edge plus three inner
			// edges per old face.
			int edgeCount1 = faceCount1 * NumericConstants.gnd(5) / NumericConstants.gnd(4);
			// Old vertices are kept and one midpoint is added per edge. After the first pass, the
			// base mesh's twelve vertices and thirty edges give forty-two.
			int vertexCount1 = iterator + edgeCount;
			subdivided.Edges = new Edge2[edgeCount1];
			for (int j = NumericConstants.gnd(1); j < edgeCount1; j += NumericConstants.gnd(0))
			{
				// Struct array elements start with null arrays, so each element's inner arrays
				// must be allocated before the index writes below.
				subdivided.Edges[j].VertexIndices = new int[NumericConstants.gnd(5)];
				subdivided.Edges[j].FaceIndices = new int[NumericConstants.gnd(4)];
			}
			subdivided.Vertices = new Vector3[vertexCount1];
			subdivided.Triangles = new Triangle[faceCount1];
			for (int j = NumericConstants.gnd(1); j < faceCount1; j += NumericConstants.gnd(0))
			{
				subdivided.Triangles[j].EdgeIndices = new int[NumericConstants.gnd(5)];
			}

			int current = NumericConstants.gnd(1);
			int edge = NumericConstants.gnd(1);
			int face = NumericConstants.gnd(1);

			// make a copy to the new divided object

			current = NumericConstants.gnd(1);
			// Old vertices keep their indices, so edges that refer to them stay valid. current
			// then continues from here, which places midpoints right after them.
			for (; current < iterator; current += NumericConstants.gnd(0))
			{
				subdivided.Vertices[current] = template.Vertices[current];
			}
			for (int edgeIndex = NumericConstants.gnd(1); edgeIndex < edgeCount; edgeIndex += NumericConstants.gnd(0))
			{
				// The endpoints lie on the unit sphere, so normalizing their sum gives the same
				// direction as normalizing their midpoint and pushes the new vertex onto the
				// sphere.
				subdivided.Vertices[current] = template.Vertices[template.Edges[edgeIndex].VertexIndices[NumericConstants.gnd(1)]] + template.Vertices[template.Edges[edgeIndex].VertexIndices[NumericConstants.gnd(0)]];
				subdivided.Vertices[current] = Vector3.Normalize(subdivided.Vertices[current]);
				// The midpoint index is stored in the parent edge so the face loop can look it up
				// from the face's edge list.
				template.Edges[edgeIndex].VertexIndices[NumericConstants.gnd(4)] = current;
				// The first child runs from the parent's first endpoint to the midpoint. It is
				// filed in the parent slot matching that endpoint, so a face can later pick the
				// half touching a given corner by endpoint slot.
				subdivided.Edges[edge].VertexIndices[NumericConstants.gnd(1)] = template.Edges[edgeIndex].VertexIndices[NumericConstants.gnd(1)];
				subdivided.Edges[edge].VertexIndices[NumericConstants.gnd(0)] = current;
				template.Edges[edgeIndex].FaceIndices[NumericConstants.gnd(1)] = edge;
				edge += NumericConstants.gnd(0);
				// The second child runs from the midpoint to the other endpoint and is filed under
				// that endpoint's slot.
				subdivided.Edges[edge].VertexIndices[NumericConstants.gnd(1)] = current;
				subdivided.Edges[edge].VertexIndices[NumericConstants.gnd(0)] = template.Edges[edgeIndex].VertexIndices[NumericConstants.gnd(0)];
				template.Edges[edgeIndex].FaceIndices[NumericConstants.gnd(0)] = edge;
				edge += NumericConstants.gnd(0);
				current += NumericConstants.gnd(0);
			}

			// Iterates the old faces. The bound is the face count held in vertexCount.
			for (int faceIndex = NumericConstants.gnd(1); faceIndex < vertexCount; faceIndex += NumericConstants.gnd(0))
			{
				Triangle faceReference = template.Triangles[faceIndex];
				var edgeIndices1 = template.Edges[faceReference.EdgeIndices[NumericConstants.gnd(1)]].VertexIndices;
				int edgeIndices = NumericConstants.gnd(2);
				// Masked parts of the counter pick one endpoint of the first edge and one of the
				// second, and the loop tries combinations until both name the same vertex. That
				// vertex is the corner the two edges share.
				while (edgeIndices1[(edgeIndices += NumericConstants.gnd(0)) & NumericConstants.gnd(0)] != template.Edges[faceReference.EdgeIndices[NumericConstants.gnd(0)]].VertexIndices[(edgeIndices & NumericConstants.gnd(4)) >> NumericConstants.gnd(0)])
				{
				}
				// index2 and index3 record which endpoint slot of the first and second edge is
				// that shared corner. They select the child halves adjacent to it.
				int index2 = edgeIndices & NumericConstants.gnd(0);
				int index3 = (edgeIndices & NumericConstants.gnd(4)) >> NumericConstants.gnd(0);
				// These are the midpoints of the first, second and third edges, which become the
				// corners of the inner faces.
				int index4 = template.Edges[faceReference.EdgeIndices[NumericConstants.gnd(1)]].VertexIndices[NumericConstants.gnd(4)];
				int index5 = template.Edges[faceReference.EdgeIndices[NumericConstants.gnd(0)]].VertexIndices[NumericConstants.gnd(4)];
				int index6 = template.Edges[faceReference.EdgeIndices[NumericConstants.gnd(4)]].VertexIndices[NumericConstants.gnd(4)];

				// Corner face at the shared corner: a new inner edge joins the first two
				// midpoints, and the two child halves touching that corner complete it.
				subdivided.Edges[edge].VertexIndices[NumericConstants.gnd(1)] = index4;
				subdivided.Edges[edge].VertexIndices[NumericConstants.gnd(0)] = index5;
				subdivided.Triangles[face].EdgeIndices[NumericConstants.gnd(1)] = template.Edges[faceReference.EdgeIndices[NumericConstants.gnd(1)]].FaceIndices[index2];
				subdivided.Triangles[face].EdgeIndices[NumericConstants.gnd(0)] = template.Edges[faceReference.EdgeIndices[NumericConstants.gnd(0)]].FaceIndices[index3];
				subdivided.Triangles[face].EdgeIndices[NumericConstants.gnd(4)] = edge;
				face += NumericConstants.gnd(0);
				edge += NumericConstants.gnd(0);
				int index7 = NumericConstants.gnd(1);
				// This finds which endpoint slot of the third edge equals the first edge's far
				// end, which is the corner shared by the first and third edges.
				if (template.Edges[faceReference.EdgeIndices[NumericConstants.gnd(1)]].VertexIndices[index2 ^ NumericConstants.gnd(0)] != template.Edges[faceReference.EdgeIndices[NumericConstants.gnd(4)]].VertexIndices[index7])
				{
					index7 = NumericConstants.gnd(0);
				}

				// Corner face at the first edge's far end, built from the opposite half of the
				// first edge, the matching half of the third edge and a new inner edge.
				subdivided.Edges[edge].VertexIndices[NumericConstants.gnd(1)] = index4;
				subdivided.Edges[edge].VertexIndices[NumericConstants.gnd(0)] = index6;
				subdivided.Triangles[face].EdgeIndices[NumericConstants.gnd(1)] = template.Edges[faceReference.EdgeIndices[NumericConstants.gnd(1)]].FaceIndices[index2 ^ NumericConstants.gnd(0)];
				subdivided.Triangles[face].EdgeIndices[NumericConstants.gnd(0)] = template.Edges[faceReference.EdgeIndices[NumericConstants.gnd(4)]].FaceIndices[index7];
				subdivided.Triangles[face].EdgeIndices[NumericConstants.gnd(4)] = edge;
				face += NumericConstants.gnd(0);
				edge += NumericConstants.gnd(0);
				// The remaining corner face uses the other halves of the third and second edges
				// and the inner edge between their midpoints.
				subdivided.Edges[edge].VertexIndices[NumericConstants.gnd(1)] = index5;

				subdivided.Edges[edge].VertexIndices[NumericConstants.gnd(0)] = index6;
				subdivided.Triangles[face].EdgeIndices[NumericConstants.gnd(1)] = template.Edges[faceReference.EdgeIndices[NumericConstants.gnd(4)]].FaceIndices[index7 ^ NumericConstants.gnd(0)];
				subdivided.Triangles[face].EdgeIndices[NumericConstants.gnd(0)] = template.Edges[faceReference.EdgeIndices[NumericConstants.gnd(0)]].FaceIndices[index3 ^ NumericConstants.gnd(0)];
				subdivided.Triangles[face].EdgeIndices[NumericConstants.gnd(4)] = edge;
				face += NumericConstants.gnd(0);
				edge += NumericConstants.gnd(0);
				// The centre face reuses the three inner edges just written by stepping back from
				// edge. This only works if nothing is written between those inner edges and this
				// point.
				subdivided.Triangles[face].EdgeIndices[NumericConstants.gnd(1)] = edge - NumericConstants.gnd(5);
				subdivided.Triangles[face].EdgeIndices[NumericConstants.gnd(0)] = edge - NumericConstants.gnd(4);
				subdivided.Triangles[face].EdgeIndices[NumericConstants.gnd(4)] = edge - NumericConstants.gnd(0);
				face += NumericConstants.gnd(0);
			}

			// The new level replaces the template. Midpoint slots written into the old edges
			// during this pass are not carried over, because the new edges are freshly allocated.
			template.Triangles = subdivided.Triangles;
			template.Edges = subdivided.Edges;
			template.Vertices = subdivided.Vertices;
			vertexCount = faceCount1;
			edgeCount = edgeCount1;
			iterator = vertexCount1;
		}

		// Only positions are returned; the final edges and faces are discarded.
		return template.Vertices;
	}
}
