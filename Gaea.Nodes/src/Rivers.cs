/*
 * Holds the settings, output ports and preview colouring for a river-carving node. The numeric
 * parameters cover water amount, channel width, depth, downcutting, valley width and headwater
 * count, and each new node gets a randomly picked seed. The node exposes Rivers, Headwaters, Flow
 * and Preview mask outputs. GetCustomColorMap reads the committed Rivers mask back by name and
 * tints rivers over any custom colouring of the input. UpdateUI shows the point-cloud copy entry
 * only while ExportHeadwaters is on.
 */
using System.ComponentModel;
using System.Numerics;
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes {
    // Rivers
    [Toolbox(NodeCategory.Tools)]
    [Family("Water")]
    [Name("Rivers")]
    [Classification(Classification.Generator)]
    [CustomColorization]
    [Accumulator(AccummulationType.Border)]
    [ShortCode("rv")]
    public class Rivers : Node {
        #region Fields
        private float water;
        private float width;
        private float depth;
        private float downcutting;
        private RiverValleyWidths riverValleyWidth;
        /// <summary>
        /// Number of river starting points; the Parameter range is 1..4000 with default 200.
        /// </summary>
        private int headwaters;
        private bool renderSurface;
        /// <summary>
        /// Set from Global.GetRandomSeed in the constructor, so each new node starts with its own
        /// seed until one is set.
        /// </summary>
        private int seed;
        internal PoolArray<Vector3> pointCloud;
        private bool exportHeadwaters;
        private byte information;
        #endregion

        #region Properties
        [Parameter(defaultValue: 0.5f, min: 0f, max: 1f)]
        public float Water { get => water; set => water = value; }
        
        [Parameter(defaultValue: 0.2f, min: 0f, max: 1f)]
        public float Width { get => width; set => width = value; }

        [Parameter(defaultValue: 0.2f, min: 0f, max: 1f)]
        public float Depth { get => depth; set => depth = value; }

        [Parameter(defaultValue: 0.1f, min: 0f, max: 1f)]
        public float Downcutting { get => downcutting; set => downcutting = value; }

        [Parameter(parameterType: Parameters.SelectorList, defaultValue: RiverValleyWidths.zero, min: 0f, max: 1f)]
        public RiverValleyWidths RiverValleyWidth { get => riverValleyWidth; set => riverValleyWidth = value; }

        [Parameter(defaultValue: 200f, min: 1f, max: 4000f)]
        public int Headwaters { get => headwaters; set => headwaters = value; }

        [Parameter(defaultValue: true, min: 0f, max: 1f)]
        public bool RenderSurface { get => renderSurface; set => renderSurface = value; }
        
        [Parameter(parameterType: Parameters.Seed)]
        public int Seed { get => seed; set => seed = value; }

        [Parameter(defaultValue: false, min: 0f, max: 1f)]
        public bool ExportHeadwaters { get => exportHeadwaters; set => exportHeadwaters = value; }

        /// <summary>
        /// A UI field that carries the description text, not a build setting, and JsonIgnore keeps
        /// it out of the serialised node data.
        /// </summary>
        [Parameter]
        [Description("Connect a Point Cloud node to this node's Output to save headwater positions as a point cloud.")]
        [JsonIgnore]
        public byte Information { get => information; set => information = value; }

        #endregion

        // CTORs
        public Rivers() {
            water = 0.5f;
            width = 0.2f;
            depth = 0.2f;
            downcutting = 0.1f;
            riverValleyWidth = RiverValleyWidths.small;
            headwaters = 200;
            renderSurface = true;
            seed = Global.GetRandomSeed();
            
            Name = "Rivers";
            Ports.Add(new Port("Input", PortType.In));
            // All four outputs are exported masks; GetCustomColorMap reads the Rivers port by this
            // name.
            Ports.Add(new Port("Rivers", PortType.BitMask) { RenderIntent = RenderIntent.Export});
            Ports.Add(new Port("Headwaters", PortType.BitMask) { RenderIntent = RenderIntent.Export});
            Ports.Add(new Port("Flow", PortType.BitMask) { RenderIntent = RenderIntent.Export});
            Ports.Add(new Port("Preview", PortType.BitMask) { RenderIntent = RenderIntent.Export});
        }

        #region Custom Colorization

        internal override Map GetCustomColorMap() {
            var colors = Colorizer.CustomColor?.Invoke(In.GetMap());
            var riverMask = Id.GetInput("Rivers").Data.Copy();
            // The river mask goes through PushStrata before it is mapped to colours, while the
            // untouched Rivers data is used later as the blend mask.
            riverMask = riverMask.PushStrata();
            
            
            // Two-stop ramp that starts at grey 106 and is indexed by the adjusted river mask.
            var baseMap = Cluter.Colorize(riverMask, new[] { new Engine.Color(106), new Engine.Color(212, 13, 5) });
            // With custom colours the ramp is laid over them through the raw Rivers mask; without
            // them the ramp alone is returned.
            if (colors != null) {
                baseMap = colors.WithBitMask(baseMap, Id.GetInput("Rivers").Data);
            }
            return baseMap;
        }

        #endregion

        internal override void UpdateUI() {
            // Keyed by the entry's display name, so the point-cloud copy entry follows the
            // ExportHeadwaters toggle.
            VisibilityTable["Point Cloud Result Copy"] = ExportHeadwaters;
        }
    }
}
