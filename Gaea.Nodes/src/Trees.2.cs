/*
 * Turns a connected height map into a forest density field and, optionally, a preview of
 * individual trees raised on top of the terrain. Build derives habitat (snow, scree and
 * slope/altitude suitability), moisture demand and an inhibition mask, then multiplies them with a
 * thresholded grove pattern and an optional density-variation field. Inhibition comes from the
 * custom inhibition input, earlier tree layers, existing water and snow accumulations, rain shadow
 * and scree. BuildClearings then carves openings out of that density, using a squared distance
 * transform of the forest footprint. GetPreviewTrees scatters seeded candidates over the result
 * and caches its output under previewLock, and Build commits the terrain plus several named
 * layers. All randomness comes from the RandomUnit hash, so the same seeds and settings give the
 * same output.
 */
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using static DalsaTec.Gaea.Nodes.MapFunctions;

namespace DalsaTec.Gaea.Nodes;

[Toolbox(NodeCategory.Texturize)]
[Name("Trees")]
[Keywords("arboreal forest groves")]
[Family("Vegetation")]
[ShortCode("tr")]
[Classification(Classification.Material)]
[CustomColorization]
[Accumulator(AccummulationType.Trees)]
[UsesAccumulation]
public partial class Trees : Node
{
    /// <summary>
    /// Upper bound on preview candidates. GetPreviewTrees clamps PreviewCount * 1000 to this, so
    /// the slider maximum of 2000 gives exactly 2,000,000.
    /// </summary>
    private const int MaximumPreviewCandidates = 2_000_000;
    /// <summary>
    /// Extra output port names, added after the fixed ports in the constructor.
    /// </summary>
    private static readonly string[] RegionalPorts = ["Moisture", "Density Probability", "Inhibition", "Snow"];
    /// <summary>
    /// Guards the three cache fields below, so concurrent GetPreviewTrees calls wait rather than
    /// reading or writing a half-updated cache.
    /// </summary>
    private readonly Lock previewLock = new();
    /// <summary>
    /// Density map the cached preview was built from. It is compared by reference, so a new map
    /// instance forces a rebuild even when its values are equal.
    /// </summary>
    private Map previewSource;
    private Map previewTrees;
    /// <summary>
    /// Candidate count, crown size, density cutoff, shape and seed the cached preview was built
    /// with. Tuple equality against this decides a cache hit.
    /// </summary>
    private (int, float, float, TreeShape, int) previewSettings;

    public Trees() 
    {
        Name = "Trees";

        // Only input registered here. Build throws if it is not connected.
        Ports.Add(new Port("Height", PortType.In));
        Ports.Add(new Port("Snowfall", PortType.Out));
        Ports.Add(new Port("Trees", PortType.Out));
        Ports.Add(new Port("Forest", PortType.Out));
        Ports.Add(new Port("Clearings", PortType.Out));
        Ports.Add(new Port("Custom Inhibition", PortType.Out));
        foreach (string port in RegionalPorts)
            Ports.Add(new Port(port, PortType.Out));
        Version = 1;
    }

    /// <summary>
    /// In Trees mode, Build lifts the committed terrain by the preview trees, and UpdateUI shows
    /// the preview settings.
    /// </summary>
    [SuperGroup("Generate")]
    [Group("Display", GroupType.Group)]
    [Parameter(Parameters.Menu, TreeVisualization.Trees, 0, 1)]
    [Name("Visualization")]
    public TreeVisualization Visualization { get; set; } = TreeVisualization.Trees;

    /// <summary>
    /// Counted in thousands: UpdateUI reports PreviewCount * 1000, and GetPreviewTrees clamps that
    /// product to MaximumPreviewCandidates.
    /// </summary>
    [Parameter(20, 0, 2000)]
    [Name("Candidates in Thousands")]
    public int PreviewCount { get; set; } = 20;

    /// <summary>
    /// Recomputed by UpdateUI on each refresh, so it is not serialized.
    /// </summary>
    [Parameter(Parameters.Info)]
    [TextFormat(true, true)]
    [JsonIgnore]
    public string? PreviewInfo { get; set; }

    [Separator]
    [Parameter(Parameters.Menu, default(TreeShape), 0, 1)]
    public TreeShape Shape { get; set; } = TreeShape.Point;

    /// <summary>
    /// Multiplier on preview tree values when Build adds them to the terrain, so a crown value of 1
    /// raises its cell by 0.0333 height units.
    /// </summary>
    [Parameter(0.0333333f, 0, 1)]
    [Curve(3)]
    [Name("Tree Height")]
    public float TreeHeight { get; set; } = 0.0333333f;

    /// <summary>
    /// Crown radius as a fraction of map width: fullRadius = max(0.5, CrownSize * 0.6 * nx). For
    /// example, 0.1 on a 1024-wide map gives about 61 cells.
    /// </summary>
    [Parameter(0.1f, 0, 1)]
    [Curve(3)]
    [Name("Crown Size")]
    public float CrownSize { get; set; } = 0.1f;

    /// <summary>
    /// GetPreviewTrees drops any candidate whose cell density is below this value.
    /// </summary>
    [Parameter(0.1f, 0, 1)]
    [Name("Density Cutoff")]
    public float MinimumPreviewDensity { get; set; } = 0.1f;

    /// <summary>
    /// Seeds only the preview scatter, so changing it moves trees without altering the density
    /// layers, which use Seed.
    /// </summary>
    [Parameter(Parameters.Int)]
    [Name("Tree Seed")]
    public int PreviewSeed { get; set; } = Global.GetRandomSeed();

    [Parameter(Parameters.Dropdown, ForestViewLayer.Composite, 0, 1)]
    [Name("View Layer")]
    public ForestViewLayer ViewLayer { get; set; }

    /// <summary>
    /// Share of the grove noise that becomes forest, applied through ApplyAmount. The values 0 and
    /// 1 skip the noise and fill the grove mask with a constant.
    /// </summary>
    [Group("Forest", GroupType.Group)]
    [Parameter(0.6f, 0, 1)]
    [Name("Forest Amount")]
    public float ForestAmount { get; set; } = 0.6f;

    /// <summary>
    /// Sets both the fBm scale of the base grove noise and the frequency of the irregularity layers
    /// in BuildForestField.
    /// </summary>
    [Parameter(0.4f, 0.0001f, 1)]
    [Name("Grove Size")]
    public float GroveSize { get; set; } = 0.4f;

    [Parameter(0.5f, 0, 1)]
    public float Irregularity { get; set; } = 0.5f;

