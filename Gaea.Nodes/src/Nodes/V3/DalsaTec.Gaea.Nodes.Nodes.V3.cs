/*
 * Declares FractureGuide and CliffType, whose zero defaults are None and Oceanic; the appended
 * Mask and Invert are 3 and 4.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
namespace DalsaTec.Gaea.Nodes.Nodes.V3
{
    public enum FractureGuide
    {
        None,
        Guided,
        Inverted,
        // Members the nodes name
        Mask,
        Invert
    }
    public enum CliffType
    {
        Oceanic,
        Sandstone,
        Igneous,
    }
}
