using Newtonsoft.Json.Linq;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;
using System.Numerics;

namespace DalsaTec.Gaea.Nodes
{
    /// <summary>
    /// Applies color to a terrain based on moisture, flow, erosion and water levels.[newline]Water effects such as waves and whitecaps can be applied.[newline]Simulates water refraction.
    /// </summary>
    /// <name>WaterColor</name>
    /// <category>AddPoint.Color</category>
    /// <classification>PublicRelease</classification>
    [Name("WaterColor")]
    [Family("Color")]
    [Toolbox(NodeCategory.Uncommon)]
    [Classification(Classification.PublicRelease)]
    [ShortCode("wc")]
    [UsesAccumulation]
    internal class WaterColor : Node
    {
        /// <summary>
        /// Name of the guide port.
        /// </summary>
        private const string PORT_Guide = "Guide";

        /// <summary>
        /// Field initializers run before the constructor body. These defaults hold until the
        /// setters or a palette preset change them.
        /// </summary>
        private WaterSource source = (WaterSource)oa.edr(1);
        private bool restrictToGroup;
        private WaterColors palette;
        /// <summary>
        /// Initial Shallow and Deep colors. A preset palette replaces them on the next UI update.
        /// </summary>
        private Color shallow = new Color(oa.edt(206), oa.edt(207), oa.edt(208));
        private Color deep = new Color(oa.edt(209), oa.edt(210), oa.edt(211));
        private bool reverse;
        private float colorBias;
        private float maskBias;
        private bool waves;
        private float wavesStrength = oa.edt(104);
        private float wavesSize = oa.edt(76);
        private float coastDistance = oa.edt(107);
        private bool whiteCaps;
        private float whiteCapsSize = oa.edt(102);
        private bool refraction;
        private float stillwater;
        private float rivers;
        private float hue;
        private float saturation;
        private float lightness;
        /// <summary>
        /// Each new instance draws a random seed. A stored seed only applies once it is assigned
        /// through the Seed setter.
        /// </summary>
        private int seed = Global.GetRandomSeed();

        /// <summary>
        /// Initialize a new instance and set defaults.
        /// </summary>
        public WaterColor()
        {
            // The first port is added with a different port type from the four ports after it.
            base.Name = nv.edl(9454);
            base.Ports.Add(new Port(nv.edl(9863), (PortType)oa.edr(1)));
            base.Ports.Add(new Port(nv.edl(9865), (PortType)oa.edr(3)));
            base.Ports.Add(new Port(nv.edl(8238), (PortType)oa.edr(3)));
            base.Ports.Add(new Port(nv.edl(10526), (PortType)oa.edr(3)));
            base.Ports.Add(new Port(nv.edl(10950), (PortType)oa.edr(3)));
        }

        /// <summary>
        /// The water map used to colorize the terrain.
        /// </summary>
        [ForceRegenerate(false)]
        [Parameter(Engine.Fx.Parameters.ListOrEnum, WaterSource.Accumulation)]
        public WaterSource Source
        {
            get
            {
                return source;
            }
            set
            {
                source = value;
            }
        }

        /// <summary>
        /// Applies the colorization within the boundaries of the Water Layer Group, if any are defined.
        /// </summary>
        [Parameter(false, 0f, 1f)]
        public bool RestrictToGroup
        {
            get
            {
                return restrictToGroup;
            }
            set
            {
                restrictToGroup = value;
            }
        }

        /// <summary>
        /// Color schemes to apply to the terrain's water map.
        /// </summary>
        [Parameter(Engine.Fx.Parameters.ColorPalette, WaterColors.Generic)]
        public WaterColors Palette
        {
            get
            {
                return palette;
            }
            set
            {
                palette = value;
            }
        }

        /// <summary>
        /// The color for higher areas where the water has less presence.[newline]The dirtier the color, the muddier the terrain appears to be.
        /// </summary>
        [Parameter]
        public Color Shallow
        {
            get
            {
                return shallow;
            }
            set
            {
                shallow = value;
            }
        }

