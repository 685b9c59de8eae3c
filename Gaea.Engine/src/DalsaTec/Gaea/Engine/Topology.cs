/*
 * Mesh topologies counted from Tris at 0; AdaptiveTris (2) is the only member with a Description
 * attribute.
 */
using System.ComponentModel;

namespace DalsaTec.Gaea.Engine;

public enum Topology
{
    Tris,
    Quads,
    [Description("Adaptive (Sophia)")]
    AdaptiveTris,
    Adaptive,
    Grid,
    SmoothMesh,
    Triangular,
    TriStrip,
    // Members the nodes name
    Structured,
    Legacy
}