    [Parameter(0.4f, 0, 1)]
    [Name("Edge Softness")]
    public float EdgeSoftness { get; set; } = 0.4f;

    [Parameter(0.3f, 0, 1)]
    [Name("Density Variation")]
    public float DensityVariation { get; set; } = 0.3f;

    /// <summary>
    /// Noise size for the density-variation field, which is built only when DensityVariation and
    /// ForestAmount are both above 0.
    /// </summary>
    [Parameter(0.25f, 0.0001f, 1)]
    [Name("Variation Size")]
    public float VariationSize { get; set; } = 0.25f;

    /// <summary>
    /// Seeds groves, variation, moisture flow, warp and clearings. Each use adds its own offset so
    /// the patterns differ.
    /// </summary>
    [Parameter(Parameters.Int)]
    public int Seed  { get; set; } = Global.GetRandomSeed();

    /// <summary>
    /// Scaled by 45 into the number of clearing candidates, so 0.15 allows up to 7 clearings and 0
    /// disables them.
    /// </summary>
    [Group("Clearings", GroupType.Group)]
    [Parameter(0.15f, 0, 1)]
    [Name("Frequency")]
    public float ClearingAmount { get; set; } = 0.15f;

    [Parameter(0.3f, 0.0001f, 1)]
    [Name("Size")]
    public float ClearingSize { get; set; } = 0.3f;

    [Parameter(0.4f, 0, 1)]
    [Name("Softness")]
    public float ClearingSoftness { get; set; } = 0.4f;

    /// <summary>
    /// Seek keeps moisture demand as is. Any other value inverts it, and Avoid also adds the
    /// diffused hydrology to inhibition.
    /// </summary>
    [SuperGroup("Influences")]
    [Group("Moisture", GroupType.Group)]
    [Parameter(Parameters.Menu, default(WaterAffinity), 0, 1)]
    [Name("Preference")]
    public WaterAffinity WaterAffinity { get; set; } = WaterAffinity.Seek;

    /// <summary>
    /// Weight of moisture demand in the flow field. At 0, demand has no effect and only snow
    /// reduces the field.
    /// </summary>
    [Parameter(1, 0, 1)]
    [Name("Influence")]
    public float MoistureInfluence { get; set; } = 1;

    [Parameter(0.4f, 0, 2)]
    [Name("Flow Strength")]
    public float FlowStrength { get; set; } = 0.4f;

    /// <summary>
    /// Passed to the flow simulation and, halved, to the clamp that shapes final demand.
    /// </summary>
    [Parameter(0, 0, 1)]
    [Name("Flow Spread")]
    public float MoistureSpread { get; set; }

    [Parameter(0.5f, 0, 1)]
    [Name("Flow Variation")]
    public float MoistureVariation { get; set; } = 0.5f;

    /// <summary>
    /// When nonzero, both hydrology and demand are passed through Remap with this value.
    /// </summary>
    [Parameter(0, -1, 1)]
    public float MoistureBalance { get; set; }

    /// <summary>
    /// The default (0, 1) skips building altitude weights for the flow simulation.
    /// </summary>
    [Parameter(0, 1, 0, 1)]
    public Float2 MoistureAltitude { get; set; } = new Float2(0, 1);

    /// <summary>
    /// Enables the rain-shadow map that BuildOrographic adds to inhibition.
    /// </summary>
    [Parameter(false, 0, 1)]
    [Name("Rain Shadow")]
    public bool DirectionalPrecipitation { get; set; } = false;

    /// <summary>
    /// Degrees. BuildOrographic walks from each cell against (cos, sin) of this angle to find
    /// upwind terrain.
    /// </summary>
    [Parameter(0, 0, 360)]
    [Ticks(TickType.Hundreds)]
    [Name("Wind Direction")]
    public int Direction { get; set; }

    [Parameter(0.8f, 0, 1)]
    [Name("Strength")]
    public float RainShadow { get; set; } = 0.8f;

    [Parameter(0.3f, 0, 1)]
    [Name("Variance")]
    public float RainShadowVariance { get; set; } = 0.3f;

    /// <summary>
    /// Height band for suitability. With Strict, it is also applied as a hard mask.
    /// </summary>
    [Group("Terrain", GroupType.Group)]
    [Parameter(0, 0.8f, 0, 1)]
    public Float2 Altitude { get; set; } = new Float2(0, 0.8f);

    [Parameter(1, 0, 1)]
    [Name("Altitude Falloff")]
    public float AltitudeFalloff { get; set; } = 1;

    /// <summary>
    /// Slope band in degrees for suitability. Its upper end is also where scree starts in
    /// BuildHabitat.
    /// </summary>
    [Parameter(0, 33, 0, 90)]
    [Ticks(TickType.Thirties)]
    public Float2 Slope { get; set; } = new Float2(0, 33);

    [Parameter(10, 0, 90)]
    [Ticks(TickType.Thirties)]
    [Name("Slope Falloff")]
    public float SlopeFalloff { get; set; } = 10;

    /// <summary>
    /// Passed to CurvedSlopeMask as its ridge term.
    /// </summary>
    [Parameter(0, 0, 1)]
    public float Ridges { get; set; }

    /// <summary>
    /// Zeroes suitability wherever hard slope and height masks, built with zero falloff, are at or
    /// below 0.0001.
    /// </summary>
    [Parameter(false, 0, 1)]
    [Name("Strict Ranges")]
    public bool Strict { get; set; } = false;

    /// <summary>
    /// Adds a height-based snow band to the snow map. Snow lowers the flow field cell by cell.
    /// </summary>
    [Group("Snow and Debris", GroupType.Group)]
    [Parameter(false, 0, 1)]
    [Name("Simulate Snow")]
    public bool SimulateSnow { get; set; } = false;

    [Parameter(0, 0, 1)]
    [Name("Amount")]
    public float SnowAmount { get; set; }

    [Parameter(0.1f, 0, 1)]
    [Ticks(TickType.Tenths)]
    public float Snowline { get; set; } = 0.1f;

    /// <summary>
    /// Adds slope-based scree to inhibition and to the committed Degrade layer.
    /// </summary>
    [Parameter(false, 0, 1)]
    [Name("Simulate Scree")]
    public bool SimulateScree { get; set; } = false;

    [Parameter(0.5f, 0, 1)]
    public float ScreeFlows { get; set; } = 0.5f;

    [Parameter(0, -1, 1)]
    [Name("Scree Expansion")]
    public float ScreeFlowExpansion { get; set; }

