using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using static DalsaTec.Gaea.Nodes.DisplayText;

namespace DalsaTec.Gaea.Nodes
{
    ///<summary>
    ///Applies terracing to a terrain in a manner similar to the terracing caused by layers of different types of sandstone
    ///</summary>
    [Name("Sandstone"), ShortCode("ss"), Family("Terrace"), Toolbox(NodeCategory.Terrace), Classification(Classification.CPU)]
    public class Sandstone : Node
    {
        const string PORT_LAYERS = "Layers";

        public Sandstone()
        {
            Name = _("Sandstone");

            // The extra Layers port is drawn as a clipped plane; Build commits to it by the name
            // "Layers", which must match this label.
            Ports.Add(new Port(_("Layers"), PortType.Out) { RenderIntent = RenderIntent.ClippedPlane });
        }

        private int passes = 1;

        ///<summary>
        ///Number of passes of erosion
        ///</summary>
        [Parameter(1, 1, 10)]
        public int Passes
        {
            get
            {
                return passes;
            }
            set
            {
                passes = value;
            }
        }

        private int iterations = 10;

        ///<summary>
        ///Number of iterations per pass
        ///</summary>
        [Parameter(10, 5, 30)]
        public int Iterations
        {
            get
            {
                return iterations;
            }
            set
            {
                iterations = value;
            }
        }

        private float spacing = 0.1f;

        ///<summary>
        ///Minimum height between terrace bands
        ///</summary>
        [Parameter(0.1, 0, 1)]
        public float Spacing
        {
            get
            {
                return spacing;
            }
            set
            {
                spacing = value;
            }
        }

        private float intensity = 0.5f;

        ///<summary>
        ///Transformation rate of hard material into softer terrain below
        ///</summary>
        [Parameter(0.5, 0, 1)]
        public float Intensity
        {
            get
            {
                return intensity;
            }
            set
            {
                intensity = value;
            }
        }

        private float convexity = 0f; 

        ///<summary>
        ///Bias toward either convex terraces (negative) or concave terraces (positive)
        ///</summary>
        [Parameter(0, -1, 1)]
        public float Convexity
        {
            get
            {
                return convexity;
            }
            set
            {
                convexity = value;
            }
        }

        private float tilt = 0.5f;

        ///<summary>
        ///Simulation of diagonally bedded layers of varying hardness
        ///</summary>
        [Parameter(0.5, 0, 1)]
        public float Tilt
        {
            get
            {
                return tilt;
            }
            set
            {
                tilt = value;
            }
        }
        private int direction = 0;

        ///<summary>
        ///Tilt direction
        ///</summary>
        [Parameter(0, 0, 360)]
        public int Direction
        {
            get
            {
                return direction;
            }
            set
            {
                direction = value;
            }
        }

        private float chaos = 0.15f;
        
        ///<summary>
        ///Rate of change along the terrace
        ///</summary>
        [Parameter(0.15f, 0.01f, 0.4f)]
        public float Chaos
        {
            get
            {
                return chaos;
            }
            set
            {
                chaos = value;
            }
        }
        private int seed = Global.GetRandomSeed();

        ///<summary>
        ///The terrace effect will use this seed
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

        private bool chipped;

        ///<summary>
        ///Choose whether the terraces are chipped
        ///</summary>
        [Parameter(true, 0, 1)]
        public bool Chipped
        {
            get
            {
                return chipped;
            }
            set
            {
                chipped = value;
            }
        }

        private float chipping = 0.45f;

        ///<summary>
        ///Controls how steep hard terraces are
        ///</summary>
        [Parameter(0.45f, 0.1f, 0.5f)]
        public float Chipping
        {
            get
            {
                return chipping;
            }
            set
            {
                chipping = value;
            }
        }

        internal override void UpdateUI()
        {
            // Chipping only matters when Chipped is on, so it is hidden otherwise but keeps its
            // value.
            VisibilityTable[_("Chipping")] = Chipped;
        }

        internal override void Build()
        {
            // Layering.Stratify may edit the map it receives, so a copy keeps the upstream
            // node's cached result untouched.
            Map ing = In.FastRead().Copy(); //The code can edit this input so copy it

            // PassTweaks is set from the pass counts before the run. Defaults give 1 * 10 + 1 * 2
            // = 12; the largest allowed, 10 passes of 30, gives 320.
            Global.PassTweaks = Passes * Iterations + Passes * 2;
            // NodeID is reset to 0 before each run, alongside PassTweaks; both are global, so they
            // must be set right before the call that reads them.
            Global.NodeID = 0;

            // The returned array holds the terraced terrain first and the layers map second.
            Map[] lays = Core.Layering.Stratify(ing, Passes, Iterations, Spacing, Intensity, Convexity, Tilt, Direction, Chaos, Seed, Chipped, Chipping);

            // Index 0 goes to the main output.
            Commit(lays[0]);
            // Index 1 goes to the Layers port; the string must equal the port label added in the
            // constructor, also held in PORT_LAYERS.
            Commit("Layers", lays[1]);
        }
    }
}
