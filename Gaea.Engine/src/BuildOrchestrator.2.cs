using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Services.Export;
using DalsaTec.Gaea.Engine.Utilities;
using Serilog;
using TinyEXR;
using static ResourceStrings;

/// <summary>
/// Manages the building and exporting of nodes, handling dependencies, threading, and tiling.
/// </summary>
internal static class BuildOrchestrator
{
    #region Global Variables
    internal static bool IsStrictBuild;
    internal static bool IsDebugExport = true;
    internal static WorldPortion CurrentWorldPortion = null;
    internal static WorldPortion DefaultWorldPortion;
    internal static Int2 CurrentBucketPosition;
    internal static Tile LastTile;
    internal static bool IsOutputComplete;
    public static int OverlappingPixelCount;
    internal static Bucket[] Buckets;
    internal static Node CurrentBuildNode;

    // Timer state
    private static readonly System.Timers.Timer timer = new(ResourceArrays.GetDouble(4));
    private static readonly Stopwatch stopwatch = new();
    #endregion

    /// <summary>
    /// Gets or sets whether a build is currently running.
    /// </summary>
    internal static bool IsBuilding { get; set; }

    /// <summary>
    /// Gets or sets the context of the current build.
    /// </summary>
    internal static BuildContext ActiveBuildContext { get; set; } = new BuildContext();

    internal static Float2 PreviewSize { get; set; } = new Float2(ResourceArrays.GetSingle(7), 1f);

    /// <summary>
    /// Gets or sets the output directory of the export.
    /// </summary>
    internal static string OutputDirectory { get; set; }

    /// <summary>
    /// Gets or sets the directory holding temporary bucket and tile files.
    /// </summary>
    public static string TempDirectory { get; set; }

    static BuildOrchestrator()
    {
        // Removing the handler before adding it keeps a single subscription.
        timer.Elapsed -= TimerElapsedEV;
        timer.Elapsed += TimerElapsedEV;
    }

    /// <summary>
    /// Begins the build process for a node graph, optionally resetting the node and its downstream nodes first.
    /// </summary>
    /// <param name="node">Node to build.</param>
    /// <param name="reset">Whether the node and its downstream nodes are invalidated first.</param>
    /// <param name="context">Optional build context information.</param>
    internal static BuildResult BuildNode(Node node, bool reset = false, BuildContext context = null)
    {
        IsBuilding = true;
        // Resetting invalidates the node itself and then every node that depends on it.
        if (reset)
        {
            NodeGraphHub.InvalidateNode(node);
            ResetUpstreamNodes(node);
        }
        return DispatchNodeBuild(node, context ?? new BuildContext());
    }

    /// <summary>
    /// Builds a node according to its state override and current state.
    /// </summary>
    internal static BuildResult DispatchNodeBuild(Node node, BuildContext context)
    {
        IsBuilding = true;
        ActiveBuildContext = context;
        BuildResult result;
        switch (node.StateOverride)
        {
            // A bypassed node is reported with the IsBuilding result and marked Bypassed without
            // being built.
            case StateOverride.Bypassed:
            {
                OnNodeBuilding(node);
                result = BuildResult.IsBuilding;
                node.State = NodeState.Bypassed;
                OnNodeBuilt(node, result, context);
                break;
            }
            case StateOverride.Baked:
            {
                // In the editor a baked node raises no NodeBuilding event and is not exported.
                if (ProjectSession.CurrentBuildMode != BuildMode.Editor)
                {
                    OnNodeBuilding(node);
                }
                result = BuildResult.Built;
                node.State = NodeState.Baked;
                OnNodeBuilt(node, result, context);
                if (ProjectSession.CurrentBuildMode == BuildMode.Editor)
                {
                    break;
                }

                // A non-interactive build starts a full export; otherwise only the current bucket
                // is exported.
                if (ProjectSession.IsNonInteractiveBuild())
                {
                    node.StartExport();
                }
                else
                {
                    node.ExportBucket();
                }

                break;
            }
            default:
            {
                switch (node.State)
                {
                    case NodeState.IsBuilding:
                        result = BuildResult.IsBuilding;
                        OnNodeBuilt(node, result, context);
                        break;
                    case NodeState.Built:
                        result = BuildResult.Built;
                        OnNodeBuilt(node, result, context);
                        break;
                    case NodeState.Unbuilt:
                    // Unbuilt and errored nodes are the only states that start a graph build;
                    // other states just report.
                    case NodeState.Error:
                        result = BuildNodeGraph(node);
                        break;
                    default:
                        result = BuildResult.IsBuilding;
                        OnNodeBuilt(node, result, context);
                        break;
                }

                break;
            }
        }
        return result;
    }

    /// <summary>
    /// Invalidates all nodes that depend on the specified node.
    /// </summary>
    /// <param name="node">Source node.</param>
    internal static void ResetUpstreamNodes(Node node)
    {
        Node[] downstream = GetDownstreamNodes(node).ToArray();
        foreach (Node cNode in downstream)
        {
            NodeGraphHub.InvalidateNode(cNode);
        }
    }

    /// <summary>
    /// Invalidates all nodes.
    /// </summary>
    internal static void ResetAllNodes()
    {
        Node[] nodes = NodeQueries.NodeArray;
        foreach (Node cNode in nodes)
        {
            NodeGraphHub.InvalidateNode(cNode);
        }
    }

    /// <summary>
    /// Applies the variable bindings and expressions to the properties of a node prior to build.
    /// </summary>
    /// <param name="node">Source node.</param>
    public static void ApplyVariableBindings(Node node)
    {
        VarBinding[] bindings = VariableStore.Bindings.Where(x => x.Node == node.Id).ToArray();
        PropertyInfo[] properties = NodeGraphHub.GetAttributedProperties(node);

        // When a node has bindings, only those are applied and the expression-only pass below is
        // skipped.
        if (bindings.Any())
        {
            foreach (VarBinding binding in bindings)
            {
                PropertyInfo property = properties.FirstOrDefault(p => p.Name == binding.Property);
                if (property == null)
                {
                    Log.Error($"{LookupString(24631)}{binding.Variable}{LookupString(24956)}{node.Id}{LookupString(25120)}{binding.Property}{LookupString(25178)}");
                    continue;
                }

                // The indexer is outside the try, so a binding to an unknown variable throws out
                // of this method.
                Variable variable = VariableStore.Variables[binding.Variable];
                try
                {
                    if (property.PropertyType == typeof(float))
                    {
                        float value = Convert.ToSingle(variable.Value);
                        value = VariableStore.EvaluateFloat($"{node.Id}{LookupString(25163)}{property.Name}", value);
                        property.SetValue(node, value);
                    }
                    else if (property.PropertyType == typeof(Float2))
                    {
                        property.SetValue(node, Variable.ConvertToFloat2(variable.Value));
                    }
                    else if (property.PropertyType == typeof(Float3))
                    {
                        property.SetValue(node, Variable.ConvertToFloat3(variable.Value));
                    }
                    else if (property.PropertyType == typeof(Color))
                    {
                        property.SetValue(node, Variable.ConvertToColor(variable.Value));
                    }
                    else if (variable.Type == VariableType.Choice && property.PropertyType != typeof(int))
                    {
                        int value = int.Parse(variable.Value.ToString());
                        property.SetValue(node, Enum.ToObject(property.PropertyType, value));
                    }
                    else
                    {
                        property.SetValue(node, Convert.ChangeType(variable.Value, property.PropertyType));
                    }
                }
                catch (Exception)
                {
                    Log.Error($"{LookupString(25165)}{binding.Variable}{LookupString(26303)}{node.Id}{LookupString(27232)}{binding.Property}{LookupString(27237)}{variable.Value}{LookupString(27534)}");
                }
            }
            return;
        }

        foreach (PropertyInfo property in properties)
        {
            // Without bindings, only float properties that have an expression are re-evaluated
            // from their current value.
            if (VariableStore.Expressions.ContainsKey($"{node.Id}{LookupString(25163)}{property.Name}") && property.PropertyType == typeof(float))
            {
                float value = (float)property.GetValue(node);
                value = VariableStore.EvaluateFloat($"{node.Id}{LookupString(25163)}{property.Name}", value);
                property.SetValue(node, value);
            }
        }
    }