    /// <summary>
    /// Any cell where the precipitation or stream-power accumulation exceeds 0.0001 gets full
    /// inhibition.
    /// </summary>
    [Group("Existing Factors", GroupType.Group)]
    [Parameter(true, 0, 1)]
    [Name("Influenced by Water")]
    public bool ExcludeExistingWater { get; set; } = true;

    /// <summary>
    /// Any cell with existing snow accumulation above 0.0001 is set to 1 in the snow map, not in
    /// inhibition.
    /// </summary>
    [Parameter(true, 0, 1)]
    [Name("Influenced by Snow")]
    public bool ExcludeExistingSnow { get; set; } = true;

    /// <summary>
    /// None ignores earlier trees. All uses the global tree accumulation. Any other value reads the
    /// Forest layer of a Trees node feeding the height input, if there is one.
    /// </summary>
    [Parameter(Parameters.Menu, default(AvoidTrees), 0, 1)]
    [Name("Trees")]
    public AvoidTrees AvoidTrees { get; set; }

    /// <summary>
    /// Passed with 1 to Remap on the custom inhibition input. A value of 0 skips this step.
    /// </summary>
    [Parameter(0.1f, 0, 1)]
    [Name("Mask Cutoff")]
    public float ExclusionTrim { get; set; } = 0.1f;

    /// <summary>
    /// Dilation radius for the custom inhibition input, scaled by 0.081. A value of 0 skips
    /// dilation.
    /// </summary>
    [Parameter(0, 0, 1)]
    [Curve(3)]
    [Name("Mask Expansion")]
    public float ExclusionExpansion { get; set; }

    /// <summary>
    /// Only updates visibility, enablement and the info text from the current settings; nothing is
    /// computed.
    /// </summary>
    internal override void UpdateUI()
    {
        bool trees = Visualization == TreeVisualization.Trees;
        // Ins[1] is the inhibition input that BuildExclusion reads. Its connection state shows or
        // hides the tree-avoidance and trim controls.
        bool clearingsPort = Ins[1].IsConnected;
        bool hasClearings = ClearingAmount > 0f;

        VisibilityTable[nameof(Shape)] = !trees;
        string[] treeSettings =
        [
            nameof(Shape),
            nameof(TreeHeight),
            nameof(CrownSize),
            nameof(PreviewSeed),
            nameof(MinimumPreviewDensity),
            nameof(ViewLayer),
            nameof(PreviewCount)
        ];
        // All preview controls, including Shape, follow Trees mode.
        foreach (string setting in treeSettings)
            VisibilityTable[setting] = trees;
        EnableTable[nameof(MinimumPreviewDensity)] = trees && Shape > TreeShape.Point;

        // Each dependent control is enabled only while the setting it depends on can have an
        // effect.
        EnableTable[nameof(VariationSize)] = DensityVariation > 0f;
        EnableTable[nameof(ClearingSize)] = hasClearings;
        EnableTable[nameof(ClearingSoftness)] = hasClearings;
        EnableTable[nameof(MoistureAltitude)] = MoistureInfluence > 0;
        VisibilityTable[nameof(Direction)] = DirectionalPrecipitation;
        VisibilityTable[nameof(RainShadow)] = DirectionalPrecipitation;
        VisibilityTable[nameof(RainShadowVariance)] = DirectionalPrecipitation;
        VisibilityTable[nameof(ScreeFlows)] = SimulateScree;
        VisibilityTable[nameof(ScreeFlowExpansion)] = SimulateScree;
        VisibilityTable[nameof(Snowline)] = SimulateSnow;
        VisibilityTable[nameof(SnowAmount)] = SimulateSnow;
        VisibilityTable[nameof(AvoidTrees)] = clearingsPort;
        VisibilityTable[nameof(ExclusionTrim)] = clearingsPort;
        EnableTable[nameof(AvoidTrees)] = clearingsPort;
        EnableTable[nameof(ExclusionTrim)] = clearingsPort;
        PreviewInfo = $"{PreviewCount * 1000} candidate plants.";
    }

    internal override void Build()
    {
        // A missing height input is an error, not an empty result.
        Map terrain = In.GetMap()?.Copy() ?? throw new InvalidOperationException("Trees requires a connected height input.");
        (Map habitat, Map degrade, Map suitability) = BuildHabitat(terrain.Copy());
        // Clamping both maps to [0, 1] here keeps the products further down in range.
        Clamp01(suitability);
        Clamp01(habitat);
        if (Strict)
        {
            Map hardRange = SurfaceMasks.SlopeMask(terrain.Copy(), Slope.X, Slope.Y, 0) *
                SurfaceMasks.HeightMask(terrain.Copy(), Altitude.X, Altitude.Y, 0);
            // Each row is independent, so rows are processed in parallel.
            Parallel.For(0, suitability.Resolution.Y, y =>
            {
                for (int x = 0, w = suitability.Resolution.X; x < w; x++)
                    if (hardRange[x, y] <= 0.0001f)
                        suitability[x, y] = 0;
            });
        }

        (Map moisture, Map moistureDemand) = BuildMoisture(terrain.Copy());
        // BuildExclusion also writes existing snow into habitat, so it must run before habitat is
        // used in the flow field and committed as Snow.
        Map inhibition = BuildExclusion(suitability, habitat);
        if (DirectionalPrecipitation)
        {
            // Rain shadow is added, not multiplied, so it can push inhibition past 1 until the
            // clamp that follows.
            Map orographicExclusion = BuildOrographic(terrain);
            inhibition += orographicExclusion;
        }
        if (SimulateScree) inhibition += degrade;
        // Sums of several masks can exceed 1, so inhibition is clamped before (1 - inhibition) is
        // used.
        Clamp01(inhibition);
        // At 0 or 1, ApplyAmount overwrites every cell with a constant, so the noise field would
        // be wasted.
        Map grove = ForestAmount <= 0 || ForestAmount >= 1
            ? new Map(suitability.Resolution, 1, 0)
            : BuildForestField();
        // The softness is EdgeSoftness scaled down, for example 0.4 gives 0.1.
        ApplyAmount(grove, ForestAmount, EdgeSoftness * 0.25f);
        Map variation = null;
        // Offset seed, 3 octaves and gain 0.4 keep this pattern independent of the grove noise.
        if (DensityVariation > 0f && ForestAmount > 0f)
            variation = BuildGroveField(VariationSize, Seed + 120, 3, 0.4f);

        float moistureInfluence = MoistureInfluence;
        float variationInfluence = DensityVariation;
        // Equals 1 + mi * (demand - 1) - snow. For example, demand 0.6, influence 0.5 and no snow
        // give 0.8. Influence 0 gives 1 - snow.
        Map flowField = 1 + moistureInfluence * (moistureDemand - 1) - habitat;
        Clamp01(flowField);
        if (WaterAffinity == WaterAffinity.Avoid)
            inhibition += Diffuse(moisture);
        Clamp01(inhibition);
        // Every factor is in [0, 1], so density can only shrink.
        Map forestDensity = suitability * flowField * (1 - inhibition) * grove;
        if (variation != null)
            forestDensity *= 1 - variationInfluence * (1 - variation);
        Clamp01(forestDensity);
        // Clearings value c is the share removed. With forest 0.8 and c 0.5, the Clearing Mask
        // gets 0.4 and the forest keeps 0.4.
        Map clearings = BuildClearings(forestDensity);
        Map finalDensity = forestDensity * clearings;
        forestDensity -= finalDensity;
        Clamp01(forestDensity);

        RenderAsMask(false);
        RenderAsHeightfield(true);
        // The preview is scattered over the density after clearings, so clearings stay free of
        // trees.
        Map previewTrees = GetPreviewTrees(forestDensity).Copy();
        Commit("Trees", previewTrees);
        // The main output is the terrain raised by trees only in Trees mode. Otherwise it is a
        // plain copy of the terrain.
        Commit(Visualization == TreeVisualization.Trees
            ? terrain + previewTrees * TreeHeight
            : terrain.Copy(), true, true);
        // The layer names here are the ones BuildComposite later reads back through Snapshot.
        Commit("Snow", habitat);
        Commit("Moisture", moisture);
        Commit("Forest", forestDensity);
        Commit("Degrade", degrade);
        Commit("Moisture Preference", suitability);
        Commit("Inhibition", inhibition);
        Commit("Clearing Mask", finalDensity);
        // The "Input" commit holds the final forest density.
        Commit("Input", forestDensity.Copy());
    }

