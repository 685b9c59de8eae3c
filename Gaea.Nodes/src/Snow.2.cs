/*
 * Simulates snowfall, settling and melt over an incoming heightmap, committing a primary map and
 * three keyed result maps. Build can take an optional melts map and an optional end-point map from
 * their ports. When no melts map is given and MeltType is Remnants, it derives one from flooded
 * basins of the input instead. A 2D contour gizmo sets SnowLine by sampling the input height at
 * the clicked point. The sampled map is cached in heightCheck, which Gizmo2DPosition clears and
 * Build clears whenever this node is not the active one. UpdateUI hides the melt and remnant
 * settings while the linked port is connected.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

[Family("Snow")]
[Name("Snow")]
[ShortCode("sn")]
[Toolbox(NodeCategory.Modify)]
[Gizmo(GizmoType.Contour)]
[CustomColorization]
[Classification(Classification.Native)]
[Accumulator(AccummulationType.Fluid)]
public class Snow : Node
{
    private float duration;
    private float intensity;
    private float settleThaw;
    private MeltType meltType;
    private float melt;
    private float meltRemnants;
    private int direction;
    private float snowLine;
    private float slipOffAngle;
    private float adheredSnowMass;
    private float modelScale;
    private bool realScale;
    private int terrainScale;
    private int verticality;
    private int seed;
    private bool includeExistingSnow;

    /// <summary>
    /// Caches the input map so that repeated gizmo hits sample heights without fetching the input
    /// again; it is null until the first hit after a reset.
    /// </summary>
    internal Map? heightCheck;

    public Snow()
    {
        // These defaults match the Parameter attributes; melt, meltRemnants, direction and
        // snowLine start at zero.
        duration = 0.25f; intensity = 0.25f; settleThaw = 0.25f;
        realScale = true;
        terrainScale = 5000; verticality = 3200;
        // Each new node draws its own random seed rather than sharing a fixed one.
        seed = Global.GetRandomSeed();
        slipOffAngle = 38f; adheredSnowMass = 12f; modelScale = 5f;
        Name = "Snow";
        Ports.Add(new Port(SnowLabels.InputPort1, PortType.In));
        Ports.Add(new Port(SnowLabels.InputPort2, PortType.In));
        // The primary output is named with a literal rather than a SnowLabels entry.
        Ports.Add(new Port("Snow", PortType.Out));
        Ports.Add(new Port(SnowLabels.OutputPort2, PortType.Out));
        Ports.Add(new Port(SnowLabels.OutputPort3, PortType.Out));
    }

    [Group("Snow")]
    [Parameter(0.25f, 0f, 1f)]
    public float Duration
    {
        get => duration;
        set => duration = value;
    }

    [Parameter(0.25f, 0f, 1f)]
    public float Intensity
    {
        get => intensity;
        set => intensity = value;
    }

    [Name("Settle Duration")]
    [Parameter(0.25, 0f, 1f)]
    public float SettleThaw
    {
        get => settleThaw;
        set => settleThaw = value;
    }

    [Group("Melt")]
    [Parameter(Engine.Fx.Parameters.KeyedListString, MeltType.Uniform, 0f, 1f)]
    public MeltType MeltType
    {
        get => meltType;
        set => meltType = value;
    }

    [Parameter(0f, 0f, 1f)]
    public float Melt
    {
        get => melt;
        set => melt = value;
    }

    [Parameter(0f, 0f, 1f)]
    public float MeltRemnants
    {
        get => meltRemnants;
        set => meltRemnants = value;
    }

    /// <summary>
    /// Build uses Direction only in the basin flood that runs when MeltType is Remnants and no
    /// melts map is given.
    /// </summary>
    [Parameter(0f, 0f, 360f)]
    public int Direction
    {
        get => direction;
        set => direction = value;
    }

    /// <summary>
    /// Besides being edited directly, this value is overwritten by Gizmo2DHit with a height sampled
    /// from the input.
    /// </summary>
    [Ticks(TickType.Exposure)]
    [Parameter(0f, 0f, 1f)]
    public float SnowLine
    {
        get => snowLine;
        set => snowLine = value;
    }

    [Group("Advanced")]
    [Parameter(38f, 0f, 90f)]
    [Name("Slip-off angle")]
    public float SlipOffAngle
    {
        get => slipOffAngle;
        set => slipOffAngle = value;
    }

    [Parameter(12f, 0f, 30f)]
    [Name("Adhered snow mass")]
    public float AdheredSnowMass
    {
        get => adheredSnowMass;
        set => adheredSnowMass = value;
    }

    [Parameter(5f, 1f, 16f)]
    [Name("Model scale")]
    public float ModelScale
    {
        get => modelScale;
        set => modelScale = value;
    }

    [Parameter(true, 0f, 1f)]
    [Name("Real Scale")]
    public bool RealScale
    {
        get => realScale;
        set => realScale = value;
    }

    [Parameter(5000f, 500f, 20000f)]
    [Name("Terrain Scale")]
    public int TerrainScale
    {
        get => terrainScale;
        set => terrainScale = value;
    }

    [Parameter(3200f, 50f, 20000f)]
    [Name("Verticality")]
    public int Verticality
    {
        get => verticality;
        set => verticality = value;
    }

    [Parameter(Parameters.Seed)]
    public int Seed
    {
        get => seed;
        set => seed = value;
    }

    [Parameter(false, 0f, 1f)]
    public bool IncludeExistingSnow
    {
        get => includeExistingSnow;
        set => includeExistingSnow = value;
    }

    internal override System.Numerics.Vector3 Gizmo2DPosition()
    {
        // Clearing the cache here makes the next hit re-read the input, which may have changed
        // since the last one.
        heightCheck = null;
        return new System.Numerics.Vector3(0.5f, 0.5f, SnowLine);
    }

    internal override void Gizmo2DHit(System.Numerics.Vector3 hit, float rotate = 0, float scale = 1f)
    {
        heightCheck ??= NodeInputs.GetMap(In);
        // Hit X and Y are treated as fractions of the map and truncated to pixel indices; for
        // example, a hit at (0.5, 0.25) on a 1024 by 1024 map samples [512, 256].
        var test = heightCheck[(int)(hit.X * heightCheck.Resolution.X),(int)(hit.Y * heightCheck.Resolution.Y)];
        // The snow line takes the raw height at that pixel, so it is in the same units as the
        // input heightmap.
        SnowLine = test;
    }

    internal override void UpdateUI()
    {
        // When the linked port is connected, the melt slider and both remnant settings are hidden,
        // whatever MeltType is.
        bool endpointValid = NodeInputs.GetPort(this, SnowLabels.LinkedPort).IsConnected;
        // Both scale settings are shown only when RealScale is off.
        VisibilityTable[SnowLabels.ScaleSetting1] = RealScale == false;
        VisibilityTable[SnowLabels.ScaleSetting2] = RealScale == false;
        VisibilityTable[SnowLabels.MeltSetting] = endpointValid == false;
        // The remnant settings appear only when the port is unconnected and MeltType is Remnants.
        VisibilityTable[SnowLabels.RemnantSetting1] = endpointValid ? false : MeltType == MeltType.Remnants;
        VisibilityTable[SnowLabels.RemnantSetting2] = endpointValid ? false : MeltType == MeltType.Remnants;

    }

    internal override void Build()
    {
        // Drops the gizmo's cached height map unless this node is the one PerformanceCache treats
        // as active, so a later hit resamples fresh input.
        if (PerformanceCache.ActiveNode != this)
        {
            heightCheck = null;
        }
        var input = NodeInputs.GetMap(In);
        var meltsPort = NodeInputs.GetPort(this, SnowLabels.MeltsPort);
        // This is null when the port is missing or yields no map; otherwise Build works on Copy()
        // of the incoming melts map.
        var melts = meltsPort is null ? null : NodeInputs.GetMap(meltsPort)?.Copy();
        var endPointPort = NodeInputs.GetPort(this, SnowLabels.EndPointPort);
        var endPoint = endPointPort is null ? null : NodeInputs.GetMap(endPointPort);
        RenderAsMask(false);
        if (melts is null && MeltType == MeltType.Remnants)
        { // turn the incoming heightmap into depressional basins
            var basins = new Basins(context.Resolution);
            basins.BasinFloodMap(input, 8, 32, 0.5f, Direction);
            // The basin heights are histogram-equalized and passed through LevelsGain with 1f.
            // MeltRemnants is then added, and the sum is passed through LevelsGain again.
            melts = MapOps.LevelsGain(MapOps.LevelsGain(MapOps.EqualizeHistogram(basins.Height), 1f) + MeltRemnants);
        }
        // endPoint and melts may both be null here; melts is non-null only when a port supplied it
        // or the Remnants fallback built it.
        var outputs = Simulations.Snow(input, Duration, Intensity, SettleThaw, Melt, SnowLine, RealScale, TerrainScale, Verticality, SlipOffAngle, AdheredSnowMass, ModelScale, endPoint, melts);
        // The first simulation output is committed as the node's primary result.
        Commit(outputs[0], true, true);
        // With existing snow included, the hydric accumulation is added to the snow layer; if none
        // exists, the snow layer is committed alone.
        var snow = IncludeExistingSnow ? Texturize.GetAccumulation(AccumulatorType.Hydric, context.Resolution, 0) : null;
        if (snow is not null)
        {
            Commit(SnowLabels.ResultKey1, outputs[2] + snow);
        }
        else
        {
            Commit(SnowLabels.ResultKey1, outputs[2]);
        }
        // ResultKey2 takes outputs[1] and ResultKey3 takes outputs[3], since outputs[2] already
        // went to ResultKey1.
        Commit(SnowLabels.ResultKey2, outputs[1]);
        Commit(SnowLabels.ResultKey3, outputs[3]);
    }


    internal override Map? GetCustomColorMap()
    {
        // With no LUT delegate or no render map, the cached map is shown through a levels
        // adjustment instead of an overlay.
        var render = LUTs.GetBitFromRiverOrLake?.Invoke(NodeInputs.GetMap(In));
        if (render is null)
        {
            // Each lookup step returns null as soon as an entry, its data or its copy is missing,
            // so there is no preview rather than an exception.
            var rock = PerformanceCache.Get(Id, SnowLabels.CacheKey);
            if (rock is null)
                return null;
            var rockMap = rock.Data;
            if(rockMap is null)
                return null;
            var copy = rockMap.Copy();
            if(copy is null)
                return null;
            // LevelsGain is applied with 0.25f and 0.125f to Copy() of the cached map, not to the
            // cached map itself.
            return MapOps.LevelsGain(copy, 0.25f, 0.125f);
        }
        // Unlike the branch above, the cached data here is not null-checked; the overlay may
        // receive null if the cache entry is missing.
        return Layering.Overlay(render, PerformanceCache.Get(Id, SnowLabels.CacheKey)?.Data);
    }
}
