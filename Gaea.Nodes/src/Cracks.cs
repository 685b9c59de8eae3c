/*
 * Generates a crack pattern with Noises.Cracks, converts it with RandomSlopeToHeight and then
 * clamps it with HeightClamp. A non-null main input multiplies the result, which is committed as
 * the preview. The node checks the converted input for null rather than checking whether the port
 * is connected.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;
using DalsaTec.Gaea.Extensions;

namespace DalsaTec.Gaea.Nodes {
    [Name("Cracks")]
    [Family("Basic")]
    [Toolbox(NodeCategory.Basic)]
    [ShortCode("ck")]
    [Classification(Classification.Macrotopography)]
    [RequiresBaking]
    public class Cracks : Node {
        private CrackStyle style = CrackStyle.Ravine;
        private int octaves = 1;
        private float scale = 0.25f;
        private float depth = 0.35f;
        private float jitter = 0.5f;
        private float warpStrength = 0.2f;
        private float warpSize = 0.35f;
        private int seed = Global.GetRandomSeed();
        private float scaleX = 2f;
        private float scaleY = 2f;
        public Cracks() {
            base.Name = "Cracks";
        }

        [Group("Cracks")]
        [Parameter(Parameters.Dropdown)]
        public CrackStyle Style {
            get => style;
            set => style = value;
        }

        /// <summary>
        /// Octaves is an int limited to 1 to 10, so at least one octave is always requested.
        /// </summary>
        [Parameter(1f, 1f, 10f)]
        public int Octaves {
            get => octaves;
            set => octaves = value;
        }

        /// <summary>
        /// Scale and Depth both have a 0.0001 floor, so neither can reach zero from the editor.
        /// </summary>
        [Parameter(0.25f, 0.0001f, 1f)]
        public float Scale {
            get => scale;
            set => scale = value;
        }

        [Parameter(0.35f, 0.0001f, 1f)]
        public float Depth {
            get => depth;
            set => depth = value;
        }

        [Parameter(0.5f, 0f, 1f)]
        public float Jitter {
            get => jitter;
            set => jitter = value;
        }

        [Parameter(0.2f, 0f, 1f)]
        public float WarpStrength {
            get => warpStrength;
            set => warpStrength = value;
        }

        [Parameter(0.35f, 0f, 1f)]
        public float WarpSize {
            get => warpSize;
            set => warpSize = value;
        }

        [Parameter(Parameters.Seed)]
        public int Seed {
            get => seed;
            set => seed = value;
        }

        /// <summary>
        /// ScaleX and ScaleY may be set anywhere from 0 to 100, and both default to 2.
        /// </summary>
        [Group("Advanced settings")]
        [Parameter(2f, 0f, 100f)]
        public float ScaleX {
            get => scaleX;
            set => scaleX = value;
        }

        [Parameter(2f, 0f, 100f)]
        public float ScaleY {
            get => scaleY;
            set => scaleY = value;
        }

        internal override void Build() {
            // The argument order differs from the property order. WarpSize and WarpStrength, for
            // instance, are both floats passed next to each other, so swapping them still compiles
            // but changes the pattern. HeightClamp runs last, so it bounds the heights produced by
            // RandomSlopeToHeight.
            Map result = Noises.Cracks(base.context.Resolution, Octaves, Scale, Seed, ScaleX, ScaleY, Jitter, WarpSize, WarpStrength, Style, Depth).RandomSlopeToHeight().HeightClamp();
            Map val = base.In;
            // Without an input, val is null and the cracks are committed unscaled. An input of 0
            // in a region removes the cracks there.
            if (val != null) {
                result *= val;
            }
            base.Commit(result, preview: true, isPreview: true);
        }
    }
}
