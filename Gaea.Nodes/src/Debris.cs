/*
 * Scatters simulated debris over the input heightmap and commits three maps: the terrain result, a
 * byte color index under "Custom", and an accumulation map under "Accumulator". Build packs the
 * node's settings into a gw.hc record and reseeds the shared Scatters.warpfield before it builds a
 * gw object, whose callback paints each rock into the color index. When point-cloud export is on,
 * the pointCloud list is allocated and handed to gw.cry. GetCustomColorMap reads the committed
 * "Custom" map back through Compute, so its output follows whatever the last Build committed.
 */
#region Using Directives

using System.ComponentModel;
using System.Numerics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing;
using DalsaTec.Gaea.Engine.SyclFunctions;
using DalsaTec.Gaea.Nodes.Core;
using Color = DalsaTec.Gaea.Engine.Color;
using SyclDebris = DalsaTec.Gaea.Engine.SyclFunctions.Debris;
using Newtonsoft.Json;


#endregion

namespace DalsaTec.Gaea.Nodes;
/// <summary>
///     Models large amounts of small particles.  Use to simulate rockfalls
///     or a background layer of detritus.  Can render scaled rock objects or raw shapes.
///     Can also be used to render point data.
/// </summary>
[Toolbox(NodeCategory.Scatter)]
[Family("Scatter")]
[Name("Debris")]
[ShortCode("db")]
[Classification(Classification.Process)]
[CustomColorization]
[Accumulator(AccummulationType.Debris)]
public class Debris : Node
{
    private int bDebrisAmount = 1000;
    private float bAmountMultiplier = 1;
    private float bScalar = 1;
    private float bFriction = 0.5f;
    private float bRestitution = 0.4f;
    private Float2 bSize = new(1, 6);
    private float bHeight = 1;
    /// <summary>
    /// The initializer runs once, when the node is constructed, so the seed stays fixed across
    /// builds until Seed is set.
    /// </summary>
    private int bSeed = Global.GetRandomSeed();
    private SyclDebris.SizeDistribution bDebrisSizeDistribution = (SyclDebris.SizeDistribution)1;
    private DebrisShape bShape;
    private bool bRenderStillRocks;
    private bool bExportPointCloud;
    private byte bInformation = 0;
    /// <summary>
    /// Stays null until a Build runs with ExportPointCloud on outside FullWithoutAssetFolder mode.
    /// It is only reassigned on that branch, so when export is off it keeps whatever list an
    /// earlier build left.
    /// </summary>
    internal List<Vector3>? pointCloud;

    /// <summary>
    ///     Initializes a new instance of the <see cref="Debris" /> class.
    /// </summary>
    public Debris()
    {
        Name = "Debris";
        Ports.Add(new Port("Input", PortType.In){RenderIntent = RenderIntent.Value});
        Ports.Add(new Port("Input 2", PortType.In){RenderIntent = RenderIntent.Value});
        Ports.Add(new Port("Input 3", PortType.Out){RenderIntent = RenderIntent.Value});
        Ports.Add(new Port("Input 4", PortType.Out){RenderIntent = RenderIntent.Value});
        Version = 3;
    }

    /// <summary>
    ///     Maximum number of debris objects to model and render.
    /// </summary>
    [Parameter(1000, 1, 1000000)]
    public int DebrisAmount
    {
        get => bDebrisAmount;
        set => bDebrisAmount = value;
    }

    /// <summary>
    ///     Increase debris amount by multiplying amount by this amount.
    /// </summary>
    [Curve(CurveType.Adjustment)]
    [Parameter(1, 0, 10)]
    public float AmountMultiplier
    {
        get => bAmountMultiplier;
        set => bAmountMultiplier = value;
    }

    /// <summary>
    ///     Scalar of the world size relative to the terrain.  Larger values will mean smaller
    ///     debris load and vice-versa.
    /// </summary>
    [Curve(CurveType.Adjustment)]
    [Parameter(1, 0.1f, 100)]
    public float Scale
    {
        get => bScalar;
        set => bScalar = value;
    }

    /// <summary>
    ///     Surface friction coefficient.
    /// </summary>
    [Parameter(0.62f, 0, 1)]
    public float Friction
    {
        get => bFriction;
        set => bFriction = value;
    }

    /// <summary>
    ///     Debris bounce ammount.
    /// </summary>
    [Parameter(0.4f, 0, 1)]
    public float Restitution
    {
        get => bRestitution;
        set => bRestitution = value;
    }

    /// <summary>
    ///     Debris size is limited to a random range of the minimum to maximum values.
    /// </summary>
    [Parameter(1, 6, 0.1f, 20f)]
    public Float2 Size
    {
        get => bSize;
        set => bSize = value;
    }

