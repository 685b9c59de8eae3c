/*
 * Computes a forest density mask for a heightfield and scatters preview trees over it. Build
 * drives everything. It copies the input terrain and takes habitat, snow and scree from
 * BuildHabitat. It can zero cells outside hard slope and altitude limits, then builds moisture and
 * an inhibition map. It multiplies habitat, suitability and inverted inhibition by a thresholded
 * grove field and optional density variation, cuts clearings from the product and samples it into
 * tree crowns. The snow map is shared by reference: BuildExclusion writes into it before Build
 * subtracts it from suitability, so that order must hold. The only state kept between builds is
 * the preview cache, guarded by previewLock.
 */
using System;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Core;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

[Toolbox(NodeCategory.Vegetation)]
[Family("Vegetation")]
[Name("Trees")]
[Keywords("arboreal forest groves")]
[ShortCode("tr")]
[Classification(Classification.Generation)]
[CustomColorization]
[Accumulator(AccummulationType.Trees)]
[UsesAccumulation]
public partial class Trees : Node
{
    /// <summary>
    /// Upper bound on preview candidates; it equals the top of the PreviewCount range, so a
    /// PreviewCount of 2000 thousand reaches it exactly.
    /// </summary>
    private const int MaximumPreviewCandidates = 2_000_000;
    /// <summary>
    /// Mask ports appended after the fixed ports in the constructor, in this order.
    /// </summary>
    private static readonly string[] RegionalPorts = ["Moisture", "Exclusion", "AdhereToGround", "Influence"];

    /// <summary>
    /// Backing fields for the parameter properties below; each property reads and writes its field
    /// directly.
    /// </summary>
    private TreeVisualization _visualizationProxy;
    private int _previewCountProxy;
    private string _previewInfoProxy;
    private TreeShape _shapeProxy;
    private float _treeHeightProxy;
    private float _crownSizeProxy;
    private float _minimumPreviewDensityProxy;
    private int _previewSeedProxy;
    private ForestViewLayer _viewLayerProxy;

    private float _forestAmountProxy;
    private float _groveSizeProxy;
    private float _irregularityProxy;
    private float _edgeSoftnessProxy;
    private float _densityVariationProxy;
    private float _variationSizeProxy;
    private int _seedProxy;

    private float _clearingAmountProxy;
    private float _clearingSizeProxy;
    private float _clearingSoftnessProxy;

    private WaterAffinity _waterAffinityProxy;
    private float _moistureInfluenceProxy;
    private float _flowStrengthProxy;
    private float _moistureSpreadProxy;
    private float _moistureVariationProxy;
    private float _moistureBalanceProxy;
    private Float2 _moistureAltitudeProxy;

    private bool _directionalPrecipitationProxy;
    private int _directionProxy;
    private float _rainShadowProxy;
    private float _rainShadowVarianceProxy;

    private Float2 _altitudeProxy;
    private float _altitudeFalloffProxy;
    private Float2 _slopeProxy;
    private float _slopeFalloffProxy;
    private float _ridgesProxy;
    private bool _strictProxy;

    private bool _simulateSnowProxy;
    private float _snowAmountProxy;
    private float _snowlineProxy;
    private bool _simulateScreeProxy;
    private float _screeFlowsProxy;
    private float _screeFlowExpansionProxy;

    private bool _excludeExistingWaterProxy;
    private bool _excludeExistingSnowProxy;
    private AvoidTrees _avoidTreesProxy;
    private float _exclusionTrimProxy;
    private float _exclusionExpansionProxy;
    /// <summary>
    /// Guards the three preview cache fields below, which GetPreviewTrees reads and replaces
    /// together.
    /// </summary>
    private readonly Lock previewLock = new();
    private Map? previewSource;
    private Map? previewTrees;
    /// <summary>
    /// Settings the cached preview was made with, in the order: candidate count, crown size,
    /// density cutoff, shape, tree seed. A cache hit needs an exact match of all five.
    /// </summary>
    private (int, float, float, TreeShape, int) previewSettings;

    /// <summary>
    /// Both seeds start from Global.GetRandomSeed, so two new nodes produce different patterns;
    /// most other defaults repeat the values in the Parameter attributes.
    /// </summary>
    public Trees()
    {
        _previewCountProxy = 20;
        _treeHeightProxy = 0.0333333f;
        _crownSizeProxy = 0.1f;
        _minimumPreviewDensityProxy = 0.1f;
        _previewSeedProxy = Global.GetRandomSeed();

        _forestAmountProxy = 0.6f;
        _groveSizeProxy = 0.4f;
        _irregularityProxy = 0.5f;
        _edgeSoftnessProxy = 0.4f;
        _densityVariationProxy = 0.3f;
        _variationSizeProxy = 0.25f;
        _seedProxy = Global.GetRandomSeed();

        _clearingAmountProxy = 0.15f;
        _clearingSizeProxy = 0.3f;
        _clearingSoftnessProxy = 0.4f;

        _moistureInfluenceProxy = 1f;
        _flowStrengthProxy = 0.4f;
        _moistureVariationProxy = 0.5f;
        _moistureAltitudeProxy = new Float2(0f, 1f);

        _rainShadowProxy = 0.8f;
        _rainShadowVarianceProxy = 0.3f;

        _altitudeProxy = new Float2(0f, 0.8f);
        _altitudeFalloffProxy = 1f;
        _slopeProxy = new Float2(0f, 33f);
        _slopeFalloffProxy = 10f;

        _snowlineProxy = 0.1f;
        _screeFlowsProxy = 0.5f;

        _excludeExistingWaterProxy = true;
        _excludeExistingSnowProxy = true;
        _exclusionTrimProxy = 0.1f;
        Name = "Trees";
        // Ports are added in a fixed order, with the regional masks appended last.
        Ports.Add(new Port("Input", PortType.Fragment));
        Ports.Add(new Port("Texture", PortType.Mask));
        Ports.Add(new Port("Trees", PortType.Mask));
        Ports.Add(new Port("Habitat", PortType.Mask));
        Ports.Add(new Port("Suitability", PortType.Mask));
        Ports.Add(new Port("Inhibition", PortType.Mask));

        foreach (string port in RegionalPorts)
        {
            Ports.Add(new Port(port, PortType.Mask));
        }

        Version = 1;
    }

    /// <summary>
    /// Trees shows preview crowns and raises the heightfield in Build; any other choice hides the
    /// preview settings and shows ViewLayer instead.
    /// </summary>
    [SuperGroup("Generate")]
    [Group("Display", GroupType.Standard, false)]
    [Parameter(Parameters.Dropdown, TreeVisualization.Trees, 0f, 1f)]
    [Name("Visualization")]
    public TreeVisualization Visualization
    {
        get => _visualizationProxy;
        set => _visualizationProxy = value;
    }

    /// <summary>
    /// Counted in thousands: GetPreviewTrees multiplies by 1000, so the default 20 gives 20,000
    /// candidates.
    /// </summary>
    [Parameter(20f, 0f, 2000f)]
    [Name("Candidates in Thousands")]
    public int PreviewCount
    {
        get => _previewCountProxy;
        set => _previewCountProxy = value;
    }