    /// <summary>
    /// Starts a stopped engine, or stops a running one and cancels any processing.
    /// </summary>
    public static void ToggleEngine()
    {
        if (State.Engine == EngineState.Stopped)
        {
            StartEngine();
            return;
        }

        if (State.Engine == EngineState.Processing)
        {
            Cancellation.RequestCancel();
        }
        StopEngine();
    }

    public static void StartEngine()
    {
        State.Engine = EngineState.Ready;
        RaiseEngineStarted();
    }

    internal static void StopEngine()
    {
        State.Engine = EngineState.Stopped;
        RaiseEngineIdle();
    }

    /// <summary>
    /// Validates the graph and build settings before an export and marks the nodes to be exported.
    /// </summary>
    /// <param name="notify">If true, problems are reported to the user; otherwise they are thrown.</param>
    public static void PrepareExport(bool notify = false)
    {
        foreach (Node node in NodeQueries.NodeArray.Where(x => x.Metadata.Classification == Classification.Export))
        {
            if (node.SaveDefinition == null)
            {
                NodeGraphHub.EnableSaveDefinition(node);
            }
        }

        // IsSaveEnabled is the test applied to every node here, before the problem is reported.
        if (!NodeQueries.NodeArray.Any(x => NodeExtensions.IsSaveEnabled(x)))
        {
            ReportExportProblem(LookupString(27998), notify);
        }

        if (ProjectSession.CurrentBuildDefinition.Mode.Type != BuildType.Standard)
        {
            if (NodeQueries.NodeArray.Any(x => x.Metadata.RequiresBaking && x.StateOverride != StateOverride.Baked)
                && ProjectSession.CurrentBuildDefinition.Mode.Type == BuildType.Tiled)
            {
                ReportExportProblem(LookupString(28019), notify);
            }
        }

        if (ProjectSession.HasFloatingLicense())
        {
            BuildType type = ProjectSession.CurrentBuildDefinition.Mode.Type;
            if (type == BuildType.Tiled)
            {
                if (ProjectSession.IsLicensed())
                {
                    ReportExportProblem(LookupString(28258), notify);
                }

                // Under a trial licence the limit is met only by a Standard build within the
                // maximum resolution, so inside this Tiled branch the condition is always true.
                if (ProjectSession.IsTrialLicense()
                    && !(ProjectSession.CurrentBuildDefinition.Sizing.Resolution <= ProjectSession.GetMaxResolution()
                         && ProjectSession.CurrentBuildDefinition.Mode.Type == BuildType.Standard))
                {
                    ReportExportProblem(LookupString(28601), notify);
                }
            }
            else if (type == BuildType.Animated)
            {
                ReportExportProblem(LookupString(28467), notify);
            }
        }

        // Source nodes without a connected input are all listed in one message, one node per line.
        Node[] unconnected = NodeQueries.NodeArray.Where(x => NodeGraphHub.IsSourceNode(x) && !NodeGraphHub.HasConnectedInput(x)).ToArray();
        if (unconnected.Any())
        {
            StringBuilder list = new();
            foreach (Node node in unconnected)
            {
                list.AppendLine($"{node.Id}{LookupString(28482)}{node.Name}");
            }
            ReportExportProblem($"{LookupString(28535)}{list}", notify);
        }

        if (ProjectSession.CurrentBuildDefinition.Sizing.Resolution > ProjectSession.GetMaxResolution()
            || ProjectSession.CurrentBuildDefinition.Tiles.WorldResolution > ProjectSession.GetMaxResolution())
        {
            ReportExportProblem(LookupString(28895), notify);
        }

        // Save-enabled nodes are marked Pending and all other nodes None, so the export state left
        // from an earlier export is cleared.
        Node[] exported = NodeQueries.SaveEnabledNodes;
        Node[] others = NodeQueries.NodeArray.Except(NodeQueries.SaveEnabledNodes).ToArray();
        foreach (Node node in exported)
        {
            node.ExportState = ExportState.Pending;
        }
        foreach (Node node in others)
        {
            node.ExportState = ExportState.None;
        }
    }

    /// <summary>
    /// With notify, the problem is shown and the checks go on; without it, the first problem throws
    /// and stops preparation.
    /// </summary>
    private static void ReportExportProblem(string message, bool notify)
    {
        if (notify)
        {
            Logging.RaiseNotifyUser(message, true);
            return;
        }
        throw new Exception(message);
    }

    /// <summary>
    /// Initializes the output directory with current output settings.
    /// </summary>
    internal static void RefreshOutputDirectory() => OutputDirectory = ComputeOutputDirectory();

    /// <summary>
    /// Generates and returns the output folder path based on current output settings.
    /// </summary>
    /// <returns>Complete output destination path.</returns>
    internal static string ComputeOutputDirectory()
    {
        BuildContext2 bundle = new BuildContext2
        {
            Label = ProjectSession.CurrentBuildDefinition.Output.Destination,
            OutputDirectory = ProjectSession.ProjectDirectory,
            ProjectPath = ProjectSession.ProjectPath,
            BuildIndex = ProjectSession.RandomSeed,
            TargetResolution = ProjectSession.SizingResolution,
            Portion = CurrentWorldPortion
        };
        OutputPathResolver workflow = new(bundle);
        string path = workflow.BuildOutputPath();
        IsOutputComplete = workflow.IsPathResolved;
        return path;
    }

    /// <summary>
    /// Initializes the output directory and ensures it exists.
    /// </summary>
    internal static void EnsureOutputDirectory()
    {
        RefreshOutputDirectory();
        Directory.CreateDirectory(OutputDirectory);
    }

    /// <summary>
    /// Gets the constructed filename from node properties and provided suffixes.
    /// </summary>
    /// <param name="node">Source node containing save definition.</param>
    /// <param name="tSuffix">Tile suffix to append.</param>
    /// <param name="fSuffix">Frame suffix to append.</param>
    /// <param name="sSuffix">Additional node filename suffix override (added if node contains one as property).</param>
    /// <returns>Constructed filename including any suffixes and extension.</returns>
    internal static string BuildNodeFilePath(Node node, string tSuffix, string fSuffix, string sSuffix = null)
    {
        // With no save definition the node name is used and no format extension is added;
        // otherwise sSuffix replaces the format extension.
        return node.SaveDefinition == null
            ? IoHelpers.ResolveOutputPath(node.Name + tSuffix + fSuffix + sSuffix, null)
            : IoHelpers.ResolveOutputPath(node.SaveDefinition.Filename + tSuffix + fSuffix +
                                          (sSuffix ?? IoHelpers.FileFormatExtensions[node.SaveDefinition.Format]), null);
    }

    internal static Map InvokeMapTransform(Map map)
    {
        object[] args = [ map ];
        return (Map)DynamicInvoker.Invoke(1747950, null, null, args);
    }

    internal static string FormatTileSettings(string label, int index, float x, float y, float z)
    {
        return $"{LookupString(29262)}{label}{LookupString(29588)}{LookupString(30766)}{index}{LookupString(30799)}"
               + $"{LookupString(30838)}{x.ToString(LookupString(31129))}{LookupString(30799)}"
               + $"{LookupString(31134)}{x.ToString(LookupString(31129))}{LookupString(30799)}"
               + $"{LookupString(31111)}{z.ToString(LookupString(31129))}{LookupString(30799)}"
               + $"{LookupString(32730)}{y.ToString(LookupString(17005))}{LookupString(30799)}"
               + $"{LookupString(17289)}{LookupString(17685)}";
    }

