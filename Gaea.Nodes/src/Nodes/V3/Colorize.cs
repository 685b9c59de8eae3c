/*
 * Turns a grayscale driver map into an RGB color map and blends it over the color map arriving on
 * the main input. Build chooses one of four paths: a flat color (swatch or ID color), a tint
 * between two colors, a user gradient (ProcessCLUT), or a palette sampled from SatMaps
 * (ProcessSatMap). A non-default Style layers 3D texture noise and ColorTransport flow driven by a
 * height map. ProcessMask runs before color production and publishes the "Influence" map;
 * BlendWithMask and the optional ProcessSatMapPost then finish the result. UpdateUI toggles
 * parameter visibility from Mode, Style and Mask and makes sure a palette is assigned.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing._1D.Spline;
using DalsaTec.Gaea.Engine.SyclFunctions;
using DalsaTec.Gaea.Nodes.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Newtonsoft.Json;

namespace DalsaTec.Gaea.Nodes.Nodes.V3
{
    [Name("Colorize")]
    [Family("Color")]
    [Classification(Classification.Color)]
    [Toolbox(NodeCategory.Color)]
    [ShortCode("c1")]
    public class Colorize : Node, IParameterLayoutProvider
    {
        /// <summary>
        /// Starts in SatMap mode, so Build refreshes the SatMaps library and assigns a palette
        /// before producing color.
        /// </summary>
        private ColorMode _mode = ColorMode.SatMap;

        private Color _swatch = new Color(0.5f);

        private Color _start = new Color(0.3f, 0.3f, 0.3f);
        private Color _end = new Color(1f, 1f, 1f);
        /// <summary>
        /// Default gradient holds two stops, one filled with 0 and one with 1; Build returns
        /// without committing when this list is null in Gradient mode.
        /// </summary>
        private List<Float4> _gradientData = new List<Float4>
        {
            new Float4(0f),
            new Float4(1f),
        };
        /// <summary>
        /// Stored and exposed through LibraryItem only; nothing in this class reads it.
        /// </summary>
        private int _libraryItem = -1;
        /// <summary>
        /// Guid.Empty marks "no palette chosen"; AssignRandomCLUT swaps it for a random SatMaps Id.
        /// ProcessSatMap falls back to the library's first gradient when this Id is not found.
        /// </summary>
        private Guid _clut = Guid.Empty;

        /// <summary>
        /// Fractions of the palette length to sample; with 256 colors and Range (0.25, 0.75),
        /// ProcessSatMap uses entries 64 to 191.
        /// </summary>
        private Float2 _range = new Float2(0f, 1f);
        private float _bias = 0;
        private bool _reverse = false;

        private int _seed = Global.GetRandomSeed();

        private ABC _textureSource = ABC.A;

        private ColorApplicationMode _style = ColorApplicationMode.Default;
        private float _scale = 0.5f;
        private float _offset = 0.5f;
        private float _chaos = 0.5f;
        private bool _extra = false;

        private MaskMode _mask = MaskMode.Quick;
        private float _influence = 1;
        /// <summary>
        /// Used only by the Quick mask blend (HasQuickBlend); the Custom and None paths read
        /// Influence instead.
        /// </summary>
        private float _influence2 = 1; // hidden
        private BlendMode _blend;
        private string _maskModification;

        /// <summary>
        /// HasQuickMask compares the quick-mask settings below against these exact starting values.
        /// Changing an initializer here without changing HasQuickMask alters when the quick mask
        /// switches on.
        /// </summary>
        private Float2 _heightRange = new Float2(0f, 1f);
        private float _heightFalloff = 0.15f;

        private Float2 _slopeRange = new Float2(0f, 30f);
        private float _slopeFalloff = 15f;

        private float _warpSize = 0.5f;
        private float _warpStrength = 0;

        private ProcessInput _enhance = ProcessInput.Autolevel;

        /// <summary>
        /// Hermite curves mapping a palette position (Float4.W) to one color channel; ProcessSatMap
        /// rebuilds them on each build and samples them per pixel.
        /// </summary>
        private readonly Polyline1DIrregular lineR;
        private readonly Polyline1DIrregular lineG;
        private readonly Polyline1DIrregular lineB;

        private bool _colorByID = false;

        private bool _capture = false;

        /// <summary>
        /// Palette samples from the most recent SatMap build, with W holding each sample's 0..1
        /// position. JsonIgnore keeps this per-build data out of saved files.
        /// </summary>
        private List<Float4> _data;

        /// <summary>
        /// Three Hermite curves handed to Migrated.CluterProcess along with GradientData in
        /// ProcessCLUT.
        /// </summary>
        private readonly List<Polyline1DIrregular> gradient;

        public Colorize()
        {
            // Each channel curve uses Hermite interpolation, so colors between palette samples
            // follow a smooth curve rather than straight segments.
            this.lineR = new Polyline1DIrregular(PolylineInterpolationMethod.Hermite);
            this.lineG = new Polyline1DIrregular(PolylineInterpolationMethod.Hermite);
            this.lineB = new Polyline1DIrregular(PolylineInterpolationMethod.Hermite);
            this.gradient = new List<Polyline1DIrregular>(3)
            {
                new Polyline1DIrregular(PolylineInterpolationMethod.Hermite),
                new Polyline1DIrregular(PolylineInterpolationMethod.Hermite),
                new Polyline1DIrregular(PolylineInterpolationMethod.Hermite)
            };
            this.Name = "Unable to decode this section.";

            this.In.DisplayName = "Unable to decode this section.";

            this.Ports.Add(new Port("Unable to decode this section.", PortType.Heightfield)
            {
                DisplayName = "Unable to decode this section.",
                RenderIntent = RenderIntent.Mask,
            });
            this.Ports.Add(new Port("CLUT", PortType.Heightfield)
            {
                DisplayName = "Unable to decode this section.",
                RenderIntent = RenderIntent.Default,
            });
            this.Ports.Add(new Port("Unable to decode this section.", PortType.Heightfield)
            {
                RenderIntent = RenderIntent.Default,
            });
            this.Ports.Add(new Port("Capture", PortType.Data)
            {
                RenderIntent = RenderIntent.Color,
            });
        }

        /// <summary>
        /// Main switch for the node: UpdateUI, Build, ProcessCLUT and ProcessSatMap all branch on
        /// it.
        /// </summary>
        [Group("Color Production", GroupType.Default, false)]
        [IsPrime]
        [Parameter(Parameters.MultiSwitch)]
        public ColorMode Mode
        {
            get => this._mode;
            set => this._mode = value;
        }

        [Parameter]
        public Color Swatch
        {
            get => this._swatch;
            set => this._swatch = value;
        }

        [Parameter]
        public Color Start
        {
            get => this._start;
            set => this._start = value;
        }

        [Parameter]
        public Color End
        {
            get => this._end;
            set => this._end = value;
        }

        [Parameter(Parameters.Gradient)]
        public List<Float4> GradientData
        {
            get => this._gradientData;
            set => this._gradientData = value;
        }

        public int LibraryItem
        {
            get => this._libraryItem;
            set => this._libraryItem = value;
        }

        [Parameter(Parameters.Custom)]
        [CustomEditor("DalsaTec.Gaea.Controls.SatMapListBox")]
        public Guid CLUT
        {
            get => this._clut;
            set => this._clut = value;
        }

        [Parameter(Parameters.Range, 0.0f, 1f, 0.0f, 1f)]
        public Float2 Range
        {
            get => this._range;
            set => this._range = value;
        }

        /// <summary>
        /// Ranges from -1 to 1. ProcessSatMap applies it through MapLevels only when it is nonzero;
        /// the Tint and Gradient paths pass it to their process calls.
        /// </summary>
        [Parameter(0.0f, -1f, 1f)]
        public float Bias
        {
            get => this._bias;
            set => this._bias = value;
        }

        [Parameter(false, 0.0f, 1f)]
        public bool Reverse
        {
            get => this._reverse;
            set => this._reverse = value;
        }

        [Parameter(Parameters.Seed)]
        public int Seed
        {
            get => this._seed;
            set => this._seed = value;
        }

        /// <summary>
        /// Read only when nothing usable arrives on Ins[1]; GenerateTexture then builds the driver
        /// texture according to this choice.
        /// </summary>
        [Parameter(Parameters.Switch, ABC.A, 0.0f, 1f)]
        public ABC TextureSource
        {
            get => this._textureSource;
            set => this._textureSource = value;
        }

        /// <summary>
        /// Build and the process methods compare Style with &gt; against other members, so the
        /// order of ColorApplicationMode members decides which steps run.
        /// </summary>
        [Parameter(Parameters.MultiSwitch, ColorApplicationMode.Default, 0.0f, 1f)]
        public ColorApplicationMode Style
        {
            get => this._style;
            set => this._style = value;
        }

        [Parameter(0.5f, 0.0f, 1f)]
        public float Scale
        {
            get => this._scale;
            set => this._scale = value;
        }

        [Parameter(0.5f, 0.0f, 1f)]
        public float Offset
        {
            get => this._offset;
            set => this._offset = value;
        }

        [Parameter(0.5f, 0.0f, 1f)]
        public float Chaos
        {
            get => this._chaos;
            set => this._chaos = value;
        }

        [Parameter(false, 0.0f, 1f)]
        public bool Extra
        {
            get => this._extra;
            set => this._extra = value;
        }

        [Group("Blend with Previous", GroupType.Default, false)]
        [Parameter(Parameters.Switch, MaskMode.Quick, 0.0f, 1f)]
        public MaskMode Mask
        {
            get => this._mask;
            set => this._mask = value;
        }

        [Parameter(1f, 0.0f, 1f)]
        public float Influence
        {
            get => this._influence;
            set => this._influence = value;
        }

        /// <summary>
        /// Hidden, but presented under the name "Influence"; it sets the strength of the quick-mask
        /// blend.
        /// </summary>
        [Parameter(1f, 0.0f, 1f)]
        [Name("Influence")]
        [Hidden]
        public float Influence2
        {
            get => this._influence2;
            set => this._influence2 = value;
        }

        [Parameter(Parameters.Dropdown, BlendMode.Blend, 0.0f, 1f)]
        public BlendMode Blend
        {
            get => this._blend;
            set => this._blend = value;
        }

        [Parameter(Parameters.Custom)]
        [CustomEditor("DalsaTec.Gaea.Controls.QuickMaskControl")]
        public string MaskModification
        {
            get => this._maskModification;
            set => this._maskModification = value;
        }

        [Hidden]
        [Parameter(0.45f, 0.65f, 0.0f, 1f)]
        [Name("Height")]
        public Float2 HeightRange
        {
            get => this._heightRange;
            set => this._heightRange = value;
        }

        [Hidden]
        [Parameter(0.15f, 0.0001f, 1f)]
        [Name("Falloff")]
        public float HeightFalloff
        {
            get => this._heightFalloff;
            set => this._heightFalloff = value;
        }

        [Hidden]
        [Parameter(0.0f, 30f, 0.0f, 90f)]
        [Name("Slope")]
        public Float2 SlopeRange
        {
            get => this._slopeRange;
            set => this._slopeRange = value;
        }

        [Hidden]
        [Parameter(15f, 0.0001f, 90f)]
        [Name("Falloff")]
        public float SlopeFalloff
        {
            get => this._slopeFalloff;
            set => this._slopeFalloff = value;
        }

        [Hidden]
        [Parameter(0.5f, 0.0f, 1f)]
        [Name("Warp")]
        public float WarpSize
        {
            get => this._warpSize;
            set => this._warpSize = value;
        }

        [Hidden]
        [Parameter(0.0f, 0.0f, 1f)]
        [Name("Strength")]
        public float WarpStrength
        {
            get => this._warpStrength;
            set => this._warpStrength = value;
        }

        [Group("Post Process", GroupType.Default, true)]
        [Parameter(Parameters.Switch, ProcessInput.Autolevel, 0.0f, 1f)]
        public ProcessInput Enhance
        {
            get => this._enhance;
            set => this._enhance = value;
        }

        [Parameter(false, 0.0f, 1f)]
        public bool ColorByID
        {
            get => this._colorByID;
            set => this._colorByID = value;
        }

        /// <summary>
        /// Shown as a button that links to "help-diagnostics".
        /// </summary>
        [Parameter(Parameters.Button, "help-diagnostics")]
        [Name("Capture Gradient")]
        public bool Capture
        {
            get => this._capture;
            set => this._capture = value;
        }

        [JsonIgnore]
        public List<Float4> Data
        {
            get => this._data;
            set => this._data = value;
        }

        /// <summary>
        /// Docks two preview images on the right and left, and places Influence, Scale and Offset
        /// in one uniform row of three.
        /// </summary>
        public ParameterLayout GetParameterLayout()
        {
            ParameterLayout layout = new ParameterLayout();
            layout.Dock(("images/brief/flat.png", Dock.Right), ("images/brief/aerial.png", Dock.Left));
            layout.Uniform(3, "Influence", "Scale", "Offset");
            return layout;
        }

        /// <summary>
        /// VisibilityTable is keyed by parameter name. Chaos, Offset and Extra appear only for
        /// Gradient or SatMap modes with a non-default Style, which are the only cases where those
        /// values feed the texture and flow steps.
        /// </summary>
        internal override void UpdateUI()
        {
            bool isSwatch = this.Mode == ColorMode.Swatch;
            bool isTint = this.Mode == ColorMode.Tint;
            bool isGradient = this.Mode == ColorMode.Gradient;
            bool isSatMap = this.Mode == ColorMode.SatMap;
            this.VisibilityTable["Brush"] = isSwatch;
            this.VisibilityTable["Char"] = isTint;
            this.VisibilityTable["Start"] = isTint;
            this.VisibilityTable["End"] = isTint;
            this.VisibilityTable["Reverse"] = !isSwatch;
            this.VisibilityTable["CLUT"] = isSatMap;
            this.VisibilityTable["Library"] = isSatMap;
            this.VisibilityTable["GradientData"] = isGradient;
            this.VisibilityTable["Scale"] = isGradient | isSatMap;
            this.VisibilityTable["Chaos"] = (isGradient | isSatMap) && this.Style != ColorApplicationMode.Default;
            this.VisibilityTable["Offset"] = (isGradient | isSatMap) && this.Style != ColorApplicationMode.Default;
            this.VisibilityTable["Extra"] = (isGradient | isSatMap) && this.Style != ColorApplicationMode.Default;
            // Influence drives the Custom and None blends, so it is hidden in Quick mode; Blend
            // and the quick-mask editor are shown only in Quick mode.
            bool isQuick = this.Mask == MaskMode.Quick;
            this.VisibilityTable["Influence"] = !isQuick;
            this.VisibilityTable["MaskModification"] = isQuick;
            this.VisibilityTable["Blend"] = isQuick;
            // Assigning here gives a newly created node a palette before its first build.
            this.AssignRandomCLUT();
            // Bitwise AND keeps only the input-type flags that are also in PortType.ColorInputs.
            this.In.Type &= PortType.ColorInputs;
        }

        /// <summary>
        /// Replaces only an empty Id, so a palette the user picked is never overwritten.
        /// </summary>
        private void AssignRandomCLUT()
        {
            if (this.CLUT == Guid.Empty)
                this.CLUT = SatMaps.Instance.GetRandom().Id;
        }

        /// <summary>
        /// True only in Quick mode when at least one quick setting differs from its starting value.
        /// An untouched quick mask therefore applies no masking, and BlendWithMask returns the new
        /// color unchanged. The comparisons are exact, so a HeightFalloff of 0.1501 counts as
        /// changed.
        /// </summary>
        private bool HasQuickMask => this.Mask == MaskMode.Quick && (this.HeightFalloff != 0.15f || this.SlopeFalloff != 15f || this.WarpSize != 0.5f || this.WarpStrength != 0f || this.HeightRange != new Float2(0f, 1f) || this.SlopeRange != new Float2(0f, 30f));

        /// <summary>
        /// Blend != 0 checks for any blend mode other than the enum's zero member; together with an
        /// Influence below 1 this decides whether Mixer.Mix runs.
        /// </summary>
        private bool HasBlend => this.Blend != 0 || this.Influence != 1f;

        /// <summary>
        /// Same test as HasBlend, but uses the hidden Influence2 that the Quick path applies.
        /// </summary>
        private bool HasQuickBlend => this.Blend != 0 || this.Influence2 != 1f;

        internal override void Build()
        {
            // Marks the output as color before any early return.
            this.RenderAsColor(true);
            Map inMap = this.In.GetInMap();
            // With no incoming color map there is nothing to blend onto, so the node commits
            // nothing.
            if (inMap == null)
                return;
            bool byId = this.ColorByID;
            bool isSwatch = this.Mode == ColorMode.Swatch;
            // A grayscale driver is needed only when color varies with value; ID color and swatch
            // fill a single flat color.
            bool requireDistortMap = !byId && !isSwatch;
            bool hasSaturation = this.Mode == ColorMode.Gradient || this.Mode == ColorMode.SatMap;
            // needsHeight depends on the enum order of ColorApplicationMode: any style after Default
            // needs a height map, and styles after ColorTransport also run a second flow pass once
            // blending is done.
            bool needsHeight = hasSaturation && this.Style > ColorApplicationMode.Default;
            bool needsPostFlow = hasSaturation && this.Style > ColorApplicationMode.ColorTransport;
            // A height map is needed for an active quick mask, for texturing styles (not in ID
            // mode), or for the post-blend flow pass.
            bool isEffecting = this.HasQuickMask || (!byId && needsHeight) || needsPostFlow;
            if (!byId && this.Mode == ColorMode.Gradient && this.GradientData == null)
                return;
            // 0 means no ID color yet. Random.Shared.Next(1, n + 1) returns 1..n, so CustomColor -
            // 1 later indexes MarkColors inside its bounds.
            if (byId && this.CustomColor == 0)
                this.CustomColor = Random.Shared.Next(1, MarkColors.randoms.Length + 1);
            if (!byId && this.Mode == ColorMode.SatMap)
            {
                // Wait blocks the build until the library refresh finishes, so AssignRandomCLUT
                // can choose from the loaded palettes.
                SatMaps.RefreshAsync(false).Wait();
                this.AssignRandomCLUT();
            }
            Map bitmap = null;
            Map mask = null;
            Map height = null;
            if (isEffecting)
            {
                // Copied so that in-place changes made later (Selectors.Height takes the map by
                // ref) do not change the upstream map. When Ins[2] is empty, the node returned by
                // GetSrcNodeRecursive(2, 1) is asked for its Ins[2] instead.
                height = this.Ins[2]?.GetInMap()?.Copy();
                if (height == null && this.In?.Connection?.TargetNode() != null)
                {
                    Node node = this.GetSrcNodeRecursive(2, 1);
                    height = node?.Ins[2]?.GetInMap()?.Copy();
                }
            }
            if (requireDistortMap)
                bitmap = this.GenerateTexture(this.Ins[1]?.GetInMap()?.ToGray(GrayscaleConversion.Luminance));
            if (isEffecting)
            {
                // FindHeightMap is the last resort; a missing height at this point is reported as
                // the "Previous Value" input not being connected.
                if (height == null)
                    height = this.FindHeightMap()?.Copy();
                if (height == null)
                    throw ExHelper.RequiredNotConnected("Previous Value");
            }
            if (requireDistortMap)
            {
                // Autolevel stretches the driver's levels; HeavyAutolevel equalizes it with 77
                // instead. Any other Enhance value leaves the driver as it is.
                switch (this.Enhance)
                {
                    case ProcessInput.Autolevel:
                        bitmap = bitmap.AutoLevel();
                        break;
                    case ProcessInput.HeavyAutolevel:
                        bitmap = bitmap.Equalize(77);
                        break;
                }
            }
            // Must run before color production, because ProcessCLUT and ProcessSatMap pass the
            // mask to ColorTransport when Extra is set. It also returns the height map, which
            // Selectors.Height may have changed.
            height = this.ProcessMask(height, ref mask);
            Map result;
            if (byId || isSwatch)
            {
                // ID mode indexes the MarkColors table with CustomColor - 1; swatch mode uses the
                // user's color.
                Color color = byId ? MarkColors.Random(this.CustomColor - 1) : this.Swatch;
                // Three-channel map at the build resolution, filled entirely with the chosen RGB.
                result = new Map(this.context.Resolution, 3);
                result.Clear(new float[] { color.R, color.G, color.B });
            }
            else
            {
                switch (this.Mode)
                {
                    case ColorMode.Tint:
                        result = Migrated.TintProcess(bitmap, this.Start, this.End, this.Reverse, this.Bias, 0.0f, 0.0f, 0.0f);
                        break;
                    case ColorMode.Gradient:
                        result = this.ProcessCLUT(height, bitmap, mask);
                        break;
                    case ColorMode.SatMap:
                        result = this.ProcessSatMap(height, bitmap, mask);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("Not implemented");
                }
            }
            // The blend happens before the post-flow pass, so the flow carries the blended colors
            // rather than only the new ones.
            result = this.BlendWithMask(inMap, result, mask);
            if (needsPostFlow)
                result = this.ProcessSatMapPost(height, result, mask);
            this.Commit(result, true, true);
        }

        /// <summary>
        /// Runs one more ColorTransport pass over the blended result when the Style comes after
        /// ColorTransport, and otherwise returns the result unchanged. Seed + 3 keeps its noise
        /// apart from the +6, +8 and +9 seeds used by the other passes. The mask reaches the
        /// simulation only for the SatMap style with Extra on.
        /// </summary>
        private Map ProcessSatMapPost(Map height, Map result, Map mask)
        {
            bool hasSaturation = this.Mode == ColorMode.Gradient || this.Mode == ColorMode.SatMap;
            Map outMap = null;
            if (hasSaturation && this.Style > ColorApplicationMode.ColorTransport)
            {
                ColorTransport.Parameters @params = new ColorTransport.Parameters()
                {
                    Resolution = this.context.Resolution,
                    TransportDistance = 0.5f,
                    SedimentDensity = 1f,
                    Blend = 1f,
                    FlowVolume = 0.0f,
                    ColorHold = 1f,
                    LaminarFlow = false,
                    Seed = this.Seed + 3
                };
                (Map, Map, Map, Map) inMaps = (height, result, this.Style == ColorApplicationMode.SatMap && this.Extra ? mask : null, null);
                ColorTransport.Simulation(@params, ref inMaps, ref outMap);
                // The flow output is copied before it is returned.
                result = outMap.Copy();
            }
            return result;
        }

        /// <summary>
        /// A supplied driver is returned as is. Otherwise the luminance of the source node's first
        /// input is used: TextureSource A keeps it, B passes it through TextureBase, and C adds a
        /// 0.3-weighted GraphicEQ profile to a coarser TextureBase and equalizes the sum.
        /// </summary>
        private Map GenerateTexture(Map map)
        {
            if (map == null)
            {
                map = this.GetSrcNodeRecursive(0, 1)?.Ins[0]?.GetInMap()?.ToGray(GrayscaleConversion.Luminance);
                switch (this.TextureSource)
                {
                    case ABC.B:
                        map = Texturize.TextureBase(map, 0.75f, 0.15f, 0.2f, 0.35f, 0.3f, this.Seed, null).AutoLevel();
                        break;
                    case ABC.C:
                        Map mapA = Texturize.TextureBase(map, 3f, 0.15f, 0.1f, 0.35f, 0.3f, this.Seed, null).AutoLevel();
                        Map profile = Profiles.GraphicEQ(map, 0.0f, 1f, 1f, 1f, 1f, 1f, 1f).AutoLevel() * 0.3f;
                        Map mapB = mapA + profile;
                        mapB.Equalize();
                        map = mapB;
                        break;
                }
            }
            return map;
        }

        /// <summary>
        /// Quick mode blends through the mask only when the quick mask is active, first mixing with
        /// Influence2 if a blend is set. Custom mode always blends through the supplied mask. None
        /// mode mixes with no mask and only when HasBlend. Every other case returns the new color
        /// unchanged.
        /// </summary>
        private Map BlendWithMask(Map previous, Map result, Map mask)
        {
            switch (this.Mask)
            {
                case MaskMode.Quick:
                    if (!this.HasQuickMask)
                        break;
                    Map source = this.HasQuickBlend ? Mixer.Mix(this.Blend, this.Influence2, previous, result) : result.Copy();
                    return Blends.Blend(previous, source, mask);
                case MaskMode.Custom:
                    Map source1 = this.HasBlend ? Mixer.Mix(this.Blend, this.Influence, previous, result) : result.Copy();
                    return Blends.Blend(previous, source1, mask);
                case MaskMode.None:
                    if (this.HasBlend)
                        return Mixer.Mix(this.Blend, this.Influence, previous, result);
                    break;
            }
            return result;
        }

        /// <summary>
        /// Builds the mask for the chosen Mask mode and publishes it on the "Influence" output in
        /// every case. An active Quick mask multiplies a height band by a slope band, can warp the
        /// product, and combines it with Ins[3] when that input is connected. An inactive Quick
        /// mask publishes a full map. Custom requires Ins[3]. None publishes a uniform map at
        /// Influence strength when blending, and an empty map otherwise.
        /// </summary>
        private Map ProcessMask(Map height, ref Map mask)
        {
            switch (this.Mask)
            {
                case MaskMode.Quick:
                    if (this.HasQuickMask)
                    {
                        if (height == null)
                            throw ExHelper.RequiredNotConnected("Height");
                        mask = Selectors.Height(ref height, this.HeightRange.X, this.HeightRange.Y, this.HeightFalloff) * Selectors.Slope(height, this.SlopeRange.X, this.SlopeRange.Y, this.SlopeFalloff);
                        // The fractal warp runs only for a positive strength and uses the node
                        // seed, so the same Seed always gives the same warp.
                        if (this.WarpStrength > 0.0f)
                            mask = Warps.FractalWarp(mask, this.WarpSize, this.WarpStrength, true, 0.0f, WarpNoiseType.Original, 0.5f, 13, 0.5f, false, 1, IterativeWarpMode.Blur, EdgeBehaviour.DoNotChange, this.Seed, null, 0.0f, 5f, 3f);
                        Map inMap = this.Ins[3]?.GetInMap()?.Copy();
                        if (inMap != null)
                            mask = Mixer.Mask(mask, inMap);
                        // Committed as a copy, because the mask itself is still used later in the
                        // build.
                        this.Commit("Influence", mask.Copy());
                        break;
                    }
                    this.Commit("Influence", MapUtils.Filled(true));
                    break;
                case MaskMode.Custom:
                    mask = this.Ins[3]?.GetInMap()?.Copy();
                    if (mask == null)
                        throw ExHelper.RequiredNotConnected("Influence");
                    this.Commit("Influence", mask.Copy());
                    break;
                case MaskMode.None:
                    if (this.HasBlend)
                    {
                        mask = MapUtils.Filled(true) * this.Influence;
                        this.Commit("Influence", mask.Copy());
                        break;
                    }
                    this.Commit("Influence", MapUtils.Empty(true));
                    break;
            }
            return height;
        }

        /// <summary>
        /// Build calls this only outside ID mode. A height map is therefore always present here
        /// when Style is not Default, because needsHeight makes isEffecting true. With Chaos 0.5,
        /// Warp is 0.15 + 0.5 × 16 = 8.15 and Correlation is 0.5. The 3D texture is added to the
        /// driver at weight 0.4 and normalized before the gradient lookup.
        /// </summary>
        private Map ProcessCLUT(Map height, Map map, Map mask)
        {
            if (this.Style != ColorApplicationMode.Default)
            {
                Texture3D.Parameters @params = new Texture3D.Parameters()
                {
                    Size = this.Scale.Remap(0.03125f, 1f),
                    LayerCount = 41,
                    Deformation = this.Chaos,
                    Correlation = 1f - this.Chaos,
                    Dispersion = this.Chaos,
                    Warp = 0.15f + this.Chaos * 16f,
                    OffsetZ = this.Offset.Remap(0.25f, 0.75f),
                    Seed = this.Seed + 6,
                    DisplayMode = Texture3D.DisplayMode.Default,
                };
                Map texture = null;
                Texture3D.Generate(@params, ref height, ref texture);
                map = Mixer.AddWeighted(map, texture, 0.4f).Normalize();
            }
            // The gradient stops and the three curves turn the driver values into RGB; Reverse and
            // Bias are passed through to this call.
            Map colored = Migrated.CluterProcess(map, this.GradientData, this.gradient, false, this.Reverse, this.Bias, 0.0f, 0.0f, 0.0f);
            if (this.Style > ColorApplicationMode.Default)
            {
                Map noisyHeight = height.Copy();
                // Sets the density of the random noise dots: dot count equals pixel area divided
                // by this value. At 1024×1024 (1,048,576 pixels), a value of 13 gives about 80,659
                // dots.
                int pixelsPerDot;
                switch (this.Style)
                {
                    case ColorApplicationMode.Texturize:
                        pixelsPerDot = 13;
                        break;
                    case ColorApplicationMode.ColorTransport:
                        pixelsPerDot = 9;
                        break;
                    case ColorApplicationMode.SatMap:
                        pixelsPerDot = 5;
                        break;
                    default:
                        pixelsPerDot = 13;
                        break;
                }
                if (this.Style == ColorApplicationMode.ColorTransport)
                    noisyHeight = noisyHeight.Normalize().MapLevels(0.1f);
                noisyHeight = noisyHeight + RandomNoises.Fixed(this.context.Resolution, this.context.Resolution.Area / pixelsPerDot, true, 0.0f, 0.375f, this.Seed);
                ColorTransport.Parameters @params = new ColorTransport.Parameters()
                {
                    Resolution = this.context.Resolution,
                    TransportDistance = this.Style == ColorApplicationMode.SatMap ? 0.3f : 1f,
                    SedimentDensity = this.Style == ColorApplicationMode.SatMap ? 0.4f : 1f,
                    Blend = 1f,
                    FlowVolume = this.Style == ColorApplicationMode.SatMap ? 0.15f : 0.0f,
                    ColorHold = 1f,
                    LaminarFlow = false,
                    Seed = this.Seed + 8
                };
                (Map, Map, Map, Map) inMaps = (noisyHeight, colored, this.Style == ColorApplicationMode.SatMap && this.Extra ? mask : null, null);
                Map outMap = null;
                ColorTransport.Simulation(@params, ref inMaps, ref outMap);
                colored = outMap.Copy();
                // The noisy height is a private copy, so it is released once the simulation is
                // done.
                noisyHeight.Dispose();
            }
            return colored;
        }

        /// <summary>
        /// Samples the chosen palette into Data and rebuilds the channel curves from it. The driver
        /// then gets texture, a height profile and bias, is colored per pixel through the curves,
        /// and for non-default styles runs one or two ColorTransport passes.
        /// </summary>
        private Map ProcessSatMap(Map height, Map map, Map mask)
        {
            // Unlike ProcessCLUT, this method checks for a missing height itself before the
            // texture and flow steps use it.
            if (this.Style != ColorApplicationMode.Default && height == null)
                throw ExHelper.RequiredNotConnected("Height");
            Byte3[] palette = SatMaps.Instance.Get(this.CLUT) != null ? SatMaps.Instance.GetColors(this.CLUT).ToArray() : SatMaps.Instance.Gradients.First().Colors.ToByte3();
            int length = palette.Length;
            // With 256 colors and Range (0.1, 0.9): start = (int)25.6 = 25 and count = 230 - 25 =
            // 205. A count of zero or less leaves Data empty, and Math.Max keeps the list capacity
            // from going negative.
            int start = (int)(length * this.Range.X);
            int count = (int)(length * this.Range.Y) - start;
            this.Data = new List<Float4>(Math.Max(0, count));
            for (int index = 0; index < count; ++index)
            {
                // Reverse reads the same slice from the opposite end; with length 256 and start
                // 25, index 0 takes palette entry 230.
                int paletteIndex = this.Reverse ? length - 1 - (index + start) : index + start;
                Byte3 color = palette[paletteIndex];
                // W is index / count, so positions run from 0 up to (count - 1) / count, and the
                // last sample sits below 1.
                this.Data.Add(new Float4(color.R / 255f, color.G / 255f, color.B / 255f, (float)index / (float)count));
            }
            // The curves are keyed by W and read one channel each, so all three share the same
            // positions.
            this.lineR.RebuildFromUnsortedData<Float4>(this.Data, item => item.W, item => item.X);
            this.lineG.RebuildFromUnsortedData<Float4>(this.Data, item => item.W, item => item.Y);
            this.lineB.RebuildFromUnsortedData<Float4>(this.Data, item => item.W, item => item.Z);
            if (this.Style != ColorApplicationMode.Default)
            {
                Texture3D.Parameters @params = new Texture3D.Parameters()
                {
                    Size = this.Scale.Remap(0.03125f, 0.09375f),
                    LayerCount = 41,
                    Deformation = this.Chaos,
                    Correlation = 1f - this.Chaos,
                    Dispersion = this.Chaos,
                    Warp = 0.15f + this.Chaos * 16f,
                    OffsetZ = this.Offset.Remap(0.25f, 0.75f),
                    Seed = this.Seed + 6,
                    DisplayMode = Texture3D.DisplayMode.Default,
                };
                Map texture = null;
                Texture3D.Generate(@params, ref height, ref texture);
                map = Mixer.AddWeighted(map, texture, 0.4f).Normalize();
            }
            // Styles after Texturize add a GraphicEQ profile of the height map to the driver, then
            // re-level the sum.
            if (this.Style > ColorApplicationMode.Texturize)
            {
                Map profile = Profiles.GraphicEQ(height, 0.0f, 1f, 1f, 1f, 1f, 1f, 1f).AutoLevel().MapLevels(0.7f);
                map = Mixer.Add(map, profile).AutoLevel();
            }
            if (this.Bias != 0.0f)
                map = map.MapLevels(this.Bias);
            // Each output channel is produced by running every driver value through that channel's
            // curve.
            Map colored = new Map(new Map[]
            {
                Map.Generate(map, h => this.lineR.Interpolate(h)),
                Map.Generate(map, h => this.lineG.Interpolate(h)),
                Map.Generate(map, h => this.lineB.Interpolate(h))
            });
            if (this.Style != ColorApplicationMode.Default)
            {
                Map noisyHeight = height.Copy();
                int pixelsPerDot;
                switch (this.Style)
                {
                    case ColorApplicationMode.Texturize:
                        pixelsPerDot = 9;
                        break;
                    case ColorApplicationMode.ColorTransport:
                        pixelsPerDot = 5;
                        break;
                    case ColorApplicationMode.SatMap:
                        pixelsPerDot = 5;
                        break;
                    default:
                        pixelsPerDot = 13;
                        break;
                }
                if (this.Style == ColorApplicationMode.ColorTransport)
                    noisyHeight = noisyHeight.Normalize().MapLevels(0.1f);
                noisyHeight = noisyHeight + RandomNoises.Fixed(this.context.Resolution, this.context.Resolution.Area / pixelsPerDot, true, 0.0f, 0.375f, this.Seed);
                ColorTransport.Parameters params1 = new ColorTransport.Parameters()
                {
                    Resolution = this.context.Resolution,
                    TransportDistance = this.Style == ColorApplicationMode.SatMap ? 0.3f : 1f,
                    SedimentDensity = this.Style == ColorApplicationMode.SatMap ? 0.4f : 1f,
                    Blend = 1f,
                    FlowVolume = this.Style == ColorApplicationMode.SatMap ? 0.15f : 0.0f,
                    ColorHold = 1f,
                    LaminarFlow = this.Style == ColorApplicationMode.ColorTransport,
                    Seed = this.Seed + 8
                };
                (Map, Map, Map, Map) inMapArray1 = (noisyHeight, colored, this.Style > ColorApplicationMode.Texturize && this.Extra ? mask : null, null);
                Map transported = null;
                ColorTransport.Simulation(params1, ref inMapArray1, ref transported);
                // The Texturize style refines the first pass with a second, half-strength flow
                // over a fresh height copy, seeded with Seed + 9. That second pass takes the mask
                // whenever Extra is on.
                if (this.Style == ColorApplicationMode.Texturize)
                {
                    ColorTransport.Parameters params2 = new ColorTransport.Parameters()
                    {
                        Resolution = this.context.Resolution,
                        TransportDistance = 0.35f,
                        SedimentDensity = 0.5f,
                        Blend = 0.5f,
                        FlowVolume = 0.0f,
                        ColorHold = 0.5f,
                        LaminarFlow = false,
                        Seed = this.Seed + 9
                    };
                    (Map, Map, Map, Map) inMapArray2 = (height.Copy(), transported, this.Extra ? mask : null, null);
                    Map refined = null;
                    ColorTransport.Simulation(params2, ref inMapArray2, ref refined);
                    colored = refined.Copy();
                }
                else
                {
                    colored = transported.Copy();
                }
                // The noisy height is released after the flow passes; the transported colors were
                // already copied out.
                noisyHeight.Dispose();
            }
            return colored;
        }
    }
}
