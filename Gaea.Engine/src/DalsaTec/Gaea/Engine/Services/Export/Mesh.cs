/*
 * Holds one mesh: vertex positions, texture coordinates, normals, index list and topology, all set
 * only at initialization.
 */
using System.Numerics;

namespace DalsaTec.Gaea.Engine.Services.Export;

public sealed class Mesh
{
    public Vector3[] Vertices { get; init; }
    public Vector2[] TextureCoordinates { get; init; }
    public Vector3[] Normals { get; init; }
    public int[] Indices { get; init; }
    public MeshTopology Topology { get; init; }
}