    internal static void InvokeMeshExport(string path, Map map, Topology topology, MeshExportOptions exportOptions)
    {
        object[] args = [ path, map, topology, exportOptions ];
        DynamicInvoker.Invoke(1752288, null, null, args);
    }

    internal static void WriteMeshVertices(string path, Vector3[] vertices, MeshExportOptions exportOptions)
    {
        MapExport.SavePointCloudXyz(path, vertices);
    }

    internal static void WriteMap(string path, Map map) => MapExport.SaveGraw(path, map);

    internal static void WriteMapToFile(string path, Map map) => MapExport.SaveRawInt16(path, map);

    internal static void WriteMapRaw(string path, Map map) => MapExport.SaveRaw8(path, map);

    internal static void WriteMapFormatted(string path, Map map) => MapExport.SaveRawFloat(path, map);

    internal static void WriteMapRawWithFlag(string path, Map map, bool flag = false) => MapExport.SaveJpg(path, map, flag);

    internal static void WriteMapWithPixelFormat(string path, Map map, bool flag = false) => MapExport.SavePng(path, map, ResourceArrays.GetInt32(30), flag);

    internal static void WriteMapWithBitDepth(string path, Map map, bool flag = false) => MapExport.SavePng(path, map, ResourceArrays.GetInt32(18), flag);

    internal static void WriteMapWithCompression(string path, Map map, bool flag = false) => MapExport.SavePng(path, map, ResourceArrays.GetInt32(24), flag);

    internal static void WriteMapDeferred(string path, Map map, bool flag = false) => MapExport.SaveTif16Bit(path, map, flag);

    internal static void WriteMapOptional(string path, Map map, bool flag = false) => MapExport.SaveTifWithColorSpace(path, map, flag);

    internal static void WriteMapDefault(string path, Map map) => MapExport.SaveTif(path, map);

    /// <summary>
    /// Exports a Map as a 32-bit EXR file to the specified file path.
    /// </summary>
    /// <param name="path">The destination file path.</param>
    /// <param name="map">The heightmap/terrain map to be exported.</param>
    internal static void WriteExrMap(string path, Map map) => MapExport.SaveExr(path, map, map.NumberOfChannels, PixelType.Float, CompressionType.None);

    /// <summary>
    /// Gets the cache key of a tile; defaults to the tile of the active build context.
    /// </summary>
    public static string GetTileCacheKey(Bucket tile = null)
    {
        // A null tile argument falls back to the build context tile, and an empty string is
        // returned when neither exists.
        if (tile == null)
        {
            tile = ActiveBuildContext.Tile;
        }
        if (tile == null)
        {
            return string.Empty;
        }
        return $"{LookupString(17687)}{tile.Position.X}{LookupString(18512)}{tile.Position.Y}";
    }

    /// <summary>
    /// Constructs a filename for a bucket export, combining node ID, name, port name, and bucket position.
    /// </summary>
    /// <param name="node">Source node being exported.</param>
    /// <param name="port">Port being exported.</param>
    /// <param name="bucket">Bucket position vector.</param>
    /// <param name="suffix">Unique name component.</param>
    /// <returns>Constructed filename string.</returns>
    private static string GetOutputBucketFileName(Node node, Port port, Int2 bucket, string suffix = "") =>
        $"{TempDirectory}{LookupString(18552)}{GetNodeItemName(node, port)}{LookupString(18557)}{bucket.Y}{LookupString(18547)}{bucket.X}{suffix}{LookupString(18827)}";

    private static string GetOutputBucketFileName(string item, Int2 bucket, string suffix = "") =>
        $"{TempDirectory}{LookupString(18817)}{item}{LookupString(18822)}{bucket.Y}{LookupString(18871)}{bucket.X}{suffix}{LookupString(18910)}";

    private static string GetNodeItemName(Node node, Port port) => $"{node.Id}_{node.Name}_{port.Name}";

    /// <summary>
    /// Computes a smoothstep-based blend factor for border smoothing.
    /// </summary>
    /// <param name="x">Input ramp value ([0,1]).</param>
    /// <returns>Smoothed blend factor.</returns>
    private static float SmoothStep(float x)
    {
        var y = x * x;
        // For x in [0,1] this is a polynomial ramp; the blend uses x = iBlend / edgeSize.
        return x * y * (ResourceArrays.GetSingle(8) * y - ResourceArrays.GetSingle(9) * x + ResourceArrays.GetSingle(10));
    }

    /// <summary>
    /// Deletes the temporary directory unless the tiled cache is preserved.
    /// </summary>
    internal static void ClearTempDirectory()
    {
        try
        {
            // The temporary files are kept when the cache is preserved or while debug export is
            // on.
            if (ProjectSession.CurrentBuildDefinition.Runtime.PreserveTiledCache || IsDebugExport)
            {
                return;
            }

            Directory.GetFiles(TempDirectory).ToList().ForEach(File.Delete);
            Directory.Delete(TempDirectory);
            Log.Information(LookupString(18746));
        }
        catch (Exception x)
        {
            Console.WriteLine(x);
        }
    }

    /// <summary>
    /// Copies the right-hand overlap columns of a source map into the start of a target map.
    /// </summary>
    internal static void BlendHorizontalSeam(Map source, Map target, int overlap)
    {
        // The last overlap columns of the source go to columns 0 to overlap - 1 of the target; for
        // example, width 512 and overlap 8 copy columns 504 to 511.
        int offset = source.Resolution.X - overlap;
        for (int iChan = 0; iChan < source.NumberOfChannels; iChan++)
        {
            Parallel.For(0, overlap, (x) =>
            {
                for (int y = 0; y < source.Resolution.Y; y++)
                {
                    target[iChan][x, y] = source[iChan][offset + x, y];
                }
            });
        }
    }

    /// <summary>
    /// Copies the bottom overlap rows of a source map into the start of a target map.
    /// </summary>
    internal static void BlendVerticalSeam(Map source, Map target, int overlap)
    {
        // The last overlap rows of the source go to rows 0 to overlap - 1 of the target.
        int offset = source.Resolution.Y - overlap;
        for (int iChan = 0; iChan < source.NumberOfChannels; iChan++)
        {
            Parallel.For(0, overlap, (y) =>
            {
                for (int x = 0; x < source.Resolution.X; x++)
                {
                    target[iChan][x, y] = source[iChan][x, offset + y];
                }
            });
        }
    }

    /// <summary>
    /// Blends the seams between all buckets, first horizontally, then vertically.
    /// </summary>
    internal static void ProcessBuckets()
    {
        // A single bucket has no seams, so no blending is done.
        if (ProjectSession.CurrentBuildDefinition.Sizing.BucketCount == 1)
        {
            return;
        }

        // The left pass must finish for every bucket before the top pass starts, because the top
        // pass reads neighbour files that the left pass has already rewritten.
        ExportBucketsLeftBlend();
        ExportBucketsTopBlend();
    }

