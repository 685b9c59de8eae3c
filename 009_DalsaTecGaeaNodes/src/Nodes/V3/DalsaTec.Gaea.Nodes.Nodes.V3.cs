using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using Gaea.CE;
using Gaea.CE.Gaea;
using Gaea.Core.Interop.Gpu;
using Gaea.Serialization;
using Gaea.Serialization.Converters;
namespace DalsaTec.Gaea.Nodes.Nodes.V3
{
    /// <summary>
    /// None is value 0 and therefore the default, and Inverted is 2.
    /// </summary>
    public enum FractureGuide
    {
        None,
        Guided,
        Inverted
    }
    public enum CliffType
    {
        Oceanic,
        Sandstone,
        Igneous,
    }
}
