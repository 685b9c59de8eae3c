/*
 * Builds a debris layer over the input terrain by running a DebrisProcessor on copies of the
 * input, mask and custom-shape maps. It commits three maps: the resulting elevation, a
 * single-channel color index drawn by a render callback, and a rock position map. Build first
 * stores a WarpField, seeded and shaped from this node, in Scatters.warpfield, and only then
 * constructs the processor whose callback renders rocks. Point positions are collected into
 * pointCloud only when export is enabled outside simulation mode. GetCustomColorMap colorizes the
 * node's outputs for display, and UpdateUI shows the point cloud port only while export is on.
 */
using System.ComponentModel;
using System.Numerics;
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing;
using DalsaTec.Gaea.Nodes.Core;


namespace DalsaTec.Gaea.Nodes;

/// <summary>
/// Uses a simulation to generate irregular debris.
/// </summary>
[Toolbox(NodeCategory.Scatters)]
[Family(kFamilyScatter)]
[Name("Debris")]
[ShortCode("db")]
[Classification(Classification.LOCAL)]
[CustomColorization]
[Accumulator(AccummulationType.Enable)]
public class Debris : Node
{
    /// <summary>
    /// The effective count is debrisAmount times amountMultiplier, truncated by an int cast, so
    /// 1000 × 1.5 gives 1500 pieces.
    /// </summary>
    private int debrisAmount = 1000;
    private float amountMultiplier = 1f;
    private float scale = 1f;
    private float friction = 0.5f;
    private float restitution = 0.4f;
    private DebrisShape shape;
    /// <summary>
    /// Backs Size: X is passed to the processor as SizeMinMax and Y as SizeMaxAvg.
    /// </summary>
    private Float2 tileable = new Float2(0.1f, 6f);
    private float height = 1f;
    private int seed = Global.GetRandomSeed();
    private bool renderStillRocks;
    /// <summary>
    /// Build assigns a new list here only when export runs; on the other branch the field is left
    /// as it was.
    /// </summary>
    internal List<Vector3> pointCloud;
    private SyclFunctions.Debris.SizeDistribution distribution = SyclFunctions.Debris.SizeDistribution.Even;
    private bool exportPointCloud;
    /// <summary>
    /// Backs the Information parameter, which only carries a description and is left out of JSON.
    /// </summary>
    private byte information;

    public Debris()
    {
        Name = "Debris";
        Ports.Add(new Port(kPortInput, PortType.Elevation) { RenderIntent = RenderIntent.Detail });
        Ports.Add(new Port(kPortMask, PortType.Elevation) { RenderIntent = RenderIntent.Detail });
        Ports.Add(new Port(kPortCustomShape, PortType.Custom) { RenderIntent = RenderIntent.Detail });
        Ports.Add(new Port("Debris", PortType.Custom) { RenderIntent = RenderIntent.Detail });
        Version = 3;
    }

    [Parameter(1000, 1, 1000000)]
    public int DebrisAmount
    {
        get => debrisAmount;
        set => debrisAmount = value;
    }

    [Parameter(1f, 0f, 10f)]
    [Curve(4f)]
    public float AmountMultiplier
    {
        get => amountMultiplier;
        set => amountMultiplier = value;
    }

    [Parameter(1f, 0.1f, 100f)]
    [Curve(4f)]
    public float Scale
    {
        get => scale;
        set => scale = value;
    }

    [Parameter(0.62f, 0f, 1f)]
    public float Friction
    {
        get => friction;
        set => friction = value;
    }

    [Parameter(0.4f, 0f, 1f)]
    public float Restitution
    {
        get => restitution;
        set => restitution = value;
    }

    [Parameter(1f, 6f, 0.1f, 20f)]
    public Float2 Size
    {
        get => tileable;
        set => tileable = value;
    }

    [Parameter(1f, 0.0001f, 10f)]
    public float Height
    {
        get => height;
        set => height = value;
    }

    [Parameter(Parameters.Seed)]
    public int Seed
    {
        get => seed;
        set => seed = value;
    }

    [Parameter(Parameters.Combo)]
    public DebrisShape Shape
    {
        get => shape;
        set => shape = value;
    }