    [Parameter(Parameters.Info)]
    [JsonIgnore, TextFormat(true, true, "")]
    public string PreviewInfo
    {
        get => _previewInfoProxy;
        set => _previewInfoProxy = value;
    }

    [Separator]
    [Parameter(Parameters.Dropdown, TreeShape.Point, 0f, 1f)]
    public TreeShape Shape
    {
        get => _shapeProxy;
        set => _shapeProxy = value;
    }

    /// <summary>
    /// Scales the 0..1 crown profile when Build adds it to the terrain; at the default, a full
    /// crown raises a cell by about 0.033.
    /// </summary>
    [Parameter(0.0333333f, 0f, 1f)]
    [Curve(3f)]
    [Name("Tree Height")]
    public float TreeHeight
    {
        get => _treeHeightProxy;
        set => _treeHeightProxy = value;
    }

    /// <summary>
    /// Crown radius is this value times 0.02 of the map width in cells, never below 0.5. For
    /// example, 0.1 on a 1024-wide map gives about 2 cells.
    /// </summary>
    [Parameter(0.1f, 0f, 1f)]
    [Curve(3f)]
    [Name("Crown Size")]
    public float CrownSize
    {
        get => _crownSizeProxy;
        set => _crownSizeProxy = value;
    }

    /// <summary>
    /// Candidates that land on density below this value are skipped before the random acceptance
    /// test.
    /// </summary>
    [Parameter(0.1f, 0f, 1f)]
    [Name("Density Cutoff")]
    public float MinimumPreviewDensity
    {
        get => _minimumPreviewDensityProxy;
        set => _minimumPreviewDensityProxy = value;
    }

    /// <summary>
    /// Independent of Seed, so trees can be reshuffled without moving groves or clearings.
    /// </summary>
    [Parameter(Parameters.Seed)]
    [Name("Tree Seed")]
    public int PreviewSeed
    {
        get => _previewSeedProxy;
        set => _previewSeedProxy = value;
    }

    [Parameter(Parameters.Buttons, ForestViewLayer.Composite, 0f, 1f)]
    [Name("View Layer")]
    public ForestViewLayer ViewLayer
    {
        get => _viewLayerProxy;
        set => _viewLayerProxy = value;
    }

    [Group("Forest", GroupType.Standard, false)]
    [Parameter(0.6f, 0f, 1f)]
    [Name("Forest Amount")]
    public float ForestAmount
    {
        get => _forestAmountProxy;
        set => _forestAmountProxy = value;
    }

    /// <summary>
    /// Drives both the grove noise scale (0.6 × size) and the detail frequency in BuildForestField.
    /// </summary>
    [Parameter(0.4f, 0.0001f, 1f)]
    [Name("Grove Size")]
    public float GroveSize
    {
        get => _groveSizeProxy;
        set => _groveSizeProxy = value;
    }

    /// <summary>
    /// Weight of the medium and fine noise added in BuildForestField; each cell moves by at most
    /// half this value.
    /// </summary>
    [Parameter(0.5f, 0f, 1f)]
    public float Irregularity
    {
        get => _irregularityProxy;
        set => _irregularityProxy = value;
    }

    /// <summary>
    /// Quartered before use as the ApplyAmount softness, so the default 0.4 ramps over threshold ±
    /// 0.1.
    /// </summary>
    [Parameter(0.4f, 0f, 1f)]
    [Name("Edge Softness")]
    public float EdgeSoftness
    {
        get => _edgeSoftnessProxy;
        set => _edgeSoftnessProxy = value;
    }

    /// <summary>
    /// Depth of the variation dip: with variation field v, a cell keeps 1 − DensityVariation × (1 −
    /// v) of its settlement.
    /// </summary>
    [Parameter(0.3f, 0f, 1f)]
    [Name("Density Variation")]
    public float DensityVariation
    {
        get => _densityVariationProxy;
        set => _densityVariationProxy = value;
    }

    [Parameter(0.25f, 0.0001f, 1f)]
    [Name("Variation Size")]
    public float VariationSize
    {
        get => _variationSizeProxy;
        set => _variationSizeProxy = value;
    }

    /// <summary>
    /// Base of the pattern seeds. Grove noise uses it directly, density variation +17, medium and
    /// fine detail +31 and +47, clearings +123; moisture flow and warp use it as well.
    /// </summary>
    [Parameter(Parameters.Seed)]
    public int Seed
    {
        get => _seedProxy;
        set => _seedProxy = value;
    }

    [Group("Clearings", GroupType.Standard, false)]
    [Parameter(0.15f, 0f, 1f)]
    [Name("Frequency")]
    public float ClearingAmount
    {
        get => _clearingAmountProxy;
        set => _clearingAmountProxy = value;
    }

    /// <summary>
    /// Sets the natural clearing radius to (0.02 + 0.08 × size) of the map width.
    /// </summary>
    [Parameter(0.3f, 0.0001f, 1f)]
    [Name("Size")]
    public float ClearingSize
    {
        get => _clearingSizeProxy;
        set => _clearingSizeProxy = value;
    }

    /// <summary>
    /// Multiplied by 0.7 to give the GroveLobe edge band for clearings.
    /// </summary>
    [Parameter(0.4f, 0f, 1f)]
    [Name("Softness")]
    public float ClearingSoftness
    {
        get => _clearingSoftnessProxy;
        set => _clearingSoftnessProxy = value;
    }

    [SuperGroup("Influences")]
    [Group("Moisture", GroupType.Standard, false)]
    [Parameter(Parameters.Dropdown, WaterAffinity.Seek, 0f, 1f)]
    [Name("Preference")]
    public WaterAffinity WaterAffinity
    {
        get => _waterAffinityProxy;
        set => _waterAffinityProxy = value;
    }

    [Parameter(1f, 0f, 1f)]
    [Name("Influence")]
    public float MoistureInfluence
    {
        get => _moistureInfluenceProxy;
        set => _moistureInfluenceProxy = value;
    }

    [Parameter(0.4f, 0f, 2f)]
    [Name("Flow Strength")]
    public float FlowStrength
    {
        get => _flowStrengthProxy;
        set => _flowStrengthProxy = value;
    }

    /// <summary>
    /// Passed to Flow2, and also used in BuildMoisture as the clip level (half this value) for the
    /// adherence copy.
    /// </summary>
    [Parameter(0f, 0f, 1f)]
    [Name("Flow Spread")]
    public float MoistureSpread
    {
        get => _moistureSpreadProxy;
        set => _moistureSpreadProxy = value;
    }

    [Parameter(0.5f, 0f, 1f)]
    [Name("Flow Variation")]
    public float MoistureVariation
    {
        get => _moistureVariationProxy;
        set => _moistureVariationProxy = value;
    }

    /// <summary>
    /// Zero skips the Balance step on both moisture maps.
    /// </summary>
    [Parameter(0f, -1f, 1f)]
    public float MoistureBalance
    {
        get => _moistureBalanceProxy;
        set => _moistureBalanceProxy = value;
    }

    /// <summary>
    /// The full 0..1 range means no altitude selector is passed to Flow2.
    /// </summary>
    [Parameter(0f, 1f, 0f, 1f)]
    public Float2 MoistureAltitude
    {
        get => _moistureAltitudeProxy;
        set => _moistureAltitudeProxy = value;
    }

