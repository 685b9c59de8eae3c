/*
 * Builds a sea from an incoming heightmap and exposes the result as several height outputs and one
 * color output. Build passes the primary input, the second input and every parameter to Waters.Sea
 * and commits selected maps from the returned array to the node's outputs. GetCustomColorMap
 * composes a preview from rock, terrain and sediment maps read from PerformanceCache under this
 * node's Id; those entries must exist, because the null-forgiving reads throw when one is missing.
 * UpdateUI ties the visibility of four coastal settings to CoastalErosion.
 */
using System.Linq;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

[Name("Sea")]
[Family("Water")]
[Toolbox(NodeCategory.Modify)]
[CustomColorization]
[Classification(Classification.Native)]
[Accumulator(AccummulationType.GeologyStratum)]
[ShortCode("sea")]
public class Sea : Node
{
    /// <summary>
    /// Not set in the constructor, so it keeps the default value of SeaArrangement until the
    /// keyed-list parameter assigns it.
    /// </summary>
    private SeaArrangement seaArrangement;
    private float level;
    private bool coastalErosion;
    private float shoreSize;
    private float shoreHeight;
    private float variation;
    private bool uniformVariations;
    private bool extraCliffDetails;
    private bool renderSurface;

    /// <summary>
    /// Returns a new instance of Sea
    /// </summary>
    public Sea()
    {
        // These starting values match the defaults in the Parameter attributes below; variation is
        // left at 0f, which also matches its attribute.
        level = 0.1f;
        coastalErosion = true;
        shoreSize = 0.2f;
        shoreHeight = 0.2f;
        uniformVariations = true;
        extraCliffDetails = true;
        renderSurface = true;

        Name = "Sea";
        // Ports are added in order: one input, three height outputs, then one color output.
        Ports.Add(new Port(SeaLabels.InputPort, PortType.In));
        Ports.Add(new Port(SeaLabels.OutputPort1, PortType.Out) { RenderIntent = RenderIntent.Height });
        Ports.Add(new Port(SeaLabels.OutputPort2, PortType.Out) { RenderIntent = RenderIntent.Height });
        Ports.Add(new Port(SeaLabels.OutputPort3, PortType.Out) { RenderIntent = RenderIntent.Height });
        Ports.Add(new Port(SeaLabels.OutputPort4, PortType.Out) { RenderIntent = RenderIntent.Color });
    }
   
    [Parameter(Engine.Fx.Parameters.KeyedList)]
    [Name("Sea")]
    public SeaArrangement SeaArrangement
    {
        get { return seaArrangement; }
        set { seaArrangement = value; }
    }

    [Parameter(0.1f, 0f, 1f)]
    public float Level
    {
        get { return level; }
        set { level = value; }
    }

    [Parameter(true, 0f, 1f)]
    public bool CoastalErosion
    {
        get { return coastalErosion; }
        set { coastalErosion = value; }
    }

    [Parameter(0.2f, 0f, 1f)]
    public float ShoreSize
    {
        get { return shoreSize; }
        set { shoreSize = value; }
    }

    [Parameter(0.2f, 0f, 1f)]
    public float ShoreHeight
    {
        get { return shoreHeight; }
        set { shoreHeight = value; }
    }

    /// <summary>
    /// Get or Set the variation value
    /// </summary>
    [Parameter(0f, 0f, 1f)]
    public float Variation
    {
        get { return variation; }
        set { variation = value; }
    }

    [Parameter(true, 0f, 1f)]
    public bool UniformVariations
    {
        get { return uniformVariations; }
        set { uniformVariations = value; }
    }

    [Parameter(true, 0f, 1f)]
    public bool ExtraCliffDetails
    {
        get { return extraCliffDetails; }
        set { extraCliffDetails = value; }
    }

    [Parameter(true, 0f, 1f)]
    public bool RenderSurface
    {
        get { return renderSurface; }
        set { renderSurface = value; }
    }

    internal override void UpdateUI()
    {
        // All four coastal settings appear only while CoastalErosion is on.
        VisibilityTable[SeaLabels.CoastalSetting1] = CoastalErosion;
        VisibilityTable[SeaLabels.CoastalSetting2] = CoastalErosion;
        VisibilityTable[SeaLabels.CoastalSetting3] = CoastalErosion;
        VisibilityTable[SeaLabels.CoastalSetting4] = CoastalErosion;
    }

    internal override Map? GetCustomColorMap()
    {
        // When the delegate is null, the ?.Invoke yields null, and the sediment ramp below is used
        // instead.
        var renderMap = LUTs.GetBitFromRiverOrLake?.Invoke(NodeInputs.GetMap(In));
        var rockMap = PerformanceCache.Get(Id, SeaLabels.RockCacheKey)!.Data;
        // All returns true for an empty map, so an empty rock map also takes this fixed-color
        // path, as does one that is all zeros.
        if (rockMap.Data.All(x => x < 0.005f))
        {
            return RockGenesis.GetGeologicColorFloat(true, true);
        }

        // The terrain is normalized and gamma-adjusted on Copy() of the cached data, not on the
        // cached map itself.
        var terrainMap = MapOps.Gamma(MapOps.Normalize(PerformanceCache.Get(Id, SeaLabels.TerrainCacheKey)!.Data.Copy()), 0.5f);
        // A render map from the LUT takes priority; otherwise the cached sediment is colored
        // across a narrow dark-grey ramp.
        var sedimentMap = renderMap ??
                          Cluter.Color(PerformanceCache.Get(Id, SeaLabels.SedimentCacheKey)!.Data,
                              new[] { new Color(0.05f), new Color(0.08f, 0.08f, 0.08f) });
        // The near-white ramp is brightened by a wave-shine noise whose size comes from the
        // terrain's X resolution.
        var postSourceMap = Cluter.Color(terrainMap, new[] { new Color(0.9f, 0.9f, 0.9f), new Color(0.91f, 0.91f, 0.91f) });
        postSourceMap += Noises.WaveShine(terrainMap.Resolution.X, 0, 5, 0, 0.125f, 0.5f, 0.5f, 0, 0.1f, 0.1f, 0.125f, 1.75f, 88, 0.125f, 1f, 1.75f);
        return Combine.CraftLayeredPalate(sedimentMap, postSourceMap, rockMap);

    }

    internal override void Build()
    {
        RenderAsMask(false);
        // The second input is read through Ins[1], the same list that holds the port added second
        // in the constructor.
        var fetchMultiMap = Waters.Sea(NodeInputs.GetMap(In), NodeInputs.GetMap(Ins[1]),
            SeaArrangement, Level, CoastalErosion, ShoreSize, ShoreHeight, Variation, UniformVariations, ExtraCliffDetails,
            RenderSurface);

        // Index 0 goes to the primary output; the other keys take indices 1, 3, 2 and 5, in that
        // order.
        Commit(fetchMultiMap[0], true, true);
        Commit(SeaLabels.ResultKey1, fetchMultiMap[1]);
        Commit(SeaLabels.ResultKey2, fetchMultiMap[3]);
        Commit(SeaLabels.ResultKey3, fetchMultiMap[2]);
        // Only the last result is committed with a color intent, matching the one color port.
        Commit(SeaLabels.ResultKey4, fetchMultiMap[5], RenderIntent.Color);
    }
}