    [Parameter(false)]
    public bool RenderStillRocks
    {
        get => renderStillRocks;
        set => renderStillRocks = value;
    }

    [Parameter(Parameters.Combo)]
    public SyclFunctions.Debris.SizeDistribution Distribution
    {
        get => distribution;
        set => distribution = value;
    }

    [Parameter(false)]
    public bool ExportPointCloud
    {
        get => exportPointCloud;
        set => exportPointCloud = value;
    }

    [Parameter]
    [Description("Connect a Point Cloud node to this node's Output to save the debris as a point cloud.")]
    [JsonIgnore]
    public byte Information
    {
        get => information;
        set => information = value;
    }

    /// <summary>
    /// Starts from the custom-shape output, or from a 4-channel map at the context resolution
    /// cleared to 0.5 when there is none. It then clusters the mask output's data with a two-color
    /// palette and colorizes the base map with those clusters. The mask output is dereferenced with
    /// no null check.
    /// </summary>
    internal override Map GetCustomColorMap()
    {
        var colorMap = GetOutputMap(kPortCustomShape);
        colorMap ??= new Map(context.Resolution, 4).Clear(0.5f);
        var elevationMap = GetOutputMap(kPortMask)!.Data;
        var palette = new Color[] { new("#a0f2ff"), new("#FFEBBB") };
        var clusteredMap = Cluter.Cluster(elevationMap, palette);
        return ColorizeVerticesNodeProcessor.Colorize(colorMap, clusteredMap, colorMap.Data)!;
    }

    internal override void Build()
    {
        // The input is required and is copied before processing. Mask and rock are read only when
        // their port has a connection in Ins; otherwise they are passed as null.
        var inputMap = GetInputMap(kPortInput)!.Copy();
        var mask = Ins[kPortMask] != null ? GetInputMap(kPortMask)?.Copy() : null;
        var rock = Ins[kPortCustomShape] != null ? GetInputMap(kPortCustomShape)?.Copy() : null;
        // Width and Height are the terrain size divided by Scale, so a width of 1000 with Scale 2
        // gives 500. DebrisScale is fixed at 10 and RepeatsX at 0.
        var param = new DebrisProcessor.Parameters
        {
            Debris = (int)(debrisAmount * amountMultiplier),
            Seed = seed,
            Friction = friction,
            Restitution = restitution,
            DebrisScale = 10,
            Width = Resource.Terrain.Width / Scale,
            Height = Resource.Terrain.Height / Scale,
            SizeMaxAvg = Size.Y,
            SizeMinMax = Size.X,
            Distribution = (int)Distribution,
            RenderStillRocks = RenderStillRocks,
            RepeatsX = 0,
            HeightScale = this.Height,
        };

        // The same integer shape selects the WarpField mode and is passed to the render callback,
        // so both use one style.
        var shape = (int)this.Shape;
        Scatters.warpfield = new WarpField(seed: param.Seed, mode: shape);
        // Cleared before the processor runs so pixels that no rock covers keep the cleared value.
        Map? colorIndex = new Map(context.Resolution, 1);
        colorIndex.Clear();
        SetIntent(RenderIntent.Detail, false);
        // The processor invokes this with a debris model and its packed position, and the rock is
        // drawn into colorIndex scaled by the node's Height.
        var processor = new DebrisProcessor(inputMap, mask, rock, param, (debrisModel, packedPos) =>
        {
            Scatters.RenderRockColored(debrisModel, packedPos, colorIndex, Height, shape);
        });

        if (ExportPointCloud && Resource.ApplicationMode != ApplicationMode.Simulation)
        {
            // Preallocated to the effective debris count, which is the number of points expected.
            pointCloud = new List<Vector3>(param.Debris);
            processor.SetPointCloud(pointCloud);
        }
        else
        {
            processor.SetPointCloud(null);
        }

        // Copies are committed so that later changes to the processor's maps cannot reach the
        // committed outputs.
        Commit(processor.Output.Copy(), false, true);
        Commit(Port2ndOut, colorIndex.Copy());
        Commit(kPortOutputMap, processor.RockPosOutputMap.Copy());
    }

    internal override void UpdateUI()
    {
        VisibilityTable[kPortPointCloud] = exportPointCloud;
    }
}
