/*
 * Lights a heightmap with sun, sky, ambient occlusion and global illumination. It outputs the lit
 * color plus separate diffuse, shadow and occlusion maps. The properties only store user settings,
 * and nothing is computed until Build runs. Build turns the settings into a LightingSettings
 * object, picks the AO and GI quality presets, passes copies of the connected input maps to
 * Lighting.Bake and commits each resulting pass to its own port. When a pass comes back null, a
 * zero-filled map is committed in its place, so all four ports always receive a map.
 */
namespace DalsaTec.Gaea.Nodes
{
    using DalsaTec.Gaea.Engine;
    using DalsaTec.Gaea.Engine.Fx;
    using DalsaTec.Gaea.Engine.Processing;
    using System.Numerics;

    /// <summary>
    /// This node renders a diffuse image and a shadow map
    /// </summary>
    [New(NewNodeType.Public)]
    [Name("Render")]
    [Family("Render")]
    [Toolbox(NodeCategory.Draw)]
    [ShortCode("lx")]
    [Classification(Classification.Experimental)]
    public partial class Render : Node
    {
        #region Variables
        /// <summary>
        /// These are port names. Build commits the extra passes by the literal strings "Diffuse",
        /// "Shadow" and "AO", so renaming these constants alone would no longer match those
        /// commits.
        /// </summary>
        private const string PORT_Texture = "Texture";
        private const string PORT_Diffuse = "Diffuse";
        private const string PORT_Shadow  = "Shadow";
        private const string PORT_AO  = "AO";

        private float sunAzimuth;
        private float sunElevation = 30f;
        private float angularDiameter = 0.5f;
        private bool directLight = true;
        private bool shadows = true;
        private bool ambientLight = true;
        private bool ambientOcclusion = true;
        private AOQuality quality;
        private bool gI = true;
        /// <summary>
        /// The enum member name holds the GI grid size after a leading underscore, and Build parses
        /// it back to an integer.
        /// </summary>
        private GIResolution gIResolution = GIResolution._64;
        private GITraceQuality gITraceQuality = GITraceQuality.Medium;
        private float exposure = 1f;
        private float sunIntensity = 1f;
        private float ambientIntensity = 1f;
        private float gIIntensity = 2f;
        private float airDensity = 1f;
        private float haze = 1f;
        private float ozone = 1f;
        private bool automaticColors = true;
        private Color sunColor;
        private Color ambientColor;
        private float groundBrightness = 0.4f;
        #endregion
        #region Parameters
        /// <summary>
        /// Parameter attributes give the default, minimum and maximum, so azimuth spans 0 to 360
        /// and starts at 0.
        /// </summary>
        [Parameter(0f, 0f, 360f)]
        public float SunAzimuth
        {
            get => this.sunAzimuth;
            set
            {
                this.sunAzimuth = value;

            }
        }

        /// <summary>
        /// The 0 to 90 range sits only on the attribute. The setter stores any assigned value as
        /// is.
        /// </summary>
        [Parameter(30f, 0f, 90f)]
        public float SunElevation
        {
            get => this.sunElevation;
            set
            {
                this.sunElevation = value;

            }
        }

        internal Vector3 SunVector => LightingSettings.SunDirection(this.sunAzimuth, this.sunElevation);

        [Parameter(0.5, 0, 20f)]
        public float AngularDiameter
        {
            get => this.angularDiameter;
            set
            {
                this.angularDiameter = value;

            }
        }

        [Parameter(true, 0, 1)]
        [Separator]
        public bool DirectLight
        {
            get => this.directLight;
            set
            {
                this.directLight = value;

            }
        }

        [Parameter(true, 0, 1)]
        public bool Shadows
        {
            get => this.shadows;
            set
            {
                this.shadows = value;

            }
        }
        
        [Parameter(true, 0, 1)]
        public bool AmbientLight
        {
            get => this.ambientLight;
            set
            {
                this.ambientLight = value;

            }
        }

        [Parameter(true, 0, 1)]
        public bool AmbientOcclusion
        {
            get => this.ambientOcclusion;
            set
            {
                this.ambientOcclusion = value;

            }
        }

        /// <summary>
        /// Build turns this into one of four AO presets, each setting a model and sample counts.
        /// </summary>
        [Parameter(Parameters.ChangeUI, AOQuality.Low, 0, 1), Name("AO Quality")]
        public AOQuality Quality
        {
            get => this.quality;
            set
            {
                this.quality = value;

            }
        }

