/*
 * Holds the blend settings of a construction as mutable properties, each initialized to the same
 * default its Parameter attribute gives. Clone and CopyFrom copy every property one by one. Clone
 * yields a fresh, separate instance, and CopyFrom overwrites this one in place.
 */
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes.Fx.GodMode
{
    public sealed class ConstructionComposition : IPropable
    {
        /// <summary>
        /// BlendMode, Mask and Operation put Parameters.Hidden ahead of their default; the rest
        /// list the default first, then the range.
        /// </summary>
        [Parameter(Parameters.Hidden, TerrainBlendMode.Max, 0f, 1f)]
        public TerrainBlendMode BlendMode { get; set; } = TerrainBlendMode.Max;

        [Parameter(Parameters.Hidden, TerrainBlendMask.Square, 0f, 1f)]
        public TerrainBlendMask Mask { get; set; } = TerrainBlendMask.Square;

        [Parameter(0.25f, 0f, 1f)]
        public float MaskBias { get; set; } = 0.25f;

        [Parameter(false, 0f, 1f)]
        public bool UseThreshold { get; set; } = false;

        [Parameter(0.02f, 0f, 1f)]
        public float Threshold { get; set; } = 0.02f;

        [Parameter(0.1f, 0f, 1f)]
        public float ThresholdFeather { get; set; } = 0.1f;

        [Parameter(false, 0f, 1f)]
        public bool InvertMask { get; set; } = false;

        [Parameter(1f, 0f, 1f)]
        public float Opacity { get; set; } = 1f;

        [Parameter(0.05f, 0f, 1f)]
        [Curve(3f)]
        public float Smoothness { get; set; } = 0.05f;

        [Parameter(Parameters.Hidden, ConstructionBlendOperation.Union, 0f, 1f)]
        public ConstructionBlendOperation Operation { get; set; } = ConstructionBlendOperation.Union;

        /// <summary>
        /// Transition is the one setting whose attribute caps it at 0.25 rather than 1.
        /// </summary>
        [Parameter(0.025f, 0f, 0.25f)]
        public float Transition { get; set; } = 0.025f;

        [Parameter(0.8f, 0f, 1f)]
        public float DetailPreservation { get; set; } = 0.8f;

        [Parameter(0.4f, 0f, 1f)]
        public float Integration { get; set; } = 0.4f;

        /// <summary>
        /// Copies all thirteen properties; a property added to the class must be added here and in
        /// CopyFrom too, or copies silently keep its initializer value.
        /// </summary>
        public ConstructionComposition Clone() => new ConstructionComposition
        {
            BlendMode = BlendMode,
            Mask = Mask,
            MaskBias = MaskBias,
            UseThreshold = UseThreshold,
            Threshold = Threshold,
            ThresholdFeather = ThresholdFeather,
            InvertMask = InvertMask,
            Opacity = Opacity,
            Smoothness = Smoothness,
            Operation = Operation,
            Transition = Transition,
            DetailPreservation = DetailPreservation,
            Integration = Integration
        };

        /// <summary>
        /// Overwrites this instance in place, so every holder of this reference sees the new
        /// values; a null other throws on the first read.
        /// </summary>
        public void CopyFrom(ConstructionComposition other)
        {
            BlendMode = other.BlendMode;
            Mask = other.Mask;
            MaskBias = other.MaskBias;
            UseThreshold = other.UseThreshold;
            Threshold = other.Threshold;
            ThresholdFeather = other.ThresholdFeather;
            InvertMask = other.InvertMask;
            Opacity = other.Opacity;
            Smoothness = other.Smoothness;
            Operation = other.Operation;
            Transition = other.Transition;
            DetailPreservation = other.DetailPreservation;
            Integration = other.Integration;
        }
    }
}
