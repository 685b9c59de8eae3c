/*
 * Erodes a height map through slope-driven material shedding, choosing one of three engine
 * algorithms by Mode. Build reads the height map and optional area and removal maps, hands them
 * and the parameters to the chosen routine, then commits its results to the main output and the
 * named ports. Each branch returns after committing. A failed routine or an unknown mode reports a
 * node failure and commits nothing.
 */
using System;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes
{
    [Family("Erosion")]
    [Name("Thermal")]
    [ShortCode("t")]
    [Toolbox(NodeCategory.Land)]
    [Keywords("thermal2 thermal3")]
    [Classification(Classification.Unstable)]
    public class Thermal : Node
    {
        /// <summary>
        /// Port names used both when the ports are registered and when results are committed, so
        /// the two must match.
        /// </summary>
        private const string PORT_Area = "AreaMask";
        private const string PORT_Removal = "SedimentRemoval";
        private const string PORT_Wear = "Wear";
        private const string PORT_Deposits = "Deposits";
        private const string PORT_DebrisHash = "DebrisHash";
        private const string PORT_LooseIn = "LooseIn";

        public Thermal()
        {
            Name = NAME_THERMAL;

            Ports.Add(new(PORT_Area, PortType.In));
            Ports.Add(new(PORT_Removal, PortType.In));
            Ports.Add(new(PORT_Wear, PortType.Out) { RenderIntent = RenderIntent.Mask });
            Ports.Add(new(PORT_Deposits, PortType.Out) { RenderIntent = RenderIntent.Mask, DisplayName = "Debris Deposits" });
            Ports.Add(new(PORT_DebrisHash, PortType.Out) { RenderIntent = RenderIntent.Mask });
            Ports.Add(new(PORT_LooseIn, PortType.In) { RenderIntent = RenderIntent.Mask });
        }

        /// <summary>
        /// Prime parameter - controls the overall thermal erosion algorithm
        /// </summary>
        [IsPrime]
        [Parameter(Parameters.Tabs, ThermalMode.V2, 0f, 1f)]
        public ThermalMode Mode { get; set; } = ThermalMode.V2;

        #region erosion group

        /// <summary>
        /// Duration is passed only by the V1 and V2 branches.
        /// </summary>
        [Group("Erosion")]
        [Parameter(0.04f, 0.0001f, 1f)]
        public float Duration { get; set; } = 0.04f;

        [Parameter(Parameters.List, ThermalErosionWearMode.Preserving, 0f, 1f)]
        public ThermalErosionWearMode WearMode { get; set; } = ThermalErosionWearMode.Preserving;

        [Parameter(0.25f, 0.0001f, 1f)]
        public float Strength { get; set; } = 0.25f;

        [Parameter(0.5f, 0.05f, 1f)]
        public float Anisotropy { get; set; } = 0.5f;

        [Parameter(0f, 0.0001f, 1f)]
        public float ConvexityBias { get; set; } = 0f;

        [Parameter(false, 0f, 1f)]
        public bool NoErosion { get; set; } = false;

        [Parameter(Parameters.Seed)]
        public int Seed { get; set; } = Global.GetRandomSeed();

        #endregion

        #region talus group

        [Group("Talus")]
        [Parameter(32f, 0f, 90f)]
        public float Angle { get; set; } = 32f;

        [Parameter(0.15f, 0f, 1f)]
        public float Settling { get; set; } = 0.15f;

        [Parameter(0.1f, 0f, 1f)]
        [Name("Runout")]
        public float TalusRunout { get; set; } = 0.1f;

        /// <summary>
        /// Production ranges from 0 to 10 and is passed only to the V3 routine.
        /// </summary>
        [Parameter(1, 0f, 10f)]
        [Name("Production")]
        [Curve(4.35f)]
        public float TalusProduction { get; set; } = 1f;

        [Parameter(0f, 0f, 1f)]
        public float SedimentRemoval { get; set; } = 0f;

        [Parameter(false, 0f, 1f)]
        [Name("Detail")]
        public bool TalusDetail { get; set; } = false;

        /// <summary>
        /// DebrisSize, LooseInMode, TalusRunout and TalusProduction are used only by the V3 branch.
        /// </summary>
        [Parameter(1, 0.1f, 300f)]
        [Curve(6f)]
        public float DebrisSize { get; set; } = 1f;

        [Parameter(Parameters.List, ThermalErosionLooseInMode.Added, 0f, 1f)]
        public ThermalErosionLooseInMode LooseInMode { get; set; } = ThermalErosionLooseInMode.Added;

        #endregion

        #region scale group

        [Group("Scale")]
        [Parameter(25, 1, 300)]
        [Curve(5f)]
        public float FeatureScale { get; set; } = 25;

        [Parameter(true, 0f, 1f)]
        public bool RealScale { get; set; } = true;

        [Parameter(10000, 500, 20000)]
        public int TerrainScale { get; set; } = 10000;

        [Parameter(2000, 5, 20000)]
        public int Verticality { get; set; } = 2000;

        #endregion

        internal override void Build()
        {
            var elevation = ExtractData(In);
            // A missing height map stops the build before any algorithm runs.
            if (elevation == null)
            {
                ExHelper.NodeFailed("Invalid height input map.");
                return;
            }

            // Optional inputs are read by index. An unconnected input gives null, and the V2
            // routine is told separately whether area and removal maps exist.
            var ainput = Ins[1];
            var area = ainput != null ? ExtractData(ainput) : null;
            var minput = Ins[2];
            var removal = minput != null ? ExtractData(minput) : null;

            switch (Mode)
            {
                case ThermalMode.V1:
#pragma warning disable CS0618 // Type or member is obsolete
                {
                    // V1 takes an integer feature scale, rounded with MathF.Round's default
                    // to-even rule: 25.5 becomes 26 and 24.5 becomes 24. It commits no Wear
                    // output.
                    var outs = Simulations.Thermal(elevation, area, removal, Duration, Strength, Anisotropy, Angle, Settling, SedimentRemoval, RealScale, (int)MathF.Round(FeatureScale), TerrainScale, Verticality, Seed);
                    Commit(outs[Simulations.THERMAL_OUT_ELEVATION_MAP]);
                    Commit(PORT_Deposits, outs[Simulations.THERMAL_OUT_MATERIAL_MAP]);
                    Commit(PORT_DebrisHash, outs[Simulations.THERMAL_OUT_HEAP_MAP]);
                    return;
                }
#pragma warning restore CS0618 // Type or member is obsolete

                case ThermalMode.V2:
                {
                    // V2 reports success through its return value and hands back a tuple of
                    // elevation, deposits and debris hash. The Wear port is left uncommitted here
                    // as well.
                    if (!Erosions.Thermal2(elevation, area, removal, Duration, Strength, Anisotropy, Angle, FeatureScale, SedimentRemoval, area != null, removal != null, out var tres))
                    {
                        ExHelper.NodeFailed("Error processing thermal2.");
                        return;
                    }
                    Commit(tres.Item1);
                    Commit(PORT_Deposits, tres.Item2);
                    Commit(PORT_DebrisHash, tres.Item3);
                    return;
                }

                case ThermalMode.V3Experimental:
                {
                    // V3 also reads the input at index 3 as the hash map. It is the only branch
                    // that commits the Wear output.
                    var hash = ExtractData(Ins[3]);
                    // Talus detail output is requested only when RenderTalusDetail equals 1, and
                    // only then is the fourth result committed.
                    var talusDetails = RenderTalusDetail == 1;
                    if (!Erosions.Thermal3(elevation, hash, area, removal, 5, WearMode, Strength, ConvexityBias, Angle, TalusRunout, TalusProduction, TalusDetail, DebrisSize, FeatureScale, SedimentRemoval, LooseInMode, out var t3res, NoErosion, talusDetails, false))
                    {
                        ExHelper.NodeFailed("Error processing thermal3.");
                        return;
                    }
                    Commit(t3res.Item1);
                    Commit(PORT_Wear, t3res.Item2);
                    Commit(PORT_Deposits, t3res.Item3);
                    if (talusDetails)
                    {
                        Commit("TalusDetails", t3res.Item4);
                    }
                    return;
                }

                default:
                {
                    // Any mode value outside V1, V2 and V3Experimental fails the node.
                    ExHelper.NodeFailed("Node version mismatch");
                    return;
                }
            }

        }
    }
}
