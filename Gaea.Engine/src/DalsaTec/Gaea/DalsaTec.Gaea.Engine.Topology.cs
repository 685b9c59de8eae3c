/*
 * Triangle, quad or adaptive mesh topology, valued 0 to 2.
 */
using System;
using System.ComponentModel;

namespace DalsaTec.Gaea
{
    /// <summary>
    /// Mesh topology
    /// </summary>
    public enum Topology : Int32
    {
        Tris = 0,
        Quads = 1,
        /// <summary>
        /// The Description attribute supplies the display label for AdaptiveTris.
        /// </summary>
        [Description(@"Adaptive (Sophia)")]
        AdaptiveTris = 2,
    }
}
