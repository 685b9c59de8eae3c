/*
 * Fills a SwarmBuildReport to a depth set by its Level. Failure and completion counts are always
 * kept. Node timings, CPU time and peak working set are kept from Profile up. Memory samples,
 * stage marks, export sizes and the cache snapshot are kept only at Memory. Start and finish pairs
 * are matched per tile, and Dispose takes a last sample and rolls up totals.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Statistics;

namespace DalsaTec.Gaea.Swarm;

internal sealed class SwarmDiagnostics:IDisposable {
 readonly SwarmBuildReport report; readonly Stopwatch clock=Stopwatch.StartNew(); readonly object gate=new(); readonly Process? process;
 /// <summary>
 /// Start timestamps are stacked per key, so nested or repeated starts of the same node and tile
 /// pair with their finishes last-in, first-out.
 /// </summary>
 readonly Timer timer; readonly TimeSpan cpu0; readonly long alloc0; bool disposed; bool limitWarn; readonly Dictionary<(int,int?),Stack<long>> nodeStarts=new(); readonly Dictionary<(int?,string,int?),Stack<long>> exportStarts=new();
 int? tile; bool Pro=>report.Level>=StatisticsLevel.Enhanced; bool Enterprise=>report.Level==StatisticsLevel.Enhanced;
 /// <summary>
 /// Below Profile the constructor returns here, leaving process and timer null so no sampling ever
 /// runs.
 /// </summary>
 public SwarmDiagnostics(SwarmBuildReport report){this.report=report;if(!Pro)return;this.process=Process.GetCurrentProcess();cpu0=process.TotalProcessorTime;alloc0=GC.GetTotalAllocatedBytes(false);
  if(Enterprise) report.Environment=new(RuntimeInformation.OSDescription,RuntimeInformation.ProcessArchitecture.ToString(),Environment.ProcessorCount,GC.GetGCMemoryInfo().TotalAvailableMemoryBytes);
  // Samples once now, then every 500 ms until Dispose.
  Sample(); timer=new(_=>Sample(),null,500,500);}
 /// <summary>
 /// After 20,000 samples, about 10,000 seconds at the timer rate, only the peak keeps updating and
 /// a warning is flagged.
 /// </summary>
 void Sample(){ lock(gate){ if(disposed||!Pro)return; try{process!.Refresh(); long ws=process.WorkingSet64; report.PeakSampledWorkingSetBytes=Math.Max(report.PeakSampledWorkingSetBytes??0,ws); if(Enterprise&&report.MemorySamples.Count<20000)report.MemorySamples.Add(new(clock.Elapsed.TotalMilliseconds,ws,GC.GetTotalMemory(false),GC.GetTotalAllocatedBytes(false)-alloc0)); else if(Enterprise)limitWarn=true;}catch{}}}
 public void Progress(SwarmProgress p){ lock(gate){ if(p.Kind==SwarmProgressKind.TileStarted)tile=p.ItemIndex; if(p.Kind==SwarmProgressKind.TileFinished){report.TileCompletionEvents++;tile=null;} if(p.Kind==SwarmProgressKind.Warning)report.Warnings.Add(p.Message); if(Enterprise&&p.Kind is SwarmProgressKind.NodeStarted or SwarmProgressKind.NodeFinished or SwarmProgressKind.ExportFinished or SwarmProgressKind.TileStarted or SwarmProgressKind.TileFinished)report.Stages.Add(new(p.Message,clock.Elapsed.TotalMilliseconds,p.ItemIndex));} }
 static void Start<TKey>(Dictionary<TKey,Stack<long>> map,TKey key){ if(!map.TryGetValue(key,out var stack))map[key]=stack=new(); stack.Push(Stopwatch.GetTimestamp()); }
 /// <summary>
 /// Returns null when no start was recorded for the key, and drops empty stacks so any leftover
 /// entries mean unfinished starts.
 /// </summary>
 static double? Finish<TKey>(Dictionary<TKey,Stack<long>> map,TKey key){ if(!map.TryGetValue(key,out var stack)||stack.Count==0)return null; var ms=Stopwatch.GetElapsedTime(stack.Pop()).TotalMilliseconds; if(stack.Count==0)map.Remove(key); return ms; }
 public void NodeStarted(Node node){if(!Pro)return; lock(gate)Start(nodeStarts,(node.Id,tile));}
 /// <summary>
 /// Failures are counted at every level; an execution without a matching start is still recorded,
 /// with a null elapsed time.
 /// </summary>
 public void NodeFinished(Node node,string result){ lock(gate){ if(result=="Failed")report.NodeFailureEvents++; if(!Pro)return; var key=(node.Id,tile); var elapsed=Finish(nodeStarts,key); report.Executions.Add(new(node.Id,node.Name,result,tile,elapsed));}}
 public void ExportStarted(Node? node,string artifact){if(!Enterprise)return;lock(gate)Start(exportStarts,(node?.Id,artifact,tile));}
 public void ExportFinished(Node? node,string artifact){ lock(gate){ report.ExportCompletionEvents++; if(!Enterprise)return; long? bytes=null; try{if(File.Exists(artifact))bytes=new FileInfo(artifact).Length;}catch{} report.Exports.Add(new(node?.Id,Path.GetFileName(artifact),tile,Finish(exportStarts,(node?.Id,artifact,tile)),bytes));}}
 /// <summary>
 /// Logical bytes assume four-byte floats: an Area of 1,048,576 with one channel adds 4,194,304.
 /// Offloaded outputs count even without data, and any failure leaves the snapshot unset and adds a
 /// warning.
 /// </summary>
 public void CaptureEngineSnapshot(){ if(!Enterprise)return; try{ long logical=0;int resident=0,offloaded=0; foreach(var caches in BuildSession.Snapshot()) foreach(var (_,cache) in caches) foreach(var c in cache.Values) if(c is not null) if(c.State==CacheState.Offloaded) offloaded++; else if(c.Data is {} map){resident++;logical+=(long)map.Resolution.Area*map.NumberOfChannels*sizeof(float);}
  report.EngineSnapshot=new(logical,EngineMemoryCounters.RentedBytes,EngineMemoryCounters.PooledBytes,EngineMemoryCounters.DeadBytes,resident,offloaded);
 }catch{lock(gate)report.Warnings.Add("End-of-build engine cache snapshot unavailable.");} }
 /// <summary>
 /// The final Sample runs before disposed is set, because Sample returns early once disposed; a
 /// second Dispose returns at once.
 /// </summary>
 public void Dispose(){ lock(gate){if(disposed)return;timer?.Dispose();Sample();disposed=true;if(!Pro)return;try{report.ProcessCpuMilliseconds=(process!.TotalProcessorTime-cpu0).TotalMilliseconds;}catch{}if(Enterprise)report.GcAllocatedBytes=GC.GetTotalAllocatedBytes(false)-alloc0;process!.Dispose();
 // Totals sum only timed executions per node id and name, across all tiles.
 report.NodeTimings.AddRange(report.Executions.Where(x=>x.ElapsedMs is not null).GroupBy(x=>(x.NodeId,x.NodeName)).Select(x=>new SwarmNodeTiming(x.Key.NodeId,x.Key.NodeName,TimeSpan.FromMilliseconds(x.Sum(y=>y.ElapsedMs!.Value)))));
 if(nodeStarts.Count>0)report.Warnings.Add("Some node starts have no matching completion event."); if(limitWarn)report.Warnings.Add("Memory sample limit reached; peak sampling continued.");}}
}
