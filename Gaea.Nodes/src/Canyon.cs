/*
 * Builds a canyon heightfield by handing every parameter to Landscapes.Canyon, which returns an
 * array of maps. Element 0 is the terrain: it is multiplied by the main input when one is
 * connected and committed as the node's preview. Element 1 goes out unchanged on the extra "Depth"
 * port that the constructor adds. Each property only wraps its backing field, and its attributes
 * give the editor a default and a range.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes {
    [Name("Canyon")]
    [Family("Landscape")]
    [Toolbox(NodeCategory.Fundamental)]
    [ShortCode("ny")]
    [Classification(Classification.Macrotopography)]
    [RequiresBaking]
    public class Canyon : Node {
        private const string PORT_Depth = "Depth";

        private int direction;
        private bool alternateStyle;
        private CanyonStyle style = CanyonStyle.Eroded;
        private float scale = 0.35f;
        private float slot = 0.2f;
        private float valley = 0.4f;
        private float surrounding = 0.6f;
        private float depth = 0.5f;
        private float structuralWarp = 0.5f;
        private int seed = Global.GetRandomSeed();
        private float detailWarp = 0.5f;

        public Canyon() {
            base.Name = "Canyon";
            // Build commits the second generated map to this port by the literal name "Depth", so
            // the two strings must stay identical or that commit has no matching port.
            base.Ports.Add(new Port("Depth", PortType.Out) {
                RenderIntent = RenderIntent.Preview
            });
        }

        [Group("Structure")]
        [Parameter(Parameters.Dropdown, CanyonStyle.Eroded, 0f, 1f)]
        public CanyonStyle Style {
            get => this.style;
            set => this.style = value;
        }

        [Parameter(0.35f, 0f, 1f)]
        public float Scale {
            get => this.scale;
            set => this.scale = value;
        }

        [Parameter(0f, 0f, 360f)]
        public int Direction {
            get => this.direction;
            set => this.direction = value;
        }

        [Parameter(0.2f, 0f, 1f)]
        public float Slot {
            get => this.slot;
            set => this.slot = value;
        }

        [Parameter(0.4f, 0f, 1f)]
        public float Valley {
            get => this.valley;
            set => this.valley = value;
        }

        [Parameter(0.6f, 0f, 1f)]
        public float Surrounding {
            get => this.surrounding;
            set => this.surrounding = value;
        }

        /// <summary>
        /// The lower bound of 0.0001 keeps Depth above zero, while the other shape controls may
        /// reach 0.
        /// </summary>
        [Parameter(0.5f, 0.0001f, 1f)]
        public float Depth {
            get => this.depth;
            set => this.depth = value;
        }

        [Parameter(0.5f, 0f, 1f)]
        public float StructualWarp {
            get => this.structuralWarp;
            set => this.structuralWarp = value;
        }

        [Parameter(Parameters.Seed)]
        public int Seed {
            get => this.seed;
            set => this.seed = value;
        }

        [Group("Formation", isExpanded: false)]
        [Parameter(0.5f, 0f, 1f)]
        public float DetailWarp {
            get => this.detailWarp;
            set => this.detailWarp = value;
        }

        [Parameter(false, 0f, 1f)]
        public bool AlternateStyle {
            get => this.alternateStyle;
            set => this.alternateStyle = value;
        }

        internal override void Build() {
            // Arguments are positional, and several neighbours share the float type, so reordering
            // them compiles but silently changes the result. AlternateStyle is passed negated: the
            // default false sends true.
            var mapArray = Landscapes.Canyon(
                base.context.Resolution,
                Style,
                Scale,
                Direction,
                Slot,
                Valley,
                Surrounding,
                Depth,
                StructualWarp,
                DetailWarp,
                AlternateStyle == false,
                Seed);
            // The multiply runs only for a connected input. For example, an input of 0.5
            // everywhere halves every height in the terrain map, while the Depth map keeps its
            // generated values.
            if (base.In.IsConnected)
            {
                mapArray[0] = mapArray[0] * base.In;
            }
            base.Commit(mapArray[0], preview: true, isPreview: true);
            // The Depth map is committed as generated, without the input multiply.
            base.Commit("Depth", mapArray[1], null);
        }
    }
}