        [Parameter(true, 0, 1)]
        public bool GI
        {
            get => this.gI;
            set
            {
                this.gI = value;

            }
        }

        /// <summary>
        /// Only the text after the first character of the member name is used, so _64 becomes a GI
        /// resolution of 64.
        /// </summary>
        [Parameter(Parameters.ChangeUI, GIResolution._64, 0, 1)]
        public GIResolution GIResolution
        {
            get => this.gIResolution;
            set
            {
                this.gIResolution = value;

            }
        }

        /// <summary>
        /// Build maps this to an iteration count: Low gives 2, Medium 9, High 17 and Ultra 21.
        /// </summary>
        [Parameter(Parameters.ChangeUI, GITraceQuality.Medium, 0, 1)]
        [Name("GI Trace Quality")]
        public GITraceQuality GITraceQuality
        {
            get => this.gITraceQuality;
            set
            {
                this.gITraceQuality = value;

            }
        }

        [Parameter(1f, 0, 4f)]
        [Group("Light")]
        public float Exposure
        {
            get => this.exposure;
            set
            {
                this.exposure = value;

            }
        }

        [Parameter(1f, 0, 2f)]
        public float SunIntensity
        {
            get => this.sunIntensity;
            set
            {
                this.sunIntensity = value;

            }
        }

        [Parameter(1f, 0, 2f)]
        public float AmbientIntensity
        {
            get => this.ambientIntensity;
            set
            {
                this.ambientIntensity = value;

            }
        }

        [Parameter(2f, 0, 4f)]
        public float GIIntensity
        {
            get => this.gIIntensity;
            set
            {
                this.gIIntensity = value;

            }
        }

        // Sky Parameters
        [Parameter(1f, 0, 2f)]
        [Separator]
        public float AirDensity
        {
            get => this.airDensity;
            set
            {
                this.airDensity = value;

            }
        }

        [Parameter(1f, 0, 2f)]
        public float Haze
        {
            get => this.haze;
            set
            {
                this.haze = value;

            }
        }

        [Parameter(1f, 0, 2f)]
        public float Ozone
        {
            get => this.ozone;
            set
            {
                this.ozone = value;

            }
        }

        [Parameter(true, 0, 1)]
        [Group("Colors")]
        public bool AutomaticColors
        {
            get => this.automaticColors;
            set
            {
                this.automaticColors = value;

            }
        }

        [Parameter]
        public Color SunColor
        {
            get => this.sunColor;
            set
            {
                this.sunColor = value;

            }
        }

        [Parameter]
        public Color AmbientColor
        {
            get => this.ambientColor;
            set
            {
                this.ambientColor = value;

            }
        }

        /// <summary>
        /// Its display name is Ground Albedo, and Build passes the value straight through as
        /// GroundBrightness.
        /// </summary>
        [Parameter(0.4f, 0, 1f), Name("Ground Albedo")]
        public float GroundBrightness
        {
            get => this.groundBrightness;
            set
            {
                this.groundBrightness = value;

            }
        }

        #endregion

        /// <summary>
        /// Registers one Float1 port and three Float3 ports for the extra passes; the extra ports
        /// use RenderIntent.None.
        /// </summary>
        public Render()
        {
            this.Name = DisplayText._("Render");
            this.Ports.Add(new Port(PORT_Texture, PortType.Float1));
            this.Ports.Add(new Port(PORT_Diffuse, PortType.Float3) { RenderIntent = RenderIntent.None });
            this.Ports.Add(new Port(PORT_Shadow, PortType.Float3) { RenderIntent = RenderIntent.None });
            this.Ports.Add(new Port(PORT_AO, PortType.Float3) { RenderIntent = RenderIntent.None });

        }