    /// <summary>
    /// Blends each bucket with its left neighbour.
    /// </summary>
    internal static void ExportBucketsLeftBlend()
    {
        foreach (Bucket bucket in Buckets)
        {
            Node[] nodes = NodeQueries.SaveEnabledNodes.ToArray();
            BucketPosition type = bucket.Type;
            // Buckets in the left column have no left neighbour, so they are saved unchanged.
            bool isLeftEdge = type == BucketPosition.TopLeft || type == BucketPosition.Left || type == BucketPosition.BottomLeft;

            foreach (Node node in nodes)
            {
                foreach (Port port in node.Exportables)
                {
                    CurrentBucketPosition = bucket.Position;
                    CurrentWorldPortion = bucket;
                    string item = GetNodeItemName(node, port);
                    // Each bucket file is overwritten in place after blending, so a later bucket
                    // that reads this one as its neighbour sees the blended data.
                    string file = GetOutputBucketFileName(item, bucket.Position);
                    Map map = MapConversions.FromString(file, 0);
                    if (IsDebugExport)
                    {
                        WriteMapWithBitDepth(TempDirectory + $"{LookupString(20746)}{bucket}{LookupString(20790)}", map, false);
                    }

                    if (!isLeftEdge)
                    {
                        Map neighbour = MapConversions.FromString(GetOutputBucketFileName(item, bucket.Position.Left()), 0);
                        map = BlendSeam(bucket, Side.Left, map, neighbour);
                    }

                    MapExport.SaveGraw(file, map);
                    if (IsDebugExport)
                    {
                        WriteMapWithBitDepth(TempDirectory + $"{LookupString(20773)}{bucket}{LookupString(20790)}", map, false);
                    }
                }
            }

            RaiseTilesPrepared();
        }
    }

    /// <summary>
    /// Blends each bucket with its top neighbour.
    /// </summary>
    internal static void ExportBucketsTopBlend()
    {
        foreach (Bucket bucket in Buckets)
        {
            Node[] nodes = NodeQueries.SaveEnabledNodes.ToArray();
            BucketPosition type = bucket.Type;
            // Buckets in the top row have no top neighbour, so they are saved unchanged.
            bool isTopEdge = type == BucketPosition.TopLeft || type == BucketPosition.Top || type == BucketPosition.TopRight;

            foreach (Node node in nodes)
            {
                foreach (Port port in node.Exportables)
                {
                    CurrentBucketPosition = bucket.Position;
                    CurrentWorldPortion = bucket;
                    string item = GetNodeItemName(node, port);
                    string file = GetOutputBucketFileName(item, bucket.Position);
                    Map map = MapConversions.FromString(file, 0);
                    if (IsDebugExport)
                    {
                        WriteMapWithBitDepth(TempDirectory + $"{LookupString(21208)}{bucket}{LookupString(21243)}", map, false);
                    }

                    if (!isTopEdge)
                    {
                        Map neighbour = MapConversions.FromString(GetOutputBucketFileName(item, bucket.Position.Top()), 0);
                        map = BlendSeam(bucket, Side.Top, map, neighbour);
                    }

                    MapExport.SaveGraw(file, map);
                    if (IsDebugExport)
                    {
                        WriteMapWithBitDepth(TempDirectory + $"{LookupString(22316)}{bucket}{LookupString(21243)}", map, false);
                    }
                }
            }

            RaiseTilesPrepared();
        }
    }

    /// <summary>
    /// Smooths the border of a neighbouring Map onto an output Map for a given side.
    /// </summary>
    /// <param name="bucket">Bucket being blended.</param>
    /// <param name="side">Border edge to smooth (Top or Left).</param>
    /// <param name="outputMap">Destination map.</param>
    /// <param name="inputMap">Neighbouring source map.</param>
    internal static Map BlendSeam(Bucket bucket, Side side, Map outputMap, Map inputMap)
    {
        int bucketSize = ProjectSession.CurrentBuildDefinition.Sizing.BucketSizeWithMargin;
        int edgeSize = ProjectSession.CurrentBuildDefinition.Sizing.EdgeSize;
        int resChanCount = outputMap.NumberOfChannels;
        float edge = edgeSize;

        switch (side)
        {
            case Side.Top:
                for (int iChan = 0; iChan < resChanCount; iChan++)
                {
                    int iResY = 0;
                    int iBlend = 0;
                    // The source rows run over the last edgeSize * 2 rows of the neighbour, so
                    // with bucketSize 1024 and edgeSize 16 they are rows 992 to 1023, written to
                    // rows 0 to 31 of this bucket.
                    for (int iSrcY = bucketSize - edgeSize * 2; iSrcY < bucketSize; ++iSrcY)
                    {
                        float d = SmoothStep(iBlend / edge);
                        // Rows 0 to edgeSize are copied straight from the neighbour; only the rows
                        // after them are cross-faded, which makes the copied band one row wider
                        // than the faded band.
                        if (iResY <= edgeSize)
                        {
                            // Within one row each column is written once, so the copy can run in
                            // parallel; the faded rows below read and write the same cell and run
                            // in order.
                            Parallel.For(0, bucketSize, (j) =>
                            {
                                float sampleIn = inputMap[iChan][j, iSrcY];
                                outputMap[iChan][j, iResY] = sampleIn;
                            });
                        }
                        else
                        {
                            for (int j = 0; j < bucketSize; ++j)
                            {
                                float sampleIn = inputMap[iChan][j, iSrcY];
                                float sampleOut = outputMap[iChan][j, iResY];
                                // The factor d starts at 0 on the first faded row, so that row is
                                // all neighbour, and it rises towards 1 as the rows move into this
                                // bucket.
                                outputMap[iChan][j, iResY] = sampleOut * d + sampleIn * (1.0f - d);
                            }
                        }

                        // The blend counter advances only on faded rows, so the ramp is measured
                        // from the end of the copied band and not from row 0.
                        if (iResY > edgeSize)
                        {
                            ++iBlend;
                        }

                        ++iResY;
                    }
                }
                break;

            case Side.Left:
                for (int iChan = 0; iChan < resChanCount; ++iChan)
                {
                    for (int j = 0; j < bucketSize; ++j)
                    {
                        int iResX = 0;
                        int iBlend = 0;
                        // The Left case repeats the Top case along columns: the last edgeSize * 2
                        // columns of the neighbour go to columns 0 to edgeSize * 2 - 1, the first
                        // edgeSize + 1 copied and the rest faded.
                        for (int iSrcX = bucketSize - edgeSize * 2; iSrcX < bucketSize; ++iSrcX)
                        {
                            float d = SmoothStep(iBlend / edge);
                            if (iResX <= edgeSize)
                            {
                                float sampleIn = inputMap[iChan][iSrcX, j];
                                outputMap[iChan][iResX, j] = sampleIn;
                            }
                            else
                            {
                                float sampleIn = inputMap[iChan][iSrcX, j];
                                float sampleOut = outputMap[iChan][iResX, j];
                                outputMap[iChan][iResX, j] = sampleOut * d + sampleIn * (1.0f - d);
                                // Here the counter is raised in the faded branch itself, which
                                // gives the same ramp as the Top case, where it is raised after
                                // the write.
                                ++iBlend;
                            }
                            ++iResX;
                        }
                    }
                }
                break;
        }
        return outputMap;
    }

