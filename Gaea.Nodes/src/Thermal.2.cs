/*
 * Runs thermal erosion on a heightfield, choosing among three engine versions by Mode. Build fails
 * the node when the input is missing, reads the optional area and erosion masks, and passes them
 * with the parameters to the chosen engine routine. Each version commits the eroded height plus
 * deposition and debris maps under port names the versions share. The experimental version also
 * produces loose material when its output is connected.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;
using System;

namespace DalsaTec.Gaea.Nodes;

[Family("Erosion"), Name("Thermal"), ShortCode("t"), Toolbox(NodeCategory.Erosion), Keywords("thermal2 thermal3"), Classification(Classification.Simulation)]
public class Thermal : Node
{
    private const string PORT_Area = "AreaMask";
    private const string PORT_Removal = "SedimentRemoval";
    private const string PORT_Wear = "Wear";
    private const string PORT_Deposits = "Deposits";
    private const string PORT_DebrisHash = "DebrisHash";
    private const string PORT_LooseIn = "LooseIn";

    /// <summary>
    /// Sets the starting parameters and the ports: a height input, an area mask input, a
    /// loose-material input, and outputs rendered as masks for sediment removal, wear and debris.
    /// </summary>
    public Thermal()
    {
        Mode = ThermalMode.V2;
        Duration = 0.04f;
        WearMode = ThermalErosionWearMode.Legacy;
        Strength = 0.25f;
        Anisotropy = 0.5f;
        Seed = Global.GetRandomSeed();
        Angle = 32;
        Settling = 0.15f;
        TalusRunout = 0.35f;
        TalusProduction = 1;
        DebrisSize = 1f;
        FeatureScale = 25;
        RealScale = true;
        TerrainScale = 10000;
        Verticality = 2000;

        Name = "Thermal";
        Ports.Add(new Port("Input", PortType.In));
        Ports.Add(new Port(PORT_Area, PortType.In));
        Ports.Add(new Port(PORT_Removal, PortType.Source) { RenderIntent = RenderIntent.Mask });
        // The Wear output is shown to users under the name Deposits.
        Ports.Add(new Port(PORT_Wear, PortType.Source) { RenderIntent = RenderIntent.Mask, DisplayName = PORT_Deposits });
        Ports.Add(new Port(PORT_DebrisHash, PortType.Source) { RenderIntent = RenderIntent.Mask });
        Ports.Add(new Port(PORT_LooseIn, PortType.In) { RenderIntent = RenderIntent.Mask });
    }

    [IsPrime][Parameter(Parameters.Mode, ThermalMode.V2, 0, 1)] public ThermalMode Mode { get; set; }

    [Group("Erosion"), Parameter(0.04f, 0.0001f, 1)] public float Duration { get; set; }
    [Parameter(Parameters.Direction, ThermalErosionWearMode.Preserving, 0, 1)] public ThermalErosionWearMode WearMode { get; set; }
    [Parameter(0.25f, 0.0001f, 1)] public float Strength { get; set; }
    [Parameter(0.5f, 0.05f, 1)] public float Anisotropy { get; set; }
    [Parameter(0.0f, 0.0001f, 1)] public float ConvexityBias { get; set; }
    [Parameter(false, 0, 1)] public bool NoErosion { get; set; }
    [Parameter(Parameters.Seed)] public int Seed { get; set; }

    [Group("Talus"), Parameter(32f, 0, 90)] public float Angle { get; set; }
    [Parameter(0.15f, 0, 1)] public float Settling { get; set; }
    [Parameter(0.1f, 0, 1), Name("Runout")] public float TalusRunout { get; set; }
    [Curve(4.35f), Parameter(1, 0.0f, 10), Name("Production")] public float TalusProduction { get; set; }
    [Parameter(0, 0, 1)] public float SedimentRemoval { get; set; }
    [Parameter(false, 0, 1), Name("Detail")] public bool TalusDetail { get; set; }

    [Curve(6f), Parameter(1, 0.10f, 300)] public float DebrisSize { get; set; }
    [Parameter(Parameters.Direction, ThermalErosionLooseInMode.Added, 0, 1)] public ThermalErosionLooseInMode LooseInMode { get; set; }

    [Group("Scale"), Curve(5f), Parameter(25f, 1, 300)] public float FeatureScale { get; set; }
    [Parameter(true, 0, 1)] public bool RealScale { get; set; }
    [Parameter(10000, 500, 20000)] public int TerrainScale { get; set; }
    [Parameter(2000, 5, 20000)] public int Verticality { get; set; }

    internal override void Build()
    {
        var input = In.GetNormalized();
        // Without a height there is nothing to erode, so the node is marked failed and nothing is
        // committed.
        if (input == null)
        {
            ExHelper.NodeFailed("Input is null");
            return;
        }

        // Both masks are optional: the null-conditional leaves each one null when its input slot
        // is empty, and V2 uses those nulls as its mask-present flags.
        var area = Ins[1]?.GetNormalized();
        var erosionMask = Ins[3]?.GetNormalized();

        switch (Mode)
        {
            case ThermalMode.V1:
                {
                    // V1 takes feature scale as a whole number; Math.Round rounds halves to even,
                    // so 24.5 becomes 24 and 25.5 becomes 26.
                    Map[] res = Simulations.Thermal(input, area, erosionMask, Duration, Strength, Anisotropy, Angle, Settling, SedimentRemoval, RealScale, (int)Math.Round(FeatureScale), TerrainScale, Verticality, Seed);
                    Commit(res[0]);
                    // V1 returns an array whose entries 0, 1 and 3 feed the height, deposition and
                    // debris outputs.
                    Commit("Deposition", res[1]);
                    Commit("DebrisHash", res[3]);
                    break;
                }

            case ThermalMode.V2:
                {
                    // A false return means the engine could not bind its inputs, and the node
                    // fails without committing. Its tuple puts debris second and deposition third.
                    if (Erosions.Thermal2(input, area, erosionMask, Duration, Strength, Anisotropy, Angle, FeatureScale, SedimentRemoval, area != null, erosionMask != null, out var outputs) == false)
                    {
                        ExHelper.NodeFailed("Failed to bind sources");
                        return;
                    }

                    Commit(outputs.Item1);
                    Commit("DebrisHash", outputs.Item2);
                    Commit("Deposition", outputs.Item3);
                    break;
                }

            case ThermalMode.V3Experimental:
                {
                    var looseIn = Ins[2].GetNormalized();
                    // Loose material is requested from Thermal3 only when something consumes the
                    // LooseOut port, and it is committed only then.
                    var looseOutPort = GetPort("LooseOut").IsConnected;

                    // V3 runs with duration fixed at 1 and ignores Duration, Anisotropy and
                    // Settling, using its own talus and debris settings instead.
                    if (Erosions.Thermal3(input, looseIn, area, erosionMask, 1f, WearMode, Strength, ConvexityBias, Angle, TalusRunout, TalusProduction, TalusDetail, DebrisSize, FeatureScale, SedimentRemoval, LooseInMode, out var outputsX, NoErosion, looseOutPort, false) == false)
                    {
                        ExHelper.NodeFailed("Failed to bind sources");
                        return;
                    }

                    Commit(outputsX.HeightOut);
                    Commit("DebrisHash", outputsX.DebrisHashOut);
                    Commit("Deposition", outputsX.DepositionOut);

                    if (looseOutPort == true)
                    {
                        Commit("LooseOut", outputsX.LooseOut);
                    }
                }
                break;

            default:
                {
                    // Any mode value outside the three handled marks the node failed.
                    ExHelper.NodeFailed("Unknown mode");
                    return;
                }
        }
    }
}
