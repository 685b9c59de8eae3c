/*
 * Declares BrushMode, whose default is Absolute (0) and whose appended Mask value is 3.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
namespace DalsaTec.Gaea.Nodes.Fx
{
    public enum BrushMode
    {
        Absolute,
        Additive,
        Erase,
        // Members the nodes name
        Mask
    }
}
