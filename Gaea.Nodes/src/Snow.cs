/*
 * Drives the Simulations.Snow routine from a graph node. Build takes the main heightmap and an
 * optional Data map. When Data is absent or melt is Uniform, it builds a directional wind mask to
 * use as the melt map. It then runs the simulation, commits the result maps by index, and can add
 * snow accumulated by earlier nodes. A SliderY gizmo sets the snow line by clicking the terrain:
 * Gizmo2DPosition clears the cached heightmap, and Gizmo2DHit reloads and samples it.
 * GetCustomColorMap previews either the committed accumulation mask or a custom mask.
 */
namespace DalsaTec.Gaea.Nodes;

using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Fx.Animation;
using DalsaTec.Gaea.Engine.Processing;
using System.Linq;
using System.Numerics;
using Core;

/// <summary>
/// Simulation of snow falling and settling effect on top of terrain..
/// </summary>
[Classification(Classification.Fine)]
[Family("Snow")]
[Name("Snow")]
[ShortCode("sn")]
[Toolbox(NodeCategory.Sculpt)]
[CustomColorization]
[Accumulator(AccummulationType.White)]
[Gizmo(GizmoType.SliderY)]
public class Snow : Node
{
    #region Variables

    /// <summary>
    /// Input heightmap cached for Gizmo2DHit, so a drag does not reload the map on every hit.
    /// Gizmo2DPosition clears it, and so does Build when another node was built just before.
    /// </summary>
    internal Map heightCheck;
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

    #endregion

    #region Properties


    /// <summary>
    /// Determines the time is spent to generate the snow.
    /// </summary>
    [Parameter(0.25f, 0f, 1f)]
    [Group("Snow")]
    public float Duration
    {
        get { return duration; }
        set { this.duration = value; }
    }

    /// <summary>
    /// Determines the overall strength of snow falling.
    /// </summary>
    [Parameter(0.25f, 0f, 1f)]
    public float Intensity
    {
        get { return intensity; }
        set { this.intensity = value; }
    }

    /// <summary>
    /// Determines the time is spent to generate the snow.
    /// </summary>
    [Parameter(0.25)]
    [Name("Settle Duration")]
    public float SettleThaw
    {
        get { return this.settleThaw; }
        set { this.settleThaw = value; }
    }

    /// <summary>
    /// Determines how snow is melted. Uniform melts snow outside the snowline. Directional generates snow with a wind direction defined by the Direction property. Directional masks assume a wind direction from west to east.
    /// </summary>
    [Parameter(Parameters.SnowMelt, MeltType.Uniform)]
    [Group("Melt")]
    public MeltType MeltType
    {
        get { return meltType; }
        set { this.meltType = value; }
    }

    /// <summary>
    /// Determines the amount of snow melted outside the snowline.
    /// </summary>
    [Parameter(0f, 0f, 1f)]
    public float Melt
    {
        get { return melt; }
        set { this.melt = value; }
    }

    /// <summary>
    /// Sets the snow ratio to remain on the ground if melted outside the specified snowline.
    /// </summary>
    [Parameter(0f, 0f, 1f)]
    public float MeltRemnants
    {
        get { return this.meltRemnants; }
        set { this.meltRemnants = value; }
    }


    /// <summary>
    /// Determines the direction of wind blowing snow. Set to 0 will blow snow from left to right.
    /// </summary>
    [Parameter(0f, 0f, 360f)]
    public int Direction
    {
        get { return direction; }
        set { this.direction = value; }
    }

    /// <summary>
    /// Determines where the snow will end.
    /// </summary>
    [Parameter(0f, 0, 1f)]
    [Ticks(TickType.SliderY)]
    public float SnowLine
    {
        get { return this.snowLine; }
        set { this.snowLine = value; }
    }

    /// <summary>
    /// In computer graphics, slip-off angle is a preset angle that is used to determine whether the mass of snow on a steep slope should slide off or not. Surfaces that are normal or below this angle keeps the snow whereas those that are above this angle will drop the build up upon reaching a defined mass.
    /// </summary>
    [Parameter(38f, 0, 90f)]
    [Name("Slip-off angle")]
    [Group("Advanced")]
    public float SlipOffAngle
    {
        get { return this.slipOffAngle; }
        set { this.slipOffAngle = value; }
    }

