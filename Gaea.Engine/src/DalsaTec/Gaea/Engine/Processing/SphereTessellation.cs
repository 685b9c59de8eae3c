/*
 * Produces sphere points by repeatedly subdividing an icosahedron: each pass adds a unit-length
 * midpoint on every edge and splits every triangle into four, and only the final vertex array is
 * returned. A mesh is stored as vertices, as edges holding two endpoint indices plus a midpoint
 * index and the indices of their two halves, and as faces holding three edge indices. Each pass
 * reads the old mesh as sphereA and records midpoints and halves back onto its edges so the face
 * step can find them. It then builds sphereB and swaps it in.
 */
using System;
using System.Numerics;

namespace DalsaTec.Gaea.Engine.Processing
{
    static class SphereTessellation
    {
        /// <summary>
        /// Arrays are reference types, so copying this struct shares them rather than duplicating
        /// the mesh.
        /// </summary>
        struct Sphere
        {
            public Face[] face;
            public Edge[] edge;
            public Vector3[] vertex;//this is actual mesh.
        }

        /// <summary>
        /// A triangle stored by edge indices, not vertex indices; subdivision requires its first
        /// two edges to share a vertex.
        /// </summary>
        struct Face
        {
            public int[] edge;
            public Face(int a, int b, int c)
            {
                edge = new int[3];
                edge[0] = a;
                edge[1] = b;
                edge[2] = c;
            }
        }

        /// <summary>
        /// vertex[2] is -1 until subdivision stores the midpoint index; subedge[0] runs from
        /// vertex[0] to the midpoint and subedge[1] from the midpoint to vertex[1].
        /// </summary>
        struct Edge
        {
            public int[] vertex;
            public int[] subedge;
            public Edge(int a, int b)
            {
                vertex = new int[3];
                vertex[0] = a;
                vertex[1] = b;
                vertex[2] = -1;
                subedge = new int[2];
            }
        }

        /// <summary>
        /// Each pass adds one vertex per edge while edges grow fourfold, giving 10*4^depth+2: 12 at
        /// depth 0, 42 at 1, 162 at 2.
        /// </summary>
        public static int GetExpectedVertexCount(int depth)
        {
            return 10 * (1 << (depth * 2)) + 2;
        }

        public static Vector3[] GetVertices(int iterations)
        {
            // Icosahedron has 12 vertices, 30 edges and 20 faces
            const int ICOSAHEDRON_FACE_COUNT = 20;
            const int ICOSAHEDRON_EDGE_COUNT = 30;
            const int ICOSAHEDRON_VERT_COUNT = 12;

            int resultingVertexCount = GetExpectedVertexCount(iterations);

            // Vertices 0 and 11 sit at +1 and -1 on the x axis; the other ten share x values in
            // two groups of five.
            Vector3[] vertex = new[]
           {
                new Vector3(1, 0, 0),
                new Vector3(lg.dvx(124), 0, lg.dvx(123)),
                new Vector3(lg.dvx(124), lg.dvx(172), lg.dvx(173)),
                new Vector3(lg.dvx(124), lg.dvx(174), lg.dvx(175)),
                new Vector3(lg.dvx(124), lg.dvx(176), lg.dvx(175)),
                new Vector3(lg.dvx(124), lg.dvx(177), lg.dvx(173)),
                new Vector3(lg.dvx(178), 0, lg.dvx(179)),
                new Vector3(lg.dvx(178), lg.dvx(177), lg.dvx(180)),
                new Vector3(lg.dvx(178), lg.dvx(176), lg.dvx(181)),
                new Vector3(lg.dvx(178), lg.dvx(174), lg.dvx(181)),
                new Vector3(lg.dvx(178), lg.dvx(172), lg.dvx(180)),
                new Vector3(-1, 0, 0)
            };

            // Faces refer to these edges by position, so the order of this table must stay in step
            // with the face table.
            Edge[] edgeOriginal = new Edge[ICOSAHEDRON_EDGE_COUNT]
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
                new Edge(1, 9),
                new Edge(9, 2),
                new Edge(2, 10),
                new Edge(10, 3),
                new Edge(3, 6),
                new Edge(6, 4),
                new Edge(4, 7),
                new Edge(7, 5),
                new Edge(5, 8),
                new Edge(8, 1),
                new Edge(8, 9),
                new Edge(9, 10),
                new Edge(10, 6),
                new Edge(6, 7),
                new Edge(7, 8),
                new Edge(6, 11),
                new Edge(9, 11),
                new Edge(10, 11),
                new Edge(7, 11),
                new Edge(8, 11)
            };

