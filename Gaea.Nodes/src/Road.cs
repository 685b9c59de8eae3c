/*
 * Carves a road along a drawn polyline into a heightmap and also produces a road mask and a
 * texture result. The road's points are kept in the hidden RoadNodes parameter. Build needs at
 * least two points; with fewer, it passes the incoming height straight through. Otherwise it
 * gathers the input height (or a blank map), an optional texture input, a preset road texture and
 * an optional displacement map. The preset texture is read from a JPEG resource and cached between
 * builds. Build then runs the SyclRoad kernel once with the road settings and commits its height,
 * mask and texture results.
 */
namespace DalsaTec.Gaea.Nodes
{
    using DalsaTec.Gaea.Engine;
    using DalsaTec.Gaea.Engine.Fx;
    using DalsaTec.Gaea.Engine.Processing;
    using Newtonsoft.Json;
    using DalsaTec.Gaea.Engine.SyclFunctions;
    using DalsaTec.Gaea.Engine.Utilities;
    using System.Collections.Generic;
    using System.Numerics;
    using SyclRoad = DalsaTec.Gaea.Engine.SyclFunctions.Road;

    [New(NewNodeType.Public)]
    [Family("Draw")]
    [Name("Road")]
    [Keywords("color")]
    [ShortCode("rd")]
    [Toolbox(NodeCategory.Utility)]
    [Classification(Classification.Premium)]
    [Icon("x-Road")]
    [RequiresBaking]
    [CustomColorization]
    public class Road : Node
    {
        #region Constants

        /// <summary>
        /// OUT_Roadmask and OUT_Texture also serve as the keys Build commits the secondary results
        /// under.
        /// </summary>
        private const string OUT_Texture = "OutTex";
        private const string OUT_Roadmask = "Road";
        private const string IN_Texture = "InTex";
        private const string IN_RoadTexture = "RoadTex";
        private const string IN_Displacement = "Displacement";

        #endregion Constants

        #region Fields

        /// <summary>
        /// Build copies all of these into SyclRoad.Parameters without scaling.
        /// </summary>
        private float roadWidth = 10f;
        private float transitionWidth = 30f;
        private float transitionShape = 0.25f;
        private int longitudinalSmoothness = 15;
        private float displacement = 0.001f;
        private float roadInfluence = 1f;

        private RoadPreset texturePreset;
        private float textureFalloff;
        private float textureScaleU = 1f;
        private float textureScaleV = 1f;

        /// <summary>
        /// Cached preset texture, which may already be resized to the build resolution. Together
        /// with lastTexture, it lets LoadRoadTexture skip reloading the same preset.
        /// </summary>
        private Map roadTex;

        private bool drawRoad;
        /// <summary>
        /// Resource name of the preset last requested, or null for None and unknown presets.
        /// </summary>
        private string lastTexture;
        /// <summary>
        /// Starts empty, so a new node takes the pass-through path in Build until at least two
        /// points are added.
        /// </summary>
        private List<Vector2> roadNodes = new List<Vector2>();
        #endregion Fields

        #region Properties

        [Parameter(10f, 1, 1000), Curve(7), Group("Road")]
        public float RoadWidth
        {
            get => this.roadWidth;
            set
            {
                this.roadWidth = value;
            }
        }

        [Parameter(30f, 1, 1000), Curve(7)]
        public float TransitionWidth
        {
            get => this.transitionWidth;
            set
            {
                this.transitionWidth = value;
            }
        }

        [Parameter(0.25f, 0, 1)]
        public float TransitionShape
        {
            get => this.transitionShape;
            set
            {
                this.transitionShape = value;
            }
        }

        /// <summary>
        /// An integer from 0 to 40, passed to the kernel unchanged.
        /// </summary>
        [Parameter(15, 00, 40)]
        public int LongitudinalSmoothness
        {
            get => this.longitudinalSmoothness;
            set
            {
                this.longitudinalSmoothness = value;
            }
        }

        [Parameter(0.001f, -1, 1f)]
        public float Displacement
        {
            get => this.displacement;
            set
            {
                this.displacement = value;
            }
        }

        [Parameter(1, 0, 1)]
        public float RoadInfluence
        {
            get => this.roadInfluence;
            set
            {
                this.roadInfluence = value;
            }
        }

        /// <summary>
        /// Selects which bundled JPEG LoadRoadTexture reads; None leaves no preset texture.
        /// </summary>
        [Parameter(Parameters.PortOnly | Parameters.Dropdown), Group("Texture")]
        public RoadPreset TexturePreset
        {
            get => this.texturePreset;
            set
            {
                this.texturePreset = value;
            }
        }

        [Parameter(0, 0, 1)]
        public float TextureFalloff
        {
            get => this.textureFalloff;
            set
            {
                this.textureFalloff = value;
            }
        }

        [Parameter(1f, 0.1f, 5)]
        public float TextureScaleU
        {
            get => this.textureScaleU;
            set
            {
                this.textureScaleU = value;
            }
        }

        [Parameter(1f, 0.1f, 5)]
        public float TextureScaleV
        {
            get => this.textureScaleV;
            set
            {
                this.textureScaleV = value;
            }
        }

        /// <summary>
        /// JsonIgnore keeps this flag out of serialized node data, while the drawn points live in
        /// RoadNodes. Build never reads the flag.
        /// </summary>
        [Parameter(Parameters.ChangeUI | Parameters.PortOnly | Parameters.Editor, "vector-editor"), Name("Road Editor"), JsonIgnore]
        public bool DrawRoad
        {
            get => this.drawRoad;
            set
            {
                this.drawRoad = value;
            }
        }