    /// <summary>
    /// Cuts every bucket of every exported node into its tiles and writes them to the temporary directory.
    /// </summary>
    /// <returns>The written tiles, per node and output.</returns>
    internal static NodeTileSet[] ExportTiles()
    {
        List<NodeTileSet> sets = new();
        foreach (Bucket bucket in Buckets)
        {
            foreach (Node node in NodeQueries.SaveEnabledNodes)
            {
                NodeTileSet set = new(node.Id);
                foreach (Port port in node.Exportables)
                {
                    Map map = MapConversions.FromString(GetOutputBucketFileName(GetNodeItemName(node, port), bucket.Position), 0);
                    if (IsDebugExport)
                    {
                        WriteMapWithBitDepth(GetOutputBucketFileName(GetNodeItemName(node, port), bucket.Position) + LookupString(23228), map, false);
                    }

                    // When overlap is in use, the edgeSize margin is cut from every side so that
                    // only the bucket's own resolution is left for tiling.
                    if (OverlappingPixelCount > 1)
                    {
                        int edgeSize = ProjectSession.CurrentBuildDefinition.Sizing.EdgeSize;
                        map = Transformer.CropMap(map, edgeSize, edgeSize, GeneralExtensions.ToResolution(ProjectSession.CurrentBuildDefinition.Sizing.BucketResolution));
                    }

                    CurrentBucketPosition = bucket.Position;
                    CurrentWorldPortion = bucket;
                    Tile[] tiles = bucket.GetTiles();
                    List<TileEntry> entries = new(tiles.Length);
                    foreach (Tile tile in tiles)
                    {
                        Map cropped = tile.Crop(bucket, map);
                        if (ProjectSession.CurrentBuildDefinition.Tiles.FlipY)
                        {
                            cropped = MapExtensions.FlipVertically(cropped);
                        }

                        // Each tile gets a random temporary name; the TileEntry keeps the link
                        // between that name, its grid position and its final suffix.
                        string name = ExceptionFormatter.CreateRandomName(ResourceArrays.GetInt32(30));
                        MapExport.SaveGraw(string.Concat(TempDirectory, LookupString(24467), name, LookupString(8887)), cropped);
                        if (IsDebugExport)
                        {
                            WriteMapWithBitDepth(string.Concat(TempDirectory, LookupString(24467), name, LookupString(23228)), cropped, false);
                        }

                        entries.Add(new TileEntry(name, tile.TileSuffix(ProjectSession.CurrentBuildDefinition.Tiles.Naming.Pattern), tile.WorldPosition));
                        // The cropped tile is disposed once it is written, so only one tile per
                        // bucket is held in memory at a time.
                        cropped.Dispose();
                    }

                    // The output key is the port name, so a node whose exportables share a port
                    // name would fail here with a duplicate key.
                    set.TilesByOutput.Add(port.Name, entries.ToArray());
                }
                sets.Add(set);
            }

            // The completion event fires once per bucket, not once per tile or per node.
            RaiseExportCompleted();
        }
        return sets.ToArray();
    }

    /// <summary>
    /// Occurs when the tiles of a bucket have been prepared.
    /// </summary>
    public static event TilesPreparedHandler TilesPrepared;

    public static void RaiseTilesPrepared() => TilesPrepared?.Invoke();

    /// <summary>
    /// Occurs when a bucket has been exported.
    /// </summary>
    public static event ExportCompletedHandler ExportCompleted;

    public static void RaiseExportCompleted() => ExportCompleted?.Invoke();

