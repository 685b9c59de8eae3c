/*
 * Carries the node's parameters as plain public fields into ParametricGenerator.Generate. The
 * initializers mirror the node's own field defaults.
 */
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea.Nodes
{
    internal sealed class ParametricSettings
    {
        public ParametricMode Mode;
        public ParametricShape Shape;
        public ParametricProfile Profile;
        public float CenterX = 0.5f;
        public float CenterY = 0.5f;
        public float Scale = 1f;
        public float AspectRatio = 1f;
        /// <summary>
        /// Rotation is a float here, while the node stores whole degrees as an int.
        /// </summary>
        public float Rotation = 0f;
        public float Height = 1f;
        public int Sides = 4;
        public int StarPoints = 5;
        public int Steps = 8;
        public float Squareness = 4f;
        public float InnerRadius = 0.5f;
        public float CapsuleLength = 0.5f;
        public float Plateau = 0f;
        public float Falloff = 3f;
        public float Bias = 0.5f;
        public float Smoothness = 0.15f;
        public float RingRadius = 0.65f;
        public float RingWidth = 0.2f;
        public float CraterDepth = 0.5f;
        public float Frequency = 4f;
        public float Twist = 1f;
        public bool Invert = false;
        /// <summary>
        /// Parametric.Build sets every field here, so these defaults only apply to instances filled
        /// in some other way.
        /// </summary>
        public bool Clamp = true;
    }
}