            // Face 0 uses edges 0 (0-1), 1 (0-2) and 5 (1-2), which form the triangle on vertices
            // 0, 1, 2.
            Face[] faceOriginal = new Face[ICOSAHEDRON_FACE_COUNT]
            {
                new Face(0, 1, 5),
                new Face(1, 2, 6),
                new Face(2, 3, 7),
                new Face(3, 4, 8),
                new Face(0, 4, 9),
                new Face(9, 18, 19),
                new Face(10, 19, 20),
                new Face(5, 11, 10),
                new Face(6, 12, 13),
                new Face(13, 14, 22),
                new Face(7, 14, 15),
                new Face(15, 16, 23),
                new Face(8, 16, 17),
                new Face(29, 24, 28),
                new Face(20, 29, 26),
                new Face(21, 26, 27),
                new Face(22, 25, 27),
                new Face(23, 25, 28),
                new Face(11, 12, 21),
                new Face(17, 18, 24)
            };

            Sphere sphereA = new Sphere();
            Sphere sphereB;

            sphereA.vertex = vertex;
            sphereA.edge = edgeOriginal;
            sphereA.face = faceOriginal;

            int faceCount = ICOSAHEDRON_FACE_COUNT;
            int edgeCount = ICOSAHEDRON_EDGE_COUNT;
            int vertCount = ICOSAHEDRON_VERT_COUNT;