    /// <summary>
    ///     To help debris objects not clump too densely, they are elevated init
    ///     deposited on the terrain as simulation starts.  The elevation is the height value.
    /// </summary>
    [Parameter(1, 0.0001f, 10)]
    public float Height
    {
        get => bHeight;
        set => bHeight = value;
    }

    /// <summary>
    ///     Random seed used to generate debris.
    /// </summary>
    [Parameter(Parameters.Seed)]
    public int Seed
    {
        get => bSeed;
        set => bSeed = value;
    }

    /// <summary>
    ///     Shape of debris to use.
    /// </summary>
    [Parameter(Parameters.Enumeration)]
    public DebrisShape Shape
    {
        get => bShape;
        set => bShape = value;
    }

    /// <summary>
    ///     Allow still rocks in the rendering.
    /// </summary>
    [Parameter(false, 0, 1)]
    public bool RenderStillRocks
    {
        get => bRenderStillRocks;
        set => bRenderStillRocks = value;
    }

    /// <summary>
    ///     Distribution method of special debris.
    /// </summary>
    [Parameter(Parameters.Enumeration)]
    public SyclDebris.SizeDistribution Distribution
    {
        get => bDebrisSizeDistribution;
        set => bDebrisSizeDistribution = value;
    }

    /// <summary>
    ///     Export Point Cloud.
    /// </summary>
    [Parameter(false, 0, 1)]
    public bool ExportPointCloud
    {
        get => bExportPointCloud;
        set => bExportPointCloud = value;
    }

    /// <summary>
    ///     Information.
    /// </summary>
    [Parameter]
    [Description("Connect a Point Cloud node to this node's Output to save the debris as a point cloud.")]
    [JsonIgnore]
    public byte Information
    {
        get => bInformation;
        set => bInformation = value;
    }


    internal override Map GetCustomColorMap()
    {
        Map? input = In;
        Map? maskData = input;

        if (input == null)
        {
            maskData = new(context.Resolution);
            maskData.Clear(0f);
        }

        // Reads back the map that Build committed under "Custom", which is the colorIndex that the
        // rock callback painted.
        Map debris = ProjectSession.FindCache(Id, context.Cluster, "Custom").Data;
        Map clustered = Cluter.Cluster(debris, new[] { new Color(0), new Color(1) });
        return MaskTools.ColorWhereMasked(maskData, clustered, ProjectSession.FindCache(Id, context.Cluster, "Custom").Data);
    }

    internal override void Build()
    {
        Map input = In.Copy();
        Map? scatter = Ins[1]?.Copy();
        Map? scatter2 = Ins[2]?.Copy();
        // csi truncates toward zero, e.g. 1000 × 2.5 gives 2500 and 3 × 0.5 gives 1; a multiplier
        // of 0 gives 0. csl and csm divide the terrain extent by Scale, so a width of 4000 at
        // Scale 2 gives 2000. Size goes in as Y then X, so with the default (1, 6) csn gets 6 and
        // cso gets 1.
        gw.hc processData = new()
        {
            csi = (int)(DebrisAmount * AmountMultiplier), csj=Seed, csk=Friction, csr=Restitution,
            css = 1, csl = Session.Terrain.Width / Scale, csm = Session.Terrain.Height / Scale, csn =Size.Y, cso=Size.X,
            csp = (int)Distribution, csq=RenderStillRocks
            , cst = 0, csu=Height
        };
        // Copied to a local so that the lambda and the warpfield seeding both use the shape read
        // at the start of this build.
        var sharedShape = Shape;
        // This field is shared and is replaced on every build from Seed and the shape index,
        // before gw is constructed.
        Scatters.warpfield = new(Seed, (int)sharedShape);
        // Cleared byte map that the callback writes rock colors into; it is committed below under
        // "Custom".
        Map colorIndex = new(context.Resolution);
        colorIndex.Clear();
        SetIntent(RenderIntent.Value);
        gw gw = new(input, scatter, scatter2, processData, (map3d, map3d2) =>
        {
            Scatters.RenderRockColored(map3d, map3d2, colorIndex, Height, (int)sharedShape);
        });
        if (ExportPointCloud && Session.Mode != ApplicationMode.FullWithoutAssetFolder)
        {
            // Capacity is preset to the requested debris count from csi.
            pointCloud = new(processData.csi);
            gw.cry(pointCloud);
        }
        else
        {
            // Export off, or the application runs in FullWithoutAssetFolder mode: gw.cry still
            // runs, but with no list.
            gw.cry(null);
        }

        // The main output comes from gw.crr; the color index and gw.cru are committed under their
        // own names for GetCustomColorMap and the accumulator.
        Commit(gw.crr.Copy());
        Commit("Custom", colorIndex.Copy());
        Commit("Accumulator", gw.cru.Copy());
    }

    internal override void UpdateUI()
    {
        // The PointCloud entry is shown only while export is enabled.
        VisibilityTable["PointCloud"] = ExportPointCloud;
    }
}
