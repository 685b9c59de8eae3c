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

namespace DalsaTec.Gaea.Nodes
{
    internal static class PortThumbprints
    {
        extension(Port port)
        {
            /// <summary>The thumbprint of the node feeding this port; empty when nothing is connected.</summary>
            internal Guid Thumbprint => port.GetConnectedNode()?.Thumbprint ?? Guid.Empty;
        }
    }

    internal static class CurrentPreferences
    {
        extension(DalsaTec.Gaea.Engine.Preferences)
        {
            /// <summary>The preferences the plugin registry loaded.</summary>
            internal static DalsaTec.Gaea.Engine.Preferences Current => global::PluginRegistry.Preferences;
        }
    }
}

namespace DalsaTec.Gaea.Nodes
{
    internal static class MathXExpressions
    {
        extension(MathX)
        {
            /// <summary>The engine's automation expression: x in the expression stands for the value.</summary>
            internal static float EvaluateExpression(string expression, float value) => global::AssetAutomation.EvaluateExpression(expression, value);
        }
    }
}