    /// <summary>
    /// Builds inhibition by combining the custom input and earlier trees with a screen blend, 1 -
    /// (1 - a)(1 - b), so 0.5 and 0.4 give 0.7. Existing water is then forced to 1. The passed snow
    /// map is modified in place where existing snow is found. Every source must share template's
    /// grid, or RequireSameGrid throws.
    /// </summary>
    private Map BuildExclusion(Map template, Map snow)
    {
        Map customInput = PrepareCustomInhibition(Ins[1]?.GetMap()?.Copy());
        Map previousTrees = GetPreviousTreeMask();
        Map existingWater = null, existingSnow = null;
        if (ExcludeExistingWater)
        {
            Map precipitation = Texturize.GetAccumulation(AccumulatorType.Precipitation, context.Resolution, 0)?.Copy();
            Map streamPower = Texturize.GetAccumulation(AccumulatorType.StreamPower, context.Resolution, 0)?.Copy();
            if (precipitation != null)
                RequireSameGrid(template, precipitation);
            if (streamPower != null)
                RequireSameGrid(template, streamPower);
            // Uses the sum when both accumulations exist, otherwise whichever one is present.
            existingWater = precipitation ?? streamPower;
            if (precipitation != null && streamPower != null) existingWater = precipitation + streamPower;
        }
        if (ExcludeExistingSnow)
        {
            existingSnow = Texturize.GetAccumulation(AccumulatorType.Snow, context.Resolution, 0)?.Copy();
            if (existingSnow != null)
                RequireSameGrid(template, existingSnow);
        }
        if (customInput != null) RequireSameGrid(template, customInput);
        if (previousTrees != null) RequireSameGrid(template, previousTrees);
        // With neither the custom input nor earlier trees, inhibition starts at zero everywhere.
        Map inhibition = customInput == null
            ? previousTrees?.Copy() ?? new Map(template.Resolution, 1, 0)
            : previousTrees == null
                ? customInput.Copy()
                : 1 - (1 - customInput) * (1 - previousTrees);
        if (existingWater != null || existingSnow != null)
        {
            Parallel.For(0, inhibition.Resolution.Y, y =>
            {
                for (int x = 0, w = inhibition.Resolution.X; x < w; x++)
                {
                    // The 0.0001 threshold makes any trace of water or snow count as present.
                    if (existingWater != null && existingWater[x, y] > 0.0001f)
                        inhibition[x, y] = 1;
                    if (existingSnow != null && existingSnow[x, y] > 0.0001f)
                        snow[x, y] = 1;
                }
            });
        }
        return inhibition;
    }

    /// <summary>
    /// Returns normalized flow as hydrology and a diffused, optionally inverted and warped demand
    /// field. Both are in [0, 1], and the caller uses them as the Moisture layer and as the
    /// flow-field factor.
    /// </summary>
    private (Map Hydrology, Map Demand) BuildMoisture(Map terrain)
    {
        // At the default full range (0, 1), the flow simulation runs without altitude weights.
        Map weights = MoistureAltitude.X == 0 && MoistureAltitude.Y == 1 ? null
            : SurfaceMasks.RelativeHeightMask(ref terrain, MoistureAltitude.X, MoistureAltitude.Y, 0.1f);
        Map flow = Simulations.Flow2(terrain, weights, FlowStrength, MoistureSpread, Seed);
        Map hydrology = Normalize(flow.Copy());
        Clamp01(hydrology);
        if (MoistureBalance != 0f)
            hydrology = Remap(hydrology, MoistureBalance);
        // Demand is diffused from the raw flow, not from the normalized hydrology.
        Map demand = Diffuse(flow);
        if (MoistureBalance != 0f)
            demand = Remap(demand, MoistureBalance);
        if (WaterAffinity != WaterAffinity.Seek)
            demand = Invert(demand);
        if (MoistureVariation > 0)
        {
            // The difference between demand and a warped copy of itself breaks up its shape.
            // MoistureVariation sets the warp strength, and Seed offsets the warp seed.
            demand = MapBlends.Difference(demand, Warps.FractalWarp(demand.Copy(), 0.09f * 0.9f,
                MoistureVariation, true, 0, WarpNoiseType.OpenSimplex2, 0.5f, 3, 1 / 9.36765f, false,
                1, IterativeWarpMode.Self, EdgeBehaviour.Wrap, 41 + Seed,
                null, 0, 0.666667f, 0.25f));
        }
        demand = Normalize(demand);
        // Combines demand with a copy clamped using half MoistureSpread, then renormalizes it into
        // [0, 1].
        demand = Normalize(MapBlends.Hypotenuse(demand, Clamp01(demand.Copy(), MoistureSpread * 0.5f)));
        Clamp01(demand);
        return (hydrology, demand);
    }