    /// <summary>
    /// Mass is an object property that determines the amount of build up snow before sliding down terrain surface. If slip-off angle is set lower, the surface has that slip-off angle value and the mass will gradually increase until the surface has 90 degree slope.
    /// </summary>
    [Parameter(12f, 0, 30f)]
    [Name("Adhered snow mass")]
    public float AdheredSnowMass
    {
        get { return this.adheredSnowMass; }
        set { this.adheredSnowMass = value; }
    }

    /// <summary>
    /// Determines the relative scale of the 3D model of terrain.
    /// </summary>
    [Parameter(5, 1, 16f)]
    [Name("Model scale")]
    public float ModelScale
    {
        get { return this.modelScale; }
        set { this.modelScale = value; }
    }

    /// <summary>
    /// Toggle this to have Gaea apply real-world proportions to maintain consistency between results of the same adjustments.
    /// </summary>
    [Parameter(true)]
    [Name("Real Scale")]
    public bool RealScale
    {
        get { return this.realScale; }
        set { this.realScale = value; }
    }

    /// <summary>
    /// Maintains consistency with results of the same adjustments. Increase this value to have more drastic angular snow distribution.
    /// </summary>
    [Parameter(5000, 500, 20000)]
    [Name("Terrain Scale")]
    public int TerrainScale
    {
        get { return this.terrainScale; }
        set { this.terrainScale = value; }
    }

    /// <summary>
    /// Maintains consistency with results of the same adjustments. Increase this value to have more drastic angular snow distribution.
    /// </summary>
    [Parameter(3200, 50f, 20000)]
    [Name("Verticality")]
    public int Verticality
    {
        get { return this.verticality; }
        set { this.verticality = value; }
    }

    /// <summary>
    /// Determines the randomness of the target2D terrain. Clicking on update button generates another set of adjustment results with the same properties.
    /// </summary>
    [Parameter(Parameters.Seed)]
    public int Seed
    {
        get { return this.seed; }
        set { this.seed = value; }
    }

    /// <summary>
    /// Determines whether the accumulation mask includes the snow accumulated by previous nodes.
    /// </summary>
    [Parameter(false)]
    public bool IncludeExistingSnow  
    {
        get { return this.includeExistingSnow; }
        set { this.includeExistingSnow = value; }
    }
    #endregion

    #region Constructor
    /// <summary>
    /// Initializes a new instance of the <see cref="Snow"/> class.
    /// </summary>
    public Snow()
    {
        this.duration = 0.2f;
        this.intensity = 0.2f;
        this.settleThaw = 0.2f;
        this.snowLine = 0.6f;
        this.slipOffAngle = 45;
        this.adheredSnowMass = 12;
        this.modelScale = 5;
        this.realScale = true;
        this.terrainScale = 5000;
        this.verticality = 3200;
        // Each new node draws its own random seed, so two fresh Snow nodes do not start with the
        // same seed.
        this.seed = Global.GetRandomSeed();
        Name = "Snow";
        this.Ports.Add(new Port("In", PortType.In));
        this.Ports.Add(new Port("Data", PortType.In));
        // The output names are the keys Build commits to and GetCustomColorMap reads back, so
        // renaming one must be matched in both places.
        this.Ports.Add(new Port("Snow", PortType.Out));
        this.Ports.Add(new Port("Avalanche mask", PortType.Out));
        this.Ports.Add(new Port("Accumulation mask", PortType.Out));
    }
    #endregion

    #region Methods

    internal override Vector3 Gizmo2DPosition()
    {
        // Clearing the cache forces the next Gizmo2DHit to re-read the input, which picks up
        // upstream edits made since the last drag. The gizmo sits at the map centre, at SnowLine
        // height.
        heightCheck = null;
        return new Vector3(.5f, .5f, this.SnowLine);
    }
    internal override void Gizmo2DHit(Vector3 hit, float rotate = 0f, float scale = 1f)
    {
        if (heightCheck == null)
        {
            heightCheck = this.In.GetMap();
        }
        // hit.X and hit.Y are fractions of the map, scaled to pixel indices and truncated; at
        // resolution 1024, hit.X 0.5 gives column 512. SnowLine becomes the terrain height under
        // the cursor, so the line passes through the clicked point.
        this.SnowLine = heightCheck[(int)(hit.X * heightCheck.Resolution.X), (int)(hit.Y * heightCheck.Resolution.Y)];
    }

