/*
 * Declares PatternType, whose four members take values 0 to 3, with Lines as the default.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using DalsaTec.Gaea.Nodes.Fx.GodMode;
namespace DalsaTec.Gaea.Nodes.Nodes.Processor
{
    public enum PatternType
    {
        Lines,
        Engraving,
        Grid,
        Dots,
    }
}