    /// <summary>
    /// Starts from fBm at 0.6 * GroveSize and adds two rotated value-noise layers weighted 0.7 and
    /// 0.3. Their combined offset lies in [-0.5, 0.5] * Irregularity, so cells can leave [0, 1].
    /// GroveThreshold later clamps them.
    /// </summary>
    private Map BuildForestField()
    {
        float size = GroveSize;
        Map forest = BuildGroveField(0.6f * size, Seed, 3, 0.25f);
        int nx = forest.Resolution.X, ny = forest.Resolution.Y;
        // Smaller groves mean higher frequency: size 0.4 gives 3 + 15 * 0.36 = 8.4, and size 1
        // gives 3.
        float frequency = 3 + 15 * (1 - size) * (1 - size);
        float irregularity = Irregularity;
        int mediumSeed = Seed + 1;
        int fineSeed = Seed + 2;
        Parallel.For(0, ny, y =>
        {
            for (int x = 0; x < nx; x++)
            {
                float u = (x + .5f) / nx, v = (y + .5f) / nx;
                // The 0.8/0.6 coefficients rotate the sample axes, so the lattice rows do not line
                // up with the map grid.
                float medium = SmoothNoise((0.8f * u - 0.6f * v) * frequency + 0.35f,
                    (0.6f * u + 0.8f * v) * frequency - 0.35f, mediumSeed);
                float fine = SmoothNoise((35 * u + 17 * v) * frequency * 1.5f - 23,
                    (13 * u + 35 * v) * frequency * 1.5f + 31, fineSeed);
                forest[x, y] += irregularity * (0.7f * (medium - 0.5f) + 0.3f * (fine - 0.5f));
            }
        });
        return forest;
    }