    internal override void UpdateUI()
    {
        // Despite its name, isEmpty holds whether the Data port is connected, and the rules below
        // use it that way.
        bool isEmpty = this.FindPort("Data").IsConnected;
        // Terrain Scale and Verticality are shown only while RealScale is off; the Real Scale
        // toggle itself always stays visible.
        this.VisibilityTable["TerrainScale"] = this.RealScale == false;
        this.VisibilityTable["Verticality"] = this.RealScale == false;
        // The Uniform option is hidden while Data is connected. Melt and Melt Remnants stay
        // visible when Data is connected or the melt type is Uniform.
        this.VisibilityTable["Uniform"] = isEmpty == false;
        this.VisibilityTable["Melt"] = isEmpty || this.MeltType == MeltType.Uniform;
        this.VisibilityTable["Melt Remnants"] = isEmpty || this.MeltType == MeltType.Uniform;
    }

    internal override void Build()
    {
        // heightCheck is dropped when the previous build belonged to another node, so the gizmo
        // does not sample a heightmap from an earlier graph state.
        if (this.context.PreviousNode != this)
        {
            this.heightCheck = null;
        }

        var height = this.In.GetMap();
        // cache is the Data map as read and goes to the simulation unchanged. map is a separate
        // copy that the wind mask below may replace.
        var cache = this.FindPort("Data")?.GetMap();
        var map = this.FindPort("Data")?.GetMap()?.Copy();
        this.RenderAsMask(false);
        // With no Data map, or with Uniform melt even when Data is connected, the Data copy is
        // discarded and a wind mask is generated instead.
        if (map == null || this.MeltType == MeltType.Uniform)
        {
            var wind = new Directional(context.Resolution);
            // Direction, an integer in degrees, is cast to float for the wind pass over the input
            // heightmap.
            wind.Execute(height, Noises.QuadBillow, RidgeType.SharpRidge, 0.1f, (float)this.Direction);
            // The wind result is inverted, clamped, lifted by 0.3, smoothed, then raised by
            // MeltRemnants. Where the clamped value is 0.5 over a flat area, this gives 0.8 after
            // smoothing and 1.0 with remnants of 0.2. The final sum is not clamped again, so it
            // can exceed 1.
            map = Smooth.Execute(Clamp.Execute(Invert.Execute(wind.Execute(true))) + 0.3f) + this.MeltRemnants;
        }

        // Arguments are positional, so their order must match Simulations.Snow. cache is the
        // untouched Data map, and map is the melt map chosen above.
        var masks = Simulations.Snow(height, Duration, Intensity, SettleThaw, Melt, SnowLine, RealScale, TerrainScale, 
            Verticality, SlipOffAngle, AdheredSnowMass, ModelScale, cache, map);
        // Result indices: 0 goes to the primary output, 1 to the avalanche mask, 2 to the
        // accumulation mask and 3 to a map committed under Duration.
        this.Commit(masks[0]);
        // Existing snow comes from the positive accumulator at the current resolution. When it is
        // not included or none is available, the simulated accumulation mask is committed alone.
        var accumulatedSnow = this.IncludeExistingSnow ? Texturize.GetAccumulation(AccumulatorType.Positive, context.Resolution) : null;
        if (accumulatedSnow != null)
        {
            this.Commit("Accumulation mask", masks[2] + accumulatedSnow);
        }
        else
        {
            this.Commit("Accumulation mask", masks[2]);
        }
        this.Commit("Avalanche mask", masks[1]);
        this.Commit("Duration", masks[3]);
    }

    internal override Map GetCustomColorMap()
    {
        // A custom mask from the Custom delegate takes priority; without one, the preview is built
        // from the accumulation mask alone.
        var mask = this.Custom?.Invoke(In.GetMap());
        var accumulation = this.Cache["Accumulation mask"];
        if (accumulation == null)
        {
            return null;
        }

        if (mask == null)
        {
            // The accumulation data is copied before easing, so the cached mask stays as Build
            // committed it. The null-conditional calls return null when the entry holds no data.
            return accumulation.Data?.Copy()?.ApplyEasing(Easing.QuarticInOut, 0.95f);
        }

        // ColorMapPositive colours the custom mask using the committed accumulation data.
        return mask.ColorMapPositive(accumulation.Data);
    }
    #endregion
}
