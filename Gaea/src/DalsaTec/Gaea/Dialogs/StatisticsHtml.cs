// The page StatisticsWindow shows in WebView2: it asks the window for data (postMessage commands) and draws the snapshot, estimate and comparison it sends back.
namespace DalsaTec.Gaea.Dialogs;

internal static class StatisticsHtml
{
    internal const string Html = """
<!DOCTYPE html><html><head><meta charset="utf-8"><title>Statistics</title><style>
body{background:#101010;color:#ddd;font:13px Segoe UI,sans-serif;margin:16px}h2{font-size:15px;margin:18px 0 6px}
button,select{background:#2a2a2a;color:#ddd;border:1px solid #444;padding:4px 10px;margin-right:6px}
table{border-collapse:collapse;width:100%}td,th{border-bottom:1px solid #2a2a2a;padding:3px 6px;text-align:left}tr.n:hover{background:#222;cursor:pointer}
#msg{opacity:.7;margin-left:8px}.err{color:#e66}
</style></head><body>
<div><button onclick="cmd('refresh')">Refresh</button><button onclick="cmd('exportJson')">Export JSON</button><button onclick="cmd('exportMarkdown',{markdown:md()})">Export Markdown</button><button onclick="cmd('copy',{text:md()})">Copy</button>
Estimate at <select id="res" onchange="cmd('estimate',{resolution:+this.value})"></select><button onclick="cmd('compareResolutions')">Compare resolutions</button><span id="msg"></span></div>
<div id="snap"></div><div id="est"></div><div id="cmp"></div>
<script>
let snap=null;const $=id=>document.getElementById(id);
for(let r=512;r<=32768;r*=2)$('res').add(new Option(r,r,false,r==8192));
function cmd(command,data){chrome.webview.postMessage(Object.assign({command},data||{}))}
function esc(s){return String(s??'').replace(/[&<>"]/g,c=>({'&':'&amp;','<':'&lt;','>':'&gt;','"':'&quot;'}[c]))}
function bytes(b){b=+b||0;const u=['B','KB','MB','GB','TB'];let i=0;while(b>=1024&&i<4){b/=1024;i++}return b.toFixed(i?1:0)+' '+u[i]}
function facts(t,rows){return '<h2>'+t+'</h2><table>'+rows.map(r=>'<tr><td>'+r[0]+'</td><td>'+esc(r[1])+'</td></tr>').join('')+'</table>'}
function table(t,cols,rows,node){return '<h2>'+t+'</h2><table><tr>'+cols.map(c=>'<th>'+c[0]+'</th>').join('')+'</tr>'+rows.map(r=>'<tr'+(node&&r[node]!=null?' class="n" onclick="cmd(\'navigateNode\',{id:'+(+r[node])+'})"':'')+'>'+cols.map(c=>'<td>'+esc(c[1](r))+'</td>').join('')+'</tr>').join('')+'</table>'}
function show(s){snap=s;const t=s.totals,m=s.memory;const cl=[];s.clusters.forEach(c=>c.collections.forEach(p=>cl.push(Object.assign({cluster:c.name,nodeId:c.nodeId,nodeName:c.nodeName},p))));
$('snap').innerHTML='<p>Captured '+esc(s.capturedAt)+' at '+s.resolution+'</p>'+facts('Totals',[['Nodes',t.nodeCount],['Cache',bytes(t.byteMergedCacheBytes)],['Estimated node output',bytes(t.estimatedNodeOutputBytes)],['Build time',t.buildTime],['Exportables',t.exportableCount+' ('+t.exportableGroupCount+' outputs, '+t.exportablePreviewCount+' previews)'],['Nodes in error',t.nodesRed],['Nodes with warnings',t.nodesYellow]])
+facts('Memory',[['Working set',bytes(m.processWorkingSet)],['Managed heap',bytes(m.managedHeap)],['Allocated',bytes(m.allocatedBytes)],['GC gen 0 / 1 / 2',m.generationZero+' / '+m.generationOne+' / '+m.generationTwo]])
+table('Nodes',[['Name',r=>r.name],['Type',r=>r.metadata],['State',r=>r.state],['Cache status',r=>r.status],['Build time',r=>r.buildTime],['Cache',r=>bytes(r.cacheBytes)],['Estimated output',r=>bytes(r.estimatedOutputBytes)],['Error',r=>r.error]],s.nodes,'id')
+table('Caches',[['Cluster',r=>r.cluster],['Node',r=>r.nodeName],['Port',r=>r.port],['Resolution',r=>r.resolution],['Channels',r=>r.channels],['Intent',r=>r.renderIntent],['State',r=>r.state],['Last access',r=>r.lastAccess],['Size',r=>bytes(r.bytes)]],cl,'nodeId')}
function md(){if(!snap)return '';const t=snap.totals;return '# Gaea statistics\n\nCaptured '+snap.capturedAt+', resolution '+snap.resolution+'\n\n- Nodes: '+t.nodeCount+'\n- Cache: '+bytes(t.byteMergedCacheBytes)+'\n- Estimated node output: '+bytes(t.estimatedNodeOutputBytes)+'\n- Build time: '+t.buildTime+'\n\n| Node | Type | State | Build time | Cache |\n|---|---|---|---|---|\n'+snap.nodes.map(n=>'| '+n.name+' | '+n.metadata+' | '+n.state+' | '+n.buildTime+' | '+bytes(n.cacheBytes)+' |').join('\n')+'\n'}
chrome.webview.addEventListener('message',e=>{const {type,data}=e.data;
if(type=='snapshot')show(data);else if(type=='busy')$('msg').textContent=data.busy?'Working…':'';else if(type=='notice')$('msg').textContent=data.message;else if(type=='error')$('msg').innerHTML='<span class="err">'+esc(data.message)+'</span>';
else if(type=='estimate')$('est').innerHTML='<h2>Build estimate at '+data.resolution+'</h2><p>'+esc(data.errorMessage)+'</p><p>Peak '+bytes(data.peak)+', total '+bytes(data.total)+', releasable '+bytes(data.releasableBytes)+'</p>'+table('Export queue',[['#',r=>r.index],['Node',r=>r.name],['Output',r=>bytes(r.outputBytes)],['Resident',r=>bytes(r.residentBytes)],['Running',r=>bytes(r.runningBytes)],['Peak',r=>bytes(r.peakBytes)]],data.nodes,'nodeId');
else if(type=='comparison')$('cmp').innerHTML=table('Resolutions',[['Resolution',r=>r.resolution],['Peak',r=>bytes(r.peak)],['Total',r=>bytes(r.total)],['Error',r=>r.error]],data)});
</script></body></html>
""";
}