    /// <summary>
    /// Value noise: bilinear interpolation of four hashed lattice corners with quintic fade, giving
    /// a result in [0, 1). For example, at x = 2.25 the left corner is 2 and the weight is
    /// SmootherStep(0.25) ≈ 0.1035.
    /// </summary>
    private static float SmoothNoise(float x, float y, int seed)
    {
        int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y);
        float fx = SmootherStep(x - x0), fy = SmootherStep(y - y0);
        float a = LatticeNoise(x0, y0, seed), b = LatticeNoise(x0 + 1, y0, seed);
        float c = LatticeNoise(x0, y0 + 1, seed), d = LatticeNoise(x0 + 1, y0 + 1, seed);
        float ab = a + (b - a) * fx, cd = c + (d - c) * fx;
        return ab + (cd - ab) * fy;
    }

    /// <summary>
    /// Hashes an integer lattice point through RandomUnit, with the row folded into the stream
    /// argument.
    /// </summary>
    private static float LatticeNoise(int x, int y, int seed)
    {
        return RandomUnit((uint)x, (uint)seed, (uint)(y * 18_014_987));
    }

    /// <summary>
    /// Returns a mask in [0, 1] of how much of each forest cell to clear. Clearings are placed only
    /// inside the density footprint, kept away from its edges by minimumRadius, and shaped by two
    /// irregular envelopes per clearing. Overlaps take the maximum, not the sum.
    /// </summary>
    private Map BuildClearings(Map forest)
    {
        Map clearings = new Map(forest.Resolution, 1, 0);
        float amount = ClearingAmount;
        // With no clearing amount, the untouched mask is returned, so Build removes nothing.
        if (amount <= 0f) return clearings;

        int nx = forest.Resolution.X, ny = forest.Resolution.Y;
        Map footprint = forest.Copy();
        const float FootprintCutoff = 0.0001f;
        Parallel.For(0, footprint.Resolution.Y, y =>
        {
            for (int x = 0, w = footprint.Resolution.X; x < w; x++)
                footprint[x, y] = footprint[x, y] >= FootprintCutoff ? 1 : 0;
        });
        // Squared distance in cells from each footprint cell to the nearest non-forest cell.
        Map distanceSquared = DistanceToOutside(footprint);
        float minimumSize = (20 + 70 * ClearingSize) * nx;
        // Edge margin in cells, at least 5. For example, a 1024-wide map gives 81.92.
        float minimumRadius = MathF.Max(5, 0.08f * nx);
        float softness = ClearingSoftness * 0.35f;
        float allocation = amount * 45;
        uint stageSeed = (uint)(Seed + 124);
        // With amount 0.15, allocation is 6.75: candidates 0–5 get emergence 1, candidate 6 gets
        // SmootherStep(0.75) ≈ 0.90, and candidate 7 gets 0, which ends the loop.
        for (int candidate = 0; candidate < 49; candidate++)
        {
            float emergence = SmootherStep(allocation - candidate);
            if (emergence <= 0f) break;
            uint id = (uint)candidate;
            int centerX = Math.Min(nx - 1, (int)(RandomUnit(id, stageSeed, 12) * nx));
            int centerY = Math.Min(ny - 1, (int)(RandomUnit(id, stageSeed, 13) * ny));
            int cidx = centerY * nx + centerX;
            if (footprint[centerX, centerY] == 0f) continue;
            // The inset is limited by the distance to the forest edge and to the map border, minus
            // the edge margin.
            float inset = MathF.Sqrt(distanceSquared.Data[cidx]) - .5f;
            inset = MathF.Min(inset,
                MathF.Min(MathF.Min(centerX, nx - 1 - centerX), MathF.Min(centerY, ny - 1 - centerY)));
            inset -= minimumRadius;
            float clearingSize = minimumSize * (.35f + 0.8f * RandomUnit(id, stageSeed, 15));
            // Keeping radius ≤ inset / 3.2 makes the search window, radius * 3.2 wide, fit inside
            // the inset.
            float radius = MathF.Min(clearingSize, inset / 3.2f);
            // Candidates too close to an edge to reach at least max(4, 30% of their target size)
            // are skipped.
            if (radius < MathF.Max(4, clearingSize * .3f)) continue;
            // The second axis is 0.55–1.45 times radius, and phase rotates the ellipse.
            float radiusY = radius * (.55f + .9f * RandomUnit(id, stageSeed, 9));
            float phase = RandomUnit(id, stageSeed, 1) * MathF.PI * 2;
            float cosP = MathF.Cos(phase), sinP = MathF.Sin(phase);
            float noisePhase = RandomUnit(id, stageSeed, 7) * MathF.PI * 2;
            // The offset lies in [-0.25, 0.25). It shifts the two envelopes in opposite directions
            // across the axis.
            float noiseStrength = (RandomUnit(id, stageSeed, 5) - .5f) * 0.5f;
            int searchRadius = (int)MathF.Ceiling(radius * 3.2f);
            int xMin = Math.Max(0, centerX - searchRadius), xMax = Math.Min(nx - 1, centerX + searchRadius);
            int yMin = Math.Max(0, centerY - searchRadius), yMax = Math.Min(ny - 1, centerY + searchRadius);
            for (int y = yMin; y <= yMax; y++)
            {
                for (int x = xMin; x <= xMax; x++)
                {
                    int idx = y * nx + x;
                    // Cells within minimumRadius of the forest edge are never cleared, which
                    // leaves a band of trees around every clearing.
                    if (footprint[x, y] == 0f || distanceSquared.Data[idx] <= minimumRadius * minimumRadius) continue;
                    float dx = x - centerX, dy = y - centerY;
                    float u = (cosP * dx + sinP * dy) / radius;
                    float vv = (-sinP * dx + cosP * dy) / radiusY;
                    float circle = ClearingEnvelope(u + 0.25f, vv - noiseStrength, noisePhase, softness);
                    float lobes = ClearingEnvelope((u - .7f) / .85f, (vv + noiseStrength) / 1.25f, noisePhase + 1.05f, softness);
                    // Emergence fades in the last, fractional clearing instead of letting it pop
                    // in.
                    float value = MathF.Max(circle, lobes) * emergence;
                    clearings[x, y] = MathF.Max(clearings[x, y], value);
                }
            }
        }
        return clearings;
    }

    /// <summary>
    /// Normalized fBm at the context resolution, clamped to [0, 1]. The size is clamped to at least
    /// 0.0001 before the noise call.
    /// </summary>
    private Map BuildGroveField(float size, int seed, int octaves, float gain)
    {
        Map field = Normalize(Noises.MultiFractal(context.Resolution, MultifractalNoiseType.FBm, false,
            octaves, Math.Clamp(size, 0.0001f, 1f), 0.5f, gain, 0.1f, seed));
        Clamp01(field);
        return field;
    }

    /// <summary>
    /// Turns noise into a forest mask. The transition runs from threshold - softness to threshold +
    /// 0.05 * softness. With amount 0.6 and softness 0.1, the threshold is 1.1 - 0.663 = 0.437, so
    /// values below 0.337 become 0 and values above 0.442 become 1.
    /// </summary>
    private static void ApplyAmount(Map map, float amount, float softness)
    {
        if (amount <= 0f || amount >= 1f)
        {
            float fill = amount <= 0f ? 0f : 1f;
            Parallel.For(0, map.Resolution.Y, y =>
            {
                for (int x = 0, w = map.Resolution.X; x < w; x++)
                    map[x, y] = fill;
            });
            return;
        }
        // As amount nears 1 the window drops below 0, so every cell becomes forest. As amount
        // nears 0 it rises above 1, so no cell does.
        float threshold = 1 + softness - amount * (1 + 1.05f * softness);
        Parallel.For(0, map.Resolution.Y, y =>
        {
            for (int x = 0, w = map.Resolution.X; x < w; x++)
                map[x, y] = GroveThreshold(map[x, y], threshold, softness);
        });
    }

    private static float GroveThreshold(float value, float threshold, float softness)
    {
        // Zero softness is a hard step, which also avoids dividing by zero below.
        if (softness <= 0) return value >= threshold ? 1 : 0;
        return SmootherStep((value - threshold + softness) / (1.05f * softness));
    }

    /// <summary>
    /// Quintic 6t⁵ − 15t⁴ + 10t³. The input is clamped to [0, 1] first, so the result stays
    /// within [0, 1].
    /// </summary>
    private static float SmootherStep(float value)
    {
        float t = Math.Clamp(value, 0f, 1f);
        return t * t * t * (t * (t * 6 - 15) + 10);
    }

    /// <summary>
    /// Maps combined cell by cell must share both X and Y resolution. A mismatch throws instead of
    /// misindexing.
    /// </summary>
    private static void RequireSameGrid(Map a, Map b)
    {
        if (a.Resolution.X != b.Resolution.X || a.Resolution.Y != b.Resolution.Y)
            throw new InvalidOperationException("Trees inhibition input requires matching resolution.");
    }

    private Map PrepareCustomInhibition(Map custom)
    {
        // A disconnected input gives null, and the caller treats null as no custom inhibition.
        if (custom == null) return null;
        if (ExclusionTrim > 0f)
            custom = Remap(custom, ExclusionTrim, 1f);
        if (ExclusionExpansion > 0f)
            custom = MorphologyFilter.Dilate(custom, KernalType.Circle, 0.081f * ExclusionExpansion, 1, 0f);
        Clamp01(custom);
        return custom;
    }

    /// <summary>
    /// Returns null when trees are not avoided, when no accumulation or snapshot exists, or when
    /// the height input does not come from a Trees node. Otherwise it returns a mask clamped to [0,
    /// 1].
    /// </summary>
    private Map GetPreviousTreeMask()
    {
        Map mask = null;
        if (AvoidTrees > AvoidTrees.None)
        {
            if (AvoidTrees == AvoidTrees.All)
                mask = Texturize.GetAccumulation(AccumulatorType.Trees, context.Resolution, 0)?.Copy();
            else if (In.GetSourceNode() is Trees previous)
                mask = Snapshot(previous.Id, "Forest")?.Data?.Copy();
        }
        if (mask != null) Clamp01(mask);
        return mask;
    }

    /// <summary>
    /// Exact squared Euclidean distance, computed separably: first along rows, then along columns
    /// of the row result. Cells above 0 start at infinity and others at 0. If a map has no outside
    /// cell at all, the result stays infinite, and the caller's border limit then takes over.
    /// </summary>
    private static Map DistanceToOutside(Map regions)
    {
        int nx = regions.Resolution.X, ny = regions.Resolution.Y;
        Map distance = new Map(regions.Resolution, 1, 0);
        // Each worker thread gets its own DistanceScratch, reused across the rows it handles. The
        // final callback has nothing to release.
        Parallel.For(0, ny,
            () => new DistanceScratch(nx),
            (y, _, scratch) =>
            {
                int row = y * nx;
                for (int x = 0; x < nx; x++)
                    scratch.Input[x] = regions[x, y] > 0 ? float.PositiveInfinity : 0f;
                DistanceTransform(scratch, nx);
                for (int x = 0; x < nx; x++)
                    distance.Data[row + x] = scratch.Output[x];
                return scratch;
            },
            _ => { });
        Parallel.For(0, nx,
            () => new DistanceScratch(ny),
            (x, _, scratch) =>
            {
                for (int y = 0; y < ny; y++)
                    scratch.Input[y] = distance.Data[y * nx + x];
                DistanceTransform(scratch, ny);
                for (int y = 0; y < ny; y++)
                    distance.Data[y * nx + x] = scratch.Output[y];
                return scratch;
            },
            _ => { });
        return distance;
    }

    /// <summary>
    /// One-dimensional pass over the lower envelope of parabolas rooted at each finite input.
    /// Infinite entries are not sites. Doubles keep q² exact for long rows. Example: input [0, ∞,
    /// ∞, 0] gives sites 0 and 3 with a break at 1.5, so the output is [0, 1, 1, 0].
    /// </summary>
    internal static void DistanceTransform(DistanceScratch scratch, int length)
    {
        float[] input = scratch.Input;
        float[] output = scratch.Output;
        int[] sites = scratch.Sites;
        double[] breaks = scratch.Breaks;
        int top = -1;
        for (int q = 0; q < length; q++)
        {
            if (!float.IsFinite(input[q])) continue;
            double breakValue = double.NegativeInfinity;
            while (top >= 0)
            {
                int site = sites[top];
                // This is where the parabola of q crosses the parabola of the top site. If that
                // point is not past the top site's own break, the top site is hidden and gets
                // popped.
                breakValue = (input[q] + (double)q * q - input[site] - (double)site * site) /
                    (2.0 * (q - site));
                if (breakValue > breaks[top]) break;
                top--;
            }
            top++;
            sites[top] = q;
            // The first site owns everything to its left. The +∞ sentinel at top + 1 is why Breaks
            // has one slot more than the length.
            breaks[top] = top == 0 ? double.NegativeInfinity : breakValue;
            breaks[top + 1] = double.PositiveInfinity;
        }
        // A line with no finite input stays all infinity.
        if (top < 0)
        {
            Array.Fill(output, float.PositiveInfinity, 0, length);
            return;
        }
        int current = 0;
        for (int q = 0; q < length; q++)
        {
            while (current < top && breaks[current + 1] < q) current++;
            int distance = q - sites[current];
            output[q] = (float)((double)distance * distance + input[sites[current]]);
        }
    }

    /// <summary>
    /// Scatters seeded candidates and keeps each with a chance equal to the local density, so
    /// 20,000 candidates over an average density of 0.25 give about 5,000 trees. Point marks a
    /// single cell. Other shapes stamp a hemispherical crown clipped to cells with density above 0.
    /// The lock is held for the whole build, and a cache hit returns the stored map itself.
    /// </summary>
    private Map GetPreviewTrees(Map density)
    {
        int plants = (int)Math.Clamp(PreviewCount * 1_000L, 0L, MaximumPreviewCandidates);
        var settings = (plants, CrownSize, MinimumPreviewDensity, Shape, PreviewSeed);
        using Lock.Scope _ = previewLock.EnterScope();
        if (ReferenceEquals(previewSource, density) && previewTrees != null && previewSettings.Equals(settings))
            return previewTrees;
        Map result = new Map(density.Resolution, 1, 0);
        int nx = density.Resolution.X, ny = density.Resolution.Y;
        float fullRadius = MathF.Max(0.5f, settings.CrownSize * .6f * nx);
        for (int candidate = 0; candidate < settings.plants; candidate++)
        {
            uint id = (uint)candidate;
            uint seed = (uint)settings.PreviewSeed;
            float x = RandomUnit(id, seed, 44), y = RandomUnit(id, seed, 45);
            int px = Math.Min(nx - 1, (int)(x * nx)), py = Math.Min(ny - 1, (int)(y * ny));
            float p = density[px, py];
            // Zero-density cells and cells below the cutoff never receive trees.
            if (p <= 0 || p < settings.MinimumPreviewDensity) continue;
            // RandomUnit is below 1, so any density of 1 or more always accepts the candidate.
            if (RandomUnit(id, seed, 46) >= p) continue;
            if (settings.Shape == TreeShape.Point)
            {
                result[px, py] = 1;
                continue;
            }

            // Cone keeps the full radius, while the other crown shapes vary between 60% and 100%
            // of it.
            float radius = fullRadius *
                (settings.Shape == TreeShape.Cone ? 1 : 0.6f + 0.4f * RandomUnit(id, seed, 124));
            int extent = (int)MathF.Ceiling(radius);
            int x0 = Math.Max(0, px - extent), x1 = Math.Min(nx - 1, px + extent);
            int y0 = Math.Max(0, py - extent), y1 = Math.Min(ny - 1, py + extent);
            for (int yy = y0; yy <= y1; yy++)
            {
                for (int xx = x0; xx <= x1; xx++)
                {
                    float dx = xx - px, dy = yy - py;
                    float r2 = (dx * dx + dy * dy) / (radius * radius);
                    if (r2 > 1 || density[xx, yy] <= 0) continue;
                    float value = MathF.Sqrt(Math.Max(0, 1 - r2));
                    // Overlapping crowns take the maximum height instead of stacking.
                    result[xx, yy] = Math.Max(result[xx, yy], value);
                }
            }
        }
        previewSource = density;
        previewSettings = settings;
        previewTrees = result;
        return result;
    }

    /// <summary>
    /// Integer hash of id, seed and stream. Its top 23 bits are scaled by 2^-23, so the result is
    /// in [0, 1 - 2^-23] and never reaches 1.
    /// </summary>
    private static float RandomUnit(uint id, uint seed, uint stream)
    {
        int x = (int)id * 44 + (int)seed + (int)stream;
        x = (x ^ (int)((uint)x >> 17)) * -672_431_293;
        x = (x ^ (int)((uint)x >> 16)) * 2_039_552_773;
        return (float)((uint)(x ^ (int)((uint)x >> 17)) >> 9) * (1f / 8_388_608f);
    }

    /// <summary>
    /// Builds a 3-channel preview from this node's own committed layers, read back through
    /// Snapshot. It starts from grey 0.85 and blends toward colours for moisture, density,
    /// clearings, inhibition and snow, in that order, so later layers cover earlier ones. Missing
    /// layers are skipped. Density 1 alone gives exactly (0.15, 0.8, 0.31).
    /// </summary>
    private Map BuildComposite(Map density)
    {
        Map inhibition = Snapshot(Id, "Inhibition")?.Data;
        Map snow = Snapshot(Id, "Snow")?.Data;
        _ = Snapshot(Id, "Direction")?.Data;
        Map moisture = Snapshot(Id, "Moisture")?.Data;
        Map clearings = Snapshot(Id, "Clearing Mask")?.Data;
        Map[] inputs = [inhibition, snow, moisture, clearings];
        foreach (Map input in inputs)
            if (input != null) RequireSameGrid(density, input);
        Map composite = new Map(context.Resolution, 3);
        Parallel.For(0, density.Resolution.Y, y =>
        {
            for (int x = 0, w = density.Resolution.X; x < w; x++)
            {
                float red = 0.85f, green = 0.85f, blue = 0.85f;
                // Moisture is weighted at 40%, so it only tints the base.
                float moistureValue = moisture == null ? 0f : moisture[x, y] * 0.4f;
                Blend(ref red, ref green, ref blue, 0.15f, 0.4f, 0.62f, moistureValue);
                Blend(ref red, ref green, ref blue, 0.15f, 0.8f, 0.31f, density[x, y]);
                if (clearings != null)
                    Blend(ref red, ref green, ref blue, 0.24f, 0.8f, 0.31f, clearings[x, y]);
                if (inhibition != null)
                    Blend(ref red, ref green, ref blue, 0.62f, 0.15f, 0.1f, inhibition[x, y]);
                if (snow != null)
                    Blend(ref red, ref green, ref blue, 1f, 1f, 1f, snow[x, y]);
                composite[0, x, y] = red;
                composite[1, x, y] = green;
                composite[2, x, y] = blue;
            }
        });
        return composite;
    }

    /// <summary>
    /// Snow above the snowline, scree on slopes steeper than the slope band (spread by the flow
    /// expansion), and the slope/altitude suitability with the ridge term.
    /// </summary>
    private (Map Snow, Map Degrade, Map Suitability) BuildHabitat(Map terrain)
    {
        // Snow covers heights between 1 - Snowline and 1 with a 0.05 falloff, scaled from 0.5 to 1
        // by SnowAmount.
        Map snow = SimulateSnow ? SurfaceMasks.HeightMask(terrain.Copy(), 1 - Snowline, 1, 0.05f) * (0.5f + 0.5f * SnowAmount) : new Map(terrain.Resolution, 1, 0);
        // Scree starts at the top of the suitable slope band, so it complements suitability.
        Map scree = SimulateScree ? SurfaceMasks.SlopeMask(terrain.Copy(), Slope.Y, 90, SlopeFalloff) * ScreeFlows : new Map(terrain.Resolution, 1, 0);
        // Only positive expansion blurs the scree, with a radius of ScreeFlowExpansion * 16.
        if (SimulateScree && ScreeFlowExpansion > 0) scree = scree.Blur(ScreeFlowExpansion * 16f);
        Map suitability = SurfaceMasks.CurvedSlopeMask(terrain.Copy(), Ridges, Slope.X, Slope.Y, SlopeFalloff) *
            SurfaceMasks.HeightMask(terrain.Copy(), Altitude.X, Altitude.Y, AltitudeFalloff * 0.1f);
        return (snow, scree, suitability);
    }

    /// <summary>
    /// Rain shadow: how far each cell lies below the highest terrain upwind of it (Direction in
    /// degrees), scaled by RainShadow and softened by RainShadowVariance.
    /// </summary>
    private Map BuildOrographic(Map terrain)
    {
        // Looks upwind up to an eighth of the map width, and at least one cell.
        int w = terrain.Resolution.X, h = terrain.Resolution.Y, reach = Math.Max(1, w / 8);
        float dx = MathF.Cos(Direction * MathF.PI / 180f), dy = MathF.Sin(Direction * MathF.PI / 180f);
        var shadow = new Map(terrain.Resolution, 1, 0);
        Parallel.For(0, h, y =>
        {
            for (int x = 0; x < w; x++)
            {
                float top = terrain[x, y];
                for (int s = 1; s <= reach; s++)
                {
                    // Int casts truncate toward zero, and the walk stops at the map edge.
                    int ux = (int)(x - dx * s), uy = (int)(y - dy * s);
                    if (ux < 0 || uy < 0 || ux >= w || uy >= h) break;
                    top = MathF.Max(top, terrain[ux, uy]);
                }
                // Cells with no higher terrain upwind get 0. For example, a 0.1 drop with strength
                // 0.8 gives 0.1 * 4 * 0.8 = 0.32.
                shadow[x, y] = Math.Clamp((top - terrain[x, y]) * 4f * RainShadow, 0f, 1f);
            }
        });
        return RainShadowVariance > 0 ? shadow.Blur(RainShadowVariance * 16f) : shadow;
    }

    /// <summary>
    /// Linear interpolation toward the target colour: weight 1 replaces the colour, and 0 leaves it
    /// unchanged.
    /// </summary>
    private static void Blend(ref float r, ref float g, ref float b, float tr, float tg, float tb, float weight)
    {
        r += (tr - r) * weight;
        g += (tg - g) * weight;
        b += (tb - b) * weight;
    }

    /// <summary>
    /// Per-thread buffers for one row or column of DistanceTransform. Breaks holds one extra entry
    /// for the +∞ sentinel.
    /// </summary>
    internal sealed class DistanceScratch
    {
        public readonly float[] Input;
        public readonly float[] Output;
        public readonly int[] Sites;
        public readonly double[] Breaks;

        public DistanceScratch(int length)
        {
            Input = new float[length];
            Output = new float[length];
            Sites = new int[length];
            Breaks = new double[length + 1];
        }
    }

    /// <summary>
    /// The circle's radius is modulated by angle with sine terms of amplitude 0.22, 0.12 and 0.06,
    /// so it ranges over [0.6, 1.4] and division is safe. Softness 0 gives a hard edge. Otherwise,
    /// with softness 0.14 and a scaled radius of 0.93, the result is SmootherStep(0.5) = 0.5.
    /// </summary>
    internal static float ClearingEnvelope(float x, float y, float phase, float softness)
    {
        float angle = MathF.Atan2(y, x);
        float irregular = 1 + 0.22f * MathF.Sin(3 * angle + phase) +
            0.12f * MathF.Sin(5 * angle - phase * 1.4f) +
            0.06f * MathF.Sin(7 * angle + phase * 1.8f);
        float radius = MathF.Sqrt(x * x + y * y) / irregular;
        if (softness <= 0) return radius < 1 ? 1 : 0;
        return SmootherStep((1 - radius) / softness);
    }
}
