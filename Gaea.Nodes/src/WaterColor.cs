/*
 * Stores the settings for colouring water on a terrain: where the water comes from, a shallow and
 * deep colour pair, texture options such as waves and white caps, still-water and river
 * contributions, and hue, saturation and lightness adjustments. The code here declares five input
 * ports and the parameters, and keeps the UI in step with them. Whenever a preset palette is
 * selected, UpdateUI overwrites Shallow and Deep with that preset's pair, so only the Custom
 * palette keeps colours the user picked.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing;
using DalsaTec.Gaea.Engine.Utilities;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes
{
    [Name("WaterColor")]
    [Family("Color")]
    [Toolbox(NodeCategory.Colorize)]
    [ShortCode("wc")]
    [UsesAccumulation]
    [Classification(Classification.Stylize)]
    class WaterColor : Node
    {
        /// <summary>
        /// Field initialisers match the first argument of the corresponding Parameter attributes,
        /// so a new node starts at its declared defaults.
        /// </summary>
        private WaterSource waterSource = WaterSource.Accumulation;
        private bool restrictToGroup;
        private WaterColors palette;
        /// <summary>
        /// These starting colours last only until UpdateUI runs with a palette other than Custom,
        /// which replaces both of them.
        /// </summary>
        private Color shallow = new("#5680C3");
        private Color deep = new ("#1B294D");
        private bool reverse;
        private float colorBias;
        private float maskBias;
        private bool waves;
        private float wavesStrength = 0.5f;
        private float wavesSize = 0.5f;
        private float coast = 0.5f;
        private bool whiteCaps;
        private float whiteCapsSize = 0.5f;
        private bool refraction;
        private float still;
        private float rivers;
        private float hue;
        private float saturation;
        private float lightness;
        /// <summary>
        /// Drawn once per instance when the node is constructed, so each new node gets a seed
        /// without user input; the Seed parameter itself is marked Locked.
        /// </summary>
        private int seed = Global.GetRandomSeed();
        private const string PORT_Guide = "Guide";

        /// <summary>
        /// In is the only required input, and Mask, Color, StillWater and Rivers carry the Optional
        /// flag combined with Inbound.
        /// </summary>
        public WaterColor() : base()
        {
            Name = "WaterColor";
            Ports.Add(new Port("In", PortType.In));
            Ports.Add(new Port("Mask", PortType.In | PortType.Optional));
            Ports.Add(new Port("Color", PortType.In | PortType.Optional));
            Ports.Add(new Port("StillWater", PortType.In | PortType.Optional));
            Ports.Add(new Port("Rivers", PortType.In | PortType.Optional));
        }

        #region Parameters

        [ForceRegenerate(false)]
        [Parameter(Parameters.Packed, WaterSource.Accumulation, 0, 1)]
        public WaterSource Source
        {
            get { return waterSource; }
            set { waterSource = value; }
        }
        [Parameter(false, 0, 1)]
        public bool RestrictToGroup
        {
            get { return restrictToGroup; }
            set { restrictToGroup = value; }
        }
        [Parameter(Parameters.Packed, WaterColors.Generic, 0, 1)]
        public WaterColors Palette
        {
            get { return palette; }
            set { palette = value; }
        }
        [Parameter]
        public Color Shallow
        {
            get { return shallow; }
            set { shallow = value; }
        }
        [Parameter]
        public Color Deep
        {
            get { return deep; }
            set { deep = value; }
        }
        [Parameter(false, 0, 1)]
        public bool Reverse
        {
            get { return reverse; }
            set { reverse = value; }
        }
        [Parameter(0, -1, 1)]
        public float ColorBias
        {
            get { return colorBias; }
            set { colorBias = value; }
        }
        [Parameter(0, -1, 1)]
        public float MaskBias
        {
            get { return maskBias; }
            set { maskBias = value; }
        }

        [Group("Texture")]
        [Parameter(false, 0, 1)]
        public bool Waves
        {
            get { return waves; }
            set { waves = value; }
        }
        [Parameter(0.5f, 0, 1)]
        public float WavesStrength
        {
            get { return wavesStrength; }
            set { wavesStrength = value; }
        }
        [Parameter(0.5f, 0, 1)]
        public float WavesSize
        {
            get { return wavesSize; }
            set { wavesSize = value; }
        }
        [Parameter(0.5f, 0, 1)]
        public float CoastDistance
        {
            get { return coast; }
            set { coast = value; }
        }
        [Parameter(false, 0, 1)]
        public bool WhiteCaps
        {
            get { return whiteCaps; }
            set { whiteCaps = value; }
        }
        [Parameter(0.5f, 0, 1)]
        public float WhiteCapsSize
        {
            get { return whiteCapsSize; }
            set { whiteCapsSize = value; }
        }
        [Parameter(false, 0, 1)]
        public bool Refraction
        {
            get { return refraction; }
            set { refraction = value; }
        }

        [Group("Contributions")]
        [Parameter(0, -1, 1)]
        public float Stillwater
        {
            get { return still; }
            set { still = value; }
        }
        [Parameter(0, -1, 1)]
        public float Rivers
        {
            get { return rivers; }
            set { rivers = value; }
        }

        [Group("Post Processing")]
        [Parameter(0, -1, 1)]
        public float Hue
        {
            get { return hue; }
            set { hue = value; }
        }
        [Parameter(0, -1, 1)]
        public float Saturation
        {
            get { return saturation; }
            set { saturation = value; }
        }
        [Parameter(0, -1, 1)]
        public float Lightness
        {
            get { return lightness; }
            set { lightness = value; }
        }

        [Parameter(Parameters.Locked)]
        public int Seed
        {
            get { return seed; }
            set { seed = value; }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Applying the preset on every refresh means the stored Shallow and Deep always match the
        /// selected palette, even if the user set custom colours earlier. Switching back to Custom
        /// keeps whatever pair the last preset wrote, not the user's earlier colours.
        /// </summary>
        internal override void UpdateUI()
        {
            if (Palette != WaterColors.Custom)
                GetPaletteColors(Palette);

            VisibilityTable["Shallow"] = Palette == WaterColors.Custom;
            VisibilityTable["Deep"] = Palette == WaterColors.Custom;
            VisibilityTable["WavesSize"] = Waves;
            VisibilityTable["WavesStrength"] = Waves;
            // CoastDistance belongs with the wave settings here, so it is hidden whenever Waves is
            // off even though it sits apart in the parameter list.
            VisibilityTable["CoastDistance"] = Waves;
            VisibilityTable["WhiteCapsSize"] = WhiteCaps;
        }

        /// <summary>
        /// Writes through the Shallow and Deep setters and always replaces both colours as a pair
        /// for each named preset. Custom, and any value not listed, falls to the default case and
        /// leaves both colours untouched, which is why UpdateUI can call this without checking
        /// first.
        /// </summary>
        void GetPaletteColors(WaterColors palette)
        {
            switch (palette)
            {
                case WaterColors.Generic:
                    Shallow = new("#DBE4ED");
                    Deep = new("#4862D6");
                    break;
                case WaterColors.Jungle:
                    Shallow = new("#D1EDCC");
                    Deep = new("#5680C3");
                    break;
                case WaterColors.Oasis:
                    Shallow = new("#D1EDED");
                    Deep = new("#648CB2");
                    break;
                case WaterColors.Dirty:
                    Shallow = new("#DBE4D1");
                    Deep = new("#ADBC99");
                    break;
                case WaterColors.Murky:
                    Shallow = new("#D1EDD7");
                    Deep = new("#66806F");
                    break;
                case WaterColors.OceanGreen:
                    Shallow = new("#E6ECE8");
                    Deep = new("#566E54");
                    break;
                case WaterColors.OceanBlue:
                    Shallow = new("#E9EBF0");
                    Deep = new("#33414F");
                    break;
                case WaterColors.Muddy:
                    Shallow = new("#E6ECED");
                    Deep = new("#333240");
                    break;
                case WaterColors.Custom:
                default:
                    break;
            }
        }
        #endregion
    }
}