        /// <summary>
        /// The color for lower areas that have more presence of the water.[newline]The dirtier the color, the muddier the terrain appears to be.
        /// </summary>
        [Parameter]
        public Color Deep
        {
            get
            {
                return deep;
            }
            set
            {
                deep = value;
            }
        }

        /// <summary>
        /// Inverts the final source input.
        /// </summary>
        [Parameter(false, 0f, 1f)]
        public bool Reverse
        {
            get
            {
                return reverse;
            }
            set
            {
                reverse = value;
            }
        }

        /// <summary>
        /// Biases the water source up or down.
        /// </summary>
        [Parameter(0f, -1f, 1f)]
        public float ColorBias
        {
            get
            {
                return colorBias;
            }
            set
            {
                colorBias = value;
            }
        }

        /// <summary>
        /// Biases the water mask up or down.
        /// </summary>
        [Parameter(0f, -1f, 1f)]
        public float MaskBias
        {
            get
            {
                return maskBias;
            }
            set
            {
                maskBias = value;
            }
        }

        /// <summary>
        /// Adds noise on top of the water to simulate wave movement.
        /// </summary>
        [Group("Texture", GroupType.Section)]
        [Parameter(false, 0f, 1f)]
        public bool Waves
        {
            get
            {
                return waves;
            }
            set
            {
                waves = value;
            }
        }

        /// <summary>
        /// The strength of the waves.
        /// </summary>
        [Parameter(0.5f, 0f, 1f)]
        public float WavesStrength
        {
            get
            {
                return wavesStrength;
            }
            set
            {
                wavesStrength = value;
            }
        }

        /// <summary>
        /// The size of the individual wave crests.
        /// </summary>
        [Parameter(0.5f, 0f, 1f)]
        public float WavesSize
        {
            get
            {
                return wavesSize;
            }
            set
            {
                wavesSize = value;
            }
        }

        /// <summary>
        /// The distance between the coast and the source map where the effect is visibile.
        /// </summary>
        [Parameter(0.5f, 0f, 1f)]
        public float CoastDistance
        {
            get
            {
                return coastDistance;
            }
            set
            {
                coastDistance = value;
            }
        }

        /// <summary>
        /// Adds soft froth on top of the crests.
        /// </summary>
        [Parameter(false, 0f, 1f)]
        public bool WhiteCaps
        {
            get
            {
                return whiteCaps;
            }
            set
            {
                whiteCaps = value;
            }
        }

        /// <summary>
        /// Size of the whitecaps.[newline]Larger values make wavecrests foamier.
        /// </summary>
        [Parameter(0.5f, 0f, 1f)]
        public float WhiteCapsSize
        {
            get
            {
                return whiteCapsSize;
            }
            set
            {
                whiteCapsSize = value;
            }
        }

        /// <summary>
        /// Simulates how a refracting surfaces creates areas of higher or lower intensity.
        /// </summary>
        [Parameter(false, 0f, 1f)]
        public bool Refraction
        {
            get
            {
                return refraction;
            }
            set
            {
                refraction = value;
            }
        }

        /// <summary>
        /// The intensity of the stillwater map onto the final rendering of the node.
        /// </summary>
        [Group("Contributions", GroupType.Section)]
        [Parameter(0f, -1f, 1f)]
        public float Stillwater
        {
            get
            {
                return stillwater;
            }
            set
            {
                stillwater = value;
            }
        }

        /// <summary>
        /// The intensity of the rivers map onto the final rendering of the node.
        /// </summary>
        [Parameter(0f, -1f, 1f)]
        public float Rivers
        {
            get
            {
                return rivers;
            }
            set
            {
                rivers = value;
            }
        }

        /// <summary>
        /// Modifies the hue post processing.
        /// </summary>
        [Group("Post Processing", GroupType.Section)]
        [Parameter(0f, -1f, 1f)]
        public float Hue
        {
            get
            {
                return hue;
            }
            set
            {
                hue = value;
            }
        }

