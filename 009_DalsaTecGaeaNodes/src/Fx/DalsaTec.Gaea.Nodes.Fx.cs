using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using Gaea.CE;
using Gaea.CE.Gaea;
using Gaea.Serialization;
using Gaea.Serialization.Converters;
namespace DalsaTec.Gaea.Nodes.Fx
{
    /// <summary>
    /// Absolute is value 0, so a default BrushMode is Absolute.
    /// </summary>
    public enum BrushMode
    {
        Absolute,
        Additive,
        Erase
    }
}
