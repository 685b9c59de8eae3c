using System;

namespace DalsaTec.Gaea
{
    /// <summary>
    /// The expected vertex scale of the mesh when being exported.
    /// </summary>
    public enum MeshScale : Int32
    {
        /// <summary>
        /// Normalized is 0, so an unset scale reads as Normalized.
        /// </summary>
        Normalized = 0,
        Meter = 1,
        Kilometer = 2,
    }
}
