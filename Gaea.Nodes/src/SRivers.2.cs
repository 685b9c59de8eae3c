/*
 * Carves meandering rivers along user-placed control points into a heightfield, and builds a
 * colored thumbnail of the result. Build passes the node's settings and the points to the Rivers
 * kernel in SyclFunctions. It then commits five maps: the main terrain plus depth, deposition,
 * migration and channel maps on their own ports. GetCustomColorMap reads the depth, channel and
 * deposition maps back from those ports by node id. It paints channels and deposition over a
 * thumbnail of the input, then replaces pixels with positive depth by a clustered coloring of the
 * depth map. Both methods skip their work when fewer than three control points exist.
 */
using System.Collections.Generic;
using ImageMagick;
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing;
using DalsaTec.Gaea.Engine.SyclFunctions;
using System.Numerics;

namespace DalsaTec.Gaea.Nodes;

[New(NewNodeType.GaeaIdx)]
[Family("Water")]
[Name("SRivers")]
[Toolbox(NodeCategory.Water)]
[Classification(Classification.None)]
[CustomColorization]
public class SRivers : Node
{
    /// <summary>
    /// Output port names. Build commits to these and GetCustomColorMap looks them up with
    /// NodeManager.GetNode, so the two must stay in step.
    /// </summary>
    private static readonly string OUT_Deposition = "Deposition";
    private static readonly string OUT_Migration = "Migration";
    private static readonly string OUT_Depth = "Depth";
    private static readonly string OUT_Channels = "Channels";
    private static readonly string IN_Texture = "InTex";
    private static readonly string IN_Displacement = "Displacement";
    
    private int meanderingIterations = 40;
    private float meandering = 200;
    private float channelWidth = 10;
    private float channelDepth = 1;
    private float waterLevel = 0.8f;
    private bool renderWaterSurface = true;
    private float profileDowncutting = 0.5f;
    private float uniformDowncutting;
    private RiverValleyRenderingMethod valleyRenderingMethod = RiverValleyRenderingMethod.RiverEmbedding;
    private float valleyWidth = 300;
    
    private bool drawRivers;
    private List<Vector2> riverNodes = [];

    /// <summary>
    /// Four vectors passed with the depth map to Cluter.Cluster. Its result colors only the pixels
    /// whose depth is above zero.
    /// </summary>
    private readonly Vector3[] waterLut =
    [
        new(0.0f),
        new(1f, 0.0f, 0.0f),
        new(0.0f, 1f, 0.0f),
        new(0.0f, 0.0f, 1f)
    ];
    /// <summary>
    /// Per-channel values, indexed by context.sChannel inside Map.Generate. Each array needs an
    /// entry for every channel index the map carries.
    /// </summary>
    private readonly float[] channelColor = [0, 0.2f, 0.4f, 0.6f];
    private readonly float[] depositionColor = [0, 0.4f, 0.55f, 0.3f];

    [Group("SRivers")]
    [Parameter(40, 1, 200)]
    public int MeanderingIterations
    {
        get => meanderingIterations;
        set => meanderingIterations = value;
    }
    
    [Parameter(200, 1, 2000)]
    [Curve(6)]
    public float MeanderWavelength
    {
        get => meandering;
        set => meandering = value;
    }

    [Parameter(10.0f, 0.5f, 1.5f)]
    public float ChannelWidth
    {
        get => channelWidth;
        set => channelWidth = value;
    }
    
    [Parameter(1, 0, 2f)]
    public float ChannelDepth
    {
        get => channelDepth;
        set => channelDepth = value;
    }

    [Parameter(0.8f, 0, 1f)]
    public float WaterLevel
    {
        get => waterLevel;
        set => waterLevel = value;
    }
    
    [Parameter(true, 0, 1f)]
    public bool RenderWaterSurface
    {
        get => renderWaterSurface;
        set => renderWaterSurface = value;
    }
    
    [Parameter(0.5f, 0, 1f)]
    public float ProfileDowncutting
    {
        get => profileDowncutting;
        set => profileDowncutting = value;
    }
    
    [Parameter(0, 0, 1f)]
    public float UniformDowncutting
    {
        get => uniformDowncutting;
        set => uniformDowncutting = value;
    }
    
    [Parameter(Parameters.Radio, RiverValleyRenderingMethod.RiverEmbedding, 0, 1f)]
    public RiverValleyRenderingMethod ValleyRenderingMethod
    {
        get => valleyRenderingMethod;
        set => valleyRenderingMethod = value;
    }
    
    [Parameter(300, 1, 2000f)]
    [Curve(6)]
    public float ValleyWidth
    {
        get => valleyWidth;
        set => valleyWidth = value;
    }

