/*
 * Passes the main input, the map width, Seed, Size and Chaos to Migrated.IslandProcess and commits
 * the map it returns. The three properties only store values for that call.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Utilities;
using static DalsaTec.Gaea.Engine.Global;

namespace DalsaTec.Gaea.Nodes
{
    [ShortCode("is")]
    [Toolbox(NodeCategory.Primitive)]
    [Classification(Classification.TerrainTool)]
    [RequiresBaking]
    [Name("Island")]
    [Family("Primitive")]
    public class Island : Node
    {
        private float adu = 0.25f;
        private float adv = 0.25f;
        /// <summary>
        /// A random seed is drawn for each node instance, so two new Island nodes differ until Seed
        /// is set.
        /// </summary>
        private int adw = GetRandomSeed();

        public Island()
        {
            Name = "Island";
        }

        [Parameter(0.25f, 0.0001f, 1)]
        public float Size
        {
            get { return adu; }
            set { adu = value; }
        }

        [Parameter(0.25f, 0, 1)]
        public float Chaos
        {
            get { return adv; }
            set { adv = value; }
        }

        [Parameter(Parameters.Seed)]
        public int Seed
        {
            get { return adw; }
            set { adw = value; }
        }
        
        internal override void Build()
        {
            var i0 = In.Primary;
            // Only the X extent of the resolution is passed, as a single size.
            var resolution = context.Resolution.X;
            i0 = Migrated.IslandProcess(i0, resolution, Seed, Size, Chaos);
            Commit(i0);
        }
    }
}