    /// <summary>
    /// Expands the borders of neighbouring tiles so that they overlap by the configured number of pixels.
    /// </summary>
    public static void ExpandTileBorders(NodeTileSet[] sets)
    {
        int overlap = ProjectSession.CurrentBuildDefinition.Tiles.OverlappingPixels;
        // With zero overlap the tiles already on disk are final, so nothing is read or rewritten.
        if (overlap == 0)
        {
            return;
        }

        foreach (NodeTileSet set in sets)
        {
            foreach (TileEntry[] entries in set.TilesByOutput.Values)
            {
                List<TileVertexBorder.Tile> tiles = new();
                foreach (TileEntry entry in entries)
                {
                    string file = string.Concat(TempDirectory, LookupString(10466), entry.Filename, LookupString(11951));
                    Map map = MapConversions.FromString(file, 0);
                    if (ProjectSession.CurrentBuildDefinition.Tiles.FlipY)
                    {
                        map = MapExtensions.FlipVertically(map);
                    }
                    tiles.Add(new TileVertexBorder.Tile(entry.Position.X, entry.Position.Y, map, file));
                }

                foreach ((Map map, TileVertexBorder.Tile tile) in TileVertexBorder.Expand(tiles, ProjectSession.CurrentBuildDefinition.Tiles.CountPerAxis, overlap))
                {
                    // The tiles were flipped when they were written and are flipped back on load,
                    // and the map returned by Expand is flipped again before it is saved.
                    if (ProjectSession.CurrentBuildDefinition.Tiles.FlipY)
                    {
                        MapExport.SaveGraw(tile.filename, MapExtensions.FlipVertically(map));
                    }
                    else
                    {
                        MapExport.SaveGraw(tile.filename, map);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Writes the final export files of all tiles and reports the progress.
    /// </summary>
    public static void WriteExportFiles(NodeTileSet[] sets)
    {
        string root = OutputDirectory;
        // The total counts every tile of every output and is computed up front, so the progress
        // events run from 1 to total.
        int total = sets.Sum(x => x.TilesByOutput.Values.Sum(v => v.Length));
        int current = 1;
        foreach (NodeTileSet set in sets)
        {
            Node node = NodeQueries.NodeMap[set.NodeId];
            foreach (KeyValuePair<string, TileEntry[]> pair in set.TilesByOutput)
            {
                string output = pair.Key;
                // OutputDirectory is replaced with a per-node, per-output folder while files are
                // written, and it is not set back to the root afterwards.
                OutputDirectory = MapExport.CombinePaths(root, node.Name, output);
                foreach (TileEntry entry in pair.Value)
                {
                    Map map = MapExport.LoadArray(string.Concat(TempDirectory, LookupString(12243), entry.Filename, LookupString(12641)));
                    Directory.CreateDirectory(OutputDirectory);
                    // The primary output gets the primary-port suffix, which may be empty; every
                    // other output gets the delimiter and its own name.
                    string suffix = output == LookupString(12647)
                        ? GetPrimaryPortSuffix()
                        : string.Concat(NodeRegistry.Preferences.Defaults.FilenameDelimiter, output);
                    string file = node.GetExportFilename(suffix, entry.Suffix, null);
                    node.ExportMap(map, file, NodeGraphHub.FindInputPort(node, output), Array.Empty<object>());
                    RaiseExportProgress(current, total);
                    current++;
                }
            }
        }
    }

    /// <summary>
    /// Gets the filename suffix of the primary port, unless primary port names are removed.
    /// </summary>
    public static string GetPrimaryPortSuffix()
    {
        if (!ProjectSession.CurrentBuildDefinition.Output.RemovePrimaryPortName)
        {
            return string.Concat(NodeRegistry.Preferences.Defaults.FilenameDelimiter, LookupString(13289));
        }
        return string.Empty;
    }

    /// <summary>
    /// Occurs when the export progress changes.
    /// </summary>
    public static event ExportProgressHandler ExportProgressChanged;

    internal static void RaiseExportProgress(int current, int total) => ExportProgressChanged?.Invoke(current, total);

    /// <summary>
    /// Assembles the full maps of all exported nodes from their buckets and stores them in the cache.
    /// </summary>
    internal static void AssembleExportMaps()
    {
        Log.Information(LookupString(14886));
        foreach (Node node in NodeQueries.SaveEnabledNodes)
        {
            foreach (Port port in node.Exportables)
            {
                Map combined = null;
                foreach (Bucket bucket in Buckets)
                {
                    Map map = MapConversions.FromString(GetOutputBucketFileName(node, port, bucket.Position), 0);
                    if (combined == null)
                    {
                        // The combined map is sized on the first bucket, taking its channel count;
                        // with no buckets it stays null and that null is cached.
                        combined = new Map(GeneralExtensions.ToResolution(ProjectSession.CurrentBuildDefinition.Sizing.Resolution), map.NumberOfChannels);
                    }

                    if (OverlappingPixelCount > 1)
                    {
                        int edgeSize = ProjectSession.CurrentBuildDefinition.Sizing.EdgeSize;
                        map = Transformer.CropMap(map, edgeSize, edgeSize, GeneralExtensions.ToResolution(ProjectSession.CurrentBuildDefinition.Sizing.BucketResolution));
                    }

                    // Buckets are placed by their top-left corner with replace mode, so any
                    // overlap left over is overwritten by the bucket placed later.
                    Transformer.Insert(map, combined, bucket.TopLeft, Transformer.BlendMode.Replace, null, Transformer.AnchorPosition.TopLeft);
                }

                ProjectSession.CreateCache(node.Id, port.Name, combined, CacheClusters.Default);
            }

            node.StartExport();
        }
    }

    public static Dictionary<string, Map> ResolveVariableMaps(string fileName, Dictionary<string, Variable> variables)
    {
        return null;
    }

    /// <summary>
    /// Retrieves the map to display for the specified node.
    /// </summary>
    /// <param name="node">Source node.</param>
    /// <returns>The map from cache, or an empty fallback map if not available.</returns>
    internal static Map ResolveNodeMap(Node node)
    {
        try
        {
            if (node.RenderIntentOverride == RenderIntent.Mask)
            {
                return ProjectSession.FindPrimaryCache(node.Id, LookupString(15292))?.Data;
            }

            Node output = FindOutputNode(ref node);
            if (output != null)
            {
                return NodeGraphHub.GetOutputMap(output);
            }
        }
        catch (Exception)
        {
        }

        // Any failure, or no output node, falls back to a copy of the zeros map, so callers always
        // get a map.
        return MapConversions.GetZerosMap(false).Copy();
    }

    /// <summary>
    /// Gets all save-enabled nodes that are not fed into another node.
    /// </summary>
    internal static IEnumerable<Node> GetFinalNodes()
    {
        var nodes = new List<Node>();
        Node[] all = NodeQueries.NodeArray;
        foreach (Node candidate in NodeQueries.NodeArray)
        {
            // A candidate counts as final only when no input port of any node is wired to it; the
            // first clause of the inner test keeps self-targeting connections from disqualifying
            // it.
            bool eligible = all.All(x => x.InputPorts.All(y => y.Connection?.TargetNode()?.Id == candidate.Id || y.Connection?.ParentId() != candidate.Id))
                            && candidate.Metadata.Classification != Classification.Export;
            if (eligible)
            {
                eligible = candidate.SaveDefinition is { IsEnabled: true };
            }
            if (eligible)
            {
                nodes.Add(candidate);
            }
        }

        return nodes;
    }

    /// <summary>
    /// Gets the node to display, given the focused node or the last built heightfield node upstream of the given node.
    /// </summary>
    /// <param name="node">Source node.</param>
    /// <returns>The node that should be displayed.</returns>
    internal static Node FindOutputNode(ref Node node)
    {
        // A focused node that still exists in the graph always takes precedence over the path
        // search.
        if (NodeQueries.NodeMap.ContainsKey(ProjectSession.FocusedNodeId))
        {
            return NodeQueries.NodeMap[ProjectSession.FocusedNodeId];
        }

        var path = GetUpstreamNodes(node);
        // Removing the node itself means only an upstream node can be chosen, and the last match
        // is the one nearest to it.
        if (path.Contains(node))
        {
            path.Remove(node);
        }

        return path.LastOrDefault(x => x.State == NodeState.Built && x.IsHeightfield && !x.IgnoreUnderlay);
    }

    /// <summary>
    /// Gets the path from this node to its base node following the primary input.
    /// </summary>
    /// <param name="currentNode">Source node.</param>
    /// <returns>The path of a node, in hierarchical sequence representing ancestry.</returns>
    internal static List<Node> GetUpstreamNodes(Node currentNode)
    {
        if (currentNode == null) return null;

        var result = new List<Node>(31);
        var visited = new HashSet<Node>(31);
        GetLongestNonBranchingPathHelper(currentNode, result, visited);
        return result;
    }

    /// <summary>
    /// Recursively constructs the upstream path from a node.
    /// </summary>
    /// <param name="currentNode">Current node in the recursion.</param>
    /// <param name="result">Resulting node sequence.</param>
    /// <param name="visited">Set of visited nodes to avoid cycles.</param>
    private static void GetLongestNonBranchingPathHelper(Node currentNode, List<Node> result, HashSet<Node> visited)
    {
        // The visited set stops cycles; the parent is added before the child, so the path runs
        // from the base node up to this node.
        if (currentNode == null || visited.Contains(currentNode)) return;
        visited.Add(currentNode);

        // Only continue the path if a previous node is connected
        if (currentNode.InputPort.IsConnected)
        {
            Node firstParent = currentNode.InputPort.Connection.Target.Parent;
            if (firstParent != null)
                GetLongestNonBranchingPathHelper(firstParent, result, visited);
        }

        // Add the current node to the path
        if (!result.Contains(currentNode))
            result.Add(currentNode);
    }

    internal static List<Node> GetDependencyNodes(Node currentNode)
    {
        if (currentNode == null) return null;

        var result = new List<Node>(31);
        var visited = new HashSet<Node>(31);
        GetDownStreamAllNodesHelper(currentNode, result, ref visited);
        return result;
    }

    /// <summary>
    /// Despite the name, this walks upstream through every connected input, adding parents before
    /// the current node.
    /// </summary>
    private static void GetDownStreamAllNodesHelper(Node currentNode, List<Node> result, ref HashSet<Node> visited)
    {
        if (currentNode == null || visited.Contains(currentNode)) return;

        visited.Add(currentNode);

        foreach (Port input in currentNode.InputPorts)
        {
            var parent = input.Connection?.Target?.Parent;
            if (parent != null)
                GetDownStreamAllNodesHelper(parent, result, ref visited);
        }

        if (!result.Contains(currentNode))
        {
            result.Add(currentNode);
        }
    }

    internal static List<int> GetDependencyIds(Node currentNode)
    {
        if (currentNode == null) return null;

        var result = new List<int>(31);
        var visited = new HashSet<int>(31);
        GetDownStreamAllNodesFastCacheHelper(ref currentNode, ref result, ref visited);
        return result;
    }

    /// <summary>
    /// Same traversal as the helper above, collecting node ids.
    /// </summary>
    private static void GetDownStreamAllNodesFastCacheHelper(ref Node currentNode, ref List<int> result, ref HashSet<int> visited)
    {
        if (currentNode == null || visited.Contains(currentNode.Id)) return;

        visited.Add(currentNode.Id);

        foreach (Port input in currentNode.InputPorts)
        {
            var parent = input.Connection?.Target?.Parent;
            if (parent != null)
                GetDownStreamAllNodesFastCacheHelper(ref parent, ref result, ref visited);
        }

        if (!result.Contains(currentNode.Id))
        {
            result.Add(currentNode.Id);
        }
    }

    /// <summary>
    /// Generates the parity strings of the upstream nodes in id order for node settings based cache key hashing.
    /// </summary>
    /// <param name="node">Source node.</param>
    /// <param name="downstream">If true, includes the node itself.</param>
    /// <returns>Concatenated string of node parity values.</returns>
    internal static string BuildParityKey(Node node, bool downstream = false) =>
        downstream 
            ? GetDependencyNodes(node)
                .ToArray()
                .OrderBy(x => x.Id)
                .Aggregate(string.Empty, (current, x) => current + x.GetParityString())
            : GetDependencyNodes(node)
                .ToArray()
                .Where(x => x.Id != node.Id)
                .OrderBy(x => x.Id)
                .Aggregate(string.Empty, (current, x) => current + x.GetParityString());

    /// <summary>
    /// Generates the thumbprints of the upstream nodes in id order for node settings based cache key hashing.
    /// </summary>
    /// <param name="node">Source node.</param>
    /// <param name="downstream">If true, includes the node itself.</param>
    /// <returns>Concatenated bytes of node thumbprints.</returns>
    internal static byte[] BuildThumbprint(Node node, bool downstream = false)
    {
        List<byte> parity = [];
        if (downstream)
        {
            foreach (Node next in 
                     GetDependencyNodes(node)
                         .ToArray()
                         .OrderBy(x => x.Id))
            {
                parity.AddRange(next.Thumbprint.ToByteArray());
            }
        }
        else
        {
            foreach (var next in 
                     GetDependencyNodes(node)
                         .Where(x => x.Id != node.Id)
                         .ToArray()
                         .OrderBy(x => x.Id))
            {
                parity.AddRange(next.Thumbprint.ToByteArray());
            }
        }
        return parity.ToArray();
    }

    /// <summary>
    /// Computes all nodes that depend on a specified node.
    /// </summary>
    /// <param name="node">Source node.</param>
    /// <returns>Array of dependent nodes, excluding the input node itself.</returns>
    internal static Node[] GetDownstreamNodes(Node node)
    {
        try
        {
            var result = new List<Node>();
            var stack = new Stack<Node>();
            var visited = new HashSet<Node>();

            stack.Push(node);
            visited.Add(node);

            Node[] nodes = NodeQueries.NodeArray;

            while (stack.Count > 0)
            {
                var cur = stack.Pop();
                result.Add(cur);

                // A node is downstream when any of its input ports connects to the current node;
                // the graph array is scanned once for every node popped.
                foreach (Node next in nodes.Where((x) => x.InputPorts.Any((y) => y.Connection?.TargetNodeId() == cur.Id)))
                {
                    if (!visited.Contains(next))
                    {
                        stack.Push(next);
                        visited.Add(next);
                    }
                }
            }

            // The start node is always pushed first, so it is removed here to return only the
            // dependents.
            if (result.Contains(node))
            {
                result.Remove(node);
            }

            return result.ToArray();
        }
        catch (Exception x)
        {
            Log.Error(StringExtensions.Sanitize(x.StackTrace));
            // On failure null is returned, so callers that enumerate the result must allow for it.
            return null;
        }
    }

    /// <summary>
    /// Determines whether the specified port is connected to an input of any node.
    /// </summary>
    /// <param name="port">Port to check.</param>
    /// <returns>True if there's a connection; otherwise false.</returns>
    internal static bool IsPortConnectedToAnyNode(Port port)
    {
        return NodeQueries.NodeArray.Any(n => n.InputPorts.Any(p => p.Connection?.Target == port));
    }

    /// <summary>
    /// Occurs once before the build of a single node starts.
    /// </summary>
    internal static event NodeBuildingHandler NodeBuilding;

    /// <summary>
    /// Raises the <see cref="NodeBuilding"/> event.
    /// </summary>
    /// <param name="node">Node that is building.</param>
    private static void OnNodeBuilding(Node node) => NodeBuilding?.Invoke(node);

    /// <summary>
    /// Occurs once a graph build has completed (success or not).
    /// </summary>
    internal static event NodeBuiltHandler NodeBuilt;

    /// <summary>
    /// Occurs when the engine has stopped.
    /// </summary>
    public static event EngineIdleHandler EngineIdle;

    internal static void RaiseEngineIdle() => EngineIdle?.Invoke();

    /// <summary>
    /// Occurs when the engine has started.
    /// </summary>
    public static event EngineStartedHandler EngineStarted;

    internal static void RaiseEngineStarted() => EngineStarted?.Invoke();

    /// <summary>
    /// Raises the <see cref="NodeBuilt"/> event.
    /// </summary>
    /// <param name="node">Node that was built.</param>
    /// <param name="result">Outcome of the build.</param>
    /// <param name="buildContext">Related <see cref="BuildContext"/> data.</param>
    private static void OnNodeBuilt(Node node, BuildResult result, BuildContext buildContext)
    {
        ProgressTracker.SetPrefix("");
        ProgressTracker.Log("");
        // IsBuilding is cleared before handlers run, so a handler may start the next build.
        IsBuilding = false;
        NodeBuilt?.Invoke(node, result, buildContext);
    }

    /// <summary>
    /// Occurs once an upstream node of a graph build has been processed.
    /// </summary>
    internal static event NodeFinishedHandler NodeFinished;

    /// <summary>
    /// Raises the <see cref="NodeFinished"/> event.
    /// </summary>
    /// <param name="node">Source node.</param>
    /// <param name="result">Build result.</param>
    /// <param name="buildContext">Related <see cref="BuildContext"/> data.</param>
    private static void OnFinishedNode(Node node, BuildResult result, BuildContext buildContext) => NodeFinished?.Invoke(node, result, buildContext);

    /// <summary>
    /// Occurs when a node reports a message.
    /// </summary>
    public static event NodeMessageHandler NodeMessage;

    internal static void RaiseNodeMessage(Node node, string message) => NodeMessage?.Invoke(node, message);

    /// <summary>
    /// Occurs when a node reports a warning.
    /// </summary>
    public static event NodeWarningHandler NodeWarning;

    internal static void RaiseNodeWarning(Node node, string message) => NodeWarning?.Invoke(node, message);

    /// <summary>
    /// Collects a node and all its upstream nodes, parents first.
    /// </summary>
    /// <param name="node">Source node.</param>
    internal static List<Node> CollectNodeDependencies(Node node)
    {
        var ordered = new List<Node>();
        var visited = new HashSet<Node>();
        Visit(node);
        return ordered;

        void Visit(Node n)
        {
            if (visited.Add(n))
            {
                foreach (Node parent in NodeGraphHub.GetUpstreamNodes(n))
                {
                    Visit(parent);
                }
                ordered.Add(n);
            }
        }
    }

    /// <summary>
    /// Executes a build of this node and all upstream nodes, managing node state and triggering all appropriate build events.
    /// </summary>
    /// <param name="node">Source node.</param>
    internal static BuildResult BuildNodeGraph(Node node)
    {
        // Dependencies come parents first, so every node is built after the nodes that feed it.
        var nodes = CollectNodeDependencies(node).Distinct().ToList();
        // A stopped engine returns before anything is built, and no NodeBuilt event is raised.
        if (State.Engine == EngineState.Stopped)
        {
            IsBuilding = false;
            return BuildResult.Stopped;
        }

        State.Engine = EngineState.Processing;

        var buildResult = BuildResult.Invalid;
        foreach (Node n in nodes)
        {
            IsBuilding = true;
            StateOverride stateOverride = n.StateOverride;
            if (stateOverride == StateOverride.Bypassed)
            {
                buildResult = BuildResult.IsBuilding;
                n.State = NodeState.Bypassed;
                continue;
            }

            // Baked nodes are skipped unless the build is strict; then they are built like any
            // other node.
            if (stateOverride == StateOverride.Baked && !IsStrictBuild)
            {
                buildResult = BuildResult.Baked;
                n.State = NodeState.Baked;
                if (ProjectSession.CurrentBuildMode == BuildMode.Build)
                {
                    OnNodeBuilt(n, buildResult, ActiveBuildContext);
                }
                continue;
            }

            // Nodes that are already built are skipped, so a rebuild only redoes invalidated
            // nodes.
            if (n.State == NodeState.Built)
            {
                continue;
            }

            try
            {
                n.LastError = string.Empty;
                // Cancellation is checked both before and after validation, so a stop requested
                // during validation ends the build before the node starts.
                if (State.Engine == EngineState.Stopped || Cancellation.IsCancelled)
                {
                    throw new OperationCanceledException("Processing stopping!");
                }
                string[] check = CheckValidity(n);
                if (check.Any())
                {
                    throw new NodeValidationException(GeneralExtensions.JoinLines(check) ?? "");
                }
                if (State.Engine == EngineState.Stopped || Cancellation.IsCancelled)
                {
                    throw new OperationCanceledException("Processing stopping!");
                }
                OnNodeBuilding(n);
                // Variable bindings are applied only when IsLicensed returns false.
                if (!ProjectSession.IsLicensed())
                {
                    ApplyVariableBindings(n);
                }
                n.State = NodeState.IsBuilding;
                // The node's thumbprint buffer is cleared before building, so a stale buffer is
                // not reused for the new result.
                ProjectSession.RemoveThumbprintBuffer(n.Thumbprint);
                if (ProjectSession.GetClusterDictionary(ActiveBuildContext.Cluster).TryGetValue(n.Id, out CacheCollection cache)
                    && cache != null
                    && cache.ContainsKey(LookupString(15333)))
                {
                    cache.Remove(LookupString(15333));
                }
                n.Touch();
                n.BuildTime = ResourceArrays.GetSingle(7);
                // The stopwatch measures the build, and the timer's elapsed event copies the
                // running time into the node while it builds.
                stopwatch.Restart();
                timer.Stop();
                timer.Start();
                CurrentBuildNode = n;
                n.StartJob();
                n.PreBuild();
                n.Build();
                n.PostBuild();
                stopwatch.Stop();
                timer.Stop();
                ProceedBatchBuildOptimization();
                n.State = NodeState.Built;
                buildResult = BuildResult.Completed;
                ProgressTracker.SetProgress(ResourceArrays.GetSingle(11));
                // If the node was removed from the graph during its build, the loop ends at once
                // and the events that follow the loop report an invalid result.
                if (!NodeQueries.NodeMap.ContainsKey(n.Id))
                {
                    buildResult = BuildResult.Invalid;
                    break;
                }
            }
            catch (OperationCanceledException)
            {
                Log.Debug(LookupString(15104));
                NodeGraphHub.InvalidateNode(n);
                buildResult = BuildResult.Stopped;
            }
            catch (NodeValidationException x)
            {
                if (ProjectSession.CurrentBuildMode == BuildMode.Editor)
                {
                    Log.Debug(x.Message);
                }
                else
                {
                    Log.Warning(x.Message);
                }
                NodeGraphHub.InvalidateNode(n);
                n.LastError = x.Message;
                n.State = NodeState.Error;
                buildResult = BuildResult.Invalid;
            }
            catch (NodeFailedException x)
            {
                NodeGraphHub.InvalidateNode(n);
                n.LastError = x.Message;
                Log.Warning($"{n.Id}: {n.Name} failed: {x.Message}");
                n.State = NodeState.Error;
                buildResult = BuildResult.Invalid;
            }
            catch (Exception x)
            {
                NodeGraphHub.InvalidateNode(n);
                // When cancellation is in progress, a general exception is not logged and the node
                // state is left as the invalidation set it.
                if (!Cancellation.IsCancelled)
                {
                    Log.Error($"{n.Id}: {n.Name} failed: {x.Message}");
                    n.State = NodeState.Error;
                    buildResult = BuildResult.Invalid;
                }
                else
                {
                    buildResult = BuildResult.Invalid;
                }
            }
            finally
            {
                timer.Stop();
                CurrentBuildNode = null;
                // Progress is the share of all graph nodes not Unbuilt, for example 30 of 40 gives
                // 0.75.
                ProgressTracker.SetProgress(NodeQueries.NodeArray.Count(x => x.State != NodeState.Unbuilt) / (float)NodeQueries.NodeArray.Length);
                IsBuilding = false;
                n.LastUpdate = DateTime.Now;
            }

            // The requested node gets NodeBuilt after the loop; every other node gets NodeFinished
            // here.
            if (n != node)
            {
                IsBuilding = false;
                OnFinishedNode(n, buildResult, ActiveBuildContext);
            }
        }

        // NodeBuilt is raised with the result of the last node processed, which for the requested
        // node is normally its own result.
        State.SetEngineIdle(true);
        IsBuilding = false;
        OnNodeBuilt(node, buildResult, ActiveBuildContext);
        return buildResult;
    }

    /// <summary>
    /// Handles the elapsed event of the timer.
    /// </summary>
    /// <param name="source">Event source.</param>
    /// <param name="e">Event arguments.</param>
    private static void TimerElapsedEV(object source, System.Timers.ElapsedEventArgs e)
    {
        ProceedBatchBuildOptimization();
    }

    /// <summary>
    /// Updates the build time of the node currently building.
    /// </summary>
    private static void ProceedBatchBuildOptimization()
    {
        Node current = CurrentBuildNode;
        if (current != null)
            current.BuildTime = stopwatch.ElapsedMilliseconds;
    }

    /// <summary>
    /// Checks the validity of the supplied node and logs any issues.
    /// </summary>
    /// <param name="n">Source node.</param>
    /// <returns>An array of strings containing errors, if any.</returns>
    private static string[] CheckValidity(Node n)
    {
        string[] errors = n.CheckValidity();
        if (errors.Length != 0)
        {
            // The template names the node and its validation issues.
            Log.Information("Node {node} has validation issues: {issues}", n.Name, errors);
            foreach (string e in errors)
            {
                Log.Information<string, string>($"{n}{LookupString(16083)}{e}", n.Name, e);
            }
            // The node is put in the Error state here already, before the caller throws.
            n.State = NodeState.Error;
            n.LastUpdate = DateTime.Now;
            IsBuilding = false;
            return errors;
        }
        return errors;
    }

    /// <summary>
    /// Utility class for managing parallel build operations with configurable resource utilization.
    /// </summary>
    public static class ParallelismSettings
    {
        /// <summary>
        /// Current number of worker threads to use during build operations.
        /// </summary>
        public static int MaxParallelism
        {
            get => maxParallelism;
            set
            {
                // Passing -1 keeps the current value, which is then clamped to between 1 and the
                // core count, minus one core outside headless mode.
                int val = value == -1 ? MaxParallelism : value;
                int range = ProjectSession.AppMode == AppMode.Headless
                    ? Environment.ProcessorCount
                    : Environment.ProcessorCount - 1;
                maxParallelism = Math.Max(1, Math.Min(val, range));
            }
        }

        /// <summary>
        /// Creates ParallelOptions object configured with current MaxParallelism value.
        /// </summary>
        /// <param name="workload">Optional override for number of workers. Default (-1) uses global setting.</param>
        /// <returns>Configured ParallelOptions object.</returns>
        public static ParallelOptions CreateParallelOptions(int workload = -1) =>
            new() { MaxDegreeOfParallelism = workload == -1 ? MaxParallelism : workload };

        // Backing field for MaxParallelism property
        private static int maxParallelism = -1;
    }

    /// <summary>
    /// Holds the tiles written for a node, per output.
    /// </summary>
    public class NodeTileSet
    {
        public int NodeId;
        public Dictionary<string, TileEntry[]> TilesByOutput;

        public NodeTileSet(int nodeId)
        {
            NodeId = nodeId;
            TilesByOutput = new Dictionary<string, TileEntry[]>();
        }
    }

    /// <summary>
    /// Represents a written tile file and its position in the tile grid.
    /// </summary>
    public readonly struct TileEntry
    {
        private readonly Int2 position;
        private readonly string filename, suffix;

        /// <summary>
        /// Initializes a new tile entry.
        /// </summary>
        /// <param name="filename">Temporary tile filename.</param>
        /// <param name="suffix">Tile name suffix.</param>
        /// <param name="position">Position of the tile in the grid.</param>
        public TileEntry(string filename, string suffix, Int2 position)
        {
            this.position = position;
            this.filename = filename;
            this.suffix = suffix;
        }

        /// <summary>
        /// Gets the position of the tile in the grid.
        /// </summary>
        public Int2 Position => position;

        /// <summary>
        /// Gets the temporary filename of the tile.
        /// </summary>
        public string Filename => filename;

        /// <summary>
        /// Gets the name suffix of the tile.
        /// </summary>
        public string Suffix => suffix;
    }

    public delegate void TilesPreparedHandler();

    public delegate void ExportCompletedHandler();

    public delegate void ExportProgressHandler(int current, int total);

    internal delegate void NodeBuildingHandler(Node node);

    internal delegate void NodeBuiltHandler(Node node, BuildResult result, BuildContext buildContext);

    public delegate void EngineIdleHandler();

    public delegate void EngineStartedHandler();

    internal delegate void NodeFinishedHandler(Node node, BuildResult result, BuildContext buildContext);

    public delegate void NodeMessageHandler(Node node, string message);

    public delegate void NodeWarningHandler(Node node, string message);
}
