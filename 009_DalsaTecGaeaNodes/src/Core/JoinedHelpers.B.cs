/* Helpers some files call under another name; each hands on to the one that does the work. */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes
{
    internal static class PortMapsB
    {
        /// <summary>A copy of the port's input map (the engine's Port.Copy), so the JSON deep copy in MapTools does not take port calls.</summary>
        internal static Map Copy(this Port port) => port.GetConnectedMap()?.Copy();
    }
}
