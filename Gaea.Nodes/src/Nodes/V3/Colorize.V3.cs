/*
 * Colors a heightfield and composites the result over the incoming color. Build leaves without
 * committing if nothing is connected to In. Otherwise it works out whether it needs a height map
 * and a grayscale texture, then asks ProcessMask for a mask, which also commits a preview to
 * "Image2". It produces the color with a flat fill, a tint, ProcessCLUT or ProcessSatMap, blends
 * that over the incoming color in BlendWithMask, and can run one more color-transport pass.
 * ProcessSatMap rebuilds the shared lineR/G/B splines and Data on every call, and it keeps the
 * noise field cached between builds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing._1D.Spline;
using DalsaTec.Gaea.Engine.Processing.ColorAnalysis;
using DalsaTec.Gaea.Engine.SyclFunctions;
using DalsaTec.Gaea.Engine.Utilities;
using DalsaTec.Gaea.Nodes.Core;
using Color = DalsaTec.Gaea.Engine.Color;

namespace DalsaTec.Gaea.Nodes.Nodes.V3;

[Name("Colorize")]
[Family("Color")]
[Classification(Classification.Intensity)]
[Toolbox(NodeCategory.ColorManipulation)]
[ShortCode("c1")]
public class Colorize : Node, IParameterLayoutProvider
{
    #region Constructor

    /// <summary>
    /// Adds four outputs after In; Build reads inputs by index through Utils.ConnectionIn, with 1
    /// as the texture source, 2 as height and 3 as the external mask.
    /// </summary>
    public Colorize()
    {
        base.Name = "Colorize";
        base.In.DisplayName = "Color In";
        base.Ports.Add(new(PortBaseNames.Out, PortType.Float1) { RenderIntent = RenderIntent.BiasNeutral, DisplayName = "Base Color Out" });
        base.Ports.Add(new(PortBaseNames.Out, PortType.Float1) { DisplayName = "Result Texture Out", RenderIntent = RenderIntent.Visualized });
        base.Ports.Add(new("Texture", PortType.Float1) { RenderIntent = RenderIntent.Visualized });
        base.Ports.Add(new(PortBaseNames.Out, PortType.Float3) { RenderIntent = RenderIntent.LogScaled });
    }

    #endregion Constructor

    #region Parameters

    /// <summary>
    /// Picks the color path in Build and which fields UpdateUI shows; any value outside the four
    /// handled modes throws in Build.
    /// </summary>
    [Parameter(Parameters.Prime)]
    [Group("Color Production")]
    [IsPrime]
    public ColorMode Mode { get; set; } = ColorMode.IndirectedGradient;

    [Parameter]
    public Color Swatch { get; set; } = new Color(0.5f);

    [Parameter]
    public Color Start { get; set; } = new(0.2f, 0.2f, 0.2f);

    [Parameter]
    public Color End { get; set; } = new(1f, 1f, 1f);

    /// <summary>
    /// Stops for the CustomGradient path, passed to Migrated.CluterProcess; if this is null in that
    /// mode, Build returns before committing anything.
    /// </summary>
    [Parameter(Parameters.Hidden)]
    public List<Float4> GradientData { get; set; } = [
        new(0f),
        new(1f)
    ];

    public int LibraryItem { get; set; } = 26;

    [Parameter(Parameters.Macro)]
    [CustomEditor("DalsaTec.Gaea.Controls.SatMapListBox")]
    public Guid CLUT { get; set; } = Guid.Empty;

    /// <summary>
    /// Fractions of the palette length that slice out the colors ProcessSatMap uses, with X as the
    /// start and Y as the end.
    /// </summary>
    [Parameter(Parameters.Expert, 0f, 1f, 0f, 1f)]
    public Float2 Range { get; set; } = new(0f, 1f);

    /// <summary>
    /// In IndirectedGradient mode a nonzero value applies ReinforcedEdge to the lookup map; the
    /// other gradient paths pass it to their processors.
    /// </summary>
    [Parameter(0f, -1f, 1f)]
    public float Bias { get; set; }

    [Parameter(false, 0f, 1f)]
    public bool Reverse { get; set; }

    /// <summary>
    /// Base seed; the transport passes and the 3D texture add 3, 6, 8 or 9 so each stage gets its
    /// own random stream.
    /// </summary>
    [Parameter(Parameters.Seed)]
    public int Seed { get; set; } = Global.GetRandomSeed();

    [Parameter(Parameters.Logic, ABC.A, 0f, 1f)]
    public ABC TextureSource { get; set; }

    /// <summary>
    /// Declaration order matters: Build and ProcessSatMap compare this with &lt; and &gt;, so
    /// styles after Fixed and after HeightClamped switch on extra stages.
    /// </summary>
    [Parameter(Parameters.Prime, ColorApplicationMode.Default, 0f, 1f)]
    public ColorApplicationMode Style { get; set; }

    [Parameter(0.5f, 0f, 1f)]
    public float Scale { get; set; } = 0.5f;

    [Parameter(0.5f, 0f, 1f)]
    public float Offset { get; set; } = 0.5f;

    [Parameter(0.5f, 0f, 1f)]
    public float Chaos { get; set; } = 0.5f;

    /// <summary>
    /// When set, the mask is passed as the third ColorTransport input for the flowing styles; in
    /// ProcessSatMap the Fixed second pass gets it too.
    /// </summary>
    [Parameter(false, 0f, 1f)]
    public bool Extra { get; set; }

    [Parameter(Parameters.Logic, MaskMode.Quick, 0f, 1f)]
    [Group("Blend with Previous")]
    public MaskMode Mask { get; set; } = MaskMode.Quick;

    /// <summary>
    /// Blend weight for Custom and None masking; Influence2 plays the same role when Mask is Quick.
    /// </summary>
    [Parameter(1f, 0f, 1f)]
    public float Influence { get; set; } = 1f;

    [Parameter(1f, 0f, 1f)]
    [Name("Influence")]
    [Hidden]
    public float Influence2 { get; set; } = 1f;

    [Parameter(Parameters.Compact, BlendMode.Blend, 0f, 1f)]
    public BlendMode Blend { get; set; }

    [Parameter(Parameters.Macro)]
    [CustomEditor("DalsaTec.Gaea.Controls.QuickMaskControl")]
    public string MaskModification { get; set; }

    /// <summary>
    /// Quick-mask settings; HasQuickMask checks them exactly against their property defaults, so
    /// the quick mask turns on only when at least one of them differs.
    /// </summary>
    [Hidden]
    [Parameter(0.45f, 0.65f, 0f, 1f)]
    [Name("Height")]
    public Float2 HeightRange { get; set; } = new(0f, 1f);

    [Hidden]
    [Parameter(0.15f, 0.0001f, 1f)]
    [Name("Falloff")]
    public float HeightFalloff { get; set; } = 0.15f;

    [Hidden]
    [Parameter(0f, 30f, 0f, 90f)]
    [Name("Slope")]
    public Float2 SlopeRange { get; set; } = new(0f, 30f);

    [Hidden]
    [Parameter(15f, 0.0001f, 90f)]
    [Name("Falloff")]
    public float SlopeFalloff { get; set; } = 15f;

    [Hidden]
    [Parameter(0.5f, 0f, 1f)]
    [Name("Warp")]
    public float WarpSize { get; set; } = 0.5f;

    [Hidden]
    [Parameter(0f, 0f, 1f)]
    [Name("Strength")]
    public float WarpStrength { get; set; }

    [Parameter(Parameters.Logic, ProcessInput.Autolevel, 0f, 1f)]
    [Group("Post Process", GroupType.Default, true)]
    public ProcessInput Enhance { get; set; } = ProcessInput.Autolevel;

    [Parameter(false, 0f, 1f)]
    public bool ColorByID { get; set; }

    [Parameter(Parameters.Diagnostics, "help-diagnostics")]
    [Name("Capture Gradient")]
    public bool Capture { get; set; }

    /// <summary>
    /// Linear-RGB palette stops with alpha in W, filled by ProcessSatMap; not serialized.
    /// </summary>
    [JsonIgnore]
    public List<Float4> Data { get; set; }

    #endregion Parameters

    /// <summary>
    /// Docks Mode and GradientData on opposite sides and lays the three mask controls out in one
    /// uniform row.
    /// </summary>
    public ParameterLayout GetParameterLayout()
    {
        var layout = new ParameterLayout();
        layout.Dock(("Mode", Dock.Right), ("GradientData", Dock.Left));
        layout.Uniform(3, "MaskModification", "HeightRange", "HeightFalloff");
        return layout;
    }

    /// <summary>
    /// Recomputes which parameters the editor shows from the current Mode, Style and Mask.
    /// </summary>
    internal override void UpdateUI()
    {
        var usingBasicColor = Mode == ColorMode.BasicColor;
        var usingGradient = Mode == ColorMode.Gradient;
        var usingCustomGradient = Mode == ColorMode.CustomGradient;
        var usingSatMap = Mode == ColorMode.IndirectedGradient;

        VisibilityTable[nameof(Swatch)] = usingBasicColor;
        VisibilityTable[nameof(Start)] = usingGradient;
        VisibilityTable[nameof(End)] = usingGradient;

        VisibilityTable[nameof(GradientData)] = usingCustomGradient;

        VisibilityTable[nameof(Reverse)] = usingBasicColor == false;

        VisibilityTable[nameof(CLUT)] = usingSatMap;
        VisibilityTable[nameof(ColorByID)] = usingSatMap;
        VisibilityTable[nameof(Bias)] = usingSatMap;

        VisibilityTable[nameof(Extra)] = usingCustomGradient || usingSatMap;

        // Scale, Offset and Chaos only feed the 3D texture in the gradient paths, so they stay
        // hidden for other modes and for the Default style.
        var usingStyle = (usingCustomGradient || usingSatMap) && Style != ColorApplicationMode.Default;
        VisibilityTable[nameof(Scale)] = usingStyle;
        VisibilityTable[nameof(Offset)] = usingStyle;
        VisibilityTable[nameof(Chaos)] = usingStyle;

        var usingQuickMask = Mask == MaskMode.Quick;
        VisibilityTable[nameof(MaskModification)] = usingQuickMask;
        VisibilityTable[nameof(HeightRange)] = usingQuickMask;
        VisibilityTable[nameof(In)] = usingQuickMask;

        // Makes sure a palette is chosen before the editor shows it, and removes the Image flag
        // from the In port type.
        AssignRandomCLUT();
        In.Type &= ~PortType.Image;
    }

    /// <summary>
    /// Picks a random library palette only while none is set, so a stored choice is never replaced.
    /// </summary>
    private void AssignRandomCLUT()
    {
        if (CLUT == Guid.Empty)
            CLUT = GaeaGlobal.SatMaps.GetRandom().Id;
    }

    /// <summary>
    /// Exact float comparisons against the defaults: any change to a falloff, range or warp setting
    /// makes the quick mask active.
    /// </summary>
    private bool HasQuickMask => Mask == MaskMode.Quick && (HeightFalloff != 0.15f || SlopeFalloff != 15f || WarpSize != 0.5f || WarpStrength != 0f || HeightRange != new Float2(0f, 1f) || SlopeRange != new Float2(0, 30));
    /// <summary>
    /// Active when the blend mode is not plain Blend or the weight is below full.
    /// </summary>
    private bool HasBlend => Blend != BlendMode.Blend || Influence != 1f;
    private bool HasQuickBlend => Blend != BlendMode.Blend || Influence2 != 1f;

    /// <summary>
    /// Builds the output from the incoming color, the optional texture, height and mask inputs, and
    /// the current parameters.
    /// </summary>
    internal override void Build()
    {
        RenderAsColor(color: true);

        // With no incoming color there is nothing to blend over, so nothing is committed.
        var previous = In.AsMap();
        if (previous is null)
            return;

        var usingCustomColor = ColorByID;
        var usingBasicColor = Mode == ColorMode.BasicColor;

        // Flat-color modes need no texture; gradient modes map texture values to colors.
        var generateTexture = usingCustomColor == false && usingBasicColor == false;
        var usingGradients = Mode is ColorMode.CustomGradient or ColorMode.IndirectedGradient;
        var usingStyle = usingGradients && Style != ColorApplicationMode.Default;
        // needsPost covers styles declared after HeightClamped and means one more transport pass
        // runs on the blended result.
        var needsPost = usingGradients && Style > ColorApplicationMode.HeightClamped;
        // Height comes from input 2 and is needed by the quick mask, by any non-Default style in
        // the gradient paths, and by the post pass.
        var needsHeight = HasQuickMask || (usingCustomColor == false && usingStyle) || needsPost;

        if (usingCustomColor == false && Mode == ColorMode.CustomGradient && GradientData == null)
            return;

        // Zero stands for no stored pick, so a random mark color is drawn and then reused on later
        // builds once it is nonzero.
        if (usingCustomColor && CustomColor == 0)
            CustomColor = Random.Shared.Next(1, MarkColors.randoms.Length + 1);

        if (usingCustomColor == false && Mode == ColorMode.IndirectedGradient)
        {
            // Waits for the palette library to finish loading so the CLUT lookup in ProcessSatMap
            // sees it.
            GaeaGlobal.TransferColorSatMaps(false).Wait();
            AssignRandomCLUT();
        }

        Map texture = null;
        Map height = null;
        Map newMask = null;

        var grandfather = Utils.GetGrandfatherNode(this);

        if (needsHeight)
        {
            // Falls back to a copy of the grandfather connection; only when both are missing does
            // the node fail.
            height = Utils.ConnectionIn(this, 2, grandfather);

            // height has default
            height ??= Protogen.RequiredGrandfatherConnection(this)?.Copy();

            if (height is null)
                throw ExHelper.RequiredNotConnected("height");
        }

        if (generateTexture)
        {
            // The optional texture source is converted to 10-bit grayscale; GenerateTexture uses
            // the grandfather connection if it is null.
            var s = Utils.ConnectionIn(this, 1, grandfather);
            texture = GenerateTexture(s?.ToGrayscale(GrayscaleConversion.Bit10));

            // Enhance values other than Autolevel and Normalize leave the texture as generated.
            switch (Enhance)
            {
                case ProcessInput.Autolevel:
                    texture = texture.Autolevel();
                    break;
                case ProcessInput.Normalize:
                    texture = texture.Normalize(79);
                    break;
            }
        }

        // Always runs, even for flat colors, because it commits the "Image2" mask preview; the
        // mask can be null when no masking applies.
        newMask = ProcessMask(height, ref grandfather);

        Map result;

        if (usingCustomColor || usingBasicColor)
        {
            // Subtracts one from the stored index before calling MarkColors.Random.
            var color = usingCustomColor ? MarkColors.Random(CustomColor - 1) : Swatch;

            // Three-channel map at the context resolution, filled with one color.
            result = new(context.Resolution, 3);
            result.Clear(color.R, color.G, color.B);
        }
        else
        {
            result = Mode switch
            {
                ColorMode.Gradient => Migrated.TintProcess(texture, Start, End, Reverse, Bias, 0f, 0f, 0f),
                ColorMode.CustomGradient => ProcessCLUT(height, texture, newMask),
                ColorMode.IndirectedGradient => ProcessSatMap(height, texture, newMask),
                _ => throw new ArgumentOutOfRangeException(nameof(Mode))
            };
        }

        // Masking and blending happen before the post pass, so the post transport moves the
        // already composited color.
        Map resultBlended = BlendWithMask(previous, result, newMask);

        if (needsPost)
            resultBlended = ProcessSatMapPost(height, resultBlended, newMask);

        Commit(resultBlended, true, true);
    }

    /// <summary>
    /// Runs a transport pass with fixed settings over the blended color, using height as terrain;
    /// for other modes or styles it returns the input untouched, matching Build's needsPost test.
    /// </summary>
    private Map ProcessSatMapPost(Map height, Map result, Map mask)
    {
        if ((Mode != ColorMode.CustomGradient && Mode != ColorMode.IndirectedGradient) || Style <= ColorApplicationMode.HeightClamped)
            return result;

        var simulation = new ColorTransport.Parameters {
            Resolution = context.Resolution,
            TransportDistance = 0.5f,
            SedimentDensity = 1f,
            Blend = 1f,
            FlowVolume = 0.0f,
            ColorHold = 1f,
            LaminarFlow = false,
            Seed = Seed + 3
        };

        // The mask goes in only for FlowWithGlow with Extra set; the fourth input is always null
        // here.
        var inputs = (height, result, Style == ColorApplicationMode.FlowWithGlow && Extra ? mask : null, (Map)null);
        ColorTransport.Simulation(simulation, in inputs, out var transported);
        return transported.Copy();
    }

    /// <summary>
    /// Turns the grayscale source into the texture that picks gradient positions; A passes the
    /// source through unchanged.
    /// </summary>
    private Map GenerateTexture(Map map)
    {
        map ??= Protogen.RequiredGrandfatherConnection(this)?.ToGrayscale(GrayscaleConversion.Bit10);

        switch (TextureSource)
        {
            case ABC.B:
                map = Texturize.TextureBase(map, 2, 100, 2, 50, 1, Seed).Autolevel();
                break;

            // Adds detail noise and a GraphicEQ profile of the source, then normalizes the sum
            // back into range.
            case ABC.C:
                var detail = Texturize.TextureBase(map, 11, 100, 4, 50, 1, Seed).Autolevel();
                var graphicEq = Profiles.GraphicEQ(map).Autolevel() * 1f;
                var newMap = detail + graphicEq;

                newMap.Normalize();

                map = newMap;
                break;
        }

        return map;
    }

    /// <summary>
    /// Composites result over previous according to Mask, using the mask ProcessMask returned.
    /// </summary>
    private Map BlendWithMask(Map previous, Map result, Map mask)
    {
        switch (Mask)
        {
            // Quick with defaults is not handled here and falls to default, so the new color fully
            // replaces the old.
            case MaskMode.Quick when HasQuickMask:
                var blend = HasQuickBlend ? Blender.Blend(Blend, Influence2, previous, result) : result.Copy();
                return Masking.Apply(previous, blend, mask);

            case MaskMode.Custom:
                var blend2 = HasBlend ? Blender.Blend(Blend, Influence, previous, result) : result.Copy();
                return Masking.Apply(previous, blend2, mask);

            // Blends without any spatial mask; the uniform Influence map that ProcessMask built
            // for this case is not used here.
            case MaskMode.None when HasBlend:
                return Blender.Blend(Blend, Influence, previous, result);

            default:
                return result;
        }
    }

    /// <summary>
    /// Builds the blend mask for the current Mask mode and always commits a preview to "Image2",
    /// white or black when there is no real mask.
    /// </summary>
    private Map ProcessMask(Map height, ref Node grandfather)
    {
        Map newMask = null;

        switch (Mask)
        {
            case MaskMode.Quick when HasQuickMask:
                if (height is null)
                    throw ExHelper.RequiredNotConnected("height");

                // Multiplying the two selectors keeps only areas inside both the height and the
                // slope band. height is passed by ref, so a replaced map stays local to this
                // method and Build's height is not changed.
                newMask = Selectors.HeightClip(ref height, HeightRange.X, HeightRange.Y, HeightFalloff) *
                          Selectors.SlopeClip(height, SlopeRange.X, SlopeRange.Y, SlopeFalloff);

                if (WarpStrength > 0)
                    newMask = Warps.FractalWarp(newMask, WarpSize, WarpStrength, true, 0f, WarpNoiseType.White, 0.5f, 13, 0.5f, false, 1, IterativeWarpMode.Recursive, EdgeBehaviour.Default, Seed);

                // An optional external mask on input 3 is combined with the quick mask.
                var maskInput = Utils.ConnectionIn(this, 3, grandfather);
                if (maskInput is not null)
                    newMask = Blender.Combine(newMask, maskInput);

                Commit("Image2", newMask.Copy());
                break;

            // Custom mode depends entirely on input 3 and fails without it.
            case MaskMode.Custom:
                newMask = Utils.ConnectionIn(this, 3, grandfather);

                if (newMask is null)
                    throw ExHelper.RequiredNotConnected("mask");

                Commit("Image2", newMask.Copy());
                break;

            case MaskMode.Quick:
                Commit("Image2", MapHelpers.White(true));
                break;

            // Uniform mask at the Influence level, so 0.4 gives a flat 0.4 preview.
            case MaskMode.None when HasBlend:
                newMask = MapHelpers.White(true) * Influence;
                Commit("Image2", newMask.Copy());
                break;

            case MaskMode.None:
                Commit("Image2", MapHelpers.Black(true));
                break;
        }

        return newMask;
    }

    /// <summary>
    /// Colors the texture through GradientData, optionally modulating it with a 3D texture first
    /// and moving color with transport afterwards.
    /// </summary>
    private Map ProcessCLUT(Map height, Map map, Map mask)
    {
        if (Style != ColorApplicationMode.Default)
        {
            Map ho;
            // 256 / 6 is integer division, giving 42 layers; with Chaos 0.5, Warp is 1.25 + 0.5 ×
            // 8 = 5.25 and Correlation is 0.5.
            Texture3D.Generate(new Texture3D.Parameters {
                Size = Utils.Remap(Scale, 0.25f, 1f),
                LayerCount = 256 / 6,
                Deformation = Chaos,
                Correlation = 1f - Chaos,
                Dispersion = Chaos,
                Warp = 1.25f + Chaos * 8f,
                OffsetZ = Utils.Remap(Offset, 30, 128),
                Seed = Seed + 6,
                DisplayMode = Texture3D.DisplayMode.Default
            }, in height, out ho);

            map = Blender.Levels(map, ho, 0.5f).Clamped();
        }

        // Passes the three gradient polylines to Migrated.CluterProcess along with GradientData.
        var preMap = Migrated.CluterProcess(map, GradientData, gradient, false, Reverse, Bias, 0f, 0f, 0f);

        if (Style == ColorApplicationMode.Default)
            return preMap;

        var transportHeight = height.Copy();
        // Controls how sparse the noise points are: the point count is area divided by density, so
        // at 1024 × 1024 a Fixed style gets about 80,660 points.
        var density = Style switch
        {
            ColorApplicationMode.Fixed => 13,
            ColorApplicationMode.HeightClamped => 9,
            ColorApplicationMode.FlowWithGlow => 5,
            _ => 13
        };

        if (Style == ColorApplicationMode.HeightClamped)
            transportHeight = transportHeight.Clamped().ReinforcedEdge(0.5f);

        // Adds fixed random noise to the terrain to break up the flow the transport follows.
        transportHeight = transportHeight + RandomNoises.Fixed(context.Resolution, context.Resolution.Area / density, true, 0f, 0.25f, Seed);

        var parameters = new ColorTransport.Parameters {
            Resolution = context.Resolution,
            TransportDistance = Style == ColorApplicationMode.FlowWithGlow ? 8 : 1f,
            SedimentDensity = Style == ColorApplicationMode.FlowWithGlow ? 5f : 1f,
            Blend = 1f,
            FlowVolume = Style == ColorApplicationMode.FlowWithGlow ? 2.5f : 0f,
            ColorHold = 1f,
            LaminarFlow = false,
            Seed = Seed + 8
        };

        var inputs = (transportHeight, preMap, Style == ColorApplicationMode.FlowWithGlow && Extra ? mask : null, (Map)null);
        ColorTransport.Simulation(parameters, in inputs, out var transported);
        preMap = transported.Copy();
        // The transported map is copied before the working height is released.
        transportHeight.Dispose();

        return preMap;
    }

    /// <summary>
    /// Noise reused across builds; ProcessSatMap regenerates it only when it is missing or the
    /// resolution or Style changes, and its seed does not follow Seed.
    /// </summary>
    private Map noise;
    private ColorApplicationMode noiseStyle;

    /// <summary>
    /// Builds per-channel splines from a slice of the library palette and maps texture values
    /// through them, then runs one or two transport passes for non-Default styles.
    /// </summary>
    private Map ProcessSatMap(Map height, Map map, Map mask)
    {
        if (Style != ColorApplicationMode.Default && height is null)
            throw ExHelper.RequiredNotConnected("height");

        // Falls back to the first built-in gradient when the selected palette is not in the
        // library.
        var clut = GaeaGlobal.SatMaps.Get(CLUT) is not null ? GaeaGlobal.SatMaps.GetColors(CLUT).ToArray() : Palettes.ToByte3(GaeaGlobal.SatMaps.Gradients.First().Colors);
        var colourCount = clut.Length;
        var start = (int)(colourCount * Range.X);
        // With 256 colors and Range (0.25, 0.75), start is 64 and count is 128, so colors 64 to
        // 191 are used.
        var count = (int)(colourCount * Range.Y) - start;

        Data = new(Math.Max(0, count));

        for (var i = 0; i < count; i++)
        {
            // Reverse mirrors the index over the whole palette, so with the example above i = 0
            // reads color 191.
            var index = Reverse ? colourCount - 1 - (i + start) : i + start;

            var color = clut[index];
            // Stops are spread evenly from 0 to 1: with 128 colors, i = 127 gets alpha 1; a single
            // color sits at 0.
            var alpha = count > 1 ? (i / (float)(count - 1)) : 0;

            Data.Add(new(ColorHelper.SRGBToLinear(color.R), ColorHelper.SRGBToLinear(color.G), ColorHelper.SRGBToLinear(color.B), alpha));
        }

        // setup the line values
        lineR.RebuildFromUnsortedData(Data, item => item.W, item => item.X);
        // Each channel gets its own natural-cubic spline keyed by alpha, so lookups between stops
        // are smooth rather than stepped.
        lineG.RebuildFromUnsortedData(Data, item => item.W, item => item.Y);
        lineB.RebuildFromUnsortedData(Data, item => item.W, item => item.Z);

        if (Style != ColorApplicationMode.Default)
        {
            Texture3D.Generate(new Texture3D.Parameters {
                Size = Utils.Remap(Scale, 0.25f, 1f),
                LayerCount = 256 / 6,
                Deformation = Chaos,
                Correlation = 1f - Chaos,
                Dispersion = Chaos,
                Warp = 1.25f + Chaos * 8f,
                OffsetZ = Utils.Remap(Offset, 30, 128),
                Seed = Seed + 6,
                DisplayMode = Texture3D.DisplayMode.Default
            }, in height, out Map ho);

            map = Blender.Levels(map, ho, 0.5f).Clamped();
        }

        // Styles after Fixed sharpen the lookup map with a GraphicEQ profile of the height.
        if (Style > ColorApplicationMode.Fixed)
        {
            var advancedMap = Profiles.GraphicEQ(height).Autolevel().ReinforcedEdge(0.15f);

            map = Blender.SharpBlend(map, advancedMap).Autolevel();
        }

        if (Bias != 0)
        {
            map = map.ReinforcedEdge(Bias);
        }

        // Every texture value is treated as a gradient position and run through each channel's
        // spline.
        var colorR = Map.Generate(map, iX => lineR.Interpolate(iX));
        var colorG = Map.Generate(map, iX => lineG.Interpolate(iX));
        var colorB = Map.Generate(map, iX => lineB.Interpolate(iX));

        var result = new Map(colorR, colorG, colorB);

        if (Style == ColorApplicationMode.Default)
            return result;

        var transportHeight = height.Copy();
        // A lower density gives more noise points; HeightClamped and FlowWithGlow both use 5 here,
        // compared with 9 for Fixed.
        var density = Style switch
        {
            ColorApplicationMode.Fixed => 9,
            ColorApplicationMode.HeightClamped => 5,
            ColorApplicationMode.FlowWithGlow => 5,
            _ => 13
        };

        if (Style == ColorApplicationMode.HeightClamped)
            transportHeight = transportHeight.Clamped().ReinforcedEdge(0.5f);

        // it is intentional that I am using a different seed value here than in ProcessCLUT
        if (noise is null || noise.Resolution != context.Resolution || noiseStyle != Style)
        {
            noise = RandomNoises.Fixed(context.Resolution, context.Resolution.Area / density, true, 0f, 0.25f, 51);
            noiseStyle = Style;
        }

        // The cached noise is added to a copy of the height, so the caller's height map stays
        // unchanged.
        transportHeight += noise;

        var parameters = new ColorTransport.Parameters {
            Resolution = context.Resolution,
            TransportDistance = Style == ColorApplicationMode.FlowWithGlow ? 8 : 1f,
            SedimentDensity = Style == ColorApplicationMode.FlowWithGlow ? 5f : 1f,
            Blend = 1f,
            FlowVolume = Style == ColorApplicationMode.FlowWithGlow ? 2.5f : 0f,
            ColorHold = 1f,
            LaminarFlow = Style == ColorApplicationMode.HeightClamped,
            Seed = Seed + 8
        };

        var inputs = (transportHeight, result, Style > ColorApplicationMode.Fixed && Extra ? mask : null, (Map)null);
        ColorTransport.Simulation(parameters, in inputs, out var resultColorTransport);

        // Fixed gets a second, softer pass with a half blend and half color hold on a fresh height
        // copy.
        if (Style == ColorApplicationMode.Fixed)
        {
            var simulation2 = new ColorTransport.Parameters {
                Resolution = context.Resolution,
                TransportDistance = 2.2f,
                SedimentDensity = 0.5f,
                Blend = 0.5f,
                FlowVolume = 0f,
                ColorHold = 0.5f,
                LaminarFlow = false,
                Seed = Seed + 9
            };

            var inputs2 = (height.Copy(), resultColorTransport, Extra ? mask : null, (Map)null);
            ColorTransport.Simulation(simulation2, in inputs2, out var continued);
            result = continued.Copy();
        }
        else
        {
            result = resultColorTransport.Copy();
        }

        transportHeight.Dispose();

        return result;
    }

    /// <summary>
    /// Per-channel splines shared by ProcessSatMap calls; each call rebuilds them from Data before
    /// sampling.
    /// </summary>
    private readonly Polyline1DIrregular lineR = new(PolylineInterpolationMethod.NaturalCubic);
    private readonly Polyline1DIrregular lineG = new(PolylineInterpolationMethod.NaturalCubic);
    private readonly Polyline1DIrregular lineB = new(PolylineInterpolationMethod.NaturalCubic);

    /// <summary>
    /// Three splines handed to Migrated.CluterProcess for the custom-gradient path.
    /// </summary>
    private readonly List<Polyline1DIrregular> gradient = [
        new Polyline1DIrregular(PolylineInterpolationMethod.NaturalCubic),
        new Polyline1DIrregular(PolylineInterpolationMethod.NaturalCubic),
        new Polyline1DIrregular(PolylineInterpolationMethod.NaturalCubic)
    ];
}