        /// <summary>
        /// Bakes once from the current settings and commits four maps, each one a copy of the
        /// baker's result.
        /// </summary>
        internal override void Build()
        {
            this.RenderAsColor(false);

            // Get GI resolution
            int.TryParse(this.GIResolution.ToString().Substring(1), out int GIRes);

            // GIRes takes the member name without its first character, so _64 gives 64. If that
            // remainder is not numeric, TryParse leaves GIRes at 0. Trace qualities not listed
            // here fall back to Medium's count of 9.
            int iterations = this.GITraceQuality switch
            {
                GITraceQuality.Low    => 2,
                GITraceQuality.Medium => 9,
                GITraceQuality.High   => 17,
                GITraceQuality.Ultra  => 21,
                _                     => 9
            };

            // The resolution comes from the build context. The sky values are rescaled here: air
            // density by 0.97, haze by 0.71 and ozone by 1.34. Their default of 1 therefore
            // reaches the baker as 0.97, 0.71 and 1.34. SunIntensity feeds both SunBrightness and
            // SunIntensity.
            LightingSettings settings = new(this.context.Resolution)
            {
                AmbientMultiplier = this.AmbientIntensity,
                AngularDiameter = this.AngularDiameter,
                SunVector = this.SunVector,
                AmbientLightColor = ColorToVector3(this.AmbientColor),
                AmbientOcclusionModel = LightingAmbientOcclusionModel.Horizon,
                Exposure = this.Exposure,
                GatherSkyLight = this.AmbientLight,
                GI = this.GI,
                GIResolution = GIRes,
                GITraceQuality = iterations,
                MultiplyIntensityBy = this.GIIntensity,
                SkyAirDensity = this.AirDensity * 0.97f,
                SkyHaze = this.Haze * 0.71f,
                SkyOzone = this.Ozone * 1.34f,
                SunBrightness = this.SunIntensity,
                SunLightColor = ColorToVector3(this.SunColor),
                UsePassAO = this.AmbientOcclusion,
                UsePassDirect = this.DirectLight,
                UsePassShadow = this.Shadows,
                UsePassAutoColors = this.AutomaticColors,
                SunIntensity = this.SunIntensity,
                GroundBrightness = this.GroundBrightness
            };

            // Sets the model on AOSettings separately from the AmbientOcclusionModel set above.
            // Ultra switches to brute force and leaves the bounce and ring counts as they were.
            // The GTAO presets set both counts: High uses 5 bounces and 3 rings, Medium 2 and 2,
            // and Low 2 bounces with 5 rings. Any other value leaves AOSettings untouched.
            switch (this.Quality)
            {
                    case AOQuality.Ultra:
                    settings.AOSettings.AOModel = LightingAmbientOcclusionModel.Raytraced;
                    break;

                    case AOQuality.High:
                    settings.AOSettings.AOModel = LightingAmbientOcclusionModel.Horizon;
                    settings.AOSettings.Bounces = 5;
                    settings.AOSettings.Rings = 3;
                    break;

                    case AOQuality.Medium:
                    settings.AOSettings.AOModel = LightingAmbientOcclusionModel.Horizon;
                    settings.AOSettings.Bounces = 2;
                    settings.AOSettings.Rings = 2;
                    break;

                    case AOQuality.Low:
                    settings.AOSettings.AOModel = LightingAmbientOcclusionModel.Horizon;
                    settings.AOSettings.Bounces = 2;
                    settings.AOSettings.Rings = 5;
                    break;
            }

            // This runs after the object initializer, so whatever it writes to settings replaces
            // the values assigned there.
            settings.SetSunVector(this.SunAzimuth, this.SunElevation);

            // microMap stays null when nothing is connected to the main input, and Bake is then
            // called without a height map. The input is read with grayscale conversion mode 2 and
            // then copied.
            Map microMap = null;
            if (this.In != null)
            {
                microMap = this.In.GetMap((GrayscaleConversion)2).Copy();
            }

            // If the second input slot is null, this yields null instead of a map.
            Map microMapTexture = this.Ins[1]?.GetMap().Copy();

            var results = Lighting.Bake(settings, microMap, microMapTexture);

            // Marks the main output as a color image before its map is committed.
            this.Out.RenderIntent = RenderIntent.Color;

            this.Commit(results.final.Copy());

            // When a pass yields no map, Map.Fill(0) is committed instead, so the port always
            // receives a map.
            this.Commit("Diffuse", results.diffuse?.Copy() ?? Map.Fill(0), null);

            this.Commit("Shadow", results.shadow?.Copy() ?? Map.Fill(0), null);

            this.Commit("AO", results.ao?.Copy() ?? Map.Fill(0), null);
        }
        /// <summary>
        /// Copies R, G and B into a Vector3 without scaling, so the baker receives the components
        /// in whatever range Color uses.
        /// </summary>
        private static Vector3 ColorToVector3(Color color)
        {
            return new Vector3(color.R, color.G, color.B);
        }
    }
}
