/*
 * Produces a Gabor noise heightfield from the node's parameters, scales it by Gain and, when the
 * main input is connected, multiplies it by that input before committing. The second input, if
 * connected, is passed to the noise generator as an extra map; otherwise null is passed. The
 * properties only store values in private fields that Build reads.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using static DalsaTec.Gaea.Engine.Global;

namespace DalsaTec.Gaea.Nodes
{
    [ShortCode("g")]
    [Toolbox(NodeCategory.Basic)]
    [Classification(Classification.TerrainTool)]
    [RequiresBaking]
    [Name("Gabor")]
    [Family("Basic")]
    public class Gabor : Node
    {
        private float adg = 0.5f;
        private float adh = 0.5f;
        private float adi = 1;
        private float adj = 0;
        private float adk = 0.5f;
        /// <summary>
        /// Each new node starts with its own random seed, and the Seed property lets it be fixed.
        /// </summary>
        private int adl = GetRandomSeed();

        public Gabor()
        {
            Name = "Gabor Noise";
            Ports.Add(new Port("Out", PortType.Out) {DisplayName = "Out"});
        }

        [Group("Gabor")]
        [Parameter(0.5, 0, 1)]
        public float Size
        {
            get { return adg; }
            set { adg = value; }
        }

        [Parameter(0.5, 0, 1)]
        public float Entropy
        {
            get { return adh; }
            set { adh = value; }
        }
        
        [Parameter(1, 0, 1)] [Name("Anisotropy")]
        public float Anisotropy
        {
            get { return adi; }
            set { adi = value; }
        }

        /// <summary>
        /// Azimuth angle of element orientation. The default is zero.
        /// </summary>

        [Parameter(0f, 0, 360)] [Name("Azimuth")]
        public float AnisotropyAzimuth
        {
            get { return adj; }
            set { adj = value; }
        }

        [Parameter(0.5f, 0.0001f, 1)]
        public float Gain
        {
            get { return adk; }
            set { adk = value; }
        }

        [Parameter(Parameters.Seed)]
        public int Seed
        {
            get { return adl; }
            set { adl = value; }
        }

        internal override void Build()
        {
            // When the second input is unconnected, null is passed to the noise generator in its
            // place.
            var ctrl = Ins[1].IsConnected ? Ins[1]?.Primary : null;
            var result = Noises.Gabor(context.Resolution, Size, Entropy, Anisotropy, AnisotropyAzimuth, Seed, ctrl);
            // Gain scales every value: a noise value of 0.8 with Gain 0.5 becomes 0.4, and an
            // input value of 0.5 then leaves 0.2.
            result *= Gain;
            if (In.IsConnected)
            {
                result *= In.Primary;
            }
            Commit(result);
        }
    }
}
