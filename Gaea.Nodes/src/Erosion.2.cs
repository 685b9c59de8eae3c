/*
 * Wraps the classic erosion solver as a graph node. The constructor sets default settings and
 * declares two inputs and three outputs. The properties hold each setting with its editor range
 * and group. UpdateUI shows or hides controls from RealScale, AreaEffect and whether the mask
 * input is connected. Build hands the heightfield, the optional masks and all twenty settings to
 * Erosions.Classic in one call and commits the four maps it returns.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes;

[Name("Erosion")]
[Family("Erosion")]
[ShortCode("ce")]
[Classification(Classification.Erosion)]
[Toolbox(NodeCategory.Shaping)]
public class Erosion : Node
{
    /// <summary>
    /// These values match the first argument of each Parameter attribute. BaseLevel, Debris,
    /// Volume, SedimentRemoval, BiasType, Reverse and Deterministic are not set here, so they start
    /// at 0, false or the enum's zero value. The seed comes from Global.GetRandomSeed when the node
    /// is created.
    /// </summary>
    public Erosion()
    {
        Duration = 0.04f;
        RockSoftness = 0.65f;
        Strength = 0.5f;
        Downcutting = 0.1f;
        Inhibition = 0.5f;
        FeatureScale = 2000;
        RealScale = true;
        TerrainScale = 10000;
        Verticality = 2000;
        AreaEffect = AreaEffect.None;
        Bias = 0.7f;
        Seed = Global.GetRandomSeed();

        AggressiveMode = true;
        
        Name = (Nv.ErosionName__n5824dc47d4d663a36797cfac);
        // Build reads the heightfield through In and the area-effect mask from Ins[1], whose
        // connection state also drives UpdateUI.
        Ports.Add(new Port(Nv.Erosion8__n5824dc47d4d663a36797cfac, PortType.In) { RenderIntent = RenderIntent.Preview });
        Ports.Add(new Port(Nv.Erosion9__n5824dc47d4d663a36797cfac, PortType.In) { RenderIntent = RenderIntent.Preview });

        Ports.Add(new Port(Nv.Erosion10__n5824dc47d4d663a36797cfac, PortType.Out) { RenderIntent = RenderIntent.Preview });
        Ports.Add(new Port(Nv.Erosion11__n5824dc47d4d663a36797cfac, PortType.Out) { RenderIntent = RenderIntent.Preview });
        Ports.Add(new Port(Nv.Erosion12__n5824dc47d4d663a36797cfac, PortType.Out) { RenderIntent = RenderIntent.Preview });
    }

    [Group("Erosion", GroupType.Header)]
    [Parameter(0.04f, 0.0001f, 1f)]
    public float Duration { get; set; }

    [Parameter(0.65f, 0.05f, 1f)]
    public float RockSoftness { get; set; }

    [Parameter(0.5f, 0.0001f, 1f)]
    public float Strength { get; set; }

    [Group("Downcutting", GroupType.Header)]
    [Parameter(0.1, 0f, 1f)]
    public float Downcutting { get; set; }

    [Parameter(0.5f, 0f, 5f)]
    public float Inhibition { get; set; }

    [Parameter(0f, 0f, 5f)]
    public float BaseLevel { get; set; }

    /// <summary>
    /// FeatureScale, TerrainScale and Verticality are ints although their Parameter ranges are
    /// floats: 5..20000, 500..20000 and 5..20000.
    /// </summary>
    [Group("Scale", GroupType.Collapsible, true, IsCollapsed = true)]
    [Parameter(2000f, 5f, 20000f)]
    public int FeatureScale { get; set; }

    [Parameter(true, 0f, 1f)]
    public bool RealScale { get; set; }

    [Parameter(10000f, 500f, 20000f)]
    public int TerrainScale { get; set; }

    [Parameter(2000f, 5f, 20000f)]
    public int Verticality { get; set; }

    [Group("Flow", GroupType.Header)]
    [Parameter(0f, 0f, 5f)]
    public float Debris { get; set; }

    [Parameter(0f, 0f, 5f)]
    public float Volume { get; set; }

    [Parameter(0f, 0f, 1f)]
    public float SedimentRemoval { get; set; }

    [Group("Selective Processing", GroupType.Header)]
    [Parameter(Parameters.Combo, AreaEffect.None, 0f, 1f)]
    public AreaEffect AreaEffect { get; set; }

    [Parameter(Parameters.Radio, BiasType.Altitude, 0f, 1f)]
    public BiasType BiasType { get; set; }

    [Parameter(0.7, 0f, 1f)]
    public float Bias { get; set; }

    [Parameter(false, 0f, 1f)]
    public bool Reverse { get; set; }

    [Group("Other Settings", GroupType.Header)]
    [Parameter(Parameters.Seed)]
    public int Seed { get; set; }

    [Parameter(true, 0f, 1f)]
    public bool AggressiveMode { get; set; }

    [Parameter]
    public bool Deterministic { get; set; }

    internal override void UpdateUI()
    {
        // (RealScale ? 1 : 0) == 0 is simply !RealScale, so both entries are hidden while
        // RealScale is on.
        VisibilityTable[Nv.ErosionFeatureScale__d8cdefd3e8a19037ebb5be4d] = (RealScale ? 1 : 0) == 0;
        VisibilityTable[Nv.Erosion5__d8cdefd3e8a19037ebb5be4d] = (RealScale ? 1 : 0) == 0;
        // A chained assignment gives one boolean to three entries. With no mask connected and
        // AreaEffect not None, all three show; connecting a mask or choosing None hides them all.
        VisibilityTable[Nv.Erosion6__d8cdefd3e8a19037ebb5be4d] = VisibilityTable[Nv.Erosion7__d8cdefd3e8a19037ebb5be4d] = VisibilityTable[Nv.Erosion8__d8cdefd3e8a19037ebb5be4d] = !Ins[1].IsConnected && AreaEffect != AreaEffect.None;
    }

    internal override void Build()
    {
            var heightMap = In.GetMap();
            // An optional input is read only when its port object exists; otherwise null goes to
            // Erosions.Classic.
            var underTerrainMap = Ins[2] is not null ? Ins[2].GetMap() : null;
            var aeMask = Ins[1] is not null ? Ins[1].GetMap() : null;
            var maps = Erosions.Classic(
                heightMap, 
                Duration, 
                RockSoftness, 
                Strength,
                Downcutting,
                Inhibition,
                BaseLevel,
                RealScale,
                FeatureScale,
                TerrainScale,
                Verticality,
                Debris,
                Volume,
                SedimentRemoval, 
                AreaEffect, 
                BiasType, 
                Bias, 
                Reverse, 
                Seed, 
                AggressiveMode, 
                Deterministic, 
                aeMask, 
                underTerrainMap);
        // maps[0] goes to the primary output, and maps[1..3] go to named outputs in the order
        // Classic returns them.
        Commit(maps[0], true, true);
        Commit(Nv.Erosion2__d8cdefd3e8a19037ebb5be4d, maps[1]);
        Commit(Nv.Erosion3__d8cdefd3e8a19037ebb5be4d, maps[2]);
        Commit(Nv.Erosion4__d8cdefd3e8a19037ebb5be4d, maps[3]);
    }
}
