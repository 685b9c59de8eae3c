/*
 * Produces one terrain heightmap at the graph's resolution, built by one of six recipes that Build
 * picks from Mode. Each recipe makes a base form: a radial gradient, Voronoi noise, cut noise
 * carved by rivers, a polygon shape or three stacked ridges. It warps and erodes that form with
 * Erosions.PE and hands the result to Commit. Stratification through AddStrata runs before the
 * last erosion when Inclusive is set, so the layers get worn down, and after it otherwise.
 * UpdateUI only shows or hides parameters, and each recipe reads the current property values when
 * it runs.
 */
using System.Numerics;

using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Utilities;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes
{
	    [Family("Primitive")]
	    [Name("Mountain")]
	    [Toolbox(NodeCategory.Generators)]
	    [Classification( Classification.NONE )]
	    [ShortCode("m")]
	    [RequiresBaking]
	    internal class Mountain : Node
    {
		#region Field

		/// <summary>
		/// Read only by the Classic recipe, which picks its erosion settings and an extra warp from
		/// it.
		/// </summary>
		private MountainStyle _style = MountainStyle.Eroded;

	    /// <summary>
	    /// Has no initializer, so it holds the enum's default value until Mode is set.
	    /// </summary>
	    private Mountain3Mode _mode;

	    /// <summary>
	    /// Read only by Classic, where Low and High reshape the eroded result with Power and any
	    /// other value leaves it unchanged.
	    /// </summary>
	    private MountainBulk _bulk = MountainBulk.Medium;

	    /// <summary>
	    /// X and Y are read only by Classic, as the centre of its falloff given as a fraction of
	    /// the resolution.
	    /// </summary>
	    private float _x = 0.5f;

	    private float _y = 0.5f;

	    /// <summary>
	    /// Each recipe uses this differently: gradient size, Voronoi scale, noise size, polygon
	    /// scale or falloff radius.
	    /// </summary>
	    private float _scale = 0.5f;

	    private float _downcutting = 0.5f;

	    /// <summary>
	    /// Used only by Imposing, which squares it, so the default 0.5 becomes a terrace amount of
	    /// 0.25.
	    /// </summary>
	    private float _upliftRemants = 0.5f;

	    /// <summary>
	    /// Used only by Imposing, where it feeds the first erosion and the strength and extra
	    /// argument of the second.
	    /// </summary>
	    private float _deposits = 0.25f;

	    private float _height = 0.85f;

	    /// <summary>
	    /// Expansive multiplies by it twice, on the cut noise and on the final erosion; Standalone
	    /// uses it as the shape height.
	    /// </summary>
	    private float _gain = 0.5f;

	    private float _balanceSlope;

	    private LocationCorner _location = LocationCorner.NW;

	    /// <summary>
	    /// Only Expansive reads this flag, to fade its rivers toward the edges. It is separate from
	    /// the Standalone value of Mode.
	    /// </summary>
	    private bool _standalone;

	    /// <summary>
	    /// Recipes derive stage seeds from this by fixed offsets such as Seed + 1 or Seed + 3, so
	    /// one value reproduces the whole terrain.
	    /// </summary>
	    private int _seed = Global.GetRandomSeed();

	    private bool _strata;

	    private bool _inclusive;

	    private float _strataThickness = 0.5f;

	    /// <summary>
	    /// Given in degrees (0 to 360 in the Parameter attribute) and passed straight to the
	    /// terrace generator in AddStrata.
	    /// </summary>
	    private int _direction;

	    private float _intensity = 0.5f;

	    private float _convexity;

	    /// <summary>
	    /// The only seed the strata terraces use, so strata can be reseeded without changing the
	    /// mountain's shape.
	    /// </summary>
	    private int _strataSeed = Global.GetRandomSeed();

		#endregion

	    public Mountain()
	    {
		    Name = "Mountain";
	    }

		#region Property

	    [Parameter(Parameters.EnumDropDown, Mountain3Mode.Expansive, 0f, 1f)]
	    [Group("Generate")]
	    [IsPrime]
	    public Mountain3Mode Mode
	    {
		    get => _mode;
		    set => _mode = value;
	    }

	    [Parameter(Parameters.EnumInPlaceVertical, MountainStyle.Eroded, 0f, 1f)]
	    public MountainStyle Style
	    {
		    get => _style;
		    set => _style = value;
	    }

	    [Parameter(Parameters.EnumInPlaceHorizontal, MountainBulk.Medium, 0f, 1f)]
	    public MountainBulk Bulk
	    {
		    get => _bulk;
		    set => _bulk = value;
	    }

	    [Parameter(0.5f, 0f, 1f)]
	    public float X
	    {
		    get => _x;
		    set => _x = value;
	    }

	    [Parameter(0.5f, 0f, 1f)]
	    public float Y
	    {
		    get => _y;
		    set => _y = value;
	    }

	    [Parameter(0.5f, 0f, 1f)]
	    public float Scale
	    {
		    get => _scale;
		    set => _scale = value;
	    }

	    [Parameter(0.5f, 0f, 1f)]
	    public float Downcutting
	    {
		    get => _downcutting;
		    set => _downcutting = value;
	    }

	    [Parameter(0.5f, 0f, 1f)]
	    public float UpliftRemants
	    {
		    get => _upliftRemants;
		    set => _upliftRemants = value;
	    }

	    [Parameter(0.25f, 0f, 1f)]
	    public float Deposits
	    {
		    get => _deposits;
		    set => _deposits = value;
	    }

	    [Parameter(0f, -1f, 1f)]
	    public float BalanceSlope
	    {
		    get => _balanceSlope;
		    set => _balanceSlope = value;
	    }

	    [Parameter(0.85f, 0f, 1f)]
	    public float Height
	    {
		    get => _height;
		    set => _height = value;
	    }

	    [Parameter(0.5f, 0f, 1f)]
	    public float Gain
	    {
		    get => _gain;
		    set => _gain = value;
	    }

	    [Parameter(Parameters.EnumInPlaceHorizontal, LocationCorner.NW, 0f, 1f)]
	    public LocationCorner Location
		{
		    get => _location;
		    set => _location = value;
	    }

	    [Parameter(false, 0f, 1f)]
	    public bool Standalone
	    {
		    get => _standalone;
		    set => _standalone = value;
	    }

	    [Parameter(Parameters.Seed)]
	    public int Seed
	    {
		    get => _seed;
		    set => _seed = value;
	    }

	    [Parameter(false, 0f, 1f)]
	    [Group("Stratification")]
	    public bool Strata
	    {
		    get => _strata;
		    set => _strata = value;
	    }

	    [Parameter(false, 0f, 1f)]
	    public bool Inclusive
	    {
		    get => _inclusive;
		    set => _inclusive = value;
	    }

	    [Parameter(0.5f, 0f, 1f)]
	    public float StrataThickness
	    {
		    get => _strataThickness;
		    set => _strataThickness = value;
	    }

	    [Parameter(0f, 0f, 360f)]
	    public int Direction
	    {
		    get => _direction;
		    set => _direction = value;
	    }

	    [Parameter(0.5, 0f, 1f)]
	    public float Intensity
	    {
		    get => _intensity;
		    set => _intensity = value;
	    }

	    [Parameter(0f, -1f, 1f)]
	    public float Convexity
	    {
		    get => _convexity;
		    set => _convexity = value;
	    }

	    [Parameter(Parameters.Seed)]
	    public int StrataSeed
	    {
		    get => _strataSeed;
		    set => _strataSeed = value;
	    }

		#endregion

	    internal override void UpdateUI()
	    {
		    var expansive = Mode == Mountain3Mode.Expansive;
		    // True when Mode is Standalone; this is a different setting from the Standalone bool,
		    // whose visibility this method does not set.
		    var standard = Mode == Mountain3Mode.Standalone;
		    var classic = Mode == Mountain3Mode.Classic;
		    var gentle = Mode == Mountain3Mode.Gentle;
		    var peaks = Mode == Mountain3Mode.Peaks;
		    var imposing = Mode == Mountain3Mode.Imposing;
		    base.VisibilityTable["Y"] = imposing;
		    base.VisibilityTable["Location"] = imposing;
		    base.VisibilityTable["UpliftRemants"] = imposing;
		    base.VisibilityTable["Deposits"] = imposing;
		    base.VisibilityTable["Bulk"] = standard;
		    base.VisibilityTable["X"] = standard;
		    base.VisibilityTable["Scale"] = standard;
		    base.VisibilityTable["Style"] = expansive;
		    base.VisibilityTable["BalanceSlope"] = expansive;
		    // Expansive and Standalone never read Height, so it stays hidden for them.
		    base.VisibilityTable["Height"] = classic || gentle || peaks || imposing;
		    // Classic passes fixed erosion strengths, so Downcutting has no effect there and is
		    // hidden.
		    base.VisibilityTable["Downcutting"] = standard || imposing || gentle || peaks || expansive;
		    // All six stratification settings follow the Strata flag alone, whatever the Mode.
		    base.VisibilityTable["StrataThickness"] = Strata;
		    base.VisibilityTable["Direction"] = Strata;
		    base.VisibilityTable["Intensity"] = Strata;
		    base.VisibilityTable["Convexity"] = Strata;
		    base.VisibilityTable["Inclusive"] = Strata;
		    base.VisibilityTable["StrataSeed"] = Strata;
	    }

	    internal override void Build()
	    {
		    // A Mode outside these six cases runs no recipe and commits nothing.
		    switch (Mode)
		    {
		    case Mountain3Mode.Gentle:
			    ProcessGentle();
			    break;
		    case Mountain3Mode.Peaks:
			    ProcessPeaks();
			    break;
		    case Mountain3Mode.Expansive:
			    ProcessExpansive();
			    break;
		    case Mountain3Mode.Imposing:
			    ProcessImposing();
			    break;
		    case Mountain3Mode.Standalone:
			    ProcessStandalone();
			    break;
		    case Mountain3Mode.Classic:
			    ProcessClassic();
			    break;
		    }
	    }

	    private void ProcessGentle()
	    {
		    // Scale and Height go straight into the gradient, so Height shapes the base dome here
		    // rather than scaling the result.
		    var map = Gradients.RadialGradient(base.context.Resolution.X, Scale, Height);
		    // Three Voronoi warps differ only in seed (Seed, Seed + 1, Seed + 3) and one argument,
		    // and they build up irregularity in the dome.
		    map = Warps.FractalWarp(map, 0.5f, 0.5f, true, 0f, WarpNoiseType.Voronoi, 0.5f, 1, 0.5f, false, 1, IterativeWarpMode.Add, 0, Seed);
		    map = Warps.FractalWarp(map, 0.5f, 0.5f, true, 0f, WarpNoiseType.Voronoi, 0.5f, 1, 0.25f, false, 1, IterativeWarpMode.Add, 0, Seed + 1);
		    map = Warps.FractalWarp(map, 0.5f, 0.5f, true, 0f, WarpNoiseType.Voronoi, 0.5f, 1, 0.5f, false, 1, IterativeWarpMode.Add, 0, Seed + 3);
		    if (Strata && Inclusive)
		    {
			    map = AddStrata(map, StrataThickness, Seed + 114);
		    }
		    // Terraces runs with Seed, then its first output is clamped to 0..1 before erosion.
		    map = Core.RockGenerators.Terraces(map, 1, 0, 0.5f, 0.5f, 0.5f, 0.5f, 0, 0.25f, Seed)[0].Clamp01();
			// Downcutting is halved before erosion and the eroded map is scaled by 0.225, so a
			// cell at 1 ends near 0.225. For example, Downcutting 1 gives an erosion strength of
			// 0.5.
			map = Erosions.PE(map, null, 0.5f, Downcutting * 0.5f, 0f, 0.25f, 0.5f, 0.25f, 0.5f, 0.25f, 0.5f, 0.25f, 0.5f, 0.1f, 0.25f, Seed, 0.5f, 0f)[0] * 0.225f;
		    if (Strata && !Inclusive)
            {
				map = AddStrata(map, StrataThickness, Seed + 114).Clamp01();
		    }
		    Commit(map, true, true);
	    }

	    private void ProcessPeaks()
	    {
		    // Voronoi scale falls as Scale rises: Scale 0 gives 0.75, 0.5 gives 0.5 and 1 gives
		    // 0.25. The noise is masked by a centred radial gradient so peaks thin out toward the
		    // edges.
		    var map = Gradients.RadialGradient(base.context.Resolution.X, 0.5f, 0.5f) * Noises.Voronoi(base.context.Resolution.X, 0.5f - (Scale - 0.5f) * 0.5f, VoronoiFunction.F1F2, VoronoiForm.F1Minus, 0.5f, 3, 0.25f, 0.5f, 1, Seed, 0f, 0f, 0.5f, 0.5f).Clamp(0f, 1f);
		    map = map.Clamp01();
		    if (Strata && Inclusive)
		    {
			    map = AddStrata(map, StrataThickness, Seed);
		    }
		    // The first erosion uses the user's Downcutting clamped to 0..1, and terraces with
		    // Seed + 113 are added between the two erosions.
		    map = Erosions.PE(map, null, 0.25f, Downcutting.Clamped01(), 0f, 0.25f, 0.5f, 0f, 0f, 0f, 0f, 0.25f, 0.5f, 0.1f, 0.5f, Seed, 0.5f, 0f)[0].Copy();
		    map = Core.RockGenerators.Terraces(map, 1, 0, 0.5f, 0.5f, 1f, 0f, 0, 1f, Seed + 113)[0];
		    map = Erosions.PE(map, null, 0.75f, 0.25f, 0f, 0.5f, 0f, 0.25f, 0.5f, 0.25f, 0f, 0.25f, 0.5f, 0.1f, 0.5f, Seed + 6, 0.5f, 0f)[0].Copy();
		    if (Strata && !Inclusive)
		    {
			    map = AddStrata(map, StrataThickness, Seed);
		    }
		    // Height multiplies last, after any strata, so the whole output scales linearly with
		    // it.
		    map *= Height;
		    Commit(map, true, true);
	    }

		private void ProcessExpansive()
	    {
		    _ = Context.GetSnapshot();
		    // Noise size is 0.5 + Scale², so Scale 0.5 gives 0.75 and the range runs from 0.5 to
		    // 1.5.
		    var map = Migrated.CutNoiseProcess(base.context.Resolution.X, 0.5f + Scale * Scale, 2, Seed) * Gain;
		    // Only the third item of the Rivers result is kept, clamped to 0..1 and copied, and
		    // the river strength is Downcutting.
		    var rivers = Waters.Rivers(map, null, 159, 0.5f, 0.5f, Downcutting, Downcutting, 0, false, Seed + 1, false).Item3.Clamp01().Copy();
		    _ = Context.GetSnapshot();
		    if (Standalone)
		    {
			    // The gradient raised to 1.5 drops rivers faster toward the edges when the
			    // Standalone flag is set.
			    var fade = Gradients.RadialGradient(base.context.Resolution.X, 0.5f, 0.5f).Power(1.5f);
			    rivers *= fade;
		    }
		    // The river map is inverted before the distance transform, so the heights rise with
		    // distance from the rivers; BalanceSlope is passed as the slope balance.
		    var distance = Morph.DistanceRT(rivers, DistanceRTStyle.Smooth, 5, BalanceSlope, 0f, 0f, 0.5f, 0.5f, InvertInput: true, true, Seed);
		    _ = Context.GetSnapshot();
		    var warped = Warps.FractalWarp(distance, 0.5f, 0.5f, true, 0f, WarpNoiseType.Voronoi, 0.5f, 1, 0.5f, false, 1, IterativeWarpMode.Add, 0, Seed + 5);
		    _ = Context.GetSnapshot();
		    // Erosion depth is scaled by Scale × 0.1, so a larger Scale gives deeper erosion as
		    // well as bigger features.
		    var result = Erosions.PE(warped, null, 0.1f, Downcutting * 0.25f, 0f, Scale * 0.1f, 0.5f, 0.25f, 0f, 0.25f, 0f, 0.25f, 0.5f, 0.1f, 0.75f, Seed, 0f, 0f)[0].Copy();
		    _ = Context.GetSnapshot();
		    // The maps above are generated at Resolution.X alone, so this resize brings the result
		    // to the full context resolution.
		    result = Transformer.Resize(result, base.context.Resolution, Transformer.ResizeMethod.BiCubic);
		    _ = Context.GetSnapshot();
		    // The result is blended through Hypotenuse with a copy eroded again using Seed + 3.
		    result = Core.MapBlends.Hypotenuse(result, Erosions.PE(result, null, 0.25f, Downcutting * 0.25f, 0f, 0.2f, 0f, 0.25f, 0.5f, 0.25f, 0f, 0.25f, 0.5f, 0.1f, 0.75f, Seed + 3, 0.5f, 0f)[0].Copy());
		    if (Strata && Inclusive)
		    {
			    result = AddStrata(result, StrataThickness, Seed);
		    }
		    result = Erosions.PE(result, null, 0.25f, Downcutting * 0.25f, 0f, 0.2f, 0.5f, 0.25f, 0f, 0.25f, 0f, 0.25f, 0.5f, 0.1f, 0.75f, Seed + 2, 0f, 0f)[0].Copy() * Gain;
		    _ = Context.GetSnapshot();
		    // Intermediate maps are released only after every stage that reads them has run; result
		    // is the one result committed.
		    map.Dispose();
		    rivers.Dispose();
		    distance.Dispose();
		    warped.Dispose();
		    if (Strata && !Inclusive)
		    {
			    result = AddStrata(result, StrataThickness, Seed);
		    }
		    Commit(result, true, true);
	    }

	    private void ProcessImposing()
	    {
		    Float2 center;
		    // Each corner maps to a fixed centre fraction; SE and any unlisted value both use the
		    // middle (0.5, 0.5).
		    switch (Location)
		    {
		    case LocationCorner.SE:
			    center = new Float2(0.5f, 0.5f);
			    break;
		    case LocationCorner.NW:
			    center = new Float2(0.25f, 0.5f);
			    break;
		    case LocationCorner.SW:
			    center = new Float2(0.5f, 0.25f);
			    break;
		    case LocationCorner.NE:
			    center = new Float2(0.25f, 0.25f);
			    break;
		    default:
			    center = new Float2(0.5f, 0.5f);
			    break;
		    }
		    var xy = center;
		    // Fractions are scaled to pixels and the radius is Resolution.X × Scale × 1.5. At 1024
		    // with NW and Scale 0.5, the centre is (256, 512) on a square grid and the radius is
		    // 768.
		    var map = Gradients.RadialGradient(base.context.Resolution.X, base.context.Resolution.X * xy.X, base.context.Resolution.Y * xy.Y, base.context.Resolution.X * Scale * 1.5f, 0.5f);
		    map = Warps.FractalWarp(map, 0.5f, 0.5f, true, 0f, WarpNoiseType.Voronoi, 0.5f, 1, 0.5f, false, 1, IterativeWarpMode.Add, 0, Seed);
		    map = Erosions.PE(map, null, 0.05f, Downcutting, 0f, 0.25f, 0.5f, 0.25f, 0f, 0.25f, 0.425f, 0.475f, 0.5f, 0.1f, 0.25f, Seed + 1, Deposits, 0f)[0];
		    map = Transformer.Resize(map, base.context.Resolution, Transformer.ResizeMethod.BiCubic);
		    // Skipped at zero, so without uplift the map goes to erosion unterraced.
		    if (UpliftRemants > 0f)
		    {
			    map = Profiles.ComplexTerraces(map, UpliftRemants * UpliftRemants, 0.25f, 0.5f, 0.1f, 0, 1, Seed + 3)[0];
		    }
		    if (Strata && Inclusive)
		    {
			    map = AddStrata(map, StrataThickness, Seed);
		    }
		    // Defaults give a strength of 0.25 + 0.7 × 0.25 = 0.425 and a last argument of 0.5² +
		    // 0.25² = 0.3125.
		    var eroded = Erosions.PE(map, null, 0.25f + 0.7f * Deposits, Downcutting * Downcutting, 0f, 0.25f, 0.5f, 0.25f, 0f, 0.25f, 0.5f, 0.25f, 0.5f, 0.1f, 0.25f, Seed + 3, UpliftRemants * UpliftRemants + Deposits * Deposits, 0f)[0];
		    // Above 0.01 the terraced map is blended back with its eroded version, and otherwise
		    // only the eroded map is kept.
		    map = ((UpliftRemants > 0.01f) ? DalsaTec.Gaea.Nodes.Core.MapBlends.Hypotenuse(map, eroded) : eroded);
		    // Height is offset by 0.5, so the default 0.85 scales by 1.35, and the clamp cuts off
		    // anything pushed above 1.
		    map *= Height + 0.5f;
		    map = map.Clamp01();
		    if (Strata && !Inclusive)
		    {
			    map = AddStrata(map, StrataThickness, Seed);
		    }
		    Commit(map, true, true);
	    }

	    private void ProcessStandalone()
	    {
		    // A six-sided polygon with irregularity 0.5 and a fixed shape seed of 0, so its
		    // outline does not change with Seed. Variation comes from the warp (Seed + 6) and the
		    // erosion (Seed + 1).
		    var geometry_ = new Core.ShapeCore.ShapeGeometry
		    {
			    Type = Shapes.Polygon,
			    CenterX = 0.5f,
			    CenterY = 0.5f,
			    ScaleX = Scale,
			    ScaleY = Scale,
			    Rotation = 0f,
			    InnerRadius = 0.5f,
			    Roundness = 0f,
			    CrossThickness = 0.15f,
			    Irregularity = 0.5f,
			    Sides = 6,
			    Seed = 0,
			    ArcStart = 0.1f,
			    ArcSweep = 0.75f
		    };
		    // A soft-edged filled profile whose peak height is Gain and whose interior is flat;
		    // bevel and rim are switched off.
		    var profile_ = new Core.ShapeCore.ShapeProfile
		    {
			    Mode = ShapeMode.Filled,
			    Height = Gain,
			    Offset = 0f,
			    OutlineThickness = 0.15f,
			    ShellInnerRadius = 0.5f,
			    Edge = ShapeEdge.Soft,
			    Softness = 0.25f,
			    EdgeProfile = ShapeEdgeProfile.Linear,
			    EdgePower = 0.5f,
			    Profile = ShapeEdgeProfile.Smooth,
			    ProfilePower = 0.5f,
			    InteriorProfile = ShapeInteriorProfile.Flat,
			    InteriorProfilePower = 0.5f,
			    ContourSpacing = 0.25f,
			    ContourThickness = 0.1f,
			    ContourPhase = 0f,
			    UseBevel = false,
			    Bevel = 0.25f,
			    UseRim = false,
			    RimHeight = 0.5f,
			    RimWidth = 0.25f,
			    RimOffset = 0f
		    };
		    var map = Core.ShapeCore.ShapeGenerator.Generate(base.context.Resolution.X, geometry_, profile_);
		    map = Warps.FractalWarp(map, 0.5f, 0.5f, true, 0f, WarpNoiseType.Voronoi, 0.5f, 1, 0.5f, false, 1, IterativeWarpMode.Add, 0, Seed + 6);
		    if (Strata && Inclusive)
		    {
			    map = AddStrata(map, StrataThickness, Seed);
		    }
		    // Downcutting is scaled by 0.85 and erosion depth by Scale × 0.15, so the erosion
		    // grows with the shape.
		    map = Erosions.PE(map, null, 0.25f, Downcutting * 0.85f, 0f, Scale * 0.15f, 0.5f, 0.25f, 0f, 0.25f, 0f, 0.25f, 0.5f, 0.1f, 0.75f, Seed + 1, 0f, 0f)[0].Copy();
		    if (Strata && !Inclusive)
		    {
			    map = AddStrata(map, StrataThickness, Seed);
		    }
		    Commit(map, true, true);
	    }

	    private void ProcessClassic()
	    {
		    // Every random parameter below is drawn from this generator in a fixed order, so
		    // reordering the draws changes the terrain made for a given Seed.
		    var r = new XorShift64Star(Seed);
		    var map = Landscapes.Ridge(base.context.Resolution.X, r.Between(0.5f, 1.35f), 0.25f, 0.5f, Seed);
		    var x = base.context.Resolution.X;
		    var lacunarity = r.Between(0.05f, 0.25f);
		    var gain = 0.25f;
		    var seed = Seed + 1;
		    var midRidge = Landscapes.Ridge(x, lacunarity, gain, r.Between(0.5f, 1f), seed);
		    var x2 = base.context.Resolution.X;
		    var lacunarity2 = r.Between(0.5f, 1.25f);
		    var gain2 = 0.25f;
		    seed = Seed + 3;
		    var fineRidge = Landscapes.Ridge(x2, lacunarity2, gain2, r.Between(0.1f, 0.25f), seed);
		    // The three ridge layers are summed lane by lane with SIMD vectors, and the sources
		    // are then disposed because only shape is used afterwards.
		    var shape = Map.Generate(map, midRidge, fineRidge, (Vector<float> a, Vector<float> b, Vector<float> c) => a + b + c);
		    map.Dispose();
		    midRidge.Dispose();
		    fineRidge.Dispose();
		    // The falloff is centred at (X, Y) as a fraction of the resolution with radius Scale ×
		    // Resolution.X, and multiplying by it confines the ridges to one mountain.
		    var falloff = Gradients.RadialGradient(base.context.Resolution.X, base.context.Resolution.X * X, base.context.Resolution.Y * Y, Scale * base.context.Resolution.X);
		    shape *= falloff;
		    if (Style != MountainStyle.Old)
		    {
				// Every style except Old blends in a warped copy (seed Seed + 0x19), which breaks
				// up the straight ridge lines.
				shape = Core.MapBlends.Hypotenuse(shape, Warps.FractalWarp(shape.Copy(), 0.5f, 0.5f, true, 0f, WarpNoiseType.Voronoi, 0.5f, 1, 0.5f, false, 1, IterativeWarpMode.Add, 0, Seed + 0x19));
		    }
		    if (Strata && Inclusive)
		    {
			    shape = AddStrata(shape, StrataThickness, Seed);
		    }
		    // Height is applied before erosion here, so it changes how the erosion acts on the
		    // shape and not only the final scale.
		    shape *= Height;
		    Map result = null;
		    switch (Style)
		    {
		    case MountainStyle.Eroded:
		    {
			    Map[] source = Erosions.PE(shape, null, 0.25f, 0.5f, 0f, 0.25f, 0.5f, 0.25f, 0f, 0.25f, 0f, 0.25f, 0.25f, 0.1f, 0.25f, Seed, 0f, 0f);
			    result = source[0].Copy();
			    source.DisposeAll();
			    break;
		    }
		    case MountainStyle.Old:
		    {
			    Map[] source = Erosions.PE(shape, null, 0.5f, 0.25f, 0f, 0.25f, 0.5f, 0.25f, 0f, 0.25f, 0.1f, 0.25f, 0.5f, 0.5f, 0.25f, Seed, 0f, 0f);
			    result = source[0].Copy();
			    source.DisposeAll();
			    break;
		    }
		    case MountainStyle.Alpine:
		    case MountainStyle.Strata:
		    {
			    // Alpine and Strata share one erosion and a 1.5× boost. Strata then blends in
			    // complex terraces through a height mask, so terracing follows the masked heights.
			    Map[] source = Erosions.PE(shape, null, 0.25f, 0.5f, 0f, 0.25f, 0.5f, 0.25f, 0.25f, 0.25f, 0f, 0.25f, 0.25f, 0.5f, 0f, Seed, 0f, 0f);
			    result = source[0].Copy();
			    result *= 1.5f;
			    if (Style == MountainStyle.Strata)
			    {
				    var terraced = Profiles.ComplexTerraces(result.Copy(), 0.5f, 0.25f, 0.5f, 0.1f, 0, 1, Seed)[0].Clamp(0f, 1f);
				    result = Core.MaskTools.Lerp(result.Copy(), terraced, Core.SurfaceMasks.HeightMask(result, 0.1f, 0.25f, 0.25f));
			    }
			    source.DisposeAll();
			    break;
		    }
		    case MountainStyle.Basic:
			    result = shape.Copy();
			    break;
		    }
		    // Each style case copies what it keeps, so the shared input shape can be disposed
		    // here.
		    shape.Dispose();
		    switch (Bulk)
		    {
		    case MountainBulk.Low:
			    result = result.Power(0.75f);
			    break;
		    case MountainBulk.High:
			    result = result.Power(1.25f);
			    break;
		    }
		    var final = result.Copy();
		    if (Strata && !Inclusive)
		    {
			    final = AddStrata(final, StrataThickness, Seed);
		    }
		    // Classic is the only recipe that reads the input port, and a connected input
		    // multiplies the final map as a mask.
		    if (In.IsConnected)
		    {
			    final *= In.GetSingleMap();
		    }
		    Commit(final, true, true);
	    }

	    private Map AddStrata(Map map, float thickness, int seed)
	    {
		    // Band thickness is 0.25 + thickness, so the default 0.5 gives 0.75. Intensity,
		    // Convexity, Direction and StrataSeed come from the node's properties, and the first
		    // terrace output is blended with the input map through Hypotenuse.
		    var source = Core.RockGenerators.Terraces(map, 1, 0, 0.25f + thickness, Intensity, Convexity, 0.5f, Direction, 0.25f, StrataSeed);
		    return DalsaTec.Gaea.Nodes.Core.MapBlends.Hypotenuse(map, source[0]);
	    }
	}
}