    [Parameter(false, 0f, 1f)]
    [Name("Rain Shadow")]
    public bool DirectionalPrecipitation
    {
        get => _directionalPrecipitationProxy;
        set => _directionalPrecipitationProxy = value;
    }

    [Parameter(0f, 0f, 360f)]
    [Ticks(TickType.Angle)]
    [Name("Wind Direction")]
    public int Direction
    {
        get => _directionProxy;
        set => _directionProxy = value;
    }

    [Parameter(0.8f, 0f, 1f)]
    [Name("Strength")]
    public float RainShadow
    {
        get => _rainShadowProxy;
        set => _rainShadowProxy = value;
    }

    [Parameter(0.3f, 0f, 1f)]
    [Name("Variance")]
    public float RainShadowVariance
    {
        get => _rainShadowVarianceProxy;
        set => _rainShadowVarianceProxy = value;
    }

    /// <summary>
    /// With Strict on, this range is also applied with zero falloff as a hard cut.
    /// </summary>
    [Group("Terrain", GroupType.Standard, false)]
    [Parameter(0f, 0.8f, 0f, 1f)]
    public Float2 Altitude
    {
        get => _altitudeProxy;
        set => _altitudeProxy = value;
    }

    [Parameter(1f, 0f, 1f)]
    [Name("Altitude Falloff")]
    public float AltitudeFalloff
    {
        get => _altitudeFalloffProxy;
        set => _altitudeFalloffProxy = value;
    }

    /// <summary>
    /// Degrees from 0 to 90; with Strict on, cells outside this range lose all habitat.
    /// </summary>
    [Parameter(0f, 33f, 0f, 90f)]
    [Ticks(TickType.Slope)]
    public Float2 Slope
    {
        get => _slopeProxy;
        set => _slopeProxy = value;
    }

    [Parameter(10f, 0f, 90f)]
    [Ticks(TickType.Slope)]
    [Name("Slope Falloff")]
    public float SlopeFalloff
    {
        get => _slopeFalloffProxy;
        set => _slopeFalloffProxy = value;
    }

    [Parameter(0f, 0f, 1f)]
    public float Ridges
    {
        get => _ridgesProxy;
        set => _ridgesProxy = value;
    }

    [Parameter(false, 0f, 1f)]
    [Name("Strict Ranges")]
    public bool Strict
    {
        get => _strictProxy;
        set => _strictProxy = value;
    }

    [Group("Snow and Debris", GroupType.Standard, false)]
    [Parameter(false, 0f, 1f)]
    [Name("Simulate Snow")]
    public bool SimulateSnow
    {
        get => _simulateSnowProxy;
        set => _simulateSnowProxy = value;
    }

    [Parameter(0f, 0f, 1f)]
    [Name("Amount")]
    public float SnowAmount
    {
        get => _snowAmountProxy;
        set => _snowAmountProxy = value;
    }

    [Parameter(0.1f, 0f, 1f)]
    [Ticks(TickType.Altitude)]
    public float Snowline
    {
        get => _snowlineProxy;
        set => _snowlineProxy = value;
    }

    [Parameter(false, 0f, 1f)]
    [Name("Simulate Scree")]
    public bool SimulateScree
    {
        get => _simulateScreeProxy;
        set => _simulateScreeProxy = value;
    }

    [Parameter(0.5f, 0f, 1f)]
    public float ScreeFlows
    {
        get => _screeFlowsProxy;
        set => _screeFlowsProxy = value;
    }

    [Parameter(0f, -1f, 1f)]
    [Name("Scree Expansion")]
    public float ScreeFlowExpansion
    {
        get => _screeFlowExpansionProxy;
        set => _screeFlowExpansionProxy = value;
    }

    [Group("Existing Factors", GroupType.Standard, false)]
    [Parameter(true, 0f, 1f)]
    [Name("Influenced by Water")]
    public bool ExcludeExistingWater
    {
        get => _excludeExistingWaterProxy;
        set => _excludeExistingWaterProxy = value;
    }

    [Parameter(true, 0f, 1f)]
    [Name("Influenced by Snow")]
    public bool ExcludeExistingSnow
    {
        get => _excludeExistingSnowProxy;
        set => _excludeExistingSnowProxy = value;
    }

    /// <summary>
    /// All reads the accumulated trees mask. Any other non-None value takes effect only when the
    /// node feeding Input is itself a Trees node.
    /// </summary>
    [Parameter(Parameters.Dropdown, AvoidTrees.None, 0f, 1f)]
    [Name("Trees")]
    public AvoidTrees AvoidTrees
    {
        get => _avoidTreesProxy;
        set => _avoidTreesProxy = value;
    }

    /// <summary>
    /// Applied as Balance(trim, 1) to the custom inhibition mask before dilation.
    /// </summary>
    [Parameter(0.1f, 0f, 1f)]
    [Name("Mask Cutoff")]
    public float ExclusionTrim
    {
        get => _exclusionTrimProxy;
        set => _exclusionTrimProxy = value;
    }

    /// <summary>
    /// Dilation radius is 20 × this value; 0 skips dilation.
    /// </summary>
    [Parameter(0f, 0f, 1f)]
    [Curve(3f)]
    [Name("Mask Expansion")]
    public float ExclusionExpansion
    {
        get => _exclusionExpansionProxy;
        set => _exclusionExpansionProxy = value;
    }

    /// <summary>
    /// Works only from parameter state and connections: it sets VisibilityTable, EnableTable and
    /// the PreviewInfo text and touches no maps.
    /// </summary>
    internal override void UpdateUI()
    {
        bool preview = Visualization == TreeVisualization.Trees;
        bool directional = DirectionalPrecipitation;
        // Ins[1] is the same input that BuildExclusion reads as the custom inhibition mask, so
        // trim and expansion show only while it is connected.
        bool adherence = Ins[1].IsConnected;
        bool clearings = ClearingAmount > 0f;
        VisibilityTable[nameof(ViewLayer)] = !preview;
        string[] previewOnly =
        [
            nameof(PreviewCount),
            nameof(PreviewInfo),
            nameof(Shape),
            nameof(TreeHeight),
            nameof(CrownSize),
            nameof(MinimumPreviewDensity),
            nameof(PreviewSeed)
        ];

        foreach (string parameter in previewOnly)
        {
            VisibilityTable[parameter] = preview;
        }

        // Crown size matters only for shapes above Point, which paint discs instead of single
        // cells.
        EnableTable[nameof(CrownSize)] = preview && Shape > TreeShape.Point;
        EnableTable[nameof(DensityVariation)] = DensityVariation > 0f;
        EnableTable[nameof(ClearingSize)] = clearings;
        EnableTable[nameof(ClearingSoftness)] = clearings;
        EnableTable[nameof(MoistureInfluence)] = MoistureInfluence > 0f;
        VisibilityTable[nameof(RainShadow)] = directional;
        VisibilityTable[nameof(RainShadowVariance)] = directional;
        VisibilityTable[nameof(Direction)] = directional;
        VisibilityTable[nameof(ScreeFlowExpansion)] = SimulateScree;
        VisibilityTable[nameof(ScreeFlows)] = SimulateScree;
        VisibilityTable[nameof(Snowline)] = SimulateSnow;
        VisibilityTable[nameof(SnowAmount)] = SimulateSnow;
        VisibilityTable[nameof(ExclusionTrim)] = adherence;
        VisibilityTable[nameof(ExclusionExpansion)] = adherence;
        EnableTable[nameof(ExclusionTrim)] = adherence;
        EnableTable[nameof(ExclusionExpansion)] = adherence;
        // The text multiplies PreviewCount by 80, so the default 20 reads 1600K; it is not derived
        // from the map.
        PreviewInfo = $"{PreviewCount * 80}K possible pre distortion settlements";
    }

