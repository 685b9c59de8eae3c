/*
 * Drives the building of a node graph and the tiled output that large renders produce, keeping the
 * build state in static fields that these methods share. BuildNode and BuildNodeWithContext pick a
 * path from a node's StateOverride and State. BuildTree walks the order from GetBuildOrder,
 * validating, building and timing each node, and raises BuildStarted, AncestorBuildFinished and,
 * through FinishBuild, BuildFinished. For bucketed renders, per-bucket files in TileFolder are
 * either blended (BlendHorizontal, then BlendVertical) or assembled into one map, and CropBuckets
 * turns them into tile files whose CTileData StitchOverlaps and ExportTiles consume. The rest
 * validates the session, applies variable bindings, walks ancestors and descendants, builds parity
 * strings and routes image saves by format.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.IO;
using DalsaTec.Gaea.Engine.Utilities;
using Serilog;

namespace DalsaTec.Gaea.Engine;

internal static partial class Build
{
  /// <summary>
  /// When set, BuildTree does not take its shortcut for nodes whose StateOverride equals lg.dvv(1)
  /// and builds them like any other node. BuildNodeWithContext does not read this flag, so a node
  /// built directly still takes that shortcut.
  /// </summary>
  internal static bool          PreventCaching;
  private static   bool          isBuilding;
  /// <summary>
  /// Replaced by BuildNodeWithContext on every build. BuildTree passes it to FinishBuild and
  /// RaiseAncestorBuildFinished and reads its Cluster to find the node's cache collection.
  /// GetTileLabel falls back to its Tile.
  /// </summary>
  private static   BuildContext buildContext = new BuildContext();
  /// <summary>
  /// Current portion (bucket or tile) being built
  /// </summary>
  internal static WorldPortion CurrentPortion = null;
  /// <summary>
  /// The current bucket being built
  /// </summary>
  internal static WorldPortion CurrentBucket;
  /// <summary>
  /// Written together with CurrentPortion by BlendHorizontal, BlendVertical, CropBuckets and
  /// CropBucket before each bucket's map is read or cropped.
  /// </summary>
  internal static Int2 CurrentBucketPosition;
  /// <summary>
  /// The current render tile being built
  /// </summary>
  internal static Tile CurrentTile;
  /// <summary>
  /// The current position in World coords
  /// </summary>
  private   static Float2 worldPosition = new Float2(lg.dvx(8), lg.dvx(1));
  /// <summary>
  /// Set by ResolveExportFolder, then rewritten for every port inside ExportTiles, so it holds
  /// different folders before and after a tile export.
  /// </summary>
  private   static string exportFolder;
  internal static  bool   IsPathincrementor;
  /// <summary>
  /// Tile folder on disk.
  /// </summary>
  private static string tileFolder;

  /// <summary>
  /// The number of render tiles/buckets (in the case the resolution is too big and we must split the render in chunks)
  /// </summary>
  public static int       bucketCount;
  /// <summary>
  /// Iterated in array order by the blending, cropping, assembling and bin-blending passes. Each
  /// Bucket supplies the Position used in file names, the Type that selects neighbors and the
  /// TopLeft used for placement.
  /// </summary>
  internal static Bucket[] buckets;
  /// <summary>
  /// Ticks while a node builds so that OnTimerElapsed can refresh that node's BuildTime from
  /// stopwatch. BuildTree restarts it just before node.Build and stops it both after the build and
  /// again in finally.
  /// </summary>
  private static System.Timers.Timer     TIMER       = new((double)lg.dvy(6));
  private static Stopwatch               stopwatch   = new Stopwatch();
  /// <summary>
  /// Non-null only from just before node.StartJob in BuildTree until its finally block;
  /// UpdateBuildTime does nothing while it is null.
  /// </summary>
  internal static Node nodeBeingBuilt = null;

  internal static bool IsBuilding {
    get => isBuilding;
    set => isBuilding = value;
  }
  internal static BuildContext CurrentContext {
    get => buildContext;
    set => buildContext = value;
  }
  internal static Float2 WorldPosition {
    get => worldPosition;
    set => worldPosition = value;
  }

  /// <summary>
  /// Both flags start from lg.dvv(6) != 0. The Elapsed handler is removed before it is added, so
  /// TIMER carries at most one subscription of OnTimerElapsed.
  /// </summary>
  static Build()
  {
    PreventCaching = lg.dvv(6) != 0;
    IsPathincrementor = lg.dvv(6) != 0;
    TIMER.Elapsed -= new ElapsedEventHandler(OnTimerElapsed);
    TIMER.Elapsed += new ElapsedEventHandler(OnTimerElapsed);
  }
  /// <summary>
  /// Build a node, using a default build context
  /// </summary>
  internal static BuildResult BuildNode(Node node, bool invalidate = false)
  {
    IsBuilding = lg.dvv(7) != 0;
    // With invalidate, G.afz is applied to the node and then, through InvalidateDescendants, to
    // every node GetDescendants finds. GetDescendants leaves out the start node, which is why it
    // is handled on its own line. A fresh BuildContext then replaces CurrentContext.
    if (invalidate) {
        G.afz(node);
        InvalidateDescendants(node);
    }

    return BuildNodeWithContext(node, new BuildContext());
  }
  /// <summary>
  /// Build a node using a defined build context
  /// </summary>
  internal static BuildResult BuildNodeWithContext(Node node, BuildContext context)
  {
    IsBuilding = lg.dvv(7) != 0;
    // CurrentContext is replaced before any branch runs, so BuildTree, FinishBuild, the ancestor
    // events and GetTileLabel all see this context.
    CurrentContext = context;
    BuildResult result;
    StateOverride stateOverride = node.StateOverride;
    // An override equal to lg.dvv(7) finishes at once with result lg.dvv(12). An override equal to
    // lg.dvv(1) finishes with result lg.dvv(1), whatever PreventCaching says. Any other override
    // lets node.State decide. These direct paths call FinishBuild here; BuildTree calls it itself,
    // except when it returns early for a suspended engine.
    if ((int)stateOverride == lg.dvv(7))
    {
      RaiseBuildStarted(node);
      result = (BuildResult)lg.dvv(12);
      node.State = (NodeState)lg.dvv(7);
      FinishBuild(node, result, context);
    }
    else if ((int)stateOverride == lg.dvv(1))
    {
      // BuildStarted and the post-build step run only when Session.egc is nonzero. FinishBuild
      // comes first, so BuildFinished listeners see the result before PostBuild or ExportBucketBin
      // runs.
      if ((int)Session.egc != 0)
        RaiseBuildStarted(node);
      result = (BuildResult)lg.dvv(1);
      node.State = (NodeState)lg.dvv(12);
      FinishBuild(node, result, context);
      if ((int)Session.egc != 0)
      {
        if (Session.asf())
          node.PostBuild(lg.dvv(7) != 0);
        else
          node.ExportBucketBin();
      }
    }
    else
    {
      // Built nodes return lg.dvv(1) without rebuilding. Unbuilt and Error nodes go through
      // BuildTree, which returns its own result. IsBuilding and any other state finish at once
      // with lg.dvv(12).
      switch (node.State)
      {
        case NodeState.IsBuilding:
          result = (BuildResult)lg.dvv(12);
          FinishBuild(node, result, context);
          break;
        case NodeState.Built:
          result = (BuildResult)lg.dvv(1);
          FinishBuild(node, result, context);
          break;
        case NodeState.Unbuilt:
        case NodeState.Error:
          result = BuildTree(node);
          break;
        default:
          result = (BuildResult)lg.dvv(12);
          FinishBuild(node, result, context);
          break;
      }
    }
    return result;
  }
  internal static void InvalidateDescendants(Node node)
  {
    // GetDescendants excludes node itself, so only the downstream nodes are touched here.
    Node[] descendants = GetDescendants(node).ToArray<Node>();
    for (int index = lg.dvv(6); index < descendants.Length; index += lg.dvv(7))
    {
      G.afz(descendants[index]);
    }
  }
  internal static void InvalidateAll()
  {
    Node[] nodes = T.egp;
    for (int index = lg.dvv(6); index < nodes.Length; index += lg.dvv(7))
    {
      G.afz(nodes[index]);
    }
  }
  public static void ApplyVariableBindings(Node node)
  {
    // The method works in one of two modes. When A.edi holds bindings for this node's Id, each
    // bound property is set from its variable. When it holds none, every float property whose key
    // "{Id}{separator}{PropertyName}" exists in A.edj has its current value passed through A.tq
    // and written back.
    VarBinding[] bindings = A.edi.Where<VarBinding>(n => n.Node == node.Id).ToArray<VarBinding>();
    PropertyInfo[] publicProperties = G.ajt(node);
    if (bindings.Any<VarBinding>())
    {
      foreach (VarBinding binding in bindings)
      {
        // The property is matched by exact, case-sensitive name among those G.ajt returned. A
        // binding with no match is logged and skipped, and the rest continue.
        PropertyInfo property = publicProperties.FirstOrDefault<PropertyInfo>(p => p.Name == binding.Property);
        if (property == null)
        {
          Log.Error($"{ld.dvp(38018)}{binding.Variable}{ld.dvp(37185)}{node.Id}{ld.dvp(39949)}{binding.Property}{ld.dvp(40955)}");
        }
        else
        {
          // Any failure in looking up the variable, converting its value or setting the property
          // is caught and logged for this binding alone, so one bad binding does not stop the
          // others.
          try
          {
            Variable variable = A.edh[binding.Variable];
            // The float test comes first, so a float property takes this path even when
            // variable.Type equals lg.dvv(3). The value goes through Convert.ToSingle and then
            // through A.tq under the same key format the unbound branch uses. A variable whose
            // Type is lg.dvv(3) bound to a non-int property is converted with Enum.ToObject;
            // anything else goes through Convert.ChangeType.
            if (property.PropertyType == typeof (float))
            {
              float value = Convert.ToSingle(variable.Value);
              value = A.tq($"{node.Id}{ld.dvp(39390)}{property.Name}", value);
              property.SetValue(node, value);
            }
            else if ((int) variable.Type == lg.dvv(3) && property.PropertyType != typeof (int))
              property.SetValue(node, Enum.ToObject(property.PropertyType, variable.Value));
            else
              property.SetValue(node, Convert.ChangeType(variable.Value, property.PropertyType));
          }
          catch (Exception)
          {
            Log.Error($"{ld.dvp(39388)}{binding.Variable}{ld.dvp(39369)}{node.Id}{ld.dvp(39334)}{binding.Property}{ld.dvp(39337)}");
          }
        }
      }
    }
    else
    {
      foreach (PropertyInfo propertyInfo in publicProperties)
      {
        Dictionary<string, string> varBindings = A.edj;
        if (varBindings.ContainsKey($"{node.Id}{ld.dvp(39390)}{propertyInfo.Name}") && propertyInfo.PropertyType == typeof (float))
        {
          float value = (float) propertyInfo.GetValue(node);
          value = A.tq($"{node.Id}{ld.dvp(39390)}{propertyInfo.Name}", value);
          propertyInfo.SetValue(node, value);
        }
      }
    }
  }
  public static void ToggleSuspend()
  {
    // From any engine state other than the one Suspend writes, the engine is suspended. If the
    // state equals lg.dvv(7), the value BuildTree writes while it runs, CancellationProvider.aam
    // is called first. From the suspended state the engine resumes.
    if ((int)State.Engine != lg.dvv(1))
    {
      if ((int)State.Engine == lg.dvv(7))
        CancellationProvider.aam();
      Suspend();
    }
    else
    {
      if ((int)State.Engine != lg.dvv(1))
        return;
      Resume();
    }
  }
  public static void Resume()
  {
    // Resume writes lg.dvv(6) and Suspend writes lg.dvv(1). While the engine holds the value
    // Suspend writes, BuildTree refuses to start and raises a cancellation before each node.
    State.Engine = (EngineState)lg.dvv(6);
    RaiseEngineResumed();
  }
  internal static void Suspend()
  {
    State.Engine = (EngineState)lg.dvv(1);
    RaiseEngineSuspended();
  }

  /// <summary>
  /// Each failed check goes through ReportValidationError. With notifyOnly false, the first failure
  /// throws and ends validation, so the ExportState assignments at the end are skipped. With
  /// notifyOnly true, every check runs. The first check uses All, which is true for an empty
  /// sequence, so an empty T.egp reports that error.
  /// </summary>
  public static void Validate(bool notifyOnly = false)
  {
    // Validation of generic requirements
    if (T.egp.All<Node>(n => NodeHelper.biv(n)))
      ReportValidationError(ld.dvp(33880), notifyOnly);
    // The baking check runs only when the build type differs from lg.dvv(7). It looks for a node
    // with Metadata.RequiresBaking whose StateOverride test against lg.dvv(1) satisfies the
    // predicate. The message then depends on whether the type is lg.dvv(1) or lg.dvv(3); other
    // types report nothing here.
    if ((int)Session.efm.Type != lg.dvv(7))
    {
      if (T.egp.Any<Node>(n =>
          {
            if (n.Metadata.RequiresBaking)
              return ((int)n.StateOverride == lg.dvv(1) ? 1 : 0) == lg.dvv(6);
            return lg.dvv(6) != 0;
          }))
      {
        BuildType type = Session.efm.Type;
        if ((int)type == lg.dvv(1))
          ReportValidationError(ld.dvp(36838), notifyOnly);
        else if ((int)type == lg.dvv(3))
          ReportValidationError(ld.dvp(33822), notifyOnly);
      }
    }

    // These checks apply only when Session.aui() holds. For type lg.dvv(3), Session.auh() reports
    // one error. Session.auj() reports another unless the definition's Resolution is at most
    // Session.auk() and its Type equals lg.dvv(7). Type lg.dvv(42) reports a third.
    if (Session.aui())
    {
      BuildType type = Session.efm.Type;
      if ((int)type == lg.dvv(3))
      {
        if (Session.auh())
          ReportValidationError(ld.dvp(34918), notifyOnly);
        if (Session.auj() && !(Definition().Resolution <= Session.auk() && (int)Definition().Type == lg.dvv(7)))
          ReportValidationError(ld.dvp(46370), notifyOnly);
      }
      else if ((int)type == lg.dvv(42))
        ReportValidationError(ld.dvp(46332), notifyOnly);
    }

    // Collects the nodes for which G.akj holds and whose G.aki result satisfies the predicate. All
    // of them go into a single message, one line per node, each holding Id, a separator and Name.
    Node[] array = T.egp.Where<Node>(n =>
    {
      if (G.akj(n))
        return (G.aki(n) ? 1 : 0) == lg.dvv(6);
      return lg.dvv(6) != 0;
    }).ToArray<Node>();

    if (array.Any<Node>())
    {
      StringBuilder stringBuilder = new StringBuilder();
      foreach (Node o in array)
        stringBuilder.AppendLine($"{o.Id}{ld.dvp(45148)}{o.Name}");
      ReportValidationError($"{ld.dvp(45120)}{stringBuilder}", notifyOnly);
    }

    // Session.auk() caps both Resolution and WorldResolution, and exceeding either gives the same
    // error.
    if (Session.efm.Resolution > Session.auk() || Session.efm.WorldResolution > Session.auk())
      ReportValidationError(ld.dvp(45601), notifyOnly);

    // Nodes in T.egq get one ExportState and every other node of T.egp gets the other. Any earlier
    // ExportState is overwritten each time validation gets this far.
    Node[] exportNodes = T.egq;
    Node[] otherNodes = T.egp.Except<Node>(T.egq).ToArray<Node>();
    foreach (Node node in exportNodes)
      node.ExportState = (ExportState)lg.dvv(7);
    foreach (Node node in otherNodes)
      node.ExportState = (ExportState)lg.dvv(6);
  }
  /// <summary>
  /// In notify mode the message goes to Logging.RaiseNotifyUser and the method returns. Otherwise a
  /// plain Exception carrying the message is thrown.
  /// </summary>
  private static void ReportValidationError(string message, bool notify)
  {
    if (notify)
      Logging.RaiseNotifyUser(message, lg.dvv(7) != 0);
    else
      throw new Exception(message);
  }
  internal static string ExportFolder {
    get => exportFolder;
    set => exportFolder = value;
  }
  internal static void ResolveExportFolder() => ExportFolder = vp();
  /// <summary>
  /// Resolves the folder through vp() and creates it. Directory.CreateDirectory does nothing for an
  /// existing folder and also creates missing parent folders.
  /// </summary>
  internal static void PrepareExportFolder()
  {
    ResolveExportFolder();
    Directory.CreateDirectory(ExportFolder);
  }
  /// <summary>
  /// Without a SaveDefinition, node.Name is joined with prefix, suffix and extension; a null
  /// extension adds nothing, since string concatenation treats null as empty. With one, the
  /// definition's Filename is used and a null extension falls back to FileService.Extensions for
  /// its Format. For example, Filename "terrain", prefix "", suffix "_1" and extension null give
  /// "terrain_1" plus the PNG16 entry when Format is PNG16. Both results pass through
  /// FileService.cqz.
  /// </summary>
  internal static string GetSaveFilename(Node node, string prefix, string suffix, string extension = null)
  {
    if (node.SaveDefinition == null)
      return FileService.cqz(node.Name + prefix + suffix + extension, null);
    return FileService.cqz(node.SaveDefinition.Filename + prefix + suffix + (extension ?? FileService.Extensions[node.SaveDefinition.Format]), null);
  }

  /// <summary>
  /// Save the image to disk
  /// </summary>
  /// <param name="format">The file format</param>
  /// <param name="filename">The filename</param>
  /// <param name="image">The image bitmap</param>
  /// <exception cref="ArgumentOutOfRangeException"></exception>
  internal static void SaveImage(FileFormats format, string filename, Map image)
  {
    // The raw formats come in pairs that share one writer, and the three PNG variants share
    // ExportService.cqc with different third arguments. A format with no case throws
    // ArgumentOutOfRangeException before anything is written.
    switch (format)
    {
      case FileFormats.GaeaRaw:
        SaveGaeaRaw(filename, image);
        break;
      case FileFormats.HalfRaw:
      case FileFormats.HalfRaw16:
        SaveHalfRaw(filename, image);
        break;
      case FileFormats.UshortRaw:
      case FileFormats.UshortRaw16:
        SaveUshortRaw(filename, image);
        break;
      case FileFormats.FloatRaw:
      case FileFormats.FloatRaw32:
        SaveFloatRaw(filename, image);
        break;
      case FileFormats.JPEG:
        SaveJpeg(filename, image);
        break;
      case FileFormats.PNG8:
        SavePng8(filename, image);
        break;
      case FileFormats.PNG16:
        SavePng16(filename, image);
        break;
      case FileFormats.PNG64:
        SavePng64(filename, image);
        break;
      case FileFormats.TIFF8:
        SaveTiff8(filename, image);
        break;
      case FileFormats.TIFF16:
        SaveTiff16(filename, image);
        break;
      case FileFormats.TIFF32:
        SaveTiff32(filename, image);
        break;
      case FileFormats.EXR:
        SaveExr(filename, image);
        break;
      default:
        throw new ArgumentOutOfRangeException();
    }
  }
  internal static Map PrepareMap(Map map)
  {
    object[] args = new object[]{map};
    // The map is the only element of the argument array passed to me.dzb. The returned object is
    // cast to Map, and the cast throws InvalidCastException if another type comes back.
    return (Map) me.dzb(2824284, null, null, args);
  }
  internal static string GetTileInfoIni(
    string header, int resolution,
    float boundsMin, float boundsTop, float boundsRight)
  {
    // The text is built from ld.dvp fragments around the header, the resolution and the bounds.
    // Each float uses ToString with an ld.dvp format and no provider, so the current culture
    // decides the decimal separator.
    return $"{ld.dvp(41422)}{header}{ld.dvp(41301)}{ld.dvp(41305)}{resolution}{ld.dvp(41188)}" +
           $"{ld.dvp(41193)}{boundsMin.ToString(ld.dvp(41864))}{ld.dvp(41188)}" +
           $"{ld.dvp(41634)}{boundsMin.ToString(ld.dvp(41864))}{ld.dvp(41188)}" +
           $"{ld.dvp(41626)}{boundsRight.ToString(ld.dvp(41864))}{ld.dvp(41188)}" +
           $"{ld.dvp(41610)}{boundsTop.ToString(ld.dvp(41479))}{ld.dvp(41188)}" +
           $"{ld.dvp(41483)}{ld.dvp(44395)}";
  }
  internal static string GetTileInfoBlock(
    string header, int resolution, float boundsMin,
    float boundsTop, float boundsRight)
  {
    // The layout is like GetTileInfoIni, plus two derived values. With boundsMin 1024 and
    // resolution 512, the first is 1024 / 512 = 2. The second is boundsRight / boundsMin, and a
    // boundsMin of 0 gives infinity or NaN rather than an exception, because float division does
    // not throw.
    return $"{ld.dvp(44396)}{header}{ld.dvp(44381)}{ld.dvp(44260)}{resolution}{ld.dvp(44248)}" +
           $"{ld.dvp(44253)}{boundsMin.ToString(ld.dvp(44237))}{ld.dvp(44248)}" +
           $"{ld.dvp(44193)}{boundsMin.ToString(ld.dvp(44237))}{ld.dvp(44248)}" +
           $"{ld.dvp(44177)}{boundsRight.ToString(ld.dvp(44237))}{ld.dvp(44248)}" +
           $"{ld.dvp(44165)}{boundsTop.ToString(ld.dvp(44153))}{ld.dvp(44248)}" +
           $"{ld.dvp(44157)}{ld.dvp(44118)}{(boundsMin / resolution).ToString(ld.dvp(44106))}{ld.dvp(44248)}" +
           $"{ld.dvp(44083)}{(boundsRight / boundsMin).ToString(ld.dvp(44106))}{ld.dvp(44248)}" +
           $"{ld.dvp(44076)}";
  }
  internal static void ExportMesh(
    string filename, Map map,
    Topology topology, MeshExportOptions options)
  {
    object[] args = new object[]{filename, map, topology, options};
    // The four arguments are passed to me.dzb in declaration order, and its result is discarded.
    me.dzb(2824392, null, null, args);
  }
  internal static void ExportPointCloud(string filename, System.Numerics.Vector3[] points, MeshExportOptions options) => ExportService.cql(filename, points);
  internal static void SaveGaeaRaw(string filename, Map map) => ExportService.cqf(filename, map);
  internal static void SaveFloatRaw(string filename, Map map) => ExportService.cqa(filename, map);
  internal static void SaveUshortRaw(string filename, Map map) => ExportService.cpy(filename, map);
  internal static void SaveHalfRaw(string filename, Map map) => ExportService.cpz(filename, map);
  internal static void SaveJpeg(string filename, Map map) => ExportService.cqb(filename, map);
  internal static void SavePng8(string filename, Map map) => ExportService.cqc(filename, map, lg.dvv(42));
  internal static void SavePng16(string filename, Map map) => ExportService.cqc(filename, map, lg.dvv(6));
  internal static void SavePng64(string filename, Map map) => ExportService.cqc(filename, map, lg.dvv(8));
  internal static void SaveTiff8(string filename, Map map) => ExportService.cpu(filename, map);
  internal static void SaveTiff16(string filename, Map map) => ExportService.cpt(filename, map);
  internal static void SaveTiff32(string filename, Map map) => ExportService.cps(filename, map);
  /// <summary>
  /// The map's own NumberOfChannels is passed, so the channel count written follows the map.
  /// </summary>
  internal static void SaveExr(string filename, Map map) => ExportService.cqd(filename, map, map.NumberOfChannels, (TinyEXR.PixelType)lg.dvv(1), (TinyEXR.CompressionType)lg.dvv(6));

  public static string GetTileLabel(Bucket bucket = null)
  {
    // Falls back to CurrentContext.Tile when no bucket is given, and returns an empty string when
    // neither exists. Otherwise the label holds Position.X and then Position.Y between ld.dvp
    // fragments.
    if (bucket == null)
      bucket = CurrentContext.Tile;
    if (bucket == null)
      return string.Empty;
    return $"{ld.dvp(44032)}{bucket.Position.X}{ld.dvp(45047)}{bucket.Position.Y}";
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private static BuildDefinition Definition() => Session.efm;

  private static string GetBucketCacheFilename(
    Node node,
    Port port, Int2 position, string suffix = "")
  {
    // Built like GetBucketFilename (TileFolder, port key, Y, X, suffix) but with its own ld.dvp
    // separators and ending. AssembleBuckets reads files through this name, while the blending and
    // cropping passes use GetBucketFilename.
    return $"{TileFolder}{ld.dvp(45025)}{GetPortKey(node, port)}{ld.dvp(45009)}{position.Y}{ld.dvp(45014)}{position.X}{suffix}{ld.dvp(44992)}";
  }

  private static string GetBucketFilename(
    string key, Int2 position,
    string suffix = "")
  {
    // Y comes before X. For node Id 12 named "Mountain", port "Out" and position X 3, Y 1, the key
    // holds 12, "Mountain" and "Out" joined by the key separator, followed by 1 and then 3.
    return $"{TileFolder}{ld.dvp(45003)}{key}{ld.dvp(45001)}{position.Y}{ld.dvp(45006)}{position.X}{suffix}{ld.dvp(44979)}";
  }

  private static string GetPortKey(Node node, Port port)
  {
    // The Id leads the key, so two nodes with the same Name and port name still get different
    // keys.
    return $"{node.Id}{ld.dvp(44982)}{node.Name}{ld.dvp(44982)}{port.Name}";
  }

  private static float SmootherStep(float value)
  {
    float squared = value * value;
    // This is value cubed times a quadratic in value, with lg.dvx constants. BlendEdge feeds it
    // step / edgeLength to get the weight given to the main map.
    return value * squared * (lg.dvx(9) * squared - lg.dvx(10) * value + lg.dvx(11));
  }

  internal static void ClearTileCache()
  {
    try
    {
      // When PreserveTiledCache is set the tile files stay. Otherwise the top-level files are
      // deleted first, because Directory.Delete without recursion only removes an empty folder.
      // Any exception, including one from a leftover subfolder, is written to the console and not
      // rethrown.
      if (Definition().PreserveTiledCache)
        return;
      Directory.GetFiles(TileFolder).ToList<string>()
      .ForEach(new Action<string>(File.Delete));
      Directory.Delete(TileFolder);
      Log.Information(ld.dvp(44980));
    }
    catch (Exception ex)
    {
      Console.WriteLine((object) ex);
    }
  }

  private static Map BlendWithNeighbor(Map map, string neighborFilename, Side side)
  {
    Map neighbor = MapHelper.bhn(neighborFilename, lg.dvv(6));
    neighbor.Dispose();
    return map;
  }

  internal static void CopyOverlapColumns(Map source, Map destination, int overlap)
  {
    // With a source 512 wide and overlap 8, start is 504, so destination column x receives source
    // column 504 + x for each x in the loop below overlap, across every row and channel.
    int start = source.Resolution.X - overlap;
    for (int i = lg.dvv(6); i < source.NumberOfChannels; i += lg.dvv(7))
    {
      // Each parallel iteration writes its own destination column, so no two iterations write the
      // same pixel. Channels are handled one after another.
      System.Threading.Tasks.Parallel.For(lg.dvv(6), overlap, x =>
      {
        for (int y = lg.dvv(6); y < source.Resolution.Y; y += lg.dvv(7))
          destination[i][x, y] = source[i][start + x, y];
      });
    }
  }

  internal static void CopyOverlapRows(Map source, Map destination, int overlap)
  {
    // This is the row version of CopyOverlapColumns: with a 256-row source and overlap 4, start is
    // 252 and destination row y takes source row 252 + y. StitchOverlaps uses it with each tile's
    // top neighbor.
    int start = source.Resolution.Y - overlap;
    for (int i = lg.dvv(6); i < source.NumberOfChannels; i += lg.dvv(7))
    {
      System.Threading.Tasks.Parallel.For(lg.dvv(6), overlap, y =>
      {
        for (int x = lg.dvv(6); x < source.Resolution.X; x += lg.dvv(7))
          destination[i][x, y] = source[i][x, start + y];
      });
    }
  }

  private static void CopyRegion(
    ref float[] source, ref float[] destination, int startX, int endX, int startY, int endY, bool offsetSource = true)
  {
    if (offsetSource)
    {
      for (int index1 = startY; index1 < endY; index1 += lg.dvv(7))
      {
        int index2 = lg.dvv(6);
        for (int index3 = startX; index3 < endX; index3 += lg.dvv(7))
        {
          destination[index1 * endX + index3] = source[index1 * endY + index2];
          index2 += lg.dvv(7);
        }
      }
    }
    else
    {
      int num = lg.dvv(6);
      for (int index4 = startY; index4 < endY; index4 += lg.dvv(7))
      {
        for (int index5 = lg.dvv(6); index5 < endX; index5 += lg.dvv(7))
          destination[index4 * endX + index5] = source[num * endY + index5];
        num += lg.dvv(7);
      }
    }
  }
  internal static Map CreateDirectionalGradient(int resolution, float centerX, float centerY, float length, float azimuth)
  {
    // For each pixel, the offset from (centerX, centerY) is projected onto the direction (-sin,
    // cos) of the scaled azimuth. The projection is negated, divided by length and shifted by
    // lg.dvx(2), then clamped with Max and Min against lg.dvx(8) and lg.dvx(1). Pixels along one
    // line perpendicular to that direction share a value.
    Map gradient = new Map(BasicFunctions.nj(resolution), lg.dvv(7));
    float lengthInv = lg.dvx(1) / length;
    float azimuthX = -MathF.Sin(azimuth * lg.dvx(12));
    float azimuthY = MathF.Cos(azimuth * lg.dvx(12));
    // Inside Build, the nested Build.Parallel class hides System.Threading.Tasks.Parallel. That is
    // why the full name is written here and in the other parallel loops.
    System.Threading.Tasks.Parallel.For(lg.dvv(6), resolution, y =>
    {
      for (int x = lg.dvv(6); x < resolution; x += lg.dvv(7))
      {
        float dx = x - centerX;
        float dy = y - centerY;
        float value = -(dx * azimuthX + dy * azimuthY) * lengthInv + lg.dvx(2);
        value = MathF.Max(value, lg.dvx(8));
        value = MathF.Min(value, lg.dvx(1));
        gradient[x, y] = value;
      }
    });
    return gradient;
  }
  /// <summary>Used when rendering large maps</summary>
  public static string TileFolder {
    get => tileFolder;
    set => tileFolder = value;
  }

  internal static void BlendBuckets()
  {
    // Blending is skipped when BucketCount equals lg.dvv(7). Otherwise the horizontal pass
    // rewrites every bucket file before the vertical pass reads them back, so vertical blending
    // works on horizontally blended data.
    if (Definition().BucketCount == lg.dvv(7))
      return;
    BlendHorizontal();
    BlendVertical();
  }

  internal static void BlendHorizontal()
  {
    Bucket[] bucketArray = buckets;
    for (int i = lg.dvv(6); i < bucketArray.Length; i += lg.dvv(7))
    {
      Bucket bucket = bucketArray[i];
      Node[] nodeArray = T.egq.ToArray<Node>();
      BucketPosition type = bucket.Type;
      // Buckets whose Type is 0, lg.dvv(2) or lg.dvv(9) are rewritten unchanged. Every other
      // bucket is blended with the file at Position.Left(), which already holds that bucket's
      // blended result if the neighbor came earlier in the array.
      bool isFirstColumn = (int)type == 0 || (int)type == lg.dvv(2) || (int)type == lg.dvv(9);
      foreach (Node node in nodeArray)
      {
        Port[] exportables = node.Exportables;
        for (int index = lg.dvv(6); index < exportables.Length; index += lg.dvv(7))
        {
          Port port = exportables[index];
          // Set for each port, before the map is loaded, so that code reading CurrentPortion or
          // CurrentBucketPosition during loading and blending sees this bucket.
          CurrentBucketPosition = bucket.Position;
          CurrentPortion = bucket;
          string key = GetPortKey(node, port);
          string filename = GetBucketFilename(key, bucket.Position);
          Map map = MapHelper.bhn(filename, lg.dvv(6));
          if (!isFirstColumn)
          {
            Map edge = MapHelper.bhn(GetBucketFilename(key, bucket.Position.Left()), lg.dvv(6));
            map = BlendEdge(bucket, (Side)lg.dvv(1), map, edge);
          }
          // The blended or unchanged map replaces the file it was read from, so the same name is
          // the input of later passes.
          ExportService.cpv(filename, map);
        }
      }
      RaiseBucketBlended();
    }
  }

  internal static void BlendVertical()
  {
    Bucket[] bucketArray = buckets;
    for (int i = lg.dvv(6); i < bucketArray.Length; i += lg.dvv(7))
    {
      Bucket bucket = bucketArray[i];
      Node[] nodeArray = T.egq.ToArray<Node>();
      BucketPosition type = bucket.Type;
      // The cast to uint makes a negative Type compare as large. Only Type values from 0 through
      // lg.dvv(1) skip blending with the bucket at Position.Top().
      bool isFirstRow = (uint)(int)type <= (uint)lg.dvv(1);
      foreach (Node node in nodeArray)
      {
        Port[] exportables = node.Exportables;
        for (int index = lg.dvv(6); index < exportables.Length; index += lg.dvv(7))
        {
          Port port = exportables[index];
          CurrentBucketPosition = bucket.Position;
          CurrentPortion = bucket;
          string key = GetPortKey(node, port);
          string filename = GetBucketFilename(key, bucket.Position);
          Map map = MapHelper.bhn(filename, lg.dvv(6));
          if (!isFirstRow)
          {
            Map edge = MapHelper.bhn(GetBucketFilename(key, bucket.Position.Top()), lg.dvv(6));
            map = BlendEdge(bucket, (Side)lg.dvv(6), map, edge);
          }
          ExportService.cpv(filename, map);
        }
      }
      RaiseBucketBlended();
    }
  }

  internal static Map BlendEdge(Bucket bucket, Side side, Map main, Map edge)
  {
    // size is the bucket side including its margin, and edgeSize is the width of the band taken
    // from the neighbor. Both come from the session definition, not from the maps, so the maps
    // must have at least that size.
    int size = Session.efm.BucketSizeWithMargin;
    int edgeSize = Session.efm.EdgeSize;
    int numberOfChannels = main.NumberOfChannels;
    float edgeLength = edgeSize;
    // A side of 0 walks rows, and any other side walks columns using the same copy-then-mix
    // scheme.
    if ((int)side == 0)
    {
      for (int i = lg.dvv(6); i < numberOfChannels; i += lg.dvv(7))
      {
        int row = lg.dvv(6);
        int step = lg.dvv(6);
        // Edge rows from size - edgeSize * lg.dvv(1) up to size are laid over main rows counted up
        // from lg.dvv(6). While the counter is at most edgeSize, the edge row is copied as is;
        // after that, main and edge are mixed.
        for (int y = size - edgeSize * lg.dvv(1); y < size; y += lg.dvv(7))
        {
          // The weight is SmootherStep(step / edgeLength), and the new value is main * weight +
          // edge * (lg.dvx(1) - weight). step only advances on mixed rows, so the weight curve
          // starts where copying ends and moves one step per mixed row.
          float weight = SmootherStep(step / edgeLength);
          if (row <= edgeSize)
          {
            // Copied rows are split across x with Parallel.For, and each iteration writes a
            // different x of the same row. Mixed rows use a plain loop.
            System.Threading.Tasks.Parallel.For(lg.dvv(6), size, x => main[i][x, row] = edge[i][x, y]);
          }
          else
          {
            for (int x = lg.dvv(6); x < size; x += lg.dvv(7))
            {
              float edgeValue = edge[i][x, y];
              float mainValue = main[i][x, row];
              main[i][x, row] = mainValue * weight + edgeValue * (lg.dvx(1) - weight);
            }
          }
          if (row > edgeSize)
            step += lg.dvv(7);
          row += lg.dvv(7);
        }
      }
      return main;
    }

    // In the column path, for every row y the same copy-then-mix walk runs along x. step advances
    // inside the mixing branch, which gives the same per-column progression as the row path.
    for (int i = lg.dvv(6); i < numberOfChannels; i += lg.dvv(7))
    {
      for (int y = lg.dvv(6); y < size; y += lg.dvv(7))
      {
        int column = lg.dvv(6);
        int step = lg.dvv(6);
        for (int x = size - edgeSize * lg.dvv(1); x < size; x += lg.dvv(7))
        {
          float weight = SmootherStep(step / edgeLength);
          if (column <= edgeSize)
          {
            main[i][column, y] = edge[i][x, y];
          }
          else
          {
            float edgeValue = edge[i][x, y];
            float mainValue = main[i][column, y];
            main[i][column, y] = mainValue * weight + edgeValue * (lg.dvx(1) - weight);
            step += lg.dvv(7);
          }
          column += lg.dvv(7);
        }
      }
    }
    return main;
  }

  /// <summary>
  /// Prepares a list of binaries that have to be exported for each node/port combination - also records each tile suffix
  /// </summary>
  internal static CTileData[] CropBuckets()
  {
    // Buckets form the outer loop, then export nodes, then their Exportables. Each port's bucket
    // map is loaded, trimmed when there is more than lg.dvv(7) bucket, cropped into every
    // contributing tile and written to TileFolder. RaiseBucketCropped fires once per bucket, after
    // all its nodes.
    List<CTileData> list = new List<CTileData>();
    Bucket[] bucketArray = buckets;
    for (int i = lg.dvv(6); i < bucketArray.Length; i += lg.dvv(7))
    {
      Bucket bucket = bucketArray[i];
      Node[] nodeArray = T.egq;
      for (int j = lg.dvv(6); j < nodeArray.Length; j += lg.dvv(7))
      {
        Node node = nodeArray[j];
        // One CTileData is made per node per bucket, so the result holds several entries with the
        // same NodeId when there are several buckets.
        CTileData cTileData = new CTileData(node.Id);
        Port[] exportables = node.Exportables;
        for (int k = lg.dvv(6); k < exportables.Length; k += lg.dvv(7))
        {
          Port port = exportables[k];
          Map map1 = MapHelper.bhn(GetBucketFilename(GetPortKey(node, port), bucket.Position), lg.dvv(6));
          // Multiple buckets and therefore overlapping functionality enabled
          if (bucketCount > lg.dvv(7))
          {
            int edgeSize = Definition().EdgeSize;
            // Transformer.bmq receives edgeSize for both offsets and BasicFunctions.nj of
            // BucketResolution. AssembleBuckets trims its maps the same way.
            map1 = Transformer.bmq(map1, edgeSize, edgeSize, BasicFunctions.nj(Definition().BucketResolution));
          }
          CurrentBucketPosition = bucket.Position;
          CurrentPortion = bucket;
          // Obtain contributing (final) output tiles for this cached bucket (map)
          Tile[] tiles = bucket.GetTiles();
          List<CTile> ctileList = new List<CTile>(tiles.Length);
          foreach (Tile tile in tiles)
          {
            // The crop is flipped with Adjustments.bbw when FlipY is set. It is then written,
            // recorded as a CTile and disposed right away, so only one cropped tile is held at a
            // time.
            Map map2 = tile.Crop(bucket, map1);
            if (Definition().FlipY)
              map2 = Adjustments.bbw(map2);
            // The file stem comes from Utils.bgs. It is kept only in the CTile, which is how
            // StitchOverlaps and ExportTiles find the file again.
            string name = Utils.bgs(lg.dvv(42));
            ExportService.cpv(TileFolder + ld.dvp(44968) + name + ld.dvp(44972), map2);
            // The CTile stores the tile's WorldPosition, and StitchOverlaps compares that value to
            // find neighbors across buckets. The suffix is taken from the definition's
            // TilePattern.
            ctileList.Add(new CTile(name, tile.TileSuffix(Definition().TilePattern), tile.WorldPosition));
            map2.Dispose();
          }
          // Dictionary.Add throws ArgumentException if a node lists two exportable ports with the
          // same Name.
          cTileData.Ports.Add(port.Name, ctileList.ToArray());
        }
        list.Add(cTileData);
      }
      RaiseBucketCropped();
    }
    return list.ToArray();
  }
  /// <summary>
  /// Raised after each bucket is blended
  /// </summary>
  public static event BucketBlendedHandler BucketBlended;
  public static void RaiseBucketBlended() => BucketBlended?.Invoke();

  /// <summary>
  /// Raised after each bucket is cropped (removing overlapping rows and columns)
  /// </summary>
  public static event BucketCroppedHandler BucketCropped;
  public static void RaiseBucketCropped() => BucketCropped?.Invoke();
  public static void StitchOverlaps(CTileData[] tileData)
  {
    // Returns at once when OverlappingPixels is 0. For each entry and port, top overlaps are
    // copied into all tiles and the files rewritten first, then left overlaps. The second pass
    // reloads the files, so it starts from rows the first pass already wrote.
    int overlappingPixels = Definition().OverlappingPixels;
    if (overlappingPixels == 0)
      return;
    foreach (CTileData ctileData in tileData)
    {
      _ = T.ego[ctileData.NodeId];
      foreach (KeyValuePair<string, CTile[]> port in ctileData.Ports)
      {
        string portName = port.Key;
        CTile[] tiles = port.Value;
        foreach (CTile tile in tiles)
        {
          string fileName = TileFolder + ld.dvp(44951) + tile.Name + ld.dvp(44955);
          Map map = MapHelper.bhn(fileName, lg.dvv(6));
          // The neighbor is looked up by comparing Position.Top() with CTile positions, and
          // neighbors with negative coordinates are skipped. The search covers every CTileData
          // with the same NodeId, because a tile's neighbor may come from another bucket's entry.
          // If several tiles match, the last one found is used.
          Int2 top = tile.Position.Top();
          if (top.X >= lg.dvv(6) && top.Y >= lg.dvv(6))
          {
            CTile neighbor = default(CTile);
            foreach (CTileData other in tileData.Where<CTileData>(d => d.NodeId == ctileData.NodeId))
            {
              // First throws if the node's tile data has no port with this name.
              foreach (CTile candidate in other.Ports.First<KeyValuePair<string, CTile[]>>(n => n.Key == portName).Value)
              {
                if (candidate.Position == top)
                  neighbor = candidate;
              }
            }
            // The neighbor file is the source and this tile is the destination. With
            // OverlappingPixels 4 and a neighbor 256 rows tall, start is 252, so row y of this
            // tile takes row 252 + y of the neighbor.
            CopyOverlapRows(MapHelper.bhn(TileFolder + ld.dvp(44951) + neighbor.Name + ld.dvp(44955), lg.dvv(6)), map, overlappingPixels);
            ExportService.cpv(fileName, map);
          }
        }
        // The column pass mirrors the row pass using Position.Left() and CopyOverlapColumns, and
        // runs only after every tile of the port has finished its row copy.
        foreach (CTile tile in tiles)
        {
          string fileName = TileFolder + ld.dvp(44951) + tile.Name + ld.dvp(44955);
          Map map = MapHelper.bhn(fileName, lg.dvv(6));
          Int2 left = tile.Position.Left();
          if (left.X >= lg.dvv(6) && left.Y >= lg.dvv(6))
          {
            CTile neighbor = default(CTile);
            foreach (CTileData other in tileData.Where<CTileData>(d => d.NodeId == ctileData.NodeId))
            {
              foreach (CTile candidate in other.Ports.First<KeyValuePair<string, CTile[]>>(n => n.Key == portName).Value)
              {
                if (candidate.Position == left)
                  neighbor = candidate;
              }
            }
            CopyOverlapColumns(MapHelper.bhn(TileFolder + ld.dvp(44951) + neighbor.Name + ld.dvp(44955), lg.dvv(6)), map, overlappingPixels);
            ExportService.cpv(fileName, map);
          }
        }
      }
    }
  }
  public static void ExportTiles(CTileData[] tileData)
  {
    string baseFolder = ExportFolder;
    // The total counts every tile of every port.
    int total = tileData.Sum<CTileData>(d => d.Ports.Values.Sum<CTile[]>(t => t.Length));
    // processed starts at lg.dvv(7) and is passed to RaiseTileExported before it is incremented,
    // so listeners receive the pre-increment count together with the fixed total.
    int processed = lg.dvv(7);
    foreach (CTileData ctileData in tileData)
    {
      Node node = T.ego[ctileData.NodeId];
      foreach (KeyValuePair<string, CTile[]> port in ctileData.Ports)
      {
        string portName = port.Key;
        CTile[] tiles = port.Value;
        // ExportFolder is rewritten for each port from the base folder captured above, the node
        // name and the port name. It is not restored, so after this method it names the last
        // port's folder.
        ExportFolder = ExportService.cqe(baseFolder, node.Name, portName);
        for (int index = lg.dvv(6); index < tiles.Length; index += lg.dvv(7))
        {
          CTile ctile = tiles[index];
          // Tiles are read back with Session.efm.TileResolution from the names CropBuckets
          // recorded, after any rewrite by StitchOverlaps.
          Map map = MapHelper.bhn(TileFolder + ld.dvp(44958) + ctile.Name + ld.dvp(44930), Session.efm.TileResolution);
          Directory.CreateDirectory(ExportFolder);
          string suffix;
          // The port named ld.dvp(44933) gets GetPrimaryPortSuffix, which may be empty. Any other
          // port gets Q.Options.Defaults.FilenameDelimiter followed by the port name.
          if (portName == ld.dvp(44933))
            suffix = GetPrimaryPortSuffix();
          else
            suffix = Q.Options.Defaults.FilenameDelimiter + portName;
          string exportFilename = node.GetExportFilename(suffix, ctile.Suffix);
          node.Export(map, exportFilename, G.ajn(node, portName));
          RaiseTileExported(processed, total);
          ++processed;
        }
      }
    }
  }
  public static string GetPrimaryPortSuffix()
  {
    // With RemovePrimaryPortName set, primary-port exports carry no port part in their file names.
    // Otherwise they get the delimiter and a fixed ld.dvp name.
    if (!Session.efm.RemovePrimaryPortName)
      return Q.Options.Defaults.FilenameDelimiter + ld.dvp(44937);
    return string.Empty;
  }
  /// <summary>
  /// An event to notify that a tile has been exported and the progress should increment by 1
  /// </summary>
  public static event TileExportedHandler TileExported;
  internal static void RaiseTileExported(int processed, int total) => TileExported?.Invoke(processed, total);
  /// <summary>
  /// This is the in-memory counterpart of CropBuckets: it crops one bucket map per tile, with the
  /// same FlipY handling, and returns the maps instead of writing them. Dictionary.Add throws if
  /// GetTiles yields two equal Tile keys.
  /// </summary>
  public static Dictionary<Tile, Map> CropBucket(Bucket bucket, Map map) {
    CurrentBucketPosition = bucket.Position;
    CurrentPortion = bucket;
    Tile[] tiles = bucket.GetTiles();

    Dictionary<Tile, Map> dictionary = new Dictionary<Tile, Map>();
    for (int index = lg.dvv(6); index < tiles.Length; index += lg.dvv(7))
    {
      Tile key = tiles[index];
      Map cropped = key.Crop(bucket, map);
      if (Definition().FlipY)
        cropped = Adjustments.bbw(cropped);
      dictionary.Add(key, cropped);
    }
    return dictionary;
  }
  internal static void AssembleBuckets()
  {
    Log.Information(ld.dvp(44941));
    foreach (Node node in T.egq)
    {
      foreach (Port exportable in node.Exportables)
      {
        // For each exportable port of each node in T.egq, every bucket's cache file is loaded,
        // trimmed when bucketCount exceeds lg.dvv(7) and inserted at the bucket's TopLeft. The
        // assembled map is stored through Session.apo, and PostBuild runs once per node after all
        // its ports.
        Map assembled = null;
        foreach (Bucket bucket in buckets)
        {
          Map map = MapHelper.bhn(GetBucketCacheFilename(node, exportable, bucket.Position), lg.dvv(6));
          // The full-resolution map is allocated from the first bucket's channel count. With an
          // empty buckets array it stays null, and null reaches Session.apo.
          if (assembled == null)
            assembled = new Map(BasicFunctions.nj(Definition().Resolution), map.NumberOfChannels);
          if (bucketCount > lg.dvv(7))
          {
            int edgeSize = Definition().EdgeSize;
            map = Transformer.bmq(map, edgeSize, edgeSize, BasicFunctions.nj(Definition().BucketResolution));
          }
          Transformer.Insert(map, assembled, bucket.TopLeft, (Transformer.BlendMode) lg.dvv(7), (Map) null, (Transformer.AnchorPosition) lg.dvv(6));
        }
        Session.apo(node.Id, exportable.Name, assembled, (CacheClusters) lg.dvv(7));
      }
      node.PostBuild(lg.dvv(7) != 0);
    }
  }

  internal static void BlendBucketBins()
  {
    string folder = TileFolder;
    Bucket[] bucketArray = buckets;
    for (int i = lg.dvv(6); i < bucketArray.Length; i += lg.dvv(7))
    {
      Bucket bucket = bucketArray[i];
      Node[] nodeArray = T.egq;
      for (int j = lg.dvv(6); j < nodeArray.Length; j += lg.dvv(7))
      {
        Node node = nodeArray[j];
        Port[] outs = node.Outs;
        for (int index = lg.dvv(6); index < outs.Length; index += lg.dvv(7))
        {
          Port port = outs[index];
          // Only Outs with IsExporting are processed. The key and the bin name are built inline
          // from folder, Id, Name and port name with their own ld.dvp separators, not through
          // GetPortKey.
          if (port.IsExporting)
          {
            string key = $"{node.Id}{ld.dvp(44920)}{node.Name}{ld.dvp(44920)}{port.Name}";
            string BinFilename(Int2 position) => $"{folder}{ld.dvp(44926)}{key}{ld.dvp(44924)}{position.Y}{ld.dvp(44897)}{position.X}{ld.dvp(44902)}";

            string filename = BinFilename(bucket.Position);
            // A missing bin is logged and that port is skipped; the other ports and buckets go on.
            if (!File.Exists(filename))
            {
              Log.Error(ld.dvp(44908) + filename);
            }
            else
            {
              int x = bucket.Position.X;
              int y = bucket.Position.Y;
              int bucketResolution = Definition().BucketResolution;
              Map map = MapHelper.bhp(ExportService.cpx<float>(filename), bucketResolution, lg.dvv(2));
              // bucket.Type picks the neighbors to read. The top and middle types on the left read
              // the bins at x + lg.dvv(7) and y + lg.dvv(7) while those stay under lg.dvv(2). The
              // right-side types read only the bin below, and only if it exists. The bottom-left
              // types read only the bin to the side. Types with no case are written back as
              // loaded.
              switch (bucket.Type)
              {
                case BucketPosition.TopLeft:
                case BucketPosition.TopMiddle:
                case BucketPosition.MiddleLeft:
                case BucketPosition.Middle:
                  if (x + lg.dvv(7) < lg.dvv(2))
                    map = BlendWithNeighbor(map, BinFilename(new Int2(x + lg.dvv(7), y)), (Side)lg.dvv(1));
                  if (y + lg.dvv(7) < lg.dvv(2))
                    map = BlendWithNeighbor(map, BinFilename(new Int2(x, y + lg.dvv(7))), (Side)lg.dvv(6));
                  break;
                case BucketPosition.TopRight:
                case BucketPosition.MiddleRight:
                  if (y + lg.dvv(7) < lg.dvv(2))
                  {
                    string neighbor = BinFilename(new Int2(x, y + lg.dvv(7)));
                    if (File.Exists(neighbor))
                    {
                      MapHelper.bhp(ExportService.cpx<float>(neighbor), bucketResolution, lg.dvv(2));
                      map = MapHelper.bhp(ExportService.cpx<float>(filename), bucketResolution, lg.dvv(2));
                      map = BlendWithNeighbor(map, neighbor, (Side)lg.dvv(6));
                    }
                  }
                  break;
                case BucketPosition.BottomLeft:
                case BucketPosition.BottomMiddle:
                  if (x + lg.dvv(7) < lg.dvv(2))
                    map = BlendWithNeighbor(map, BinFilename(new Int2(x + lg.dvv(7), y)), (Side)lg.dvv(1));
                  break;
              }
              ExportService.cpv(filename, map);
            }
          }
        }
      }
    }
  }

  public static Dictionary<string, Map> EvaluateGraph(
    string graph,
    Dictionary<string, Variable> variables) {
    return null;
  }

  internal static Map GetUnderlay(Node node)
  {
    try
    {
      // With RenderIntentOverride equal to lg.dvv(7), the map comes from the session cache under a
      // fixed ld.dvp key. A missing entry gives null here, not the fallback below.
      if ((int)node.RenderIntentOverride == lg.dvv(7))
        return Session.aps(node.Id, ld.dvp(44870))?.Data;
      Node source = FindUnderlaySource(ref node);
      if (source != null)
        return G.ajo(source);
    }
    catch (Exception)
    {
    }
    // Reached when no underlay source is found or when anything above throws. It returns a Copy of
    // the MapHelper.bhg result.
    return MapHelper.bhg(lg.dvv(6) != 0).Copy();
  }

  internal static Node FindUnderlaySource(ref Node node)
  {
    // A node stored in T.ego under Session.efq takes precedence over the ancestor search.
    if (T.ego.ContainsKey(Session.efq))
      return T.ego[Session.efq];
    List<Node> nodeList = GetPrimaryAncestors(node);
    // GetPrimaryAncestors lists the node itself last. For a chain A → B → C starting from C, it
    // gives [A, B, C]; after C is removed, LastOrDefault returns B if B matches, otherwise A if A
    // matches.
    if (nodeList.Contains(node))
      nodeList.Remove(node);
    return nodeList.LastOrDefault<Node>(n =>
    {
      if ((int)n.State == lg.dvv(3) && n.IsHeightfield)
        return (n.IgnoreUnderlay ? 1 : 0) == lg.dvv(6);
      return lg.dvv(6) != 0;
    });
  }

  internal static List<Node> GetPrimaryAncestors(Node node)
  {
    if (node == null)
      return null;
    List<Node> target = new List<Node>(lg.dvv(55));
    HashSet<Node> processed = new HashSet<Node>(lg.dvv(55));
    CollectPrimaryAncestors(node, target, processed);
    return target;
  }
  /// <summary>
  /// Follows only the single In port. Recursion reaches the farthest ancestor first, and each node
  /// is added after its parent, so the list runs from the farthest ancestor to the node itself.
  /// processed stops the walk if the chain loops back.
  /// </summary>
  private static void CollectPrimaryAncestors(Node node, List<Node> target, HashSet<Node> processed)
  {
    if (node == null || processed.Contains(node))
      return;
    processed.Add(node);
    if (node.In.IsConnected)
    {
      Node parent = node.In.Connection.Target.Parent;
      if (parent != null)
        CollectPrimaryAncestors(parent, target, processed);
    }
    if (target.Contains(node))
      return;
    target.Add(node);
  }
  internal static List<Node> GetAncestors(Node node)
  {
    if (node == null)
      return null;
    List<Node> target = new List<Node>(lg.dvv(55));
    HashSet<Node> processed = new HashSet<Node>(lg.dvv(55));
    CollectAncestors(node, target, ref processed);
    return target;
  }
  /// <summary>
  /// This is the same post-order walk over every port in Ins, so all of a node's ancestors come
  /// before it. For D fed by B and C, both fed by A, with Ins ordered B then C, the list is A, B,
  /// C, D, and A appears only once.
  /// </summary>
  private static void CollectAncestors(
    Node node,
    List<Node> target, ref HashSet<Node> processed)
  {
    if (node == null || processed.Contains(node))
      return;
    processed.Add(node);
    foreach (Port input in node.Ins)
    {
      Node parent = input.Connection?.Target?.Parent;
      if (parent != null)
        CollectAncestors(parent, target, ref processed);
    }
    if (target.Contains(node))
      return;
    target.Add(node);
  }

  internal static List<int> GetAncestorIds(Node node)
  {
    if (node == null)
      return null;
    List<int> ids = new List<int>(lg.dvv(55));
    HashSet<int> processed = new HashSet<int>(lg.dvv(55));
    CollectAncestorIds(ref node, ref ids, ref processed);
    return ids;
  }

  /// <summary>
  /// Tracks Ids instead of node references, so two node objects sharing an Id count as one. The
  /// order of the list matches CollectAncestors.
  /// </summary>
  private static void CollectAncestorIds(
    ref Node node, ref List<int> ids,
    ref HashSet<int> processed)
  {
    if (node == null || processed.Contains(node.Id))
      return;
    processed.Add(node.Id);
    foreach (Port input in node.Ins)
    {
      Node parent = input.Connection?.Target?.Parent;
      if (parent != null)
        CollectAncestorIds(ref parent, ref ids, ref processed);
    }
    if (ids.Contains(node.Id))
      return;
    ids.Add(node.Id);
  }

  internal static string GetAncestorParity(Node node, bool includeSelf = false)
  {
    StringBuilder stringBuilder = new StringBuilder();
    // GetAncestors ends with the node itself, and without includeSelf, entries with that Id are
    // filtered out. Sorting by Id makes the joined parity strings independent of input order.
    Node[] ancestors = includeSelf
      ? GetAncestors(node).ToArray()
      : GetAncestors(node).Where<Node>(n => n.Id != node.Id).ToArray<Node>();
    foreach (Node ancestor in ancestors.OrderBy<Node, int>(n => n.Id))
      stringBuilder.Append(ancestor.GetParityString());
    return stringBuilder.ToString();
  }

  internal static string GetGraphParity()
  {
    StringBuilder stringBuilder = new StringBuilder();
    // Joins the parity string of every node in T.ego sorted by key, giving a single string for the
    // whole graph in a stable order.
    foreach (KeyValuePair<int, Node> keyValuePair in T.ego.OrderBy<KeyValuePair<int, Node>, int>(n => n.Key))
      stringBuilder.Append(keyValuePair.Value.GetParityString());
    return stringBuilder.ToString();
  }

  internal static Node[] GetDescendants(Node node)
  {
    try
    {
      List<Node> nodeList = new List<Node>();
      Stack<Node> nodeStack = new Stack<Node>();
      HashSet<Node> nodeSet = new HashSet<Node>();
      nodeStack.Push(node);
      nodeSet.Add(node);
      Node[] dag = T.egp;
      while (nodeStack.Count > lg.dvv(6))
      {
        Node current = nodeStack.Pop();
        nodeList.Add(current);
        // Each popped node scans all of T.egp for nodes that have an input connection whose
        // TargetNodeId equals its Id. nodeSet is filled at push time, so each node is pushed once.
        // For A feeding B, and B feeding C and D with C listed before D in T.egp, the pops run A,
        // B, D, C.
        foreach (Node child in dag.Where<Node>(n => n.Ins.Any<Port>(r => r.Connection?.TargetNodeId() == current.Id)))
        {
          if (!nodeSet.Contains(child))
          {
            nodeStack.Push(child);
            nodeSet.Add(child);
          }
        }
      }
      // The start node was added first and is removed here, so the result holds only nodes reached
      // from it.
      if (nodeList.Contains(node))
        nodeList.Remove(node);
      return nodeList.ToArray();
    }
    catch (Exception ex)
    {
      // On any exception the stack trace goes through FileHelper.bfw to the log, and null is
      // returned instead of a partial list.
      Log.Error(FileHelper.bfw(ex.StackTrace));
      return null;
    }
  }

  /// <summary>
  /// An event to notify that a node has started building
  /// </summary>
  internal static event BuildStartedHandler BuildStarted;

  private static void RaiseBuildStarted(Node node) => BuildStarted?.Invoke(node);

  /// <summary>
  /// An event to notify that a node has finished building
  /// </summary>
  internal static event BuildFinishedHandler BuildFinished;

  /// <summary>
  /// An event to notify that the Engine has been suspended
  /// </summary>
  public static event EngineSuspendedHandler EngineSuspended;
  internal static void RaiseEngineSuspended() => EngineSuspended?.Invoke();

  /// <summary>
  /// An event to notify that the Engine has been resumed
  /// </summary>
  public static event EngineResumedHandler EngineResumed;
  internal static void RaiseEngineResumed() => EngineResumed?.Invoke();
  /// <summary>
  /// Clears the two Progress texts by passing empty strings to Progress.amg and Progress.amf,
  /// resets IsBuilding, then raises BuildFinished with the node, result and context. Every
  /// BuildFinished in this class comes from here.
  /// </summary>
  private static void FinishBuild(
    Node node,
    BuildResult result, BuildContext context)
  {
    Progress.amg("");
    Progress.amf("");
    IsBuilding = lg.dvv(6) != 0;
    BuildFinished?.Invoke(node, result, context);
  }
  /// <summary>
  /// Raised inside BuildTree for each node that went through the build block other than the target,
  /// after its finally block has run.
  /// </summary>
  internal static event AncestorBuildFinishedHandler AncestorBuildFinished;
  private static void RaiseAncestorBuildFinished(
    Node node,
    BuildResult result, BuildContext context)
  {
    AncestorBuildFinished?.Invoke(node, result, context);
  }
  public static event ExportStartedHandler ExportStarted;
  internal static void RaiseExportStarted(Node node, string exportType) => ExportStarted?.Invoke(node, exportType);
  public static event ExportFinishedHandler ExportFinished;
  internal static void RaiseExportFinished(Node node, string exportType) => ExportFinished?.Invoke(node, exportType);
  /// <summary>
  /// Visit adds a node only after everything reached through G.akl, and visited.Add returning false
  /// stops repeats and loops. If G.akl(C) gives [A, B] and G.akl(B) gives [A], Visit(C) appends A,
  /// then B, then C, so the list is A, B, C.
  /// </summary>
  internal static List<Node> GetBuildOrder(Node node)
  {
    List<Node> tree = new List<Node>(lg.dvv(16));
    HashSet<Node> visited = new HashSet<Node>(lg.dvv(16));
    Visit(node);
    return tree;

    void Visit(Node current)
    {
      if (!visited.Add(current))
        return;
      Node[] parents = G.akl(current);
      for (int index = lg.dvv(6); index < parents.Length; index += lg.dvv(7))
        Visit(parents[index]);
      tree.Add(current);
    }
  }

  internal static BuildResult BuildTree(Node target)
  {
    List<Node> list = GetBuildOrder(target).Distinct<Node>().ToList<Node>();
    // While the engine holds the value Suspend writes, nothing is built. Result lg.dvv(2), the
    // same value cancellation produces below, is returned without FinishBuild, so no BuildFinished
    // is raised.
    if ((int)State.Engine == lg.dvv(1))
    {
      IsBuilding = lg.dvv(6) != 0;
      return (BuildResult)lg.dvv(2);
    }
    // This is the engine value that ToggleSuspend checks to decide whether to cancel before it
    // suspends.
    State.Engine = (EngineState)lg.dvv(7);
    // buildResult is overwritten by each node the loop handles, so the value returned and passed
    // to FinishBuild is the one left by the last such node. Nodes already in the built state leave
    // it as it was.
    BuildResult buildResult = (BuildResult)lg.dvv(7);
    foreach (Node node in list)
    {
      IsBuilding = lg.dvv(7) != 0;
      StateOverride stateOverride = node.StateOverride;
      // A node forced by its override is skipped without building, and the state written here goes
      // to the skipped node.
      if ((int)stateOverride == lg.dvv(7))
      {
        buildResult = (BuildResult)lg.dvv(12);
        node.State = (NodeState)lg.dvv(7);
        continue;
      }
      // With PreventCaching set, nodes overridden to lg.dvv(1) fall through and are built
      // normally. Otherwise, when Session.egc equals lg.dvv(7), Session.asf() picks between
      // PostBuild wrapped in BuildStarted and BuildFinished, and ExportBucketBin.
      if ((int)stateOverride == lg.dvv(1) && !PreventCaching)
      {
        buildResult = (BuildResult)lg.dvv(3);
        node.State = (NodeState)lg.dvv(12);
        if ((int)Session.egc == lg.dvv(7))
        {
          if (Session.asf())
          {
            RaiseBuildStarted(node);
            node.PostBuild(lg.dvv(7) != 0);
            FinishBuild(node, buildResult, CurrentContext);
          }
          else
            node.ExportBucketBin();
        }
        continue;
      }
      // Only nodes not already in the state written after a successful node.Build enter this
      // block. The others are passed over without events and without changing buildResult.
      if ((int)node.State != lg.dvv(3))
      {
        try
        {
          node.LastError = string.Empty;
          // Cancellation is checked both before and after ValidateNode, so a suspend or cancel
          // during validation stops the node before BuildStarted fires. The exception is handled
          // by the first catch.
          if ((int)State.Engine == lg.dvv(1) || CancellationProvider.edu)
            throw new OperationCanceledException(ld.dvp(44874));
          // ValidateNode has already logged the reasons and written the failure state. The joined
          // text from BasicFunctions.nk becomes the exception message, which the validation catch
          // copies into LastError.
          string[] array = ValidateNode(node);
          if (array.Any<string>())
            throw new NodeValidationException(BasicFunctions.nk(array) ?? "");
          if ((int)State.Engine == lg.dvv(1) || CancellationProvider.edu)
            throw new OperationCanceledException(ld.dvp(44874));

          RaiseBuildStarted(node);
          // Variable bindings are applied only when Session.auh() is not set, before the node's
          // state changes and its build starts.
          if (!Session.auh())
            ApplyVariableBindings(node);
          node.State = (NodeState)lg.dvv(2);
          Session.aqp(node.Thumbprint);
          CacheCollection cacheCollection;
          // Removes the ld.dvp(44856) entry from this node's cache collection in the current
          // context's cluster, when both exist, before the new build.
          if (Session.aqm(CurrentContext.Cluster).TryGetValue(node.Id, out cacheCollection) && cacheCollection != null && cacheCollection.ContainsKey(ld.dvp(44856)))
            cacheCollection.Remove(ld.dvp(44856));
          node.Touch();
          node.BuildTime = lg.dvx(8);
          stopwatch.Restart();
          // Stopping TIMER before starting it restarts its interval, so the first tick comes a
          // full interval after this node's stopwatch started.
          TIMER.Stop();
          TIMER.Start();
          // Set before StartJob and Build, so timer ticks during the build update this node's
          // BuildTime.
          nodeBeingBuilt = node;
          node.StartJob();
          node.Build();
          stopwatch.Stop();
          TIMER.Stop();
          // UpdateBuildTime runs here, before finally clears nodeBeingBuilt, so the final elapsed
          // time is recorded on the node.
          UpdateBuildTime();
          node.State = (NodeState)lg.dvv(3);
          buildResult = (BuildResult)lg.dvv(6);
          Progress.amc(lg.dvx(13));
          // If the node's Id is no longer in T.ego after its build, the result becomes lg.dvv(7)
          // and the loop ends, leaving later nodes unbuilt. The target still gets FinishBuild
          // after the loop.
          if (!T.ego.ContainsKey(node.Id))
          {
            buildResult = (BuildResult)lg.dvv(7);
            break;
          }
          // This is the same post-step as the override path: when Session.egc equals lg.dvv(7),
          // Session.asf() picks PostBuild or ExportBucketBin.
          if ((int)Session.egc == lg.dvv(7))
          {
            if (Session.asf())
              node.PostBuild(lg.dvv(7) != 0);
            else
              node.ExportBucketBin();
          }
        }
        catch (OperationCanceledException)
        {
          // A cancelled node gets G.afz and result lg.dvv(2). This catch does not write
          // node.State, which keeps whatever was set before the cancellation point.
          Log.Debug(ld.dvp(44837));
          G.afz(node);
          buildResult = (BuildResult)lg.dvv(2);
        }
        catch (NodeValidationException ex)
        {
          // Validation failures are logged at Debug level when Session.egc is 0, and at Warning
          // level otherwise. The state written is the same failure state that ValidateNode writes.
          if ((int)Session.egc == 0)
            Log.Debug(ex.Message);
          else
            Log.Warning(ex.Message);
          G.afz(node);
          node.LastError = ex.Message;
          node.State = (NodeState)lg.dvv(1);
          buildResult = (BuildResult)lg.dvv(7);
        }
        catch (NodeFailedException ex)
        {
          G.afz(node);
          node.LastError = ex.Message;
          Log.Warning($"{node.Id}{ld.dvp(44828)}{node.Name}{ld.dvp(44800)}{ex.Message}");
          node.State = (NodeState)lg.dvv(1);
          buildResult = (BuildResult)lg.dvv(7);
        }
        catch (Exception ex)
        {
          // Other exceptions log an error and mark the node failed only when
          // CancellationProvider.edu is not set. When it is set, only the result changes, and
          // node.State keeps its value.
          G.afz(node);
          if (!CancellationProvider.edu)
          {
            Log.Error($"{node.Id}{ld.dvp(44828)}{node.Name}{ld.dvp(44800)}{ex.Message}");
            node.State = (NodeState)lg.dvv(1);
            buildResult = (BuildResult)lg.dvv(7);
          }
          else
            buildResult = (BuildResult)lg.dvv(7);
        }
        finally
        {
          TIMER.Stop();
          nodeBeingBuilt = null;
          // Progress is the share of T.egp whose State, read as unsigned, is above lg.dvv(6). The
          // unsigned cast makes any negative state count as above.
          Progress.amc((float) T.egp.Count<Node>(n => (uint) (int) n.State > (uint) lg.dvv(6)) / (float) T.egp.Length);
          IsBuilding = lg.dvv(6) != 0;
          node.LastUpdate = DateTime.Now;
        }
        // Non-target nodes report through AncestorBuildFinished right after their own build. The
        // target's outcome is reported once, through FinishBuild, after the loop.
        if (!ReferenceEquals(node, target))
        {
          IsBuilding = lg.dvv(6) != 0;
          RaiseAncestorBuildFinished(node, buildResult, CurrentContext);
        }
      }
    }
    State.SetEngineIdle(lg.dvv(7) != 0);
    IsBuilding = lg.dvv(6) != 0;
    FinishBuild(target, buildResult, CurrentContext);
    return buildResult;
  }
  private static void OnTimerElapsed(object sender, ElapsedEventArgs e) => UpdateBuildTime();
  /// <summary>
  /// Called from TIMER's Elapsed handler, which System.Timers runs on a thread-pool thread, and
  /// once directly by BuildTree. Reading nodeBeingBuilt into a local once means the null check and
  /// the write refer to the same node, even if BuildTree clears the field in between.
  /// </summary>
  private static void UpdateBuildTime()
  {
    Node node = nodeBeingBuilt;
    if (node == null)
      return;
    node.BuildTime = stopwatch.ElapsedMilliseconds;
  }

  /// <summary>
  /// Validate a node's parameters, input, and settings
  /// </summary>
  /// <param name="node">The target node</param>
  /// <returns>The reasons the validation failed</returns>
  private static string[] ValidateNode(Node node)
  {
    // When CheckValidity returns reasons, a header with node.Name and one entry per reason are
    // logged, then the failure state, LastUpdate and IsBuilding are written. An empty array leaves
    // the node untouched. Both branches return the array unchanged, and BuildTree turns a
    // non-empty one into an exception.
    string[] array = node.CheckValidity();
    if (array.Length != 0)
    {
      Log.Information(ld.dvp(44814), node.Name);
      foreach (string reason in array)
      {
        Log.Information($"{node}{ld.dvp(44777)}{reason}", node.Name, reason);
      }
      node.State = (NodeState)lg.dvv(1);
      node.LastUpdate = DateTime.Now;
      IsBuilding = lg.dvv(6) != 0;
      return array;
    }
    return array;
  }

  /// <summary>
  /// An event to notify that a node has started building
  /// </summary>
  internal delegate void BuildStartedHandler(Node n);

  /// <summary>
  /// An event to notify that a node has finished building
  /// </summary>
  internal delegate void BuildFinishedHandler(
    Node n,
     BuildResult r, BuildContext c);

  /// <summary>
  /// An event to notify that the Engine has been suspended
  /// </summary>
  public delegate void EngineSuspendedHandler();

  /// <summary>
  /// An event to notify that the Engine has been resumed
  /// </summary>
  public delegate void EngineResumedHandler();

  /// <summary>
  /// An event to notify that a tile has been exported and the progress should increment by 1
  /// </summary>
  public delegate void TileExportedHandler(int a, int b);

  /// <summary>
  /// The event to notify that a bucket has been blended with other buckets
  /// </summary>
  public delegate void BucketBlendedHandler();

  /// <summary>
  /// The event to notify that a bucket has been cropped
  /// </summary>
  public delegate void BucketCroppedHandler();

  internal delegate void AncestorBuildFinishedHandler(
    Node n,
     BuildResult r, BuildContext c);
  public delegate void ExportStartedHandler(Node node, string exportType);
  public delegate void ExportFinishedHandler(Node node, string exportType);
  /// <summary>
  /// Holds the process-wide core limit used to build ParallelOptions.
  /// </summary>
  public static class Parallel
  {
    private static int _cpuCores = -1;
    public static int CpuCores {
      get => _cpuCores;
      set
      {
        // Passing -1 reuses the current CpuCores, which is -1 until something else has been set.
        // The upper bound is ProcessorCount when Session.efg equals lg.dvv(7), and ProcessorCount
        // minus lg.dvv(7) otherwise. Max with lg.dvv(7) wins over the upper bound when the two
        // cross.
        int num = value == -1 ? CpuCores : value;
        int val2 = (int)Session.efg == lg.dvv(7) ? Environment.ProcessorCount : Environment.ProcessorCount - lg.dvv(7);
        _cpuCores = Math.Max(lg.dvv(7), Math.Min(num, val2));
      }
    }
    public static ParallelOptions GetOptions(int maxDegreeOfParallelism = -1) {
      // An explicit argument bypasses the CpuCores clamp. The -1 default uses CpuCores, and while
      // that is still -1, ParallelOptions treats it as no limit.
      return new ParallelOptions() {MaxDegreeOfParallelism = maxDegreeOfParallelism == -1 ? CpuCores : maxDegreeOfParallelism
      };
    }
  }

  /// <summary>
  /// Immutable record of one cropped tile file. Name is the file stem under TileFolder chosen by
  /// CropBuckets, Suffix comes from Tile.TileSuffix for the tile pattern, and Position is the
  /// tile's WorldPosition, which StitchOverlaps compares to find top and left neighbors.
  /// default(CTile) has a null Name.
  /// </summary>
  public readonly struct CTile
  {
    private readonly Int2 position;
    private readonly string name;
    private readonly string suffix;

    public CTile(string a, string b, Int2 c)
    {
      this.name = a;
      this.suffix = b;
      this.position = c;
    }

    public Int2 Position {
      get => this.position;
    }

    public string Name {
      get => this.name;
    }

    public string Suffix {
      get => this.suffix;
    }
  }

  /// <summary>
  /// Maps each exported port name of one node to the tiles cropped from one bucket. CropBuckets
  /// makes one instance per node per bucket, so StitchOverlaps and ExportTiles may see several
  /// instances with the same NodeId.
  /// </summary>
  public class CTileData
  {
    public int NodeId;
    public Dictionary<string, CTile[]> Ports;

    public CTileData(int a)
    {
      this.NodeId = a;
      this.Ports = new Dictionary<string, CTile[]>();
    }
  }
}
