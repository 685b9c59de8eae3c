/* Helpers some files call under another class name; each hands on to the one that does the work. */
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea.Nodes.Core
{
    internal static class Combine
    {
        internal static Map Max(Map a, Map b) => Blends.Max(a, b);
        internal static Map Add(Map a, Map b) => Blends.Add(a, b, 1f);
    }

    internal static class ChannelMaps
    {
        /// <summary>A one-channel map holding a copy of the channel.</summary>
        internal static Map AsHeightMap(this Map.Channel channel) => new Map(new Map.Channel(channel));
    }
}

namespace DalsaTec.Gaea.Nodes
{
    internal static class ChannelMapsNodes
    {
        internal static Map AsHeightMap(this Map.Channel channel) => Core.ChannelMaps.AsHeightMap(channel);
    }

    internal static class Equalizing
    {
        /// <summary>Histogram equalization over the given number of bins.</summary>
        internal static Map Equalize(this Map map, int bins = 256) => DalsaTec.Gaea.Engine.Processing.Histogram.Of(map, bins).Equalize(map);

        /// <summary>Levels: the range [low, high] is stretched to [0, 1] and the rest clipped.</summary>
        internal static Map Equalize(this Map map, float low, float high) => map.Each(v => Math.Clamp((v - low) / MathF.Max(high - low, 1e-6f), 0f, 1f));

        /// <summary>Brightness shifts and contrast scales about mid grey, on a new map; clamp keeps the result in [0, 1].</summary>
        internal static Map Equalize(this Map map, float brightness, float contrast, bool clamp) =>
            map.Copy().Each(v => { float r = (v - 0.5f) * (1f + contrast) + 0.5f + brightness; return clamp ? Math.Clamp(r, 0f, 1f) : r; });
    }
}

namespace DalsaTec.Gaea.Nodes
{
    internal static class NodeStates
    {
        extension(DalsaTec.Gaea.Engine.Fx.NodeState state)
        {
            /// <summary>True once the running build has been asked to stop.</summary>
            internal bool IsCancellingOrRestarting => DalsaTec.Gaea.Engine.CancellationProvider.IsCancellationRequested;
        }
    }
}

namespace DalsaTec.Gaea.Nodes
{
    /// <summary>Plain fallback maps at the running build's resolution.</summary>
    internal static class Singleton
    {
        internal static Map Black() => Fill(0f);

        /// <summary>White, or mid grey when grey is set.</summary>
        internal static Map White(bool grey = false) => Fill(grey ? 0.5f : 1f);

        private static Map Fill(float value) => new Map(BuildOrchestrator.CurrentContext.Resolution, 1, value);
    }

    internal static class NodeManager
    {
        /// <summary>The cache a node holds for one of its output ports.</summary>
        internal static DalsaTec.Gaea.Engine.Fx.Cache GetNode(int node, string port) => NodeCache.Get(node, port);
    }
}

namespace DalsaTec.Gaea.Nodes
{
    internal static class VectorHelpers
    {
        internal static System.Numerics.Vector3 Normalized(this System.Numerics.Vector3 v) => System.Numerics.Vector3.Normalize(v);
    }
}

namespace HydroFix
{
    /// <summary>The HydroFix node's call, handed on to the engine's native hydrological correction.</summary>
    internal static class Hydrofix
    {
        internal struct Parameters
        {
            internal Resolution ResolutionPassthrough;
            internal float Strength;
        }

        internal static bool Run(Parameters parameters, ref Map input, ref Map result) =>
            DalsaTec.Gaea.Engine.Processing.Native.Hydrologic.HydrologicalCorrection(
                new() { Resolution = parameters.ResolutionPassthrough, VerticalErosion = parameters.Strength }, in input, out result);
    }
}
