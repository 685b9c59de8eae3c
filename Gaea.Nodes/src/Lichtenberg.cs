using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;
using static DalsaTec.Gaea.Nodes.DisplayText;

namespace DalsaTec.Gaea.Nodes
{
    ///<summary>
    ///Erode terrain using a recreation of the Lightning erosion pattern
    ///</summary>
    [Name("Lichtenberg"), ShortCode("lct"), Family("Erosion"), Toolbox(NodeCategory.Gaea), Classification(Classification.CPU)]
    public class Lichtenberg : Node
    {
        /// <summary>
        /// Style is passed straight to the erosion call; it is the only setting that changes what
        /// Complexity means, as the summary notes for dendrite.
        /// </summary>
        private ABCD style = ABCD.A;

        ///<summary>
        ///Selects one of four lightning distributions. When using dendrite, complexity will be forced to 3 (x100)
        ///</summary>
        [Parameter(Parameters.Choice, ABCD.A, 0, 1)]
        public ABCD Style
        {
            get
            {
                return style;
            }
            set
            {
                style = value;
            }
        }

        private float scale = 0.4f;

        ///<summary>
        ///How wide the lightning bolt is
        ///</summary>
        [Parameter(0.4f, 0, 1)]
        public float Scale
        {
            get
            {
                return scale;
            }
            set
            {
                scale = value;
            }
        }

        private int complexity = 2;

        ///<summary>
        ///How many different paths the lightning will create
        ///</summary>
        [Parameter(2, 1, 6)]
        public int Complexity
        {
            get
            {
                return complexity;
            }
            set
            {
                complexity = value;
            }
        }

        private float depth = 0.2f;

        ///<summary>
        ///How strong should the lightning erosion be
        ///</summary>
        [Parameter(0.2f, 0, 1)]
        public float Depth
        {
            get
            {
                return depth;
            }
            set
            {
                depth = value;
            }
        }

        private float expand = 0;

        ///<summary>
        ///On using dendrite and birgarians, this will expand the lightning erosion far further out, maintaining a volumetric area.
        ///</summary>
        [Parameter(0, 0f, 1f)]
        public float Expand
        {
            get
            {
                return expand;
            }
            set
            {
                expand = value;
            }
        }
        private float bias = 0;

        /// <summary>
        /// Try to bias the effect to using the valleys (negative) or height (positive) - not applied to dendrite
        /// </summary>
        [Parameter(0, -1f, 1f)]
        public float Bias
        {
            get
            {
                return bias;
            }
            set
            {
                bias = value;
            }
        }

        /// <summary>
        /// Each new instance draws its own random seed, so two fresh Lichtenberg nodes erode
        /// differently until Seed is set.
        /// </summary>
        private int seed = Global.GetRandomSeed();

        ///<summary>
        ///The noise will use this seed
        ///</summary>
        [Parameter(Parameters.Seed)]
        public int Seed
        {
            get
            {
                return seed;
            }
            set
            {
                seed = value;
            }
        }

        /// <summary>
        /// Initialize
        /// </summary>
        public Lichtenberg()
        {
            Name = _("Lichtenberg");
        }

        /// <summary>
        /// Erode the terrain using a Lichtenberg erosion pattern
        /// </summary>
        internal override void Build()
        {
            // All seven parameters go through unchanged, in this order; any range clamping or
            // dendrite override happens inside Erosions.Lichtenberg, not here. The input is read
            // with FastRead and not copied first.
            Map h = Erosions.Lichtenberg(In.FastRead(), Style, Scale, Complexity, Depth, Expand, Bias, Seed);
            // The eroded map is committed to the default output port; this node adds no ports of
            // its own.
            Commit(h);
        }
    }
}