            // Per pass faces quadruple, edges become new faces*3/2 since each edge borders two
            // faces, and vertices become old vertices plus old edges; the icosahedron's 20, 30 and
            // 12 become 80, 120 and 42.
            for (int iteration = 0; iteration < iterations; iteration++)
            {
                int faceCountTotal = faceCount * 4;
                int edgeCountTotal = faceCountTotal * 3 / 2;
                int vertCountTotal = vertCount + edgeCount;
                sphereB.edge = new Edge[edgeCountTotal];

                // Edge and Face are structs whose arrays start null, so every slot needs fresh
                // arrays before indices are written; subedge must exist for the next pass.
                for (int i = 0; i < edgeCountTotal; i++)
                {
                    sphereB.edge[i].vertex = new int[3];
                    sphereB.edge[i].subedge = new int[2];
                }

                sphereB.vertex = new Vector3[vertCountTotal];
                sphereB.face = new Face[faceCountTotal];

                for (int i = 0; i < faceCountTotal; i++)
                {
                    sphereB.face[i].edge = new int[3];
                }

                int v = 0;
                int e = 0;
                int f = 0;

                v = 0;

                // Old vertices keep their indices, so the first twelve results are the
                // icosahedron's vertices.
                for (int a = 0; a < vertCount; a++, v++)
                    sphereB.vertex[v] = sphereA.vertex[a];

                // Old edge a gets vertex vertCount+a, the normalised sum of its endpoints, and
                // splits into two consecutive new edges whose indices go into its subedge slots.
                for (int a = 0; a < edgeCount; a++, v++)
                {
                    sphereB.vertex[v] = Vector3.Normalize(sphereA.vertex[sphereA.edge[a].vertex[0]] + sphereA.vertex[sphereA.edge[a].vertex[1]]);
                    sphereA.edge[a].vertex[2] = v;

                    sphereB.edge[e].vertex[0] = sphereA.edge[a].vertex[0];
                    sphereB.edge[e].vertex[1] = v;
                    sphereA.edge[a].subedge[0] = e;
                    e++;

                    sphereB.edge[e].vertex[0] = v;
                    sphereB.edge[e].vertex[1] = sphereA.edge[a].vertex[1];
                    sphereA.edge[a].subedge[1] = e;
                    e++;
                }

                for (int a = 0; a < faceCount; a++)
                {
                    Face fA = sphereA.face[a];

                   

                    // Bit 0 picks an endpoint of the first edge and bit 1 an endpoint of the
                    // second, trying 0 to 3 until they match; for face 0 (edges 0-1 and 0-2) it
                    // stops at 0 with shared vertex 0. If the edges shared no vertex the masked
                    // indices would cycle and the loop would not end.
                    int sharedEdgeBase = 0;
                    while (sphereA.edge[fA.edge[0]].vertex[sharedEdgeBase & 1] != sphereA.edge[fA.edge[1]].vertex[(sharedEdgeBase & 2) >> 1]) { sharedEdgeBase++; }

                    // The third edge lies opposite the shared vertex, so its midpoint is the one
                    // not next to it.
                    int sharedVertA2 = sphereA.edge[fA.edge[0]].vertex[2];
                    int sharedVertB2 = sphereA.edge[fA.edge[1]].vertex[2];
                    int unsharedVertB = sphereA.edge[fA.edge[2]].vertex[2];

                    // Corner triangle at the shared vertex: the halves of the first two edges
                    // touching it, plus a new edge joining their midpoints.
                    sphereB.edge[e].vertex[0] = sharedVertA2;
                    sphereB.edge[e].vertex[1] = sharedVertB2;
                    sphereB.face[f].edge[0] = sphereA.edge[fA.edge[0]].subedge[sharedEdgeBase & 1];
                    sphereB.face[f].edge[1] = sphereA.edge[fA.edge[1]].subedge[(sharedEdgeBase & 2) >> 1];
                    sphereB.face[f].edge[2] = e;
                    f++;
                    e++;

                    // Chooses which half of the third edge touches the first edge's far endpoint;
                    // for face 0 that endpoint is 1 and edge 5 starts at 1, so it stays 0.
                    int hahaha = 0;
                    if (sphereA.edge[fA.edge[0]].vertex[sharedEdgeBase & 1 ^ 1] != sphereA.edge[fA.edge[2]].vertex[hahaha])
                        hahaha = 1;

                    sphereB.edge[e].vertex[0] = sharedVertA2;
                    sphereB.edge[e].vertex[1] = unsharedVertB;
                    sphereB.face[f].edge[0] = sphereA.edge[fA.edge[0]].subedge[sharedEdgeBase & 1 ^ 1];
                    sphereB.face[f].edge[1] = sphereA.edge[fA.edge[2]].subedge[hahaha];
                    sphereB.face[f].edge[2] = e;
                    f++;
                    e++;

                    // Corner triangle at the remaining vertex, built from the halves of the third
                    // and second edges not used yet.
                    sphereB.edge[e].vertex[0] = sharedVertB2;
                    sphereB.edge[e].vertex[1] = unsharedVertB;
                    sphereB.face[f].edge[0] = sphereA.edge[fA.edge[2]].subedge[hahaha ^ 1];
                    sphereB.face[f].edge[1] = sphereA.edge[fA.edge[1]].subedge[(sharedEdgeBase & 2) >> 1 ^ 1];
                    sphereB.face[f].edge[2] = e;
                    f++;
                    e++;

                    //center face
                    sphereB.face[f].edge[0] = e - 3;
                    // The middle triangle reuses the three midpoint edges just created, so each
                    // old face adds three edges and four faces.
                    sphereB.face[f].edge[1] = e - 2;
                    sphereB.face[f].edge[2] = e - 1;
                    f++;
                }

                // e now equals 2*edgeCount + 3*faceCount, matching edgeCountTotal (60 + 60 = 120
                // on the first pass).
                sphereA.face = sphereB.face;
                sphereA.edge = sphereB.edge;
                sphereA.vertex = sphereB.vertex;

                faceCount = faceCountTotal;
                edgeCount = edgeCountTotal;
                vertCount = vertCountTotal;
            }
            // With iterations 0 the loop never runs and the twelve starting vertices come back.
            return sphereA.vertex;
        }
    }
}
