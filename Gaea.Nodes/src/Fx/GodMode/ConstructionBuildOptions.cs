/*
 * Immutable bundle of build settings: transform quality, a cancellation token, and flags for
 * caching intermediates and fast interaction.
 */
using static DalsaTec.Gaea.Engine.Utilities.Transformer;
using System.Threading;

namespace DalsaTec.Gaea.Nodes.Fx.GodMode
{
    public readonly record struct ConstructionBuildOptions
    {
        public TransformQuality Quality { get; init; }
        public CancellationToken CancellationToken { get; init; }
        public bool CacheIntermediates { get; init; }
        public bool FastInteraction { get; init; }
    }
}
