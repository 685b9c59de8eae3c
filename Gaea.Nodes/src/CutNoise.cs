/*
 * Generates a cut-noise map at the build resolution, scales it by Gain, and multiplies it by the
 * connected input when there is one.
 */
using DalsaTec.Engine.IntelliSense;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using static System.Math;

namespace DalsaTec.Gaea.Nodes
{
    [Name("CutNoise")]
    [Family("Basic")]
    [Toolbox(NodeCategory.Primitive)]
    [Classification(Engine.Fx.Classification.Simple)]
    [RequiresBaking]
    public class CutNoise : Node
    {
        private float scale = 0.5f;
        private int octaves = 3;
        private float gain = 0.5f;
        private int seed = Global.GetRandomSeed();

        public CutNoise()
        {
            Name = "CutNoise";
        }

        [Parameter(0.5f, 0.0f, 1.0f)]
        public float Scale
        {
            get { return scale; }
            set { scale = value; }
        }

        [Parameter(3f, 1f, 14f)]
        public int Octaves
        {
            get { return octaves; }
            set { octaves = value; }
        }

        [Parameter(0.5f, 0.0f, 1.0f)]
        public float Gain
        {
            get { return gain; }
            set { gain = value; }
        }

        [Parameter(Parameters.Seed)]
        public int Seed
        {
            get { return seed; }
            set { seed = value; }
        }

        internal override void Build()
        {
            // Only Resolution.X sets the size. Gain scales every cell, so Gain 0.5 halves the
            // noise. When In is connected, the result is multiplied cell by cell with the input,
            // so input cells of zero give zero output.
            Map map = Migrated.CutNoiseProcess(context.Resolution.X, Scale, Octaves, Seed) * Gain;
            if (In.IsConnected)
                map *= GetInMap(In);
            Commit(map);
        }
    }
}