        /// <summary>
        /// Modifies the saturation post processing.
        /// </summary>
        [Parameter(0f, -1f, 1f)]
        public float Saturation
        {
            get
            {
                return saturation;
            }
            set
            {
                saturation = value;
            }
        }

        /// <summary>
        /// Modifies the brightness post processing.
        /// </summary>
        [Parameter(0f, -1f, 1f)]
        public float Lightness
        {
            get
            {
                return lightness;
            }
            set
            {
                lightness = value;
            }
        }

        /// <summary>
        /// A seed value used to generate this node's procedural noise patterns.
        /// </summary>
        [Parameter(Engine.Fx.Parameters.Seed)]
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
        /// Preset colors and parameter visibility are refreshed whenever the UI updates.
        /// </summary>
        internal override void UpdateUI()
        {
            // For any palette except the one selected by this check, the preset overwrites Shallow
            // and Deep on every UI update. Manual color edits last only while that palette is
            // selected.
            if (Palette != (WaterColors)oa.edr(9))
            {
                GetPaletteColors(Palette);
            }
            // The two parameters hidden here use the same palette check that decides whether
            // presets are applied.
            base.VisibilityTable[nv.edl(11005)] = Palette == (WaterColors)oa.edr(9);
            base.VisibilityTable[nv.edl(10905)] = Palette == (WaterColors)oa.edr(9);
            // The wave settings are shown only while Waves is on.
            base.VisibilityTable[nv.edl(10908)] = Waves;
            base.VisibilityTable[nv.edl(10926)] = Waves;
            base.VisibilityTable[nv.edl(10932)] = Waves;
            // The whitecap setting is shown only while WhiteCaps is on.
            base.VisibilityTable[nv.edl(10822)] = WhiteCaps;
        }

        /// <summary>
        /// Writes a preset pair into Shallow and Deep through the setters. A palette with no case
        /// here leaves both colors unchanged.
        /// </summary>
        private void GetPaletteColors(WaterColors palette)
        {
            switch (palette)
            {
                case WaterColors.Generic:
                    Shallow = new Color(oa.edt(212), oa.edt(13), oa.edt(5));
                    Deep = new Color(oa.edt(213), oa.edt(214), oa.edt(72));
                    break;
                case WaterColors.Jungle:
                    Shallow = new Color(oa.edt(215), oa.edt(216), oa.edt(217));
                    // Jungle's deep color uses the same components as the initial deep field
                    // color.
                    Deep = new Color(oa.edt(209), oa.edt(210), oa.edt(211));
                    break;
                case WaterColors.Oasis:
                    // Some presets are built from a string, others from three float components.
                    Shallow = new Color(nv.edl(10848));
                    Deep = new Color(nv.edl(13406));
                    break;
                case WaterColors.Dirty:
                    Shallow = new Color(oa.edt(218), oa.edt(219), oa.edt(220));
                    Deep = new Color(oa.edt(221), oa.edt(222), oa.edt(223));
                    break;
                case WaterColors.Murky:
                    // Murky's shallow color shares its first component with Jungle's shallow
                    // color.
                    Shallow = new Color(oa.edt(216), oa.edt(224), oa.edt(225));
                    Deep = new Color(oa.edt(226), oa.edt(227), oa.edt(228));
                    break;
                case WaterColors.OceanGreen:
                    Shallow = new Color(oa.edt(229), oa.edt(230), oa.edt(231));
                    Deep = new Color(oa.edt(232), oa.edt(233), oa.edt(234));
                    break;
                case WaterColors.OceanBlue:
                    Shallow = new Color(nv.edl(13416));
                    Deep = new Color(nv.edl(12426));
                    break;
                case WaterColors.Muddy:
                    Shallow = new Color(nv.edl(12434));
                    Deep = new Color(nv.edl(12442));
                    break;
            }
        }
    }
}