    internal override void Build()
    {
        // A missing input map aborts the build with an exception rather than producing empty
        // outputs.
        Map terrain = In.GetMap()?.Copy() ?? throw new InvalidOperationException($"{Name}: input is required.");
        (Map snow, Map scree, Map habitat) = BuildHabitat(terrain.Copy());
        // Habitat and snow are clipped before they feed Strict, BuildExclusion and the suitability
        // product.
        habitat.Clip();
        snow.Clip();
        if (Strict)
        {
            // With zero falloff the slope and altitude selectors act as hard masks. Their product
            // marks cells inside both ranges, and any cell at or below 0.01 is zeroed in habitat.
            Map slope = terrain.Copy().Slope(Slope.X, Slope.Y, 0f);
            Map altitude = terrain.Copy().Height(Altitude.X, Altitude.Y, 0f);
            Map hard = slope * altitude;
            Parallel.For(0, habitat.Resolution.Y, y =>
            {
                for (int x = 0; x < habitat.Resolution.X; x++)
                {
                    if (hard[x, y] <= 0.01f)
                    {
                        habitat[x, y] = 0f;
                    }
                }
            });
        }

        (Map moisture, Map adherence) = BuildMoisture(terrain.Copy());
        // BuildExclusion may set snow cells to 1 where accumulated snow exists, so it must run
        // before suitability subtracts snow.
        Map exclusion = BuildExclusion(habitat, snow);
        if (DirectionalPrecipitation)
        {
            Map orographic = BuildOrographic(terrain);
            exclusion += orographic;
        }

        if (SimulateScree)
        {
            exclusion += scree;
        }

        // Clipped after the orographic and scree sums, and clipped again below after moisture is
        // added.
        exclusion.Clip();

        Map grove;
        // Only a fractional amount needs the noise field. At 0 or 1 a blank map is enough, because
        // ApplyAmount fills it entirely with 0 or 1.
        if (ForestAmount > 0f && ForestAmount < 1f)
        {
            grove = BuildForestField();
        }
        else
        {
            grove = new Map(habitat.Resolution, 1, [0f]);
        }
        ApplyAmount(grove, ForestAmount, EdgeSoftness * 0.25f);
        Map? variation = null;
        if (DensityVariation > 0f && ForestAmount > 0f)
        {
            // The offset seed keeps the variation pattern apart from the main grove noise, which
            // uses Seed itself.
            variation = BuildGroveField(
                VariationSize,
                Seed + 17,
                13,
                0.4f);
        }

        float adherenceAmount = MoistureInfluence;
        float variationAmount = DensityVariation;

        // Grounding blends from 1 toward adherence by MoistureInfluence: influence 0.5 with
        // adherence 0.2 gives 0.6. At influence 0 the map is a constant 1.
        Map grounding = adherenceAmount <= 0f
            ? new Map(habitat.Resolution, 1, [1f])
            : 1f + adherenceAmount * (adherence - 1f);
        Map suitability = grounding - snow;
        suitability.Clip();
        // In Flow mode, equalized downstream moisture is added to inhibition, scaled by the
        // influence, so wetter cells are suppressed.
        if (adherenceAmount > 0f && WaterAffinity == WaterAffinity.Flow)
        {
            exclusion += moisture.Copy().Equalize() * adherenceAmount;
        }

        exclusion.Clip();
        // Each factor scales density by multiplication, so zero habitat, zero suitability or full
        // inhibition removes forest whatever the other factors are.
        Map density = habitat * suitability * (1f - exclusion);

        Map settlement = grove * density;
        if (variation != null)
        {
            // Example: DensityVariation 0.3 where the variation field is 0.2 multiplies settlement
            // by 1 − 0.3 × 0.8 = 0.76.
            settlement *= 1f - variationAmount * (1f - variation);
        }

        settlement.Clip();
        // The clearing mask is built from settlement after variation. Subtracting settlement ×
        // mask leaves settlement × (1 − mask), and the removed part is committed as Clearings.
        Map mask = BuildClearings(settlement);
        Map clearings = settlement * mask;
        settlement -= clearings;
        settlement.Clip();
        RenderAsMask(false);
        RenderAsHeightfield(true);
        // Preview trees are computed even when Visualization is not Trees, because the Trees
        // output is committed in every case.
        Map trees = GetPreviewTrees(settlement).Copy();
        Commit("Trees", trees);
        // Only the Trees visualization raises the heightfield by crowns scaled by TreeHeight;
        // otherwise the terrain passes through.
        Commit((Visualization == TreeVisualization.Trees) ? (terrain + trees * TreeHeight) : terrain.Copy(), true, true);
        Commit("Snow", snow);
        Commit("Moisture", moisture);
        Commit("Suitability", suitability);
        Commit("Scree", scree);
        Commit("Habitat", habitat);
        Commit("Inhibition", exclusion);
        Commit("Clearings", clearings);
        Commit("Density", settlement.Copy());
    }

    /// <summary>
    /// Builds inhibition from the custom mask and a previous tree mask, then forces full exclusion
    /// where accumulated water exists. Every source must share the template's grid, or the method
    /// throws.
    /// </summary>
    private Map BuildExclusion(Map template, Map snow)
    {
        Map? customInhibition = PrepareCustomInhibition(Ins[1].GetMap()?.Copy());
        Map? previousTreeMask = GetPreviousTreeMask();
        Map? existingWater = null;
        Map? existingSnow = null;
        if (ExcludeExistingWater)
        {
            Map? existingSurface = Texturize.GetAccumulation(AccumulatorType.Surface, context.Resolution, 0)?.Copy();
            Map? existingWetness = Texturize.GetAccumulation(AccumulatorType.Wetness, context.Resolution, 0)?.Copy();
            if (existingSurface != null)
            {
                RequireSameGrid(template, existingSurface);
            }

            if (existingWetness != null)
            {
                RequireSameGrid(template, existingWetness);
            }

            // Surface and wetness accumulations are summed when both exist; otherwise whichever
            // one is present is used.
            existingWater = existingSurface ?? existingWetness;
            if (existingSurface != null && existingWetness != null)
            {
                existingWater = existingSurface + existingWetness;
            }
        }

        if (ExcludeExistingSnow)
        {
            existingSnow = Texturize.GetAccumulation(AccumulatorType.Snow, context.Resolution, 0)?.Copy();
            if (existingSnow != null)
            {
                RequireSameGrid(template, existingSnow);
            }
        }

        if (customInhibition != null)
        {
            RequireSameGrid(template, customInhibition);
        }

        if (previousTreeMask != null)
        {
            RequireSameGrid(template, previousTreeMask);
        }

        Map inhibition;
        if (customInhibition != null)
        {
            // Union of the two masks as 1 − (1 − a)(1 − b): 0.5 and 0.5 give 0.75, not 1.
            inhibition = previousTreeMask == null
                ? customInhibition.Copy()
                : 1f - (1f - customInhibition) * (1f - previousTreeMask);
        }
        else
        {
            // With neither mask present, inhibition starts as all zeros.
            inhibition = previousTreeMask?.Copy() ?? new Map(template.Resolution, 1, [0f]);
        }

        if (existingWater != null || existingSnow != null)
        {
            Parallel.For(0, inhibition.Resolution.Y, y =>
            {
                for (int x = 0; x < inhibition.Resolution.X; x++)
                {
                    // Any water above 0.01 excludes the cell completely, whatever the masks said.
                    if (existingWater != null && existingWater[x, y] > 0.01f)
                    {
                        inhibition[x, y] = 1f;
                    }

                    if (existingSnow != null && existingSnow[x, y] > 0.01f)
                    {
                        // Accumulated snow is written into the caller's snow map, not into
                        // inhibition; Build later subtracts that map from suitability and commits
                        // it as Snow.
                        snow[x, y] = 1f;
                    }

                }
            });
        }

        return inhibition;
    }

