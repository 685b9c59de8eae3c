/*
 * Builds snow over a heightfield by running the snow simulation once per cascade, with each pass
 * starting from the height the previous pass left. A generator reseeded from Seed jitters the
 * parameters for each pass, so equal settings give the same result. After the loop, curvature,
 * optional flow erosion and surface texture shape the snow. The result is kept no lower than the
 * input, and the height, a snow-only mask, deposits and debris are committed.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

[Family("Snow"), Name("Snowfield"), ShortCode("sf"), Toolbox(NodeCategory.Erosion), Classification(Classification.Simulation)]
[CustomColorization]
[Accumulator(AccummulationType.Snow)]
public class Snowfield : Node
{
    bool taperSnowfall;
    float settleThaw = 0.25f;
    float melt;
    float snowLine;

    bool flows;
    bool sharpBuildup;
    bool alternateSnowfall;
    float sufaceDetails;
    GradientDirection direction;

    int cascades = 7;
    float duration = 0.25f;
    float intensity = 0.35f;
    float taperAmount = 0.25f;
    float slipoffAngle = 38f;
    float adheredSnowMass = 12f;
    int seed = Global.GetRandomSeed();
    float flowsDepth = 0.25f;

    /// <summary>
    /// Shared by all Randomize calls; Build reseeds it from Seed before the cascades.
    /// </summary>
    XorShift64Star r = new XorShift64Star(0);

    public Snowfield()
    {
        Name = "Snowfield";
        Ports.Add(new Port("Input", PortType.Source));
        Ports.Add(new Port("Mask", PortType.Source));
        Ports.Add(new Port("Source", PortType.Source));
    }

    [Group("Snow")]
    [Parameter(6, 1, 50)] public int Cascades { get => cascades; set => cascades = value; }
    [Parameter(0.25f, 0, 1)] public float Duration { get => duration; set => duration = value; }
    [Parameter(0.35f, 0, 1)] public float Intensity { get => intensity; set => intensity = value; }
    [Parameter(false, 0, 1)] public bool TaperSnowfall { get => taperSnowfall; set => taperSnowfall = value; }
    [Parameter(0.25f, 0, 1)] public float TaperAmount { get => taperAmount; set => taperAmount = value; }
    [Parameter(0.25, 0, 1), Name("Settle Duration")] public float SettleThaw { get => settleThaw; set => settleThaw = value; }
    [Parameter(0, 0, 1)] public float Melt { get => melt; set => melt = value; }
    [Parameter(0, 0, 1)] public float SnowLine { get => snowLine; set => snowLine = value; }

    [Group("Advanced")]
    [Parameter(38, 0, 90), Name("Slip-off angle")] public float SlipOffAngle { get => slipoffAngle; set => slipoffAngle = value; }
    [Parameter(12, 0, 30), Name("Adhered snow mass")] public float AdheredSnowMass { get => adheredSnowMass; set => adheredSnowMass = value; }
    [Parameter(false, 0, 1)] public bool Flows { get => flows; set => flows = value; }
    [Parameter(0.25F, 0, 1)] public float FlowsDepth { get => flowsDepth; set => flowsDepth = value; }
    [Parameter(Parameters.Seed)] public int Seed { get => seed; set => seed = value; }
    [Parameter(false, 0, 1)] public bool SharpBuildup { get => sharpBuildup; set => sharpBuildup = value; }
    [Parameter(false, 0, 1)] public bool AlternateSnowfall { get => alternateSnowfall; set => alternateSnowfall = value; }
    [Parameter(0, 0, 1)] public float SurfaceDetails { get => sufaceDetails; set => sufaceDetails = value; }
    [Parameter(Parameters.Direction, GradientDirection.X, 0, 1)] public GradientDirection Direction { get => direction; set => direction = value; }

    internal override void UpdateUI()
    {
        VisibilityTable["Flows Depth"] = Flows;
        VisibilityTable["Taper"] = TaperSnowfall;
    }

    internal override void Build()
    {
        var input = In.GetNormalized();
        RenderAsMask(1 == 0);

        // Maps the direction to the gradient kind passed to LinearGradient; for example Y gives 3,
        // and any direction not listed gives 0.
        int grad = Direction switch
        {
            GradientDirection.X => 2,
            GradientDirection.Y => 3,
            GradientDirection.Circular => 1,
            _ => 0,
        };
        Map lo = input.Copy();
        Map G = null;
        // Only directions ordered after XY in the enum tilt the terrain. The matching test after
        // the loop subtracts G again, so the tilt steers the simulation but leaves no slope in the
        // result.
        if (Direction > GradientDirection.XY)
        {
            G = Gradients.LinearGradient(context.Resolution, grad);
            lo += G;
        }
        Map Deposits = new Map(context.Resolution, 1);
        Deposits.Clear();
        Map debrisH = Deposits.Copy();
        Map lum = input.Copy();
        r = new XorShift64Star(Seed);
        // Splits 1 - SnowLine, or SnowLine itself with AlternateSnowfall, into Cascades equal
        // steps: SnowLine 0.2 with 7 cascades gives 0.8 / 7 ≈ 0.114.
        float cascadeHeight = (AlternateSnowfall ? SnowLine : (1 - SnowLine)) / Cascades;
        float decay = TaperSnowfall ? (0.55f * TaperAmount) : 0;
        for (int i = 0; i < Cascades; i++)
        {
            Control($"Cascade {i} of {Cascades}");
            // The limit rises one step per cascade. With the numbers above, cascade 3 gets 0.2 + 3
            // × 0.114 ≈ 0.543, which Randomize then jitters by up to ±25%.
            var lmax = SnowLine + (cascadeHeight * i); // limit
            var current = Randomize(lmax, 0.25f);
            using var warp = Levels.Gamma(Warps.FractalWarp(lum.Clone(current), 0.1f, 0.1f, true, 0, WarpNoiseType.Perlin, 0.1f, 12, 0.1f, false, 1, IterativeWarpMode.Intense, EdgeBehaviour.Clamped, Seed + i, detailsStrength: 0.5f), 2f);
            // Intensity loses decay scaled by Cascades / (Cascades − i), a factor that grows each
            // pass. With 7 cascades and decay 0.1375 (TaperAmount 0.25), it removes 0.1375 on the
            // first pass and 0.9625 on the last. Randomize(5, 1) draws from 0 to 10.
            Map[] dry = Simulations.Snow(lo,
            Randomize(Duration), Randomize(Curves.Apply(Intensity) - decay * (Cascades / ((float)Cascades - i))), Randomize(settleThaw), Randomize(Melt), 0, true, 0.5f, 0.75f, Randomize(SlipOffAngle),
            Randomize(AdheredSnowMass), Randomize(5, 1), warp, null);
            // Keeps the highest deposit and debris value that any cascade produced, while lo
            // carries the new height into the next cascade. lo is copied before every result map
            // is disposed.
            Deposits = Combine.Maximum(dry[3], Deposits);
            debrisH = Combine.Maximum(dry[2], debrisH);
            lo = dry[0].Copy();
            for (int d = 0; d < dry.Length; d++) dry[d].Dispose();
        }
        if (Direction > GradientDirection.XY) lo -= G;
        var sim = lo - input;
        // The simulated snow alone, normalized and blurred, limits where glacial deposition adds
        // buildup along the recurved curvature; SharpBuildup recurves twice.
        Map grad_para_adherent_limit = Blurs.Fast(Levels.Normalize(sim), 1);
        Map curv_para_curvature = Profiles.Recurve(lo, 1, 2, false, false, 0.35f);
        if (SharpBuildup)
        {
            curv_para_curvature = Profiles.Recurve(curv_para_curvature, 1, 2, false, false, 0.35f);
        }
        lo = Norms.GlacialDeposition(lo, curv_para_curvature, grad_para_adherent_limit);
        if (Flows)
        {
            var flows = Erosions.Classic(lo.Copy(), 150, 0.35f, FlowsDepth, 0.55f * FlowsDepth, 0, 0, true, 4, 5, 3, 0, 0, 0, AreaEffect.All, BiasType.None, 0.1f, false, Seed, true, false, grad_para_adherent_limit.Copy())[0];
            Map norm_grad_para_adherent_limit = Levels.Clamp(Blurs.Fast(Levels.Normalize(Profiles.GraphicEQ(lo)), 0.35f));
            var res = Norms.GlacialDeposition(lo, flows, norm_grad_para_adherent_limit);
            lo = res;
        }
        if (sufaceDetails > 0) lo = Migrated.GroundTextureProcess(lo, GroundStyle.Organic, sufaceDetails, 0.4f, 0);
        lo = input + (lo - input);
        // Clamps the result so snow never lowers the terrain, then recomputes the mask from the
        // clamped height so it matches the committed output.
        lo = Combine.Maximum(lo, input);
        sim = lo - input;
        Commit(lo);
        Commit("Mask", sim);
        Commit("Deposits", Deposits);
        Commit("DebrisHash", debrisH);
    }

    /// <summary>
    /// Returns a uniform draw within ±range of f: f 0.25 with range 0.25 gives a value in [0.1875,
    /// 0.3125]. Each call advances the shared generator, so call order fixes the results for a
    /// given seed.
    /// </summary>
    internal float Randomize(float f, float range = 0.25f)
    {
        var fmin = f - (f * range);
        var fmax = f + (f * range);
        return r.NextSingle(fmin, fmax);
    }

    // Logs the cascade step, as Snowfield.cs does.
    private static void Control(string step) => Serilog.Log.Information(step);

    /// <summary>The editor's custom colorization of the input, when it sets one.</summary>
    internal Func<Map, Map> CustomColorizationParameters { get; set; }

    /// <summary>
    /// When the delegate is set and returns a map, combines it by maximum with the cached texture.
    /// Otherwise falls back to the cached texture with gamma applied, or null when there is no
    /// cache or no data.
    /// </summary>
    internal override Map GetCustomColorMap()
    {
        var input = CustomColorizationParameters?.Invoke(In.GetNormalized());
        if (input == null)
        {
            var d = ProjectSession.FindCache(Id, context.Cluster, "Texture");
            if (d == null) return null;
            var c = d.Data?.Copy();
            return c == null ? null : Levels.Gamma(c, 0.5f, 1);
        }
        return Combine.Maximum(input, ProjectSession.FindCache(Id, context.Cluster, "Texture")?.Data);
    }
}
