/*
 * Builds a node graph and exports its results, keeping all state in static fields. A build request
 * enters through BuildNode or RunBuild, which dispatch on the node's override and state.
 * BuildGraph then walks the order from GetBuildOrder and builds each unbuilt node, while a timer
 * and stopwatch keep its BuildTime current and events report start, completion and finish. Export
 * starts with ExportAll's checks. Bucket maps in TempDirectory are then seam-blended (left pass,
 * then top pass), cut into tiles by CollectTileExports, optionally widened by
 * ExpandOverlappingTiles and written by WriteExportedFiles. Each stage overwrites currentBucket,
 * currentPosition, OutputFolder and CurrentContext, so the stages depend on running in that order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Services.Export;
using DalsaTec.Gaea.Engine.Utilities;
using Serilog;
using TinyEXR;
using EngineSession = global::ProjectSession;

internal static class BuildOrchestrator
{
    /// <summary>
    /// Read only by BuildGraph. When true, the bypass case there does not match, so a bypassed node
    /// falls through to the normal built check and is built like any other node.
    /// </summary>
    internal static bool SkipFailedBuilds = false;

    /// <summary>
    /// When true, the blend and tile stages write extra 32-bit PNG copies of every bucket and tile
    /// map into TempDirectory, and ClearTempDirectory returns without deleting anything.
    /// </summary>
    internal static bool SaveDebugTiles = true;

    /// <summary>
    /// Set true on entry to a build and cleared by RaiseNodeFinished, by ValidateNode on failure,
    /// and after every node in BuildGraph.
    /// </summary>
    private static bool isBuildPending;

    internal static bool IsBuildPending
    {
        get => isBuildPending;
        set => isBuildPending = value;
    }

    /// <summary>
    /// Replaced on every RunBuild. BuildGraph passes it to the NodeFinished and NodeCompleted
    /// handlers and uses its Cluster to find the cache entry it clears, and TileKey falls back to
    /// its Tile.
    /// </summary>
    private static BuildContext currentContext = new();

    internal static BuildContext CurrentContext
    {
        get => currentContext;
        set => currentContext = value;
    }

    /// <summary>
    /// ComputeOutputFolder passes this as the Portion, so the resolved output path depends on the
    /// last bucket set by the blend or tile loops.
    /// </summary>
    internal static WorldPortion? currentBucket = null;

    internal static WorldPortion? lastPortion;
    internal static Int2 currentPosition;
    internal static Tile? currentTile;
    private static Float2 bucketScale = new(0f, 1f);

    internal static Float2 BucketScale
    {
        get => bucketScale;
        set => bucketScale = value;
    }

    /// <summary>
    /// WriteExportedFiles reassigns this to a node/port subfolder for each port and does not put it
    /// back; call RefreshOutputFolder to recompute the base path.
    /// </summary>
    private static string outputFolder = null!;
    /// <summary>
    /// Copied from OutputPathResolver.IsPrepared each time ComputeOutputFolder runs.
    /// </summary>
    internal static bool IsOutputDirty;
    private static string tempDirectory = null!;
    /// <summary>
    /// Above 1, bucket maps keep an EdgeSize margin on every side, and CollectTileExports and
    /// ExportBucketMaps cut it off with Transformer.ExtractRegion before using a map.
    /// </summary>
    public static int resampleLevel;
    /// <summary>
    /// Walked in array order by the blend, tile and stitch stages, so it must be assigned before
    /// any of them runs.
    /// </summary>
    internal static Bucket[] buckets = null!;

    /// <summary>
    /// A System.Timers.Timer with a 100 ms interval. Its Elapsed handler runs on a thread-pool
    /// thread and refreshes the BuildTime of the node being built while Build is still running.
    /// </summary>
    private static System.Timers.Timer buildTimer = new(100);
    private static Stopwatch buildStopwatch = new();
    /// <summary>
    /// Non-null only between StartJob and the finally block of BuildGraph, so timer ticks that
    /// arrive outside a build write nothing.
    /// </summary>
    internal static Node? nodeUnderConstruction;

    static BuildOrchestrator()
    {
        // Removing the handler before adding it keeps OnBuildTimerElapsed attached at most once.
        buildTimer.Elapsed -= OnBuildTimerElapsed;
        buildTimer.Elapsed += OnBuildTimerElapsed;
    }

    /// <summary>
    /// With partialRebake, the node and every node reachable downstream of it (from
    /// GetDependencyNodes) go through NodeOps.arb before the build. A null context is replaced with
    /// a fresh BuildContext.
    /// </summary>
    internal static BuildResult BuildNode(Node node, bool partialRebake = false, BuildContext? context = null)
    {
        IsBuildPending = true;

        if (partialRebake)
        {
            node.InvalidateNode();
            BuildDependencies(node);
        }

        return RunBuild(node, context ?? new BuildContext());
    }

    /// <summary>
    /// Dispatches on StateOverride first and State second. A stubbed node reports CantBuild without
    /// building. A bypassed node reports WasCached; outside Preview it also raises NodeStarted and
    /// then exports, with StartExport for local builds and ExportBucket otherwise. Otherwise
    /// IsBuilding gives CantBuild, Built gives WasCached, Unbuilt or Error runs BuildGraph, and any
    /// other state gives CantBuild.
    /// </summary>
    internal static BuildResult RunBuild(Node node, BuildContext context)
    {
        IsBuildPending = true;
        CurrentContext = context;
        BuildResult result;

        switch (node.StateOverride)
        {
            case StateOverride.Bypassed:
                RaiseNodeStarted(node);
                result = BuildResult.CantBuild;
                node.State = NodeState.Stubbed;
                RaiseNodeFinished(node, result, context);
                return result;
            case StateOverride.Baked:
                if (EngineSession.CurrentBuildMode != BuildMode.Preview)
                {
                    RaiseNodeStarted(node);
                }

                result = BuildResult.WasCached;
                node.State = NodeState.Bypassed;
                RaiseNodeFinished(node, result, context);
                if (EngineSession.CurrentBuildMode == BuildMode.Preview)
                {
                    return result;
                }

                if (EngineSession.IsLocalBuild())
                    node.StartExport();
                else
                    node.ExportBucket();

                return result;
            default:
                switch (node.State)
                {
                    case NodeState.IsBuilding:
                        result = BuildResult.CantBuild;
                        RaiseNodeFinished(node, result, context);
                        break;
                    case NodeState.Built:
                        result = BuildResult.WasCached;
                        RaiseNodeFinished(node, result, context);
                        break;
                    case NodeState.Unbuilt:
                    case NodeState.Error:
                        // No RaiseNodeFinished on this path because BuildGraph raises NodeFinished
                        // for the requested node itself.
                        result = BuildGraph(node);
                        break;
                    default:
                        result = BuildResult.CantBuild;
                        RaiseNodeFinished(node, result, context);
                        break;
                }

                break;
        }

        return result;
    }

    /// <summary>
    /// Passes every node that depends on this one to NodeOps.arb. GetDependencyNodes already leaves
    /// out the starting node.
    /// </summary>
    internal static void BuildDependencies(Node node)
    {
        var dependents = GetDependencyNodes(node).ToArray();
        for (var index = 0; index < dependents.Length; index += 1)
        {
            var dependent = dependents[index];
            dependent.InvalidateNode();
        }
    }

    internal static void ResetAllNodes()
    {
        foreach (var n in GraphNodes.hbz)
            n.InvalidateNode();
    }

    /// <summary>
    /// Works in two modes. If any AssetAutomation binding names this node, each bound variable is
    /// converted to its property's type and written by reflection; floats also pass through
    /// ResolveFloat, keyed by node id, separator and property name. If no binding names the node,
    /// only float properties with an expression under that same key are re-resolved from their
    /// current value. A failed conversion is logged and the remaining bindings still run.
    /// </summary>
    public static void ApplyVariableBindings(Node node)
    {
        var varBindings = AssetAutomation.Bindings.Where(x => x.Node == node.Id).ToArray();
        var propertyInfoArray = NodeOps.GetProperties(node);
        if (varBindings.Any())
        {
            var length = varBindings.Length;
            var index = 0;
            while (index < length)
            {
                var varBinding = varBindings[index];
                // Matches on the exact property Name. A binding whose property does not exist is
                // logged and skipped.
                var propertyInfo = propertyInfoArray.FirstOrDefault(a => a.Name == varBinding.Property);
                if (propertyInfo == null)
                    Log.Error(
                        $"{StringTable.Lookup(24973)}{varBinding.Variable}{StringTable.Lookup(25177)}{node.Id}{StringTable.Lookup(25385)}{varBinding.Property}{StringTable.Lookup(25440)}");
                else
                {
                    var variable = AssetAutomation.Variables[varBinding.Variable];
                    try
                    {
                        if (propertyInfo.PropertyType == typeof(float))
                        {
                            var single = Convert.ToSingle(variable.Value);
                            single = AssetAutomation.ResolveFloat($"{node.Id}{StringTable.Lookup(25745)}{propertyInfo.Name}", single);
                            propertyInfo.SetValue(node, single);
                        }
                        else if (propertyInfo.PropertyType == typeof(Float2))
                            propertyInfo.SetValue(node, Variable.ConvertToFloat2(variable.Value));
                        else if (propertyInfo.PropertyType == typeof(Float3))
                            propertyInfo.SetValue(node, Variable.ConvertToFloat3(variable.Value));
                        else if (propertyInfo.PropertyType == typeof(Color))
                            propertyInfo.SetValue(node, Variable.ConvertToColor(variable.Value));
                        else if (variable.Type == VarType.Enum && propertyInfo.PropertyType != typeof(int))
                        {
                            var enumValue = int.Parse(variable.Value.ToString());
                            propertyInfo.SetValue(node, Enum.ToObject(propertyInfo.PropertyType, enumValue));
                        }
                        else
                            propertyInfo.SetValue(node, Convert.ChangeType(variable.Value, propertyInfo.PropertyType));
                    }
                    catch (Exception)
                    {
                        Log.Error(
                            $"{StringTable.Lookup(25747)}{varBinding.Variable}{StringTable.Lookup(25742)}{node.Id}{StringTable.Lookup(25769)}{varBinding.Property}{StringTable.Lookup(25774)}{variable.Value}{StringTable.Lookup(25815)}");
                    }
                }

                ++index;
            }
        }
        else
        {
            // With no bindings, only float properties that have a registered expression are
            // touched, and each is resolved starting from the value the property already holds.
            foreach (var propertyInfo in propertyInfoArray)
            {
                if (AssetAutomation.Expressions.ContainsKey($"{node.Id}{StringTable.Lookup(25745)}{propertyInfo.Name}") &&
                    propertyInfo.PropertyType == typeof(float))
                {
                    var single = (float)propertyInfo.GetValue(node)!;
                    var prefix = $"{node.Id}{StringTable.Lookup(25745)}{propertyInfo.Name}";
                    var resolved = AssetAutomation.ResolveFloat(prefix, single);
                    propertyInfo.SetValue(node, resolved);
                }
            }
        }
    }

    /// <summary>
    /// Moves through three states. Idle goes to Paused. Running calls Cancellation.amw and then
    /// goes to Paused. Paused goes to Idle through StopEngine. MarkEngineIdle stores
    /// EngineState.Paused and raises EngineIdle.
    /// </summary>
    public static void UpdateEngineState()
    {
        if (State.Engine != EngineState.Paused)
        {
            if (State.Engine == EngineState.Running)
                Cancellation.RequestCancel();
            MarkEngineIdle();
        }
        else if (State.Engine == EngineState.Paused)
            StopEngine();
    }

    public static void StopEngine()
    {
        State.Engine = EngineState.Idle;
        RaiseEngineStopped();
    }

    internal static void MarkEngineIdle()
    {
        State.Engine = EngineState.Paused;
        RaiseEngineIdle();
    }

    /// <summary>
    /// First gives every RenderOutput node that lacks a SaveDefinition one through NodeOps.aqz. It
    /// then runs a series of checks, each reported through ReportOrThrow. With preClean false, the
    /// first failing check throws, so the export states at the end are never assigned. With
    /// preClean true, every failure becomes a user notification and all nodes still get their
    /// export state.
    /// </summary>
    public static void ExportAll(bool preClean = false)
    {
        var definition = EngineSession.CurrentBuildDefinition;

        foreach (var node in GraphNodes.hbz.Where(x => x.Metadata.Classification == Classification.RenderOutput))
        {
            if (node.SaveDefinition == null)
                node.EnableSaveDefinition();
        }

        if (!GraphNodes.hbz.Any(x => NodeExtensions.IsSaveEnabled(x)))
            ReportOrThrow(StringTable.Lookup(26693), preClean);

        // Only Export builds are checked here: any node whose metadata requires baking and that is
        // not baked blocks the export.
        if (definition.Mode.Type != BuildType.Process)
        {
            if (GraphNodes.hbz.Any(x => x.Metadata.RequiresBaking && x.StateOverride != StateOverride.Baked)
                && definition.Mode.Type == BuildType.Export)
            {
                ReportOrThrow(StringTable.Lookup(28625), preClean);
            }
        }

        if (EngineSession.IsExpired())
        {
            // Applies only when the session has expired. For Cache builds the expired session is
            // always reported.
            switch (definition.Mode.Type)
            {
                case BuildType.Export:
                    if (EngineSession.IsTrialLicense())
                        ReportOrThrow(StringTable.Lookup(28839), preClean);
                    if (EngineSession.IsOfflineAllowed() &&
                        !(definition.Sizing.Resolution <= EngineSession.GetMaxResolution() &&
                          definition.Mode.Type == BuildType.Process))
                        ReportOrThrow(StringTable.Lookup(28695), preClean);
                    break;
                case BuildType.Cache:
                    ReportOrThrow(StringTable.Lookup(28741), preClean);
                    break;
            }
        }

        // Collects every node for which NodeOps.azl is true and NodeOps.azk is false, and reports
        // them together with one id/name line per node.
        var linkedNodes = GraphNodes.hbz.Where(x => NodeGraphHub.IsSourceNode(x) && !NodeGraphHub.HasConnectedInput(x)).ToArray();

        if (linkedNodes.Any())
        {
            var stringBuilder = new StringBuilder();
            foreach (var node in linkedNodes)
                stringBuilder.AppendLine($"{node.Id}{StringTable.Lookup(29059)}{node.Name}");
            ReportOrThrow($"{StringTable.Lookup(29844)}{stringBuilder}", preClean);
        }

        // Both the sizing resolution and the tiled world resolution must be at or below the
        // session's maximum.
        if (definition.Sizing.Resolution > EngineSession.GetMaxResolution() ||
            definition.Tiles.WorldResolution > EngineSession.GetMaxResolution())
            ReportOrThrow(StringTable.Lookup(29791), preClean);

        // Nodes in NodeQueries.SaveEnabledNodes are deferred for export. Every other node in GraphNodes.hbz,
        // found with Except using default equality, is turned off.
        var saveEnabled = NodeQueries.SaveEnabledNodes;
        var others = GraphNodes.hbz.Except(NodeQueries.SaveEnabledNodes).ToArray();

        foreach (var node in saveEnabled)
            node.ExportState = ExportState.Defer;

        foreach (var node in others)
            node.ExportState = ExportState.Off;
    }

    /// <summary>
    /// Either raises a user notification and returns, or throws a plain Exception carrying the
    /// message, which ends the caller at that check.
    /// </summary>
    private static void ReportOrThrow(string message, bool notifyOnly)
    {
        if (notifyOnly)
        {
            Logging.RaiseNotifyUser(message, true);
            return;
        }

        throw new Exception(message);
    }

    internal static string OutputFolder
    {
        get => outputFolder;
        set => outputFolder = value;
    }

    internal static void RefreshOutputFolder()
    {
        OutputFolder = ComputeOutputFolder();
    }

    /// <summary>
    /// Fills an ExportContext from the session (destination, project directory and path, seed,
    /// output size) and from currentBucket, then lets OutputPathResolver produce the folder. The
    /// result therefore changes with the bucket in effect at call time.
    /// </summary>
    internal static string ComputeOutputFolder()
    {
        var contextInfo = new ExportContext
        {
            OutputName = EngineSession.CurrentBuildDefinition.Output.Destination,
            BuildsDirectory = EngineSession.ProjectDirectory,
            SourceFilePath = EngineSession.ProjectPath,
            Seed = EngineSession.RandomSeed,
            TargetResolution = EngineSession.SizingResolution,
            Portion = currentBucket
        };

        var resolver = new OutputPathResolver(contextInfo);
        string outputDirectory = resolver.ResolveOutputFolder();
        IsOutputDirty = resolver.IsPrepared;
        return outputDirectory;
    }

    internal static void EnsureOutputFolder()
    {
        RefreshOutputFolder();
        // Directory.CreateDirectory also succeeds when the folder already exists, so this can be
        // called before every write.
        Directory.CreateDirectory(OutputFolder);
    }

    /// <summary>
    /// Builds base + portSuffix + tileSuffix + extension. Without a SaveDefinition the base is the
    /// node name and a null extension adds nothing. With one, the base is Filename and a null
    /// extension falls back to the extension mapped to the node's Format. For example, Filename
    /// "Height" with suffixes "_P" and "_1_2" gives "Height_P_1_2" plus that extension, resolved
    /// through FileUtils.ResolveOutputPath.
    /// </summary>
    internal static string BuildFileName(Node node, string portSuffix, string tileSuffix, string? extension = null)
    {
        if (node.SaveDefinition == null)
            return FileUtils.ResolveOutputPath(node.Name + portSuffix + tileSuffix + extension, null);

        return FileUtils.ResolveOutputPath(
            node.SaveDefinition.Filename + portSuffix + tileSuffix +
            (extension ?? FileUtils.FileExtensionsByFormat[node.SaveDefinition.Format]), null);
    }

    /// <summary>
    /// Writes the fields in a fixed order: filename, channel count, bit depth twice, ywidth, then
    /// xwidth, each using a StringTable format string. Reordering them changes every key produced.
    /// </summary>
    internal static string BuildCacheKey(string filename, int channelCount, float bitDepth, float xwidth, float ywidth)
    {
        return $"{StringTable.Lookup(30631)}{filename}{StringTable.Lookup(30665)}{StringTable.Lookup(30700)}{channelCount}{StringTable.Lookup(30550)}" +
               $"{StringTable.Lookup(30543)}{bitDepth.ToString(StringTable.Lookup(30565))}{StringTable.Lookup(30550)}" +
               $"{StringTable.Lookup(30749)}{bitDepth.ToString(StringTable.Lookup(30565))}{StringTable.Lookup(30550)}" +
               $"{StringTable.Lookup(16792)}{ywidth.ToString(StringTable.Lookup(30565))}{StringTable.Lookup(30550)}" +
               $"{StringTable.Lookup(16768)}{xwidth.ToString(StringTable.Lookup(17587))}{StringTable.Lookup(30550)}" +
               $"{StringTable.Lookup(17617)}{StringTable.Lookup(17972)}";
    }

    internal static void ExportMeshVertices(string path, Vector3[] data, MeshExportOptions exportOptions) =>
        ExportHelpers.SavePointsXyz(path, data);

    /// <summary>
    /// These wrappers each forward to a single ExportHelpers writer. The three PNG variants differ
    /// only in the bit depth passed (16, 32 or 8), and the EXR one writes every channel as
    /// uncompressed float.
    /// </summary>
    internal static void SaveMapPrimary(string path, Map map) =>
        ExportHelpers.SaveGraw(path, map);

    internal static void SaveMapSecondary(string path, Map map) =>
        ExportHelpers.SaveRawSampleOne(path, map);

    internal static void SaveMapTertiary(string path, Map map) =>
        ExportHelpers.SaveRawDefault(path, map);

    internal static void SaveMapQuaternary(string path, Map map) =>
        ExportHelpers.SaveRawSigned(path, map);

    internal static void SaveMapWithFlag(string path, Map map, bool invert = false) =>
        ExportHelpers.SaveJpg(path, map, invert);

    internal static void ExportMapLinear(string path, Map map, bool invert = false) =>
        ExportHelpers.SavePng(path, map, 16, invert);

    internal static void ExportMapDebug(string path, Map map, bool invert = false) =>
        ExportHelpers.SavePng(path, map, 32, invert);

    internal static void ExportMapRaw(string path, Map map, bool invert = false) =>
        ExportHelpers.SavePng(path, map, 8, invert);

    internal static void ExportMapCompressed(string path, Map map, bool invert = false) =>
        ExportHelpers.SaveTiffWithOptionsAlt(path, map, invert);

    internal static void ExportMapFlagged(string path, Map map, bool invert = false) =>
        ExportHelpers.SaveTiffWithOptions(path, map, invert);

    internal static void ExportMapBasic(string path, Map map) =>
        ExportHelpers.SaveTiff(path, map);

    internal static void ExportMapWithChannels(string path, Map map) =>
        ExportHelpers.SaveExr(path, map, map.NumberOfChannels, PixelType.Float, CompressionType.None);

    /// <summary>
    /// Falls back to the current context's tile and returns an empty string when there is none.
    /// Otherwise the key holds the position's X and then Y.
    /// </summary>
    public static string TileKey(Bucket? tile = null)
    {
        if (tile == null)
            tile = CurrentContext.Tile;

        if (tile == null)
            return String.Empty;

        return $"{StringTable.Lookup(18398)}{tile.Position.X}{StringTable.Lookup(18184)}{tile.Position.Y}";
    }

    /// <summary>
    /// The coordinates go into the name as Y then X, the same order BucketPath uses, but with
    /// different separator strings, so the two helpers never produce the same name.
    /// </summary>
    private static string BucketNodePortPath(Node node, Port port, Int2 position, string suffix = "")
    {
        return $"{TempDirectory}{StringTable.Lookup(18560)}{NodePortName(node, port)}{StringTable.Lookup(18611)}{position.Y}{StringTable.Lookup(18484)}{position.X}{suffix}{StringTable.Lookup(18465)}";
    }

    private static string BucketPath(string name, Int2 position, string suffix = "")
    {
        return $"{TempDirectory}{StringTable.Lookup(19505)}{name}{StringTable.Lookup(19521)}{position.Y}{StringTable.Lookup(19579)}{position.X}{suffix}{StringTable.Lookup(19856)}";
    }

    /// <summary>
    /// The node id comes first, so two nodes with the same name and port still get different names.
    /// </summary>
    private static string NodePortName(Node node, Port port)
    {
        return $"{node.Id}{StringTable.Lookup(20721)}{node.Name}{StringTable.Lookup(20721)}{port.Name}";
    }

    /// <summary>
    /// Computes 6x^5 - 15x^4 + 10x^3, which is 0 at x=0, 0.5 at x=0.5 and 1 at x=1, with zero slope
    /// and curvature at both ends. The input is not clamped, so values outside 0..1 overshoot.
    /// </summary>
    private static float SmootherStep(float x)
    {
        var xSquared = x * x;
        return x * xSquared * (6 * xSquared - 15 * x + 10);
    }

    /// <summary>
    /// Keeps the directory whenever the tiled cache is to be preserved or debug tiles are on.
    /// Otherwise it deletes the top-level files and then the directory. Any failure, such as a
    /// subdirectory left in place, is only written to the console.
    /// </summary>
    internal static void ClearTempDirectory()
    {
        try
        {
            if (EngineSession.CurrentBuildDefinition.Runtime.PreserveTiledCache || SaveDebugTiles)
                return;
            Directory.GetFiles(TempDirectory).ToList().ForEach(File.Delete);
            Directory.Delete(TempDirectory);
            Log.Information(StringTable.Lookup(20481));
        }
        catch (Exception exception22)
        {
            Console.WriteLine(exception22);
        }
    }

    /// <summary>
    /// Copies the rightmost margin columns of every channel into the first margin columns of the
    /// target. For example, a width of 512 with margin 16 copies source columns 496..511 to target
    /// columns 0..15 across all rows. The target needs at least margin columns and the source's
    /// height.
    /// </summary>
    internal static void CopyRightEdge(Map from, Map to, int margin)
    {
        var offset = from.Resolution.X - margin;

        for (var c = 0; c < from.NumberOfChannels; c++)
        {
            Parallel.For(0, margin, x =>
            {
                for (var j = 0; j < from.Resolution.Y; j++)
                {
                    to[c][x, j] = from[c][offset + x, j];
                }
            });
        }
    }

    internal static void CopyBottomEdge(Map from, Map to, int margin)
    {
        var offset = from.Resolution.Y - margin;

        for (var c = 0; c < from.NumberOfChannels; c++)
        {
            Parallel.For(0, margin, y =>
            {
                for (var j = 0; j < from.Resolution.X; j++)
                {
                    to[c][j, y] = from[c][j, offset + y];
                }
            });
        }
    }

    public static string TempDirectory
    {
        get => tempDirectory;
        set => tempDirectory = value;
    }

    /// <summary>
    /// One bucket has no seams. Otherwise the left pass rewrites every bucket file before the top
    /// pass reads them, so top seams are blended on maps whose left seams are already blended.
    /// </summary>
    internal static void BlendBucketSeams()
    {
        if (EngineSession.CurrentBuildDefinition.Sizing.BucketCount == 1)
            return;

        BlendLeftSeams();
        BlendTopSeams();
    }

    /// <summary>
    /// For each bucket, node in NodeQueries.SaveEnabledNodes and exportable port, loads the bucket file, blends
    /// it with its left neighbour unless the bucket sits in the left column, and saves it back in
    /// place. Buckets are processed in array order, so a neighbour's file may already hold its own
    /// blended result. BucketsReady fires once per bucket.
    /// </summary>
    internal static void BlendLeftSeams()
    {
        foreach (var bucket in buckets)
        {
            var nodes = NodeQueries.SaveEnabledNodes.ToArray();
            var isLeftEdge = bucket.Type is BucketPosition.TopLeft or BucketPosition.Left or BucketPosition.BottomLeft;

            foreach (var node in nodes)
            {
                foreach (var port in node.Exportables)
                {
                    // Kept current for each map because ComputeOutputFolder and other readers of
                    // currentBucket rely on it during this loop.
                    currentPosition = bucket.Position;
                    currentBucket = bucket;
                    var name = NodePortName(node, port);
                    var path = BucketPath(name, bucket.Position, "");
                    var map = MapExtensions.LoadMap(path, 0);
                    if (SaveDebugTiles)
                        ExportMapDebug(string.Concat(TempDirectory, $"{StringTable.Lookup(21295)}{bucket}{StringTable.Lookup(21650)}"), map, false);

                    if (!isLeftEdge)
                    {
                        var neighbour = MapExtensions.LoadMap(BucketPath(name, bucket.Position.Left(), ""), 0);
                        map = BlendSeam(bucket, Side.Left, map, neighbour);
                    }

                    ExportHelpers.SaveGraw(path, map);
                    if (SaveDebugTiles)
                        ExportMapDebug(string.Concat(TempDirectory, $"{StringTable.Lookup(21655)}{bucket}{StringTable.Lookup(21650)}"), map, false);
                }
            }

            RaiseBucketsReady();
        }
    }

    /// <summary>
    /// Mirrors BlendLeftSeams for the top row: buckets in the top row keep their edge, and all
    /// others load the neighbour from Position.Top() and save the result in place. BucketsReady
    /// fires once per bucket again, so across both passes it fires twice per bucket.
    /// </summary>
    internal static void BlendTopSeams()
    {
        foreach (var bucket in buckets)
        {
            var nodes = NodeQueries.SaveEnabledNodes.ToArray();
            var isTopEdge = bucket.Type is BucketPosition.TopLeft or BucketPosition.Top or BucketPosition.TopRight;

            foreach (var node in nodes)
            {
                foreach (var port in node.Exportables)
                {
                    currentPosition = bucket.Position;
                    currentBucket = bucket;
                    var name = NodePortName(node, port);
                    var path = BucketPath(name, bucket.Position, "");
                    var map = MapExtensions.LoadMap(path, 0);
                    if (SaveDebugTiles)
                        ExportMapDebug(string.Concat(TempDirectory, $"{StringTable.Lookup(21832)}{bucket}{StringTable.Lookup(21864)}"), map, false);

                    if (!isTopEdge)
                    {
                        var neighbour = MapExtensions.LoadMap(BucketPath(name, bucket.Position.Top(), ""), 0);
                        map = BlendSeam(bucket, Side.Top, map, neighbour);
                    }

                    ExportHelpers.SaveGraw(path, map);
                    if (SaveDebugTiles)
                        ExportMapDebug(string.Concat(TempDirectory, $"{StringTable.Lookup(21861)}{bucket}{StringTable.Lookup(21864)}"), map, false);
                }
            }

            RaiseBucketsReady();
        }
    }

    /// <summary>
    /// Works in place on a map of BucketSizeWithMargin pixels per side and returns the same map.
    /// The source is the neighbour's last 2*edge columns, or rows in the Top branch. The first
    /// edge+1 of them are copied over the map's first edge+1 lines, and the remaining edge-1 are
    /// mixed, with the map's own weight given by SmootherStep(step/edge).
    /// </summary>
    internal static Map BlendSeam(Bucket bucket, Side side, Map map, Map neighbour)
    {
        var size = EngineSession.CurrentBuildDefinition.Sizing.BucketSizeWithMargin;
        var edge = EngineSession.CurrentBuildDefinition.Sizing.EdgeSize;
        var channels = map.NumberOfChannels;
        // A float copy so that step / edgeSize divides in floating point; integer division would
        // keep the weight at 0 for the whole seam.
        float edgeSize = edge;

        if (side == Side.Top)
        {
            for (var channel = 0; channel < channels; channel++)
            {
                var row = 0;
                var step = 0;
                for (var sourceRow = size - edge * 2; sourceRow < size; sourceRow++)
                {
                    var weight = SmootherStep(step / edgeSize);
                    if (row <= edge)
                    {
                        Parallel.For(0, size, x => map[channel][x, row] = neighbour[channel][x, sourceRow]);
                    }
                    else
                    {
                        for (var x = 0; x < size; x++)
                        {
                            var source = neighbour[channel][x, sourceRow];
                            var target = map[channel][x, row];
                            map[channel][x, row] = target * weight + source * (1f - weight);
                        }
                    }

                    if (row > edge)
                        step++;

                    row++;
                }
            }

            return map;
        }

        // Traced with size 256 and edge 8: source columns 240..255. Map columns 0..8 take
        // neighbour columns 240..248 outright. Columns 9..15 mix with 249..255 at own-map weights
        // SmootherStep(0/8)=0 up to SmootherStep(6/8)≈0.90. Columns 16 and up are untouched.
        for (var channel = 0; channel < channels; channel++)
        {
            for (var y = 0; y < size; y++)
            {
                var column = 0;
                var step = 0;
                for (var sourceColumn = size - edge * 2; sourceColumn < size; sourceColumn++)
                {
                    var weight = SmootherStep(step / edgeSize);
                    if (column <= edge)
                    {
                        map[channel][column, y] = neighbour[channel][sourceColumn, y];
                    }
                    else
                    {
                        var source = neighbour[channel][sourceColumn, y];
                        var target = map[channel][column, y];
                        map[channel][column, y] = target * weight + source * (1f - weight);
                        step++;
                    }

                    column++;
                }
            }
        }

        return map;
    }

    /// <summary>
    /// For each bucket, node and port: loads the bucket map, strips the margin when resampled,
    /// crops every tile of the bucket, flips it if FlipY is set, and saves it under a random id in
    /// TempDirectory. The TileFile record keeps that id with the tile's name suffix and world
    /// position. One NodeExportSet is added per node per bucket, so a node id repeats once per
    /// bucket, and ExportCompleted fires after each bucket.
    /// </summary>
    internal static NodeExportSet[] CollectTileExports()
    {
        var definition = EngineSession.CurrentBuildDefinition;
        var exportSets = new List<NodeExportSet>();

        foreach (var bucket in buckets)
        {
            foreach (var node in NodeQueries.SaveEnabledNodes)
            {
                var exportSet = new NodeExportSet(node.Id);

                foreach (var port in node.Exportables)
                {
                    var map = MapExtensions.LoadMap(BucketPath(NodePortName(node, port), bucket.Position, ""), 0);
                    if (SaveDebugTiles)
                        ExportMapDebug(string.Concat(BucketPath(NodePortName(node, port), bucket.Position, ""), StringTable.Lookup(22424)), map, false);

                    if (resampleLevel > 1)
                    {
                        var margin = definition.Sizing.EdgeSize;
                        // Uses EdgeSize for both offsets and BucketResolution for the size, so the
                        // region starts past the margin on each axis.
                        map = Transformer.ExtractRegion(map, margin, margin, GeneralExtensions.ToResolution(definition.Sizing.BucketResolution));
                    }

                    currentPosition = bucket.Position;
                    currentBucket = bucket;
                    var tiles = bucket.GetTiles();
                    var files = new List<TileFile>(tiles.Length);

                    foreach (var tile in tiles)
                    {
                        var tileMap = tile.Crop(bucket, map);
                        if (definition.Tiles.FlipY)
                            tileMap = MapFlip.byy(tileMap);

                        // A fresh 16-character id per tile keeps files from different buckets,
                        // nodes and ports apart; the id is the only link between a temp file and
                        // its TileFile.
                        var id = MathHelpers.NewId(16);
                        ExportHelpers.SaveGraw(string.Concat(TempDirectory, StringTable.Lookup(22966), id, StringTable.Lookup(22954)), tileMap);
                        if (SaveDebugTiles)
                            ExportMapDebug(string.Concat(TempDirectory, StringTable.Lookup(22966), id, StringTable.Lookup(22424)), tileMap, false);

                        files.Add(new TileFile(id, tile.TileSuffix(definition.Tiles.Naming.Pattern), tile.WorldPosition));
                        tileMap.Dispose();
                    }

                    // Dictionary.Add throws if two exportable ports of one node share a name.
                    exportSet.TileMapsByPort.Add(port.Name, files.ToArray());
                }

                exportSets.Add(exportSet);
            }

            RaiseExportCompleted();
        }

        return exportSets.ToArray();
    }

    public static event BucketsReadyHandler? BucketsReady;

    public static void RaiseBucketsReady()
    {
        BucketsReady?.Invoke();
    }

    public static event ExportCompletedHandler? ExportCompleted;

    public static void RaiseExportCompleted()
    {
        ExportCompleted?.Invoke();
    }

    /// <summary>
    /// Returns at once when OverlappingPixels is 0. Otherwise it loads every tile of each port set
    /// together with its world position, passes them to TileVertexBorder.Expand with the
    /// tiles-per-axis count and strip width, and overwrites each tile's temp file with the map that
    /// Expand returns for it. Since sets are per bucket, each Expand call sees one bucket's tiles
    /// of one port.
    /// </summary>
    public static void ExpandOverlappingTiles(NodeExportSet[] exportSets)
    {
        var overlappingStrip = EngineSession.CurrentBuildDefinition.Tiles.OverlappingPixels;
        if (overlappingStrip == 0)
            return;
        foreach (var exportSet in exportSets)
        {
            foreach (var (_, value) in exportSet.TileMapsByPort)
            {
                var tileInfos = value;
                var tileReferences = new List<TileVertexBorder.Tile>();
                foreach (var tile in tileInfos)
                {
                    var path = string.Concat(TempDirectory, StringTable.Lookup(23488), tile.FileName, StringTable.Lookup(23546));
                    var map = MapExtensions.LoadMap(path, 0);
                    // Tiles were flipped when they were written; they are flipped back so Expand
                    // joins them as they lie, and each result is flipped again before it is saved.
                    if (EngineSession.CurrentBuildDefinition.Tiles.FlipY)
                        map = MapFlip.byy(map);
                    tileReferences.Add(new TileVertexBorder.Tile(tile.Position.X, tile.Position.Y, map, path));
                }

                var expandedTiles = TileVertexBorder.Expand(tileReferences, EngineSession.CurrentBuildDefinition.Tiles.CountPerAxis,
                    overlappingStrip);

                foreach (var (map, tile) in expandedTiles)
                {
                    if (EngineSession.CurrentBuildDefinition.Tiles.FlipY)
                        ExportHelpers.SaveGraw(tile.filename, MapFlip.byy(map));
                    else
                        ExportHelpers.SaveGraw(tile.filename, map);
                }
            }
        }
    }

    /// <summary>
    /// For each export set and port, points OutputFolder at base/node name/port name and writes
    /// every tile through node.ExportMap. The file name is built from the port suffix and the
    /// tile's suffix, and NodeOps.ayk supplies the last argument. Progress is raised after each
    /// tile, counting from 1.
    /// </summary>
    public static void WriteExportedFiles(NodeExportSet[] exportSets)
    {
        var tilesPath = OutputFolder;

        // The total sums the tile entries of every port across the export sets, one per tile,
        // matching the progress raised per tile.
        var total = exportSets.Sum(a => a.TileMapsByPort.Values.Sum(v => v.Length));

        var progress = 1;

        foreach (var exportSet in exportSets)
        {
            var node = GraphNodes.hby[exportSet.NodeId];

            foreach (var (key, value) in exportSet.TileMapsByPort)
            {
                string channelFilename = key;
                var tileInfos = value;

                OutputFolder = ExportHelpers.CombinePaths(tilesPath, node.Name, channelFilename);

                foreach (var tile in tileInfos)
                {
                    Map map = ExportHelpers.LoadArray(string.Concat(TempDirectory, StringTable.Lookup(23673), tile.FileName, StringTable.Lookup(23677)));

                    Directory.CreateDirectory(OutputFolder);

                    // The port whose name equals the StringTable entry gets the primary suffix,
                    // which may be empty. Every other port gets delimiter plus port name.
                    var portSuffix = channelFilename == StringTable.Lookup(23667)
                        ? GetPrimaryPortSuffix()
                        : String.Concat(PluginRegistry.Preferences.Defaults.FilenameDelimiter, channelFilename);

                    var exportFilename = node.GetExportFilename(portSuffix, tile.Suffix, null);

                    node.ExportMap(map, exportFilename, NodeOps.GetPort(node, channelFilename));

                    RaiseProgress(progress, total);

                    progress++;
                }
            }
        }
    }

    /// <summary>
    /// Returns empty when RemovePrimaryPortName is set, otherwise the configured delimiter followed
    /// by a fixed StringTable name.
    /// </summary>
    public static string GetPrimaryPortSuffix()
    {
        if (EngineSession.CurrentBuildDefinition.Output.RemovePrimaryPortName)
            return String.Empty;

        return String.Concat(PluginRegistry.Preferences.Defaults.FilenameDelimiter, StringTable.Lookup(24025));
    }

    public static event ProgressHandler? Progress;

    internal static void RaiseProgress(int progress, int total)
    {
        Progress?.Invoke(progress, total);
    }

    /// <summary>
    /// Stitches buckets into full maps. For each node in NodeQueries.SaveEnabledNodes and each port, it allocates
    /// a map at full Sizing.Resolution on the first bucket, using that bucket's channel count. Each
    /// bucket, stripped of its margin when resampled, is overwritten into place at its TopLeft. The
    /// result goes to the session cache under node id and port name. StartExport runs once per node
    /// after all its ports are stored, and with no buckets the map stored is null.
    /// </summary>
    internal static void ExportBucketMaps()
    {
        var definition = EngineSession.CurrentBuildDefinition;
        Log.Information(StringTable.Lookup(24059));
        var nodes = NodeQueries.SaveEnabledNodes;
        foreach (var node in nodes)
        {
            foreach (var port in node.Exportables)
            {
                Map? map = null;
                foreach (var tile in buckets)
                {
                    var mapIn = MapExtensions.LoadMap(BucketNodePortPath(node, port, tile.Position), 0);
                    map ??= new Map(GeneralExtensions.ToResolution(definition.Sizing.Resolution), mapIn.NumberOfChannels);
                    if (resampleLevel > 1)
                    {
                        var margin = definition.Sizing.EdgeSize;
                        mapIn = Transformer.ExtractRegion(mapIn, margin, margin, GeneralExtensions.ToResolution(definition.Sizing.BucketResolution));
                    }

                    Transformer.Insert(mapIn, map, tile.TopLeft, Transformer.BlendMode.None, null, Transformer.AnchorPosition.TopLeft);
                }

                EngineSession.CreateCache(node.Id, port.Name, map, CacheClusters.Default);
            }

            node.StartExport();
        }
    }

    public static Dictionary<string, Map?>? LoadVariableOverrides(string nodeId, Dictionary<string, Variable>? bindings)
    {
        return null;
    }

    /// <summary>
    /// A node with Final render intent returns the Data of its active cache entry, or null when
    /// there is none, without falling back. Otherwise it returns NodeOps.aym of the node from
    /// FindOutputNode. If that search finds nothing or anything throws, it returns a copy of
    /// MapExtensions.GetCachedSecondaryMap(false).
    /// </summary>
    internal static Map? ResolveNodeMap(Node node)
    {
        try
        {
            if (node.RenderIntentOverride == RenderIntent.Final)
                return EngineSession.FindCache(node.Id, CurrentContext.Cluster, StringTable.Lookup(24220))?.Data;

            var parent = FindOutputNode(ref node);

            if (parent != null)
                return EngineSession.FindCache(parent.Id, CurrentContext.Cluster)?.Data;
        }
        catch (Exception)
        {
        }

        return MapExtensions.GetCachedSecondaryMap(false).Copy();
    }

    /// <summary>
    /// A node counts as terminal only if the lambda test holds for every input port of every node
    /// in the graph, it is not a RenderOutput, and its SaveDefinition is null or disabled.
    /// </summary>
    internal static IEnumerable<Node> GetTerminalNodes()
    {
        var terminalNodes = new List<Node>();
        var graphNodes = GraphNodes.hbz;

        foreach (var candidate in GraphNodes.hbz)
        {
            bool isTerminal = graphNodes.All(x => x.Ins.All(y =>
                                  y.Connection?.TargetNode()?.Id == candidate.Id || y.Connection?.ParentId() != candidate.Id))
                              && candidate.Metadata.Classification != Classification.RenderOutput;

            if (isTerminal)
                isTerminal = candidate.SaveDefinition is not { IsEnabled: true };

            if (isTerminal)
                terminalNodes.Add(candidate);
        }

        return terminalNodes;
    }

    /// <summary>
    /// Returns the node registered under EngineSession.CurrentNodeId whenever there is one,
    /// ignoring the argument. Otherwise it walks the primary-input chain upstream, drops the node
    /// itself, and takes the last entry that is built, is a heightfield and does not ignore the
    /// underlay. Because the chain lists the root first, that is the nearest qualifying ancestor.
    /// </summary>
    internal static Node? FindOutputNode(ref Node node)
    {
        if (GraphNodes.hby.TryGetValue(EngineSession.CurrentNodeId, out var currentNode))
            return currentNode;

        var upstream = CollectUpstreamNodes(node);
        if (upstream.Contains(node))
            upstream.Remove(node);

        return upstream.LastOrDefault(x => x.State == NodeState.Built && x.IsHeightfield && !x.IgnoreUnderlay);
    }

    /// <summary>
    /// Follows only the single In port and adds nodes in post-order, root first and the start node
    /// last; for example A→B→C started at C gives [A, B, C]. The visited set stops the walk on
    /// cycles, and a null start returns null.
    /// </summary>
    internal static List<Node> CollectUpstreamNodes(Node currentNode)
    {
        if (currentNode == null)
            return null!;

        var nodeList = new List<Node>(30);
        var visited = new HashSet<Node>(30);
        traverse(currentNode, nodeList, visited);
        return nodeList;

        static void traverse(Node currentNode, List<Node> nodeList, HashSet<Node> visited)
        {
            if (currentNode == null || visited.Contains(currentNode))
                return;

            visited.Add(currentNode);

            if (currentNode.In.IsConnected)
            {
                var parentNode = currentNode.In.Connection.Target.Parent;
                if (parentNode != null)
                    traverse(parentNode, nodeList, visited);
            }

            if (!nodeList.Contains(currentNode))
                nodeList.Add(currentNode);
        }
    }

    /// <summary>
    /// Like CollectUpstreamNodes but follows every input port. The post-order places each node
    /// after all of its inputs, and the visited set keeps shared inputs from appearing twice and
    /// stops cycles.
    /// </summary>
    internal static List<Node> CollectInputNodes(Node currentNode)
    {
        if (currentNode == null)
            return null!;

        var nodeList = new List<Node>(30);
        var visited = new HashSet<Node>(30);
        traverse(currentNode, nodeList, ref visited);
        return nodeList;

        static void traverse(Node currentNode, List<Node> nodeList, ref HashSet<Node> visited)
        {
            if (currentNode == null || visited.Contains(currentNode))
                return;

            visited.Add(currentNode);

            foreach (var port in currentNode.Ins)
            {
                var parentNode = port.Connection?.Target?.Parent;
                if (parentNode != null)
                    traverse(parentNode, nodeList, ref visited);
            }

            if (!nodeList.Contains(currentNode))
                nodeList.Add(currentNode);
        }
    }

    /// <summary>
    /// The id-based form of CollectInputNodes. Duplicates and cycles are detected by Id rather than
    /// by reference.
    /// </summary>
    internal static List<int> CollectInputIds(Node currentNode)
    {
        if (currentNode == null)
            return null!;

        var nodeList = new List<int>(30);
        var visited = new HashSet<int>(30);
        traverse(ref currentNode, ref nodeList, ref visited);
        return nodeList;

        static void traverse(ref Node currentNode, ref List<int> nodeList, ref HashSet<int> visited)
        {
            if (currentNode == null || visited.Contains(currentNode.Id))
                return;

            visited.Add(currentNode.Id);

            foreach (var port in currentNode.Ins)
            {
                var parentNode = port.Connection?.Target?.Parent;
                if (parentNode != null)
                    traverse(ref parentNode, ref nodeList, ref visited);
            }

            if (!nodeList.Contains(currentNode.Id))
                nodeList.Add(currentNode.Id);
        }
    }

    /// <summary>
    /// With all set, concatenates the parity strings of the node and every input node; otherwise
    /// only the node itself, since the filter keeps its own Id. Sorting by Id makes the key
    /// independent of traversal order: nodes found as 3, 1, 2 are appended as 1, 2, 3.
    /// </summary>
    internal static string GetParityKey(Node node, bool all = false)
    {
        var stringBuilder = new StringBuilder();

        foreach (var inputNode in (all
                     ? CollectInputNodes(node).ToArray()
                     : CollectInputNodes(node).Where(x => x.Id == node.Id).ToArray())
                 .OrderBy(x => x.Id))
            stringBuilder.Append(inputNode.GetParityString());

        return stringBuilder.ToString();
    }

    /// <summary>
    /// Same selection and Id ordering as GetParityKey, but concatenates each node's Thumbprint
    /// bytes.
    /// </summary>
    internal static byte[] GetThumbprintBytes(Node node, bool all = false)
    {
        var bytes = new List<byte>();

        foreach (var inputNode in (all
                     ? CollectInputNodes(node).ToArray()
                     : CollectInputNodes(node).Where(x => x.Id == node.Id).ToArray())
                 .OrderBy(x => x.Id))
            bytes.AddRange(inputNode.Thumbprint.ToByteArray());

        return bytes.ToArray();
    }

    /// <summary>
    /// A depth-first walk downstream. For each popped node, it scans the whole graph for nodes with
    /// an input connected to that node's id. Nodes are marked visited when pushed, so each appears
    /// once even in diamonds and cycles. The start node is removed from the result, and on an
    /// exception the stack trace is logged and null is returned.
    /// </summary>
    internal static Node[] GetDependencyNodes(Node node)
    {
        try
        {
            var dependents = new List<Node>();
            var stack = new Stack<Node>();
            var visited = new HashSet<Node>();
            stack.Push(node);
            visited.Add(node);
            var graphNodes = GraphNodes.hbz;
            while (stack.Count > 0)
            {
                var currentNode = stack.Pop();
                dependents.Add(currentNode);
                foreach (var dependent in graphNodes.Where(x => x.Ins.Any(y => y.Connection?.TargetNodeId() == currentNode.Id)))
                {
                    if (!visited.Contains(dependent))
                    {
                        stack.Push(dependent);
                        visited.Add(dependent);
                    }
                }
            }

            if (dependents.Contains(node))
                dependents.Remove(node);
            return dependents.ToArray();
        }
        catch (Exception ex)
        {
            Log.Error(TextNormalizer.Normalize(ex.StackTrace));
            return null!;
        }
    }

    /// <summary>
    /// Writes a node's exported map to path in the file format its extension names (through the
    /// export format registry).
    /// </summary>
    internal static void SaveExport(SaveDefinition definition, string path, Map map) =>
        ExportFormatRegistry.Get(path).WriteMap(path, map);

    internal static bool IsPortConnected(Port port)
    {
        // The cast to object forces a reference comparison, so the result is not affected by any
        // == overload on the connection target's type.
        return GraphNodes.hbz.Any(n => n.Ins.Any(p => (object?)p.Connection?.Target == port));
    }

    internal static event NodeStartedHandler? NodeStarted;

    private static void RaiseNodeStarted(Node node)
    {
        NodeStarted?.Invoke(node);
    }

    internal static event NodeFinishedHandler? NodeFinished;

    public static event EngineIdleHandler? EngineIdle;

    internal static void RaiseEngineIdle()
    {
        EngineIdle?.Invoke();
    }

    public static event EngineStoppedHandler? EngineStopped;

    internal static void RaiseEngineStopped()
    {
        EngineStopped?.Invoke();
    }

    /// <summary>
    /// Progress text and IsBuildPending are cleared before handlers run, so NodeFinished handlers
    /// always see no build pending.
    /// </summary>
    private static void RaiseNodeFinished(Node node, BuildResult result, BuildContext buildContext)
    {
        ProgressReporter.SetPrefix("");
        ProgressReporter.SetStatus("");
        IsBuildPending = false;
        NodeFinished?.Invoke(node, result, buildContext);
    }

    internal static event NodeCompletedHandler? NodeCompleted;

    private static void RaiseNodeCompleted(Node node, BuildResult result, BuildContext buildContext)
    {
        NodeCompleted?.Invoke(node, result, buildContext);
    }

    public static event NodeMessageHandler? NodeMessage;

    internal static void RaiseNodeMessage(Node node, string message)
    {
        NodeMessage?.Invoke(node, message);
    }

    public static event NodeWarningHandler? NodeWarning;

    internal static void RaiseNodeWarning(Node node, string message)
    {
        NodeWarning?.Invoke(node, message);
    }

    /// <summary>
    /// A post-order depth-first walk over NodeOps.azn. HashSet.Add returning false skips nodes
    /// already seen, so each node is added once, after everything azn yields for it. Example:
    /// azn(C)={B} and azn(B)={A} give [A, B, C].
    /// </summary>
    internal static List<Node> GetBuildOrder(Node node)
    {
        var ancestorNodes = new List<Node>(8);
        var visited = new HashSet<Node>(8);
        Visit(node);
        return ancestorNodes;

        void Visit(Node n)
        {
            if (!visited.Add(n))
                return;

            foreach (var parent in NodeOps.GetInputNodes(n))
                Visit(parent);

            ancestorNodes.Add(n);
        }
    }

    /// <summary>
    /// Returns Quit at once, without any events, when the engine is paused. Otherwise it marks the
    /// engine Running and walks the build order. Built nodes are skipped, and each other node is
    /// validated, bound to variables and built under the timer. Nodes before the requested one
    /// raise NodeCompleted, and the requested node raises NodeFinished with the result of the last
    /// node processed.
    /// </summary>
    internal static BuildResult BuildGraph(Node node)
    {
        var ancestorNodes = GetBuildOrder(node).Distinct().ToList();
        if (State.Engine == EngineState.Paused)
        {
            IsBuildPending = false;
            return BuildResult.Quit;
        }

        State.Engine = EngineState.Running;
        var result = BuildResult.Failed;

        foreach (var n in ancestorNodes)
        {
            IsBuildPending = true;

            switch (n.StateOverride)
            {
                case StateOverride.Bypassed:
                    result = BuildResult.CantBuild;
                    n.State = NodeState.Stubbed;
                    continue;
                // Matches only when SkipFailedBuilds is false. Only Preview builds raise
                // NodeFinished here; other modes move on silently.
                case StateOverride.Baked when !SkipFailedBuilds:
                    result = BuildResult.Bypassed;
                    n.State = NodeState.Bypassed;
                    if (EngineSession.CurrentBuildMode != BuildMode.Preview)
                        continue;
                    RaiseNodeFinished(n, result, CurrentContext);
                    continue;
            }

            // Already built ancestors are reused as they are, and result keeps its value from the
            // previous node.
            if (n.State == NodeState.Built)
                continue;

            try
            {
                try
                {
                    n.LastError = string.Empty;
                    // Cancellation is checked both before and after validation, so a cancel that
                    // arrives during validation stops the node before NodeStarted is raised.
                    if (State.Engine == EngineState.Paused || Cancellation.IsCancelled)
                        throw new OperationCanceledException(StringTable.Lookup(8237));
                    var validationIssues = ValidateNode(n);
                    if (validationIssues.Any())
                        throw new NodeValidationException(GeneralExtensions.JoinLines(validationIssues) ?? "");
                    if (State.Engine == EngineState.Paused || Cancellation.IsCancelled)
                        throw new OperationCanceledException(StringTable.Lookup(8237));
                    RaiseNodeStarted(n);
                    // Trial licences build with the node's stored property values, skipping
                    // variable bindings and expressions.
                    if (!EngineSession.IsTrialLicense())
                        ApplyVariableBindings(n);
                    n.State = NodeState.IsBuilding;
                    // Drops the pooled array for the node's thumbprint and the fixed-key entry in
                    // its cluster cache, so a rebuild cannot reuse stale output.
                    EngineSession.RemoveThumbprintBuffer(n.Thumbprint);
                    if (EngineSession.GetClusterDictionary(CurrentContext.Cluster).TryGetValue(n.Id, out var cacheCollection)
                        && cacheCollection != null
                        && cacheCollection.ContainsKey(StringTable.Lookup(8275)))
                    {
                        cacheCollection.Remove(StringTable.Lookup(8275));
                    }

                    n.Touch();
                    n.BuildTime = 0f;
                    // Restarting the stopwatch and stop/starting the timer realigns the 100 ms
                    // ticks with this node's start.
                    buildStopwatch.Restart();
                    buildTimer.Stop();
                    buildTimer.Start();
                    nodeUnderConstruction = n;
                    // The four job calls run in this order, and any exception from them lands in
                    // the catch blocks below before the state is set to Built.
                    n.StartJob();
                    n.PreBuild();
                    n.Build();
                    n.PostBuild();

                    buildStopwatch.Stop();
                    buildTimer.Stop();
                    UpdateBuildTime();

                    n.State = NodeState.Built;
                    result = BuildResult.Success;
                    ProgressReporter.SetProgress(1f);
                    // A node removed from GraphNodes.hby during its own build ends the walk with
                    // Failed; the finally block runs and the events after the loop still follow.
                    if (!GraphNodes.hby.ContainsKey(n.Id))
                    {
                        result = BuildResult.Failed;
                        break;
                    }
                }
                catch (OperationCanceledException)
                {
                    Log.Debug(StringTable.Lookup(9066));
                    n.InvalidateNode();
                    result = BuildResult.Quit;
                }
                catch (NodeValidationException ex)
                {
                    if (EngineSession.CurrentBuildMode == BuildMode.Preview)
                        Log.Debug(ex.Message);
                    else
                        Log.Warning(ex.Message);
                    n.InvalidateNode();
                    n.LastError = ex.Message;
                    n.State = NodeState.Error;
                    result = BuildResult.Failed;
                }
                catch (NodeFailedException ex)
                {
                    n.InvalidateNode();
                    n.LastError = ex.Message;
                    Log.Warning($"{n.Id}{StringTable.Lookup(9354)}{n.Name}{StringTable.Lookup(10170)}{ex.Message}");
                    n.State = NodeState.Error;
                    result = BuildResult.Failed;
                }
                catch (Exception ex)
                {
                    n.InvalidateNode();
                    // The Error state and error log are applied only when no cancellation is
                    // flagged.
                    if (!Cancellation.IsCancelled)
                    {
                        Log.Error($"{n.Id}{StringTable.Lookup(9354)}{n.Name}{StringTable.Lookup(10170)}{ex.Message}");
                        n.State = NodeState.Error;
                        result = BuildResult.Failed;
                    }
                    else
                        result = BuildResult.Failed;
                }
            }
            finally
            {
                buildTimer.Stop();
                nodeUnderConstruction = null;

                // Progress is the share of all graph nodes whose State ranks above Unbuilt in the
                // enum; for example, 3 of 12 gives 0.25.
                ProgressReporter.SetProgress((float)GraphNodes.hbz.Count(x => x.State > NodeState.Unbuilt) / GraphNodes.hbz.Length);
                IsBuildPending = false;
                n.LastUpdate = DateTime.Now;
            }

            // Intermediate nodes raise NodeCompleted. The requested node is reported once, through
            // NodeFinished after the loop.
            if (n != node)
            {
                IsBuildPending = false;
                RaiseNodeCompleted(n, result, CurrentContext);
            }
        }

        State.SetEngineIdle(true);
        IsBuildPending = false;
        RaiseNodeFinished(node, result, CurrentContext);
        return result;
    }

    private static void OnBuildTimerElapsed(object? sender, ElapsedEventArgs e)
    {
        UpdateBuildTime();
    }

    /// <summary>
    /// BuildTime is in milliseconds. The final call after the stopwatch stops records the node's
    /// full build time.
    /// </summary>
    private static void UpdateBuildTime()
    {
        var current = nodeUnderConstruction;
        if (current != null)
            current.BuildTime = buildStopwatch.ElapsedMilliseconds;
    }

    /// <summary>
    /// An empty result passes straight back. Any issues are logged, the node is marked Error and
    /// not pending, and BuildGraph turns the returned lines into a NodeValidationException.
    /// </summary>
    private static string[] ValidateNode(Node node)
    {
        var issues = node.CheckValidity();

        if (issues.Length == 0)
            return issues;

        Log.Information(StringTable.Lookup(11967), node.Name);

        foreach (var issue in issues)
        {
            Log.Information($"{node}{StringTable.Lookup(12351)}{issue}", node.Name, issue);
        }

        node.State = NodeState.Error;
        node.LastUpdate = DateTime.Now;
        IsBuildPending = false;
        return issues;
    }

    /// <summary>
    /// Holds the thread count for parallel work. Setting -1 re-clamps the current value, and any
    /// other value is clamped to at least 1 and at most the core count in Headless mode or one less
    /// otherwise. With 8 cores and a UI, 16 becomes 7 and 0 becomes 1.
    /// </summary>
    public static class ParallelSettings
    {
        public static int ThreadCount
        {
            get => threadCount;
            set
            {
                var i = value == -1 ? ThreadCount : value;

                threadCount = Math.Max(1, Math.Min(i, EngineSession.AppMode == ApplicationMode.Headless
                    ? Environment.ProcessorCount
                    : Environment.ProcessorCount - 1));
            }
        }

        /// <summary>
        /// An argument of -1 takes ThreadCount. Until ThreadCount is first set it is still -1,
        /// which ParallelOptions treats as no limit.
        /// </summary>
        public static ParallelOptions CreateParallelOptions(int i = -1) =>
            new() { MaxDegreeOfParallelism = i == -1 ? ThreadCount : i };

        private static int threadCount = -1;
    }

    /// <summary>
    /// Created once per node per bucket by CollectTileExports. Maps each exportable port name to
    /// the temp tile files cut for that bucket.
    /// </summary>
    public class NodeExportSet
    {
        public int NodeId;
        public Dictionary<string, TileFile[]> TileMapsByPort;

        public NodeExportSet(int id)
        {
            NodeId = id;
            TileMapsByPort = new Dictionary<string, TileFile[]>();
        }
    }

    /// <summary>
    /// FileName is the random id of the tile's temp file, Suffix comes from the tile naming
    /// pattern, and Position is the world tile position that ExpandOverlappingTiles hands to
    /// TileVertexBorder.
    /// </summary>
    public readonly struct TileFile(string fileName, string suffix, Int2 position)
    {
        public Int2 Position => position;
        public string FileName => fileName;
        public string Suffix => suffix;
    }

    public delegate void BucketsReadyHandler();

    public delegate void ExportCompletedHandler();

    public delegate void ProgressHandler(int progress, int total);

    internal delegate void NodeStartedHandler(Node node);

    internal delegate void NodeFinishedHandler(Node node, BuildResult result, BuildContext buildContext);

    public delegate void EngineIdleHandler();

    public delegate void EngineStoppedHandler();

    internal delegate void NodeCompletedHandler(Node node, BuildResult result, BuildContext buildContext);

    public delegate void NodeMessageHandler(Node node, string message);

    public delegate void NodeWarningHandler(Node node, string message);
}