    /// <summary>
    /// Derives two maps from one flow simulation. The normalized downstream map becomes the
    /// Moisture output and the Flow-mode inhibition; the equalized adherence map is what grounding
    /// blends in.
    /// </summary>
    private (Map Moisture, Map Adherence) BuildMoisture(Map terrain)
    {
        Map? altitude = MoistureAltitude.X == 0f && MoistureAltitude.Y == 1f
            ? null
            : Selectors.Altitude(ref terrain, MoistureAltitude.X, MoistureAltitude.Y, 0.1f);
        Map flow = Simulations.Flow2(terrain, altitude, FlowStrength, MoistureSpread, Seed);
        Map downstream = flow.Copy().Normalize();
        downstream.Clip();
        if (MoistureBalance != 0f)
        {
            downstream = downstream.Balance(MoistureBalance);
        }

        Map adherence = flow.Equalize();
        if (MoistureBalance != 0f)
        {
            adherence = adherence.Balance(MoistureBalance);
        }

        // Any preference other than Seek inverts adherence, so low-flow cells score high.
        if (WaterAffinity != WaterAffinity.Seek)
        {
            adherence = adherence.Invert();
        }

        if (MoistureVariation > 0f)
        {
            // Displaces adherence by a fractal warp built from its own copy, with strength set by
            // MoistureVariation and a seed offset from Seed.
            adherence = adherence.Warp(
                Warps.FractalWarp(
                    adherence.Copy(),
                    20f,
                    MoistureVariation,
                    true,
                    0f,
                    WarpNoiseType.CellValue,
                    0.5f,
                    13,
                    0.7f,
                    false,
                    1,
                    IterativeWarpMode.ConfirmOutsideBounds,
                    EdgeBehaviour.Clamp,
                    29 + Seed,
                    null,
                    0f,
                    1.25f,
                    0.35f));
        }

        adherence = adherence.Normalize();
        // A copy clipped at MoistureSpread × 0.5 is combined back into adherence, and the result
        // is normalized again.
        adherence = adherence.Combine(adherence.Copy().Clip(MoistureSpread * 0.5f)).Normalize();
        adherence.Clip();
        return (downstream, adherence);
    }

    /// <summary>
    /// Adds two rotated value-noise layers on top of a multifractal grove field, so grove edges
    /// wobble at scales tied to GroveSize.
    /// </summary>
    private Map BuildForestField()
    {
        float size = GroveSize;
        Map forest = BuildGroveField(
            0.6f * size,
            Seed,
            13,
            0.25f);

        int width = forest.Resolution.X;
        int height = forest.Resolution.Y;
        // Smaller groves give higher frequency: size 0.4 gives 3 + 15 × 0.36 = 8.4, size 1 gives
        // 3, and sizes near 0 approach 18.
        float frequency = 3f + 15f * (1f - size) * (1f - size);
        float irregularity = Irregularity;
        int mediumSeed = Seed + 31;
        int fineSeed = Seed + 47;
        Parallel.For(0, height, y =>
        {
            for (int x = 0; x < width; x++)
            {
                float u = (x + 0.5f) / width;
                float v = (y + 0.5f) / width;
                // Each layer samples in rotated coordinates, since (0.8, 0.6) and (0.28, 0.96) are
                // unit vectors, with fixed offsets added. The fine layer runs at 2.7 times the
                // frequency.
                float medium = SmoothNoise((0.8f * u - 0.6f * v) * frequency + 17.3f, (0.6f * u + 0.8f * v) * frequency - 41.7f, mediumSeed);
                float fine = SmoothNoise((0.28f * u + 0.96f * v) * frequency * 2.7f - 9.1f, (-0.96f * u + 0.28f * v) * frequency * 2.7f + 23.9f, fineSeed);
                // Both layers are centred on zero and weighted 0.66 and 0.34, so a cell shifts by
                // at most half of Irregularity before ApplyAmount thresholds it.
                forest[x, y] = forest[x, y] + irregularity * (0.66f * (medium - 0.5f) + 0.34f * (fine - 0.5f));
            }
        });

        return forest;
    }

    /// <summary>
    /// Value noise: the four surrounding lattice values are blended bilinearly with SmootherStep
    /// weights. The result stays within their range and its slope is continuous across cell
    /// borders.
    /// </summary>
    private static float SmoothNoise(float x, float y, int seed)
    {
        int x0 = (int)MathF.Floor(x);
        int y0 = (int)MathF.Floor(y);
        float tx = SmootherStep(x - x0);
        float ty = SmootherStep(y - y0);
        float a = LatticeNoise(x0, y0, seed);
        float b = LatticeNoise(x0 + 1, y0, seed);
        float c = LatticeNoise(x0, y0 + 1, seed);
        float d = LatticeNoise(x0 + 1, y0 + 1, seed);
        float ab = a + ((b - a) * tx);
        float cd = c + ((d - c) * tx);
        return ab + ((cd - ab) * ty);
    }

    /// <summary>
    /// Hashes the lattice point through RandomUnit, folding y into the stream argument, so values
    /// share RandomUnit's range.
    /// </summary>
    private static float LatticeNoise(int x, int y, int seed) => RandomUnit((uint)x, (uint)seed, (uint)(y * 7919));

