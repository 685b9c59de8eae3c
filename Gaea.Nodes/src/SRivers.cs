/*
 * Carves drawn river paths into a heightfield. Build copies the node settings into
 * Rivers.Parameters, passes the input map and the stored RiverNodes points to Rivers.Render, and
 * commits its five maps to the main output and four named outputs. GetCustomColorMap reads the
 * depth, channel and deposition outputs back to paint a preview, so it depends on a prior build
 * that had at least three points.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing;
using DalsaTec.Gaea.Engine.SyclFunctions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace DalsaTec.Gaea.Nodes;

[New(NewNodeType.Modify)]
[Name("SRivers")]
[Family("Water")]
[Toolbox(NodeCategory.Water)]
[Classification(Classification.Needs3D)]
[CustomColorization]
public class SRivers : Node
{
    [Group("SRivers")]
    [Parameter(40, 1, 200)]
    public int MeanderingIterations { get; set; }

    [Parameter(200, 1, 2000), Curve(6)]
    public float MeanderWavelength { get; set; } = 200f;

    [Parameter(10f, 0.5f, 1.5f)]
    public float ChannelWidth { get; set; } = 0.5f;

    [Parameter(1f, 0f, 2f)]
    public float ChannelDepth { get; set; } = 1f;

    [Parameter(0.8f, 0f, 1f)]
    public float WaterLevel { get; set; } = 0.8f;

    [Parameter(true, 0f, 1f)]
    public bool RenderWaterSurface { get; set; } = true;

    [Parameter(0.5f, 0f, 1f)]
    public float ProfileDowncutting { get; set; } = 0.5f;

    [Parameter(0f, 0f, 1f)]
    public float UniformDowncutting { get; set; } = 0f;

    [Parameter(Parameters.Dropdown, RiverValleyRenderingMethod.RiverEmbedding, 0f, 1f)]
    public RiverValleyRenderingMethod ValleyRenderingMethod { get; set; } = RiverValleyRenderingMethod.RiverEmbedding;

    [Parameter(300f, 1f, 2000f), Curve(6f)]
    public float ValleyWidth { get; set; } = 300f;

    /// <summary>
    /// DrawRivers only opens the vector editor and is skipped by JSON serialization, while the
    /// drawn points persist through RiverNodes.
    /// </summary>
    [Parameter(Parameters.Editor, "vector-editor")]
    [Name("River Editor")]
    [Newtonsoft.Json.JsonIgnore]
    public bool DrawRivers { get; set; } = false;

    /// <summary>
    /// Build and GetCustomColorMap both treat fewer than three points as no drawing.
    /// </summary>
    [Hidden]
    [Parameter]
    public List<Vector2> RiverNodes { get; set; } = new List<Vector2>();

    internal override void UpdateUI()
    {
    }

    internal override Map GetCustomColorMap()
    {
        if (RiverNodes.Count < 3)
            return null;

        if (State == NodeState.Bad)
            return null;

        // Base colors come from Functions.GetH applied to the input, or from a newly created map
        // when that yields null.
        Map transformed = Functions.GetH()?.Invoke(In.GetData()) ??
            Map.Create(true, true);
        Map depth = GetOutput(OUT_Depth)?.Data?.Copy();
        depth = depth.Autolevel();
        Map channels = GetOutput(OUT_Channels)?.Data;

        using (var clusterMap = depth.Cluter(waterLut))
        {
            Map deposition = GetOutput(OUT_Deposition)?.Data;
            // Where the channel value is above zero, channelColor replaces the base color, and the
            // result is then mixed toward depositionColor with the deposition value as the weight.
            Map recolor = Map.Generate(
                transformed,
                channels,
                deposition,
                (basemap, channel, deposition, context) =>
                {
                    return MathV.Mix(
                        Vector.ConditionalSelect(
                            Vector.GreaterThan(channel, Vector<float>.Zero),
                            new Vector<float>(channelColor[context.sChannel]),
                            basemap),
                        new Vector<float>(depositionColor[context.sChannel]),
                        deposition);
                }
            );
            // Wherever depth is above zero, the clustered depth color overrides the first pass, so
            // river interiors use the waterLut palette.
            recolor.Process(clusterMap, depth, (texture, depthTextured, depth) =>
            {
                return Vector.ConditionalSelect(
                    Vector.GreaterThan(
                        depth,
                        Vector<float>.Zero),
                    depthTextured,
                    texture);
            });

            // This releases the autolevelled copy of depth, and the using block releases
            // clusterMap.
            depth.Dispose();

            return recolor;
        }
    }

    /// <summary>
    /// Four color stops that Cluter applies to the autolevelled depth.
    /// </summary>
    private readonly Vector3[] waterLut = {
        new Vector3( 0.1919796f, 0.1919796f, 0.1919796f),
        new Vector3( 0.6153988f, 0.04093237f, 0.02253549f),
        new Vector3( 0.9874f, 0.9061f, 0.5820f),
        new Vector3( 0.9874f, 0.9939f, 0.7884f),
    };

    private readonly float[] channelColor = { 0f, 0.2f, 0.4f, 0.6f };
    private readonly float[] depositionColor = { 0f, 0.4f, 0.55f, 0.3f };

    /// <summary>
    /// Build commits the extra outputs under these keys and GetCustomColorMap fetches them back by
    /// the same strings.
    /// </summary>
    private static readonly string OUT_Deposition = "Gaea.Nodes.SRivers.OUT_Deposition";
    private static readonly string OUT_Migration = "Gaea.Nodes.SRivers.OUT_Migration";
    private static readonly string OUT_Depth = "Gaea.Nodes.SRivers.OUT_Depth";
    private static readonly string OUT_Channels = "Gaea.Nodes.SRivers.OUT_Channels";
    private static readonly string IN_Texture = "Gaea.Nodes.SRivers.IN_Texture";
    private static readonly string IN_Displacement = "Gaea.Nodes.SRivers.IN_Displacement";

    internal override void Build()
    {
        // A missing input is replaced by a cleared map at the context resolution, so rivers can
        // still be drawn on empty terrain.
        Map transformed = In.GetData();
        if (transformed == null)
        {
            transformed = new Map(context.Resolution, 1);
            transformed.Clear();
        }

        // With fewer than three points, only the main output is committed, and it is a copy of the
        // input. The four named outputs are not committed on this path.
        if (RiverNodes.Count < 3)
        {
            // no drawing found, just pass through
            Commit(transformed.Copy());
            return;
        }

        var pars = new Rivers.Parameters
        {
            MeanderWavelength = MeanderWavelength,
            MeanderingIterations = MeanderingIterations,
            ChannelWidth = ChannelWidth,
            ChannelDepth = ChannelDepth,
            WaterLevel = WaterLevel,
            RenderWaterSurface = RenderWaterSurface,
            ProfileDowncutting = ProfileDowncutting,
            UniformDowncutting = UniformDowncutting,
            ValleyRenderingMethod = ValleyRenderingMethod,
            ValleyWidth = ValleyWidth,
        };

        (Map, Map) inputs = (transformed, null);

        Rivers.Render(pars,
            inputs,
            RiverNodes.ToArray(),
            out (Map, Map, Map, Map, Map) outputs);

        // Render returns height, depth, deposition, migration and channels in that order, and each
        // map goes to its matching key.
        Commit(outputs.Item1);
        Commit(OUT_Depth, outputs.Item2);
        Commit(OUT_Deposition, outputs.Item3);
        Commit(OUT_Migration, outputs.Item4);
        Commit(OUT_Channels, outputs.Item5);
    }
}
