/*
 * Writes build reports to disk, checks a report's analysis against a JSON budget file, and
 * compares two saved profiling reports. Analyze fills the target count and memory estimate that
 * Preflight later reads from report.Analysis. Preflight and Compare each append named Pass, Fail
 * or Unknown checks to the given report and return true only when every check in it passed. Report
 * files are replaced through a temporary file and a move, so a finished file never holds a partial
 * write.
 */
using System; using System.IO; using System.Linq; using System.Text.Json; using System.Text.Json.Serialization; using DalsaTec.Gaea.Engine.Fx; using DalsaTec.Gaea.Engine.Statistics;
namespace DalsaTec.Gaea.Swarm;
internal static class SwarmProduction {
 /// <summary>
 /// Shared by writing and reading: enums are written as strings, null properties are omitted, and
 /// property-name case is ignored when reading.
 /// </summary>
 internal static readonly JsonSerializerOptions JsonOptions=new(){WriteIndented=true,PropertyNameCaseInsensitive=true,DefaultIgnoreCondition=JsonIgnoreCondition.WhenWritingNull,Converters={new JsonStringEnumConverter()}};
 /// <summary>
 /// The JSON goes into a uniquely named temp file beside the target and is then moved over it; if
 /// serialization or the move throws, the finally block removes the leftover temp file.
 /// </summary>
 internal static void Write(string path,SwarmBuildReport report){var p=Path.GetFullPath(path);var tmp=p+"."+Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllText(tmp,JsonSerializer.Serialize(report,JsonOptions));File.Move(tmp,p,true);}finally{if(File.Exists(tmp))File.Delete(tmp);}
  // Only Full-level reports also get an HTML page with the same name and an .html extension,
  // replaced the same way.
  if(report.Level==StatisticsLevel.Enhanced){var html=Path.ChangeExtension(p,".html");var ht=html+"."+Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllText(ht,SwarmHtmlReport.Render(report));File.Move(ht,html,true);}finally{if(File.Exists(ht))File.Delete(ht);}}}
 /// <summary>
 /// A file whose content is the JSON literal null deserializes to null and is rejected here instead
 /// of being returned.
 /// </summary>
 private static T Read<T>(string path) where T:class{return JsonSerializer.Deserialize<T>(File.ReadAllText(path),JsonOptions) ?? throw new InvalidDataException("Empty JSON specification.");}
 /// <summary>
 /// A limit that is left out stays null and its check is skipped; the export and error checks
 /// default to on.
 /// </summary>
 private sealed class Budget{public int? TargetResolution{get;set;}public int? MaxNodeCount{get;set;}public long? MaxPeakMemoryBytes{get;set;}public long? MaxCacheBytes{get;set;}public double? MaxCumulativeNodeSeconds{get;set;}public bool RequireExports{get;set;}=true;public bool RequireNoErrors{get;set;}=true;}
 /// <summary>
 /// HQ builds target only TargetNode, other modes target every node; only Standard builds get
 /// peak and summed estimates at the sizing resolution.
 /// </summary>
 internal static SwarmAnalysis Analyze(SwarmRequest request){var targets=BuildSession.Mode.Type==BuildType.HQ?new[]{BuildSession.Terrain.Nodes[request.TargetNode]}:BuildSession.Graph;if(targets.Length==0)return new(0,BuildSession.Graph.Length,null,null,"No build targets.");if(BuildSession.Mode.Type!=BuildType.Standard)return new(targets.Length,BuildSession.Graph.Length,null,null,"Memory estimation is supported for standard builds only; tile integration and region/HQ allocations are not modeled.");var p=StatisticsMemoryModel.Estimate(targets,BuildSession.CurrentFx.Sizing.Resolution);return new(targets.Length,BuildSession.Graph.Length,p.PeakStageBytes,p.TotalAllocBytes,"Optimistic logical allocation model; not measured process RAM.");}
 /// <summary>
 /// Comparisons with null are false, so only limits that are present and zero or negative throw.
 /// </summary>
 internal static bool Preflight(SwarmBuildReport report,string path){var b=Read<Budget>(path);var a=report.Analysis;if(b.TargetResolution<=0||b.MaxNodeCount<=0||b.MaxPeakMemoryBytes<=0) throw new InvalidDataException("Budget limits must be positive when supplied.");
  void C(string name,bool? pass,string detail){report.Checks.Add(new(name,pass==true?"Pass":pass==false?"Fail":"Unknown",detail));}
  // Unknown never counts as Pass, so a missing peak estimate or any cache or time limit makes the
  // result false.
  if(b.TargetResolution!=null)C("Resolution",report.Resolution==b.TargetResolution,$"{report.Resolution} / {b.TargetResolution}");if(b.MaxNodeCount!=null)C("Node count",report.NodeCount<=b.MaxNodeCount,$"{report.NodeCount} / {b.MaxNodeCount}");if(b.MaxPeakMemoryBytes!=null)C("Estimated peak bytes",a.EstimatedPeakBytes==null?null:a.EstimatedPeakBytes<=b.MaxPeakMemoryBytes,$"{a.EstimatedPeakBytes} / {b.MaxPeakMemoryBytes}");if(b.RequireExports)C("Build targets",a.TargetCount>0,a.TargetCount.ToString());if(b.RequireNoErrors)C("Recorded node errors",!BuildSession.Graph.Any(n=>n.State==NodeState.Error),"Current graph state only; does not validate future execution.");if(b.MaxCacheBytes!=null||b.MaxCumulativeNodeSeconds!=null)C("Runtime budget",null,"Cache and build-time budgets require an executed build.");return report.Checks.All(c=>c.Status=="Pass");}
 /// <summary>
 /// A mismatch throws rather than returning false.
 /// </summary>
 internal static bool Compare(SwarmBuildReport report,string baselinePath,string currentPath){var a=Read<SwarmBuildReport>(baselinePath);var b=Read<SwarmBuildReport>(currentPath);if(a.SchemaVersion!=3||b.SchemaVersion!=3||a.NodeFailureEvents!=0||b.NodeFailureEvents!=0||a.Result!="Success"||b.Result!="Success"||a.Operation!="Profile"||b.Operation!="Profile"||a.Version!=b.Version||a.IgnoreCache!=b.IgnoreCache||a.Profile!=b.Profile||a.TargetNode!=b.TargetNode||a.Region!=b.Region||a.Seed!=b.Seed||a.Resolution!=b.Resolution||a.BuildType!=b.BuildType||a.Environment==null||a.Environment!=b.Environment)throw new InvalidDataException("Comparison requires successful Profile reports with matching version, environment, resolution, build mode, profile, target and cache request.");
  report.Warnings.Add("Comparability is partial: GPU devices, actual cache state, variable values and other build settings are not fingerprinted. Use controlled runs.");
  // A baseline of zero or less, or a missing value, gives Unknown; for example 200 ms to 230 ms is
  // (230/200−1)×100 = 15%, which is over 10 and fails.
  void M(string name,double? old,double? now){bool lower=old is>0 && now!=null;double? pct=lower?(now!.Value/old!.Value-1)*100:null;report.Checks.Add(new(name,lower?(pct is>10?"Fail":"Pass"):"Unknown",$"{old} -> {now}; change {pct:F2}% (10% tolerance)"));}
  M("Build execution milliseconds",a.BuildExecutionMilliseconds,b.BuildExecutionMilliseconds);M("Sampled working set bytes",a.PeakSampledWorkingSetBytes==null?null:(double)a.PeakSampledWorkingSetBytes,b.PeakSampledWorkingSetBytes==null?null:(double)b.PeakSampledWorkingSetBytes);return report.Checks.All(x=>x.Status=="Pass");}
}
