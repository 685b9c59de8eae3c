using static DalsaTec.Gaea.Engine.Utilities.Transformer;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;
using DalsaTec.Gaea.Nodes.Fx.GodMode;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Numerics;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Runtime.Intrinsics.Arm;
using DalsaTec.Gaea.Engine.Utilities;
using static DalsaTec.Gaea.Nodes.DisplayText;

namespace DalsaTec.Gaea.Nodes
{
    ///<summary>
    ///Blend input heightmap with flat mask for things like high and low-pass filtering, and deconstructing/reconstructing terrains
    ///</summary>
    [Name("Mask"), ShortCode("ma"), Family("Utilities"), Toolbox(NodeCategory.Utilities), Keywords("vignette mask edge wall zb zeroborders"), Classification(Classification.CPU)]
    public class Mask : Node
    {
        ///<summary>
        ///The style of mask
        ///</summary>
        [Parameter(Parameters.Choice, TerrainBlendMask.Square, 0, 1)]
        public TerrainBlendMask Style
        {
            // Style also drives visibility: Fill hides Feather in UpdateUI, so adding a new style
            // with no falloff needs the same check there.
            get; set;
        }
        private float feather = 0.25f;

        ///<summary>
        ///If the mask has falloff to it, how wide should it be?      
        ///</summary>
        [Parameter(0.25f, 0, 1)]
        public float Feather
        {
            get
            {
                return feather;
            }
            set
            {
                feather = value;
            }
        }

        ///<summary>
        ///If true, values below a threshold are masked
        ///</summary>
        [Parameter(false, 0, 1)]
        public bool UseThreshold
        {
            get; set;
        }
        private float threshold = 0.02f;

        ///<summary>
        ///Mask values below (or above if reversed) this value
        ///</summary>
        [Parameter(0.02f, 0, 1)]
        public float Threshold
        {
            get
            {
                return threshold;
            }
            set
            {
                threshold = value;
            }
        }
        private float thresholdfeather = 0.1f;

        ///<summary>
        ///Feather threshold above (or below if reversed) this value running from hard to 100% over the distance
        ///</summary>
        [Parameter(0.1f, 0, 1)]
        public float ThresholdFeather
        {
            get
            {
                return thresholdfeather;
            }
            set
            {
                thresholdfeather = value;
            }
        }

        ///<summary>
        ///By default, values are removed below threshold, this reverses so that values are removed above
        ///</summary>
        [Parameter(false, 0, 1)]
        public bool InvertThreshold
        {
            get; set;
        }

        ///<summary>
        ///This will invert the mask after the above processing
        ///</summary>
        [Parameter(false, 0, 1)]
        public bool InvertMask
        {
            get; set;
        }

        private float opacity = 1f;

        ///<summary>
        ///Affects the strength of the flat mask itself, not the shape
        ///</summary>
        [Parameter(1f, 0, 1)]
        public float Opacity
        {
            get
            {
                return opacity;
            }
            set
            {
                opacity = value;
            }
        }

        /// <summary>
        /// The two inputs are added before the output, and both inputs and the output share the
        /// "Mask" label; port lookups by name or index depend on this order.
        /// </summary>
        public Mask()
        {
            Name = _("Mask");
            // Background is the first added input, with the mask shape as the second.
            Ports.Add(new Port(_("Background"), PortType.In));
            Ports.Add(new Port(_("Mask"), PortType.In));
            Ports.Add(new Port(_("Mask"), PortType.Out));
        }

        /// <summary>
        /// Only visibility is set here; hidden settings keep their stored values and are not reset.
        /// </summary>
        internal override void UpdateUI()
        {
            // Feather is shown for every style except Fill, which has no edge to soften.
            VisibilityTable[_("Feather")] = Style != TerrainBlendMask.Fill;
            // Threshold, ThresholdFeather and InvertThreshold share one switch, so all three
            // appear or vanish together with UseThreshold. InvertMask and Opacity stay visible in
            // every state.
            VisibilityTable[_("Threshold")] = UseThreshold;
            VisibilityTable[_("ThresholdFeather")] = UseThreshold;
            VisibilityTable[_("InvertThreshold")] = UseThreshold;
        }
    }
}