    [Parameter(Parameters.HtmlElement, "vector-editor")]
    [Name("River Editor")]
    [JsonIgnore]
    public bool DrawRivers
    {
        get => drawRivers;
        set => drawRivers = value;
    }

    [Hidden]
    [Parameter]
    public List<Vector2> RiverNodes
    {
        get => riverNodes;
        set => riverNodes = value;
    }
    
    
    internal override void UpdateUI()
    {
    }
    
    /// <summary>
    /// Returns null when there are fewer than three points or the node has not been processed. The
    /// caller then gets no custom coloring.
    /// </summary>
    internal override Map GetCustomColorMap()
    {
        // early exit
        if (RiverNodes.Count < 3) return null;
        if (State == NodeState.None) return null;
        
        // Uses the plugin thumbnail hook when it is set and returns a map; otherwise it colorizes
        // the input, or a new one-channel map, as grayscale.
        Map inMap = Plugin.GetNodeThumbnail?.Invoke(In.Map) ?? Colorize.Apply(In.Map ?? new Map(context.Resolution, 1), Colorize.Grayscale);
        
        // Each output is copied before thumbnailing, so the committed port data is left unchanged;
        // the copies are disposed at the end.
        Map depthMap = ThumbnailCopy(NodeManager.GetNode(Id, OUT_Depth)?.Data);
        Map channelMap = ThumbnailCopy(NodeManager.GetNode(Id, OUT_Channels)?.Data);
        Map depositionMap = ThumbnailCopy(NodeManager.GetNode(Id, OUT_Deposition)?.Data);

        using Map terrainClusters = Cluter.Cluster(depthMap, waterLut);
        // Where the channel value is positive, it takes the channel color instead of the base. The
        // result is then mixed toward the deposition color by the deposition amount; for example,
        // deposition 0 keeps it and 1 gives the deposition color.
        Map colorized = Map.Generate(inMap, channelMap, depositionMap,
            (basemap, channel, deposition, context) =>
                MathV.Mix(
                       Vector.ConditionalSelect(
                           Vector.GreaterThan(channel, Vector<float>.Zero), 
                           new Vector<float>(channelColor[context.sChannel]), 
                           basemap),
                       new Vector<float>(depositionColor[context.sChannel]), 
                       deposition)
            );
        
        // Writes into colorized in place, swapping in the clustered depth coloring wherever depth
        // is above zero.
        colorized.Process(terrainClusters, depthMap,
            (texture, depthTextured, depth) => Vector.ConditionalSelect(Vector.GreaterThan(depth, Vector<float>.Zero), depthTextured, texture));
        
        depthMap.Dispose();
        channelMap?.Dispose();
        depositionMap?.Dispose();
        
        return colorized;
    }

    private static Map ThumbnailCopy(Map source) => Utilities.Thumbnail(source?.Copy());
    
    internal override void Build()
    {
        Map inMap = In.Map;
        // Records whether the base map is created here, so only such a map is disposed or handed
        // on without copying.
        bool ownsInMap = inMap == null;
        
        // create map if we didn't get one
        if(inMap == null)
        {
            inMap = new Map(context.Resolution, 1);
            inMap.Clear();
        }
        
        // try a fast exit if we have no control points
        if(RiverNodes.Count < 3)
        {
            // A map created here is committed directly. An input map is copied so the output does
            // not share the upstream map.
            Commit(ownsInMap ? inMap : inMap.Copy(), true, true);
            return;
        }

        // The node's settings, set on the kernel's fields by meaning.
        var parameters = new DalsaTec.Gaea.Engine.SyclFunctions.Rivers.Parameters
        {
            Meander = MeanderWavelength,
            Segments = MeanderingIterations,
            Width = ChannelWidth,
            Depth = ChannelDepth,
            Elevation = WaterLevel,
            RenderWaterSurface = RenderWaterSurface,
            Slope = ProfileDowncutting,
            Depression = UniformDowncutting,
            ValleyMethod = (DalsaTec.Gaea.Engine.SyclFunctions.Rivers.ValleyRenderingMethod)ValleyRenderingMethod,
            Bank = ValleyWidth
        };
        
        (Map, Map, Map, Map, Map) outT = default;
        (Map, Map) inputs = (inMap, null);
        
        // The second input is null here; the kernel fills the five-map tuple by reference.
        DalsaTec.Gaea.Engine.SyclFunctions.Rivers.Render(parameters, ref inputs, RiverNodes.ToArray(), ref outT);

        Commit(outT.Item1, true, true);
        Commit(OUT_Depth, outT.Item2);
        Commit(OUT_Deposition, outT.Item3);
        Commit(OUT_Migration, outT.Item4);
        Commit(OUT_Channels, outT.Item5);
        // Only a map this method created is disposed; an input map is left alone.
        if (ownsInMap) inMap.Dispose();
    }
}