    /// <summary>
    /// Cuts up to 51 lobed elliptical clearings into the forest footprint and returns a mask of
    /// clearing strength. Candidate positions depend only on Seed, ClearingAmount and map size;
    /// acceptance also depends on the footprint.
    /// </summary>
    private Map BuildClearings(Map forest)
    {
        Map result = new(forest.Resolution, 1, [0f]);
        float amount = ClearingAmount;
        // With no clearings requested, the all-zero mask makes the later subtraction in Build
        // remove nothing.
        if (amount <= 0f)
        {
            return result;
        }

        int width = forest.Resolution.X;
        int height = forest.Resolution.Y;
        Map footprint = forest.Copy();
        float cutoff = 0.01f;
        Parallel.For(0, footprint.Resolution.Y, y =>
        {
            for (int x = 0; x < footprint.Resolution.X; x++)
            {
                // Binary footprint: any settlement of 0.01 or more counts as forest.
                footprint[x, y] = footprint[x, y] >= cutoff ? 1f : 0f;
            }
        });

        // Squared distance from each forest cell to the nearest non-forest cell; on a map with no
        // gaps every cell stays infinite.
        Map outside = DistanceToOutside(footprint);
        float naturalRadius = (0.02f + 0.08f * ClearingSize) * width;
        float minimumRadius = MathF.Max(4f, 0.004f * width);
        float softness = ClearingSoftness * 0.7f;
        // Example: ClearingAmount 0.15 gives chance 7.5. SmootherStep(7.5 − index) is 1 for
        // indices 0 to 6, 0.5 for index 7 and 0 at index 8, where the loop stops. At amount 1,
        // indices 0 to 49 run at full strength and index 50 ends the loop.
        float chance = amount * 50f;
        uint seed = (uint)(Seed + 123);
        int attempts = 51;
        for (int index = 0; index < attempts; index++)
        {
            float strength = SmootherStep(chance - index);
            if (strength <= 0f)
            {
                break;
            }

            uint candidate = (uint)index;
            // Centres come from per-index hashes, so attempt n lands in the same place whatever
            // earlier attempts did; the Min keeps the index on the grid.
            int centreX = Math.Min(width - 1, (int)(RandomUnit(candidate, seed, 12) * width));
            int centreY = Math.Min(height - 1, (int)(RandomUnit(candidate, seed, 131) * height));
            int centreIndex = centreY * width + centreX;
            if (footprint[centreX, centreY] == 0f)
            {
                continue;
            }

            // The stored distance is squared, hence the square root. Then 1.5 cells are
            // subtracted, the distance to the map border caps the value (this also bounds a
            // gapless forest's infinity), and minimumRadius is removed to leave an untouched rim.
            float distance = MathF.Sqrt(outside.Data[centreIndex]) - 1.5f;
            distance = Math.Min(distance, Math.Min(Math.Min(centreX, width - 1 - centreX), Math.Min(centreY, height - 1 - centreY)));
            distance -= minimumRadius;
            float radiusX = naturalRadius * (0.7f + 0.8f * RandomUnit(candidate, seed, 14));
            // The major radius is capped at distance / 1.5 because the scan reaches 1.5 radii from
            // the centre. Example on a 1024-wide map at default size: the natural radius is about
            // 45. With 30 cells of room, radiusZ is 20 and passes the max(2.5, 0.35 × 45 = 15.75)
            // test. With 20 cells of room it becomes 13.3 and is rejected.
            float radiusZ = MathF.Min(radiusX, distance / 1.5f);
            if (radiusZ < MathF.Max(2.5f, radiusX * 0.35f))
            {
                continue;
            }

            // The minor radius is 35 to 70 percent of the major radius, giving an elongated
            // ellipse at a random angle.
            float secondaryRadius = radiusZ * (0.35f + 0.35f * RandomUnit(candidate, seed, 15));
            float rotation = RandomUnit(candidate, seed, 10) * 6.2831855f;
            float cosine = MathF.Cos(rotation);
            float sine = MathF.Sin(rotation);
            float taper = RandomUnit(candidate, seed, 102) * 6.2831855f;
            float asymmetry = (RandomUnit(candidate, seed, 9) - 0.5f) * 0.5f;
            int extent = (int)MathF.Ceiling(radiusZ * 1.5f);
            int left = Math.Max(0, centreX - extent);
            int right = Math.Min(width - 1, centreX + extent);
            int top = Math.Max(0, centreY - extent);
            int bottom = Math.Min(height - 1, centreY + extent);
            for (int y = top; y <= bottom; y++)
            {
                for (int x = left; x <= right; x++)
                {
                    int offset = y * width + x;
                    // Cells outside the forest, or within minimumRadius of its edge (compared in
                    // squared units), are never cleared.
                    if (footprint[x, y] == 0f || outside.Data[offset] <= minimumRadius * minimumRadius)
                    {
                        continue;
                    }

                    float relativeX = x - centreX;
                    float relativeY = y - centreY;
                    float axisX = (cosine * relativeX + sine * relativeY) / radiusZ;
                    float axisY = (-sine * relativeX + cosine * relativeY) / secondaryRadius;
                    // Main lobe offset 0.2 along the major axis and shifted across it by
                    // asymmetry. A smaller tail lobe sits 0.9 along the axis, with squeezed axes
                    // and opposite phase. The larger of the two, scaled by strength, is kept.
                    float clearing = GroveLobe(axisX + 0.2f, axisY - asymmetry, phase: taper, softness);
                    float tailX = (axisX - 0.9f) / 0.45f;
                    float tailY = (axisY + asymmetry) / 0.6f;
                    float tail = GroveLobe(tailX, tailY, phase: taper + 3.14159f, softness);
                    float value = MathF.Max(clearing, tail) * strength;
                    // Max rather than sum, so overlapping clearings never exceed the strongest
                    // single clearing.
                    result[x, y] = MathF.Max(result[x, y], value);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Multifractal noise at the context resolution, normalized and clipped. Size is clamped to
    /// 0.01..1, and only size, seed, octaves and gain differ between callers.
    /// </summary>
    private Map BuildGroveField(float size, int seed, int octaves, float gain)
    {
        Map field = Noises.MultiFractal(
            context.Resolution,
            MultifractalNoiseType.MultiFractal,
            false,
            octaves,
            Math.Clamp(size, 0.01f, 1f),
            0.5f,
            gain,
            0.1f,
            seed,
            VariationType.None,
            0f,
            0f,
            0.3f,
            0.25f,
            0.5f,
            Perturb.None,
            1f,
            0.5f,
            3,
            0.4f,
            0.5f,
            3,
            0f,
            1f,
            0f,
            default,
            new Vector2(-1f, 0f),
            new Vector2(1.5f, -1f)).Normalize();
        field.Clip();
        return field;
    }

    /// <summary>
    /// Turns a noise field into grove coverage in place by a soft threshold chosen from amount; an
    /// amount at or beyond 0 or 1 fills the map with 0 or 1 outright.
    /// </summary>
    private static void ApplyAmount(Map map, float amount, float softness)
    {
        if (amount <= 0f || amount >= 1f)
        {
            Fill(amount <= 0f ? 0f : 1f);
            return;
        }

        // Example: amount 0.6 with softness 0.1 gives threshold 1.1 − 0.72 = 0.38. Values up to
        // 0.28 become 0, values from 0.48 become 1, and values between ease in. Raising amount
        // lowers the threshold, so more of the field becomes forest.
        float threshold = 1f + softness - amount * (1f + 2f * softness);
        Parallel.For(0, map.Resolution.Y, y =>
        {
            for (int x = 0; x < map.Resolution.X; x++)
            {
                map[x, y] = GroveThreshold(map[x, y], threshold, softness);
            }
        });

        void Fill(float fill) =>
            Parallel.For(0, map.Resolution.Y, y =>
            {
                for (int x = 0; x < map.Resolution.X; x++)
                {
                    map[x, y] = fill;
                }
            });
    }

    /// <summary>
    /// Zero softness gives a hard step at the threshold; otherwise the ramp spans threshold ±
    /// softness.
    /// </summary>
    private static float GroveThreshold(float value, float threshold, float softness)
    {
        if (softness <= 0f)
        {
            return value >= threshold ? 1f : 0f;
        }

        return SmootherStep((value - threshold + softness) / (2f * softness));
    }

    /// <summary>
    /// Quintic 6t^5 − 15t^4 + 10t^3 on input clamped to 0..1. It maps 0 to 0, 0.5 to 0.5 and 1 to
    /// 1, with flat ends; inputs out of range return 0 or 1.
    /// </summary>
    private static float SmootherStep(float value)
    {
        value = Math.Clamp(value, 0f, 1f);
        return value * value * value * (value * (6f * value - 15f) + 10f);
    }

    /// <summary>
    /// Compares only width and height and throws InvalidOperationException on any mismatch, which
    /// propagates out of Build.
    /// </summary>
    private static void RequireSameGrid(Map a, Map b)
    {
        if (a.Resolution.X != b.Resolution.X || a.Resolution.Y != b.Resolution.Y)
        {
            throw new InvalidOperationException("Attached Trees inputs do not match the current grid resolution.");
        }
    }

    /// <summary>
    /// Null passes straight through. Otherwise trim and then dilation are applied in that order,
    /// each skipped at 0, and the result is clipped. For example, expansion 0.5 dilates with radius
    /// 10.
    /// </summary>
    private Map? PrepareCustomInhibition(Map? custom)
    {
        if (custom == null)
        {
            return null;
        }

        if (ExclusionTrim > 0f)
        {
            custom = custom.Balance(ExclusionTrim, 1f);
        }

        if (ExclusionExpansion > 0f)
        {
            custom = custom.Dilate(KernalType.Square, 20f * ExclusionExpansion, 1, 0f);
        }

        custom.Clip();
        return custom;
    }

    private Map? GetPreviousTreeMask()
    {
        Map? previous = null;
        if (AvoidTrees == AvoidTrees.All)
        {
            previous = Texturize.GetAccumulation(AccumulatorType.TreesAdjacency, context.Resolution, 0)?.Copy();
        }
        else if (AvoidTrees != AvoidTrees.None && In.GetConnectedNode() is Trees connected)
        {
            // Reads the upstream node's committed Trees output by its Id; the result is null when
            // that node has stored none.
            previous = OutputStore.Get(connected.Id, "Trees")?.Data?.Copy();
        }

        previous?.Clip();
        return previous;
    }

    /// <summary>
    /// Squared Euclidean distance to the nearest zero cell, computed as two separable
    /// one-dimensional passes: rows from the binary input, then columns over the row results.
    /// Parallel.For's local state gives each worker its own DistanceScratch, so buffers are not
    /// shared between threads.
    /// </summary>
    private static Map DistanceToOutside(Map regions)
    {
        int width = regions.Resolution.X;
        int height = regions.Resolution.Y;
        Map distance = new(regions.Resolution, 1, [0f]);
        Parallel.For(0, height, () => new DistanceScratch(width), (y, _, scratch) =>
        {
            int row = y * width;
            for (int x = 0; x < width; x++)
            {
                // Forest cells start infinite and non-forest cells start at 0, so the row pass
                // yields the squared distance to the nearest zero in the row.
                scratch.Input[x] = regions[x, y] > 0f ? float.PositiveInfinity : 0f;
            }

            DistanceTransform(scratch, width);
            for (int x = 0; x < width; x++)
            {
                distance.Data[row + x] = scratch.Output[x];
            }

            return scratch;
        }, _ => { });

        Parallel.For(0, width, () => new DistanceScratch(height), (x, _, scratch) =>
        {
            for (int y = 0; y < height; y++)
            {
                scratch.Input[y] = distance.Data[y * width + x];
            }

            DistanceTransform(scratch, height);
            for (int y = 0; y < height; y++)
            {
                distance.Data[y * width + x] = scratch.Output[y];
            }

            return scratch;
        }, _ => { });

        return distance;
    }

    /// <summary>
    /// Builds the lower envelope of the parabolas (i − q)² + input[q] over the finite samples, then
    /// reads each output from the parabola covering it. Infinite samples are never sites, and a
    /// line with no finite sample stays infinite.
    /// </summary>
    private static void DistanceTransform(DistanceScratch scratch, int length)
    {
        float[] input = scratch.Input;
        float[] output = scratch.Output;
        int[] sites = scratch.Sites;
        double[] breaks = scratch.Breaks;
        int lastSite = -1;
        for (int index = 0; index < length; index++)
        {
            if (!float.IsFinite(input[index]))
            {
                continue;
            }

            double position = double.NegativeInfinity;
            while (lastSite >= 0)
            {
                int site = sites[lastSite];
                // Position where the new parabola overtakes the one on top of the stack. While
                // that crossing lies at or before the top's own start, the top can never be lowest
                // and is popped.
                position = (input[index] + (double)index * index - input[site] - (double)site * site) / (2d * (index - site));
                if (position > breaks[lastSite])
                {
                    break;
                }

                lastSite--;
            }

            lastSite++;
            sites[lastSite] = index;
            breaks[lastSite] = lastSite == 0 ? double.NegativeInfinity : position;
            // Breaks needs one more slot than sites, because the end marker goes after the newest
            // site.
            breaks[lastSite + 1] = double.PositiveInfinity;
        }

        if (lastSite < 0)
        {
            Array.Fill(output, float.PositiveInfinity, 0, length);
            return;
        }

        int site2 = 0;
        for (int index = 0; index < length; index++)
        {
            // Advance to the parabola whose interval contains index. Example: with sites at 2 and
            // 8 (both 0), the break is at 5, so index 4 takes site 2 and gets 4.
            while (site2 < lastSite && breaks[site2 + 1] < index)
            {
                site2++;
            }

            int delta = index - sites[site2];
            output[index] = (float)((double)delta * delta + input[sites[site2]]);
        }
    }

    /// <summary>
    /// Per-thread buffers sized for one row or column; Breaks needs length + 1 entries.
    /// </summary>
    private sealed class DistanceScratch(int length)
    {
        public readonly float[] Input = new float[length];
        public readonly float[] Output = new float[length];
        public readonly int[] Sites = new int[length];
        public readonly double[] Breaks = new double[length + 1];
    }

    /// <summary>
    /// Scatters candidates over the density map, accepts each with probability equal to its
    /// density, and draws single cells or hemispherical crowns. The result is cached by density
    /// instance and settings under previewLock.
    /// </summary>
    private Map GetPreviewTrees(Map density)
    {
        int requestedCandidates = (int)Math.Clamp(PreviewCount * 1000d, 0d, MaximumPreviewCandidates);
        (int, float, float, TreeShape, int) settings = (requestedCandidates, CrownSize, MinimumPreviewDensity, Shape, PreviewSeed);
        using Lock.Scope scope = previewLock.EnterScope();
        // Reference equality: only the same Map instance with identical settings reuses the cached
        // trees; a new map with equal contents rebuilds them.
        if (ReferenceEquals(previewSource, density) && previewTrees != null && previewSettings == settings)
        {
            return previewTrees;
        }

        Map result = new(density.Resolution, 1, [0f]);
        int width = density.Resolution.X;
        int height = density.Resolution.Y;
        float radius = Math.Max(0.5f, settings.Item2 * 0.02f * width);
        for (int index = 0; index < settings.Item1; index++)
        {
            uint id = (uint)index;
            // Positions and acceptance depend only on index and PreviewSeed, so raising the count
            // keeps earlier candidates where they were.
            uint preview = (uint)settings.Item5;
            float randomX = RandomUnit(id, preview, 0x9E3779B9);
            float randomY = RandomUnit(id, preview, 7919);
            int x = Math.Min(width - 1, (int)(randomX * width));
            int y = Math.Min(height - 1, (int)(randomY * height));
            float value = density[x, y];
            // Example: a candidate on density 0.3 passes the default 0.1 cutoff and is kept about
            // 30 percent of the time; below the cutoff it is dropped outright.
            if (value <= 0f || value < settings.Item3 || RandomUnit(id, preview, 104729) >= value)
            {
                continue;
            }

            if (settings.Item4 == TreeShape.Point)
            {
                result[x, y] = 1f;
                continue;
            }

            // Circular crowns use the full radius; other non-Point shapes vary it between 60 and
            // 100 percent.
            float treeRadius = radius * (settings.Item4 == TreeShape.Circular ? 1f : (0.6f + 0.4f * RandomUnit(id, preview, 121)));
            int extent = (int)MathF.Ceiling(treeRadius);
            int left = Math.Max(0, x - extent);
            int right = Math.Min(width - 1, x + extent);
            int top = Math.Max(0, y - extent);
            int bottom = Math.Min(height - 1, y + extent);
            for (int py = top; py <= bottom; py++)
            {
                for (int px = left; px <= right; px++)
                {
                    float dx = px - x;
                    float dy = py - y;
                    float normalised = (dx * dx + dy * dy) / (treeRadius * treeRadius);
                    // Crowns are not painted onto zero-density cells, so they stop at forest
                    // edges.
                    if (normalised > 1f || density[px, py] <= 0f)
                    {
                        continue;
                    }

                    // Hemisphere profile sqrt(1 − d²/r²), combined by max so overlapping crowns
                    // keep the taller value.
                    float treeHeight = MathF.Sqrt(Math.Max(0f, 1f - normalised));
                    result[px, py] = Math.Max(result[px, py], treeHeight);
                }
            }
        }

        // The cache is replaced as a whole while the lock is still held.
        previewSource = density;
        previewSettings = settings;
        previewTrees = result;
        return result;
    }

    /// <summary>
    /// Stateless integer hash of id, seed and stream, so any draw can be recomputed from its three
    /// inputs. It mixes with wrapping multiplies and xor-shifts, then keeps the top 24 bits and
    /// scales them to a float.
    /// </summary>
    private static float RandomUnit(uint id, uint seed, uint stream)
    {
        unchecked
        {
            int value = (int)id * (int)0x9E3779B9 + (int)seed + (int)stream;
            value = (value ^ (int)((uint)value >> 16)) * 0x7feb352d;
            value = (value ^ (int)((uint)value >> 15)) * (int)0x846ca68b;
            return ((uint)(value ^ (int)((uint)value >> 16)) >> 8) * 5.9604645E-08f;
        }
    }

    /// <summary>
    /// Builds an RGB preview that starts at mid grey and blends toward one colour per layer. Later
    /// layers override earlier ones, and snow, blended last, wins. Layers come from this node's
    /// committed outputs; missing ones are skipped, and present ones must match the density grid.
    /// </summary>
    private Map BuildComposite(Map density)
    {
        Map? inhibition = OutputStore.Get(Id, "Inhibition")?.Data;
        Map? snow = OutputStore.Get(Id, "Snow")?.Data;
        _ = OutputStore.Get(Id, "Scree")?.Data;
        Map? moisture = OutputStore.Get(Id, "Moisture")?.Data;
        Map? clearings = OutputStore.Get(Id, "Clearings")?.Data;
        foreach (Map? secondary in new[] { inhibition, snow, moisture, clearings })
        {
            if (secondary != null)
            {
                RequireSameGrid(density, secondary);
            }
        }

        Map result = new(context.Resolution, 3);
        Parallel.For(0, density.Resolution.Y, y =>
        {
            for (int x = 0; x < density.Resolution.X; x++)
            {
                float red = 0.35f;
                float green = 0.35f;
                float blue = 0.35f;
                // Moisture is scaled by 0.4, so even full moisture only partly tints the base.
                float wet = moisture == null ? 0f : moisture[x, y] * 0.4f;
                Blend(ref red, ref green, ref blue, 0.2f, 0.4f, 0.55f, wet);
                Blend(ref red, ref green, ref blue, 0.15f, 0.7f, 0.18f, density[x, y]);
                if (clearings != null)
                {
                    Blend(ref red, ref green, ref blue, 0.6f, 0.7f, 0.18f, clearings[x, y]);
                }

                if (inhibition != null)
                {
                    Blend(ref red, ref green, ref blue, 0.55f, 0.15f, 0.1f, inhibition[x, y]);
                }

                if (snow != null)
                {
                    Blend(ref red, ref green, ref blue, 1f, 1f, 1f, snow[x, y]);
                }

                result[0, x, y] = red;
                result[1, x, y] = green;
                result[2, x, y] = blue;
            }
        });

        return result;
    }

    /// <summary>
    /// Linear interpolation toward the target colour: weight 0 leaves the colour unchanged, 1
    /// replaces it, 0.5 lands halfway.
    /// </summary>
    private static void Blend(
            ref float r,
            ref float g,
            ref float b,
            float tr,
            float tg,
            float tb,
            float weight)
    {
        r += (tr - r) * weight;
        g += (tg - g) * weight;
        b += (tb - b) * weight;
    }

    /// <summary>
    /// Soft lobe membership test. The unit radius is modulated by the 3rd, 5th and 7th harmonics of
    /// the angle, shifted by phase, giving a wavy outline between 0.65 and 1.35 that is always
    /// positive. The result is 1 inside, 0 outside, with a SmootherStep band of width softness just
    /// inside the outline.
    /// </summary>
    internal static float GroveLobe(float x, float y, float phase, float softness)
    {
        float angle = MathF.Atan2(y, x);
        float grove = 1f + 0.18f * MathF.Sin(3f * angle + phase) + 0.12f * MathF.Sin(5f * angle - phase * 1.3f) + 0.05f * MathF.Sin(7f * angle + phase * 1.7f);

        float radius = MathF.Sqrt(x * x + y * y) / grove;
        if (softness <= 0f)
        {
            return radius < 1f ? 1f : 0f;
        }

        return SmootherStep((1f - radius) / softness);
    }
}