        /// <summary>
        /// The setter accepts null, and Build handles null the same way as fewer than two points.
        /// </summary>
        [Parameter, Hidden]
        public List<Vector2> RoadNodes { get => this.roadNodes; set => this.roadNodes = value; }
        #endregion Properties

        /// <summary>
        /// Adds three Float1 ports named by the IN_ constants and two Float3 ports named by the
        /// OUT_ constants.
        /// </summary>
        public Road()
        {
            this.Name = "Road";

            this.Ports.Add(new Port(IN_Texture, PortType.Float1)
            {
                RenderIntent = RenderIntent.Color
            });
            this.Ports.Add(new Port(IN_RoadTexture, PortType.Float1)
            {
                RenderIntent = RenderIntent.Color
            });
            this.Ports.Add(new Port(IN_Displacement, PortType.Float1)
            {
                RenderIntent = RenderIntent.Color
            });

            this.Ports.Add(new Port(OUT_Roadmask, PortType.Float3)
            {
                RenderIntent = RenderIntent.Color
            });
            this.Ports.Add(new Port(OUT_Texture, PortType.Float3)
            {
                RenderIntent = RenderIntent.None
            });
        }

        internal override void UpdateUI()
        {
        }

        /// <summary>
        /// Maps the preset to a resource name and loads it only when the name differs from the last
        /// call or nothing is cached. For example, choosing Highway twice in a row reuses roadTex,
        /// while switching to None clears it.
        /// </summary>
        private void LoadRoadTexture(Resolution res)
        {
            string roadPath;
            switch (this.TexturePreset)
            {
                case RoadPreset.None:
                    roadPath = null;
                    break;

                case RoadPreset.Highway:
                    roadPath = @"Road_Highway";
                    break;

                case RoadPreset.Road:
                    roadPath = @"Road";
                    break;

                case RoadPreset.Markers1:
                    roadPath = @"Markers_1";
                    break;

                case RoadPreset.Markers2:
                    roadPath = @"Markers_2";
                    break;

                default:
                    roadPath = null;
                    break;
            }

            // Check if this is the same road texture as last time, and only load if its different
            if (roadPath == this.lastTexture && this.roadTex != null)
            {
                return;
            }
            // The name is stored even when null, so after None the next call for a real preset
            // sees a different name and loads it.
            this.lastTexture = roadPath;

            if (roadPath == null || this.TexturePreset == RoadPreset.None)
            {
                this.roadTex = null;
                return;
            }

            // Reads the JPEG with Magick.NET from the Presets folder under Paths.Resources,
            // converts it to a Map, and disposes the image when the method returns.
            using var roadImg = new ImageMagick.MagickImage($"{Paths.Resources}\\Presets\\Uber Texture\\terrainMaterial\\{roadPath}.jpg");
            this.roadTex = roadImg.GetMap();
        }

        internal override void Build()
        {
            // Check for valid data
            if (this.RoadNodes == null || this.RoadNodes.Count < 2)
            {
                // Fewer than two points cannot form a segment, so a copy of the incoming height is
                // committed unchanged.
                this.Commit(this.In.GetMap()?.Copy(), true, true);
                return;
            }

            Map mapIn = this.In.GetMap();
            if (mapIn == null)
            {
                // With no height input, the road is carved into a cleared map at the build
                // resolution.
                mapIn = new Map(this.context.Resolution);
                mapIn.Clear();
            }

            this.LoadRoadTexture(this.context.Resolution);

            // Resize road tex if needed
            if (this.roadTex != null && this.roadTex.Resolution != this.context.Resolution)
            {
                // Re-load in case the original roadTex was modified
                this.roadTex = null;
                // Setting roadTex to null defeats the cache check, so the preset is read fresh
                // from disk before resizing. A texture already resized for another resolution is
                // therefore never resized again. The resized map stays cached, so the next build
                // at this resolution skips both steps.
                this.LoadRoadTexture(this.context.Resolution);
                this.roadTex = Transformer.Resize(this.roadTex, this.context.Resolution);
            }

            var texIn = this.Ins[1].GetMap();
            // A connected texture takes precedence over the preset here, while texIn, which may be
            // null, is still passed on by itself.
            Map texInOrRoad = texIn ?? this.roadTex;
            var dispIn = this.Ins[3]?.GetMap();

            var roadParams = new SyclRoad.Parameters()
            {
                RoadWidth = this.RoadWidth,
                TransitionWidth = this.transitionWidth,
                TransitionShape = this.transitionShape,
                LongitudinalSmoothness = this.LongitudinalSmoothness,
                RoadInfluence = this.roadInfluence,
                Displacement = this.Displacement,
                TextureFalloff = this.TextureFalloff,
                TextureScaleU = this.TextureScaleU,
                TextureScaleV = this.TextureScaleV,
            };

            // The tuple order is height, texture input, texture or preset, then displacement.
            // RoadNodes is copied into an array for the call.
            var inPorts = (mapIn, texIn, texInOrRoad, dispIn);

            Sycl.Run<SyclRoad.Parameters, (Map, Map, Map, Map), Vector2[], (Map height, Map roadmask, Map texture)>(roadParams, ref inPorts, this.RoadNodes.ToArray(), out var results);

            // The height goes to the main output. The mask is committed only when the kernel
            // returned one, while the texture is committed even if it is null.
            this.Commit(results.height, true, true);
            if (results.roadmask != null) this.Commit(OUT_Roadmask, results.roadmask, RenderIntent.Color);
            this.Commit(OUT_Texture, results.texture, null);
        }
    }
}
