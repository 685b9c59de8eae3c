using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.ExtensionMethods;
using Gaea.Services.Renderer;
using Gaea.Services.Unity;
using Gaea.Engine.Core.World;
using Gaea.Engine.Core.Types;
using Gaea.Engine.Core.Util;
using Gaea.Engine.Core.Node;

namespace Gaea.Engine.Core {
    // This was originally created because many node functions throw arbitrary things into here.
    internal class RepositoryB {
        // Used to save/load a terrain
        internal static Terrain Terrain = new Terrain();
        // The global memory cache for caching nodes
        internal static GlobalCache Cache = new GlobalCache();
        // How actions are broadcast to all attached clients.
        internal static RepositoryBB ResourceManager = new RepositoryBB();
        // Used to render the 'Default' set of channels. UI stuff basically
        internal static RenderService Renderer = new RenderService();
        // Used to render outside of default channel, Preview and Vista Channels
        internal static BuildService BuildService = new BuildService();
        // Signifies the Document is out of sync
        internal static bool IsDirty = false;
        // We need the ability to cancel a build process
        internal static bool CancellationPending = false;
        // The opposite of the above. Used as a sanity check
        internal static bool CancellationSucceeded = true;
        // Used to determine if rendering needs to be performed in Editor Channels
        internal static bool IsViewport3D = true;
        // Used to determine if Unity has been paired.
        internal static bool IsPiped = false;
        // The name of the current document.
        private static string _currentDocumentName = "Untitled";
        // Need to access Unity by Process ID
        internal static Process Unity = null;
        
        // Throttle Broadcast Progress
        private static DateTime _timeLastUpdatedLocal = DateTime.Now;
        private static DateTime _timeLastUpdatedClient = DateTime.Now;

        // Used for handling Build and Preview Progress
        internal static int _numerator = 0;
        internal static int _denominator = 100;
        internal static int _numerator2 = 0;
        internal static int _denominator2 = 1;
        
        internal static event LayerAddedHandler OnBroadcastLayerAdded;
        internal static event LayerRemoveHandler OnBroadcastLayerRemove;
        internal static event DocumentChangeHandler OnBroadcastDocumentChange;
        internal static event LoggerMessageHandler OnBroadcastLoggerMessage;
        internal static event BuildProgressHandler OnBroadcastBuildProgress;
        internal static event PreviewProgressHandler OnBroadcastPreviewProgress;
        internal delegate void LayerAddedHandler(LayerBase layer);
        internal delegate void LayerRemoveHandler(Guid id);
        internal delegate void DocumentChangeHandler();
        internal delegate void LoggerMessageHandler(string msg);
        internal delegate void BuildProgressHandler(int current, int total);
        internal delegate void PreviewProgressHandler(string layer, int p);
        // Giving the Lazy initializer a reference.
        internal static RepositoryB Instance => instance.Value;

        // Making this class a Singleton.
        private static readonly Lazy<RepositoryB> instance = new Lazy<RepositoryB>(() => new RepositoryB());

        // No one should be calling this except via the singleton class.
        private RepositoryB() { }


        // Resets the cancellation state and the reported progress.
        internal static void ResetBuildState() {
            // Both flags are restored before the counters are zeroed, so the zero-progress reports
            // go out in a non-cancelled state.
            CancellationSucceeded = true;
            CancellationPending = false;
            // A value of 0 skips the 250 ms throttle, so the reset is always reported.
            BroadcastLayerBuildCounter(0d);
            BroadcastNodeBuildCounter(0d);
        }

        // Opens the pipe to the client.
        internal static void StartPipe(int port = 3363) {
            // The pipe opens only when linked to Unity or acting as a swarm server; otherwise this
            // does nothing.
            if (Globals.IsUnityLinked || Globals.IsSwarmServer) {
                PipeService.Start(port, 1024);
                // Any earlier handler is removed first, so starting again still logs each received
                // message once.
                PipeService.OnReceivedText -= new ReceivedText(OnPipeReceivedText);
                PipeService.OnReceivedText += new ReceivedText(OnPipeReceivedText);
                PipeService.IsListening = true;
            }
        }

        internal static void StopPipe() {
            if (Globals.IsUnityLinked) {
                PipeService.IsListening = false;
            }
            // Stop is called even when the pipe was never started or not Unity-linked.
            PipeService.Stop();
        }

        private static void OnPipeReceivedText(string text) {
            BroadcastLoggerMessage(text);
        }

        // Broadcast
        internal static void BroadcastDocumentChange() {
            OnBroadcastDocumentChange?.Invoke();
        }

        internal static void BroadcastLayerAdded(LayerBase layer) {
            OnBroadcastLayerAdded?.Invoke(layer);
        }

        internal static void BroadcastLayerRemove(Guid id) {
            OnBroadcastLayerRemove?.Invoke(id);
        }

        internal static void BroadcastLoggerMessage(string msg) {
            OnBroadcastLoggerMessage?.Invoke(msg);
        }

        internal static void BroadcastBuildProgress(int N, int M) {
            OnBroadcastBuildProgress?.Invoke(N, M);
        }

        internal static void BroadcastPreviewProgress(string s, int N) {
            OnBroadcastPreviewProgress?.Invoke(s, N);
        }
        
        // For sending data back to the client that initiated the task.
        internal static void BuildAndSendAction(string N) {
            // Nothing is sent unless paired, and a message is dropped, not queued, while the pipe
            // is receiving.
            if (IsPiped && !PipeService.IsRecieving) {
                // We should not send data while the pipe is receiving.
                PipeService.Send(N);
            }
        }

        internal static void BuildAndSendAction(params string[] args) {
            // Joined with a trailing "|", so ("a", "b") is sent as "a|b|".
            BuildAndSendAction(BuildArgs(args));
        }
        
        internal static void ResetLayerBuildCounter(int max) {
            _numerator = 0;
            _denominator = max;
        }
        
        /// <summary>
        /// The default of 1 keeps the node percentage from dividing by zero before a real count is
        /// known.
        /// </summary>
        internal static void ResetNodeBuildCounter(int max = 1) {
            _numerator2 = 0;
            _denominator2 = max;
        }
        
        //  Increment Counters and Broadcast and/or Send Progress
        internal static void IncrementLayerBuildCounter() {
            _numerator++;
            IncrementLayerBuildCounter(_numerator, _denominator);
        }
        
        internal static void IncrementNodeBuildCounter() {
            _numerator2++;
            IncrementNodeBuildCounter(_numerator2, _denominator2);
        }


        /// <summary>
        /// Grows the total instead of the count, so progress falls back: 2 of 4 (50%) becomes 2 of
        /// 5 (40%).
        /// </summary>
        internal static void IncrementNodeRenderCounter() {
            _denominator2++;
            IncrementNodeBuildCounter(_numerator2, _denominator2);
        }

        // Send info back to client if consumed.
        // Deals with Unity, specifically. The broadcasts are rate limited.
        internal static void BroadcastLayerBuildCounter(double N) {
            // Layer progress to Unity is sent at most every 250 ms, except that 0 is always sent
            // so a reset is never lost.
            if (IsPiped) {
                // This is for Client mode, where Unity would like information about build progress.
                if (N == 0d || DateTime.Now.Subtract(_timeLastUpdatedLocal).TotalMilliseconds > 250) {
                    if (Repository.Instance.TargetLayer != null) {
                        Repository.Instance.TargetLayer.SetProgress(N);
                    }
                    PipeService.Send("0x26|" + N.ToString());
                    _timeLastUpdatedLocal = DateTime.Now;
                }
            }

            // This is used when Clients are requesting builds from a server.
            // Throttle Outgoing Reports
            if (Globals.ApplicationMode == ApplicationMode.BuildSwarm) {
                // Shares the same timestamp as the Unity branch, so when both apply, the first
                // update inside 250 ms suppresses the second.
                if (N == 0d || DateTime.Now.Subtract(_timeLastUpdatedLocal).TotalMilliseconds > 250) {
                    BroadcastNodeBuildCounter(N);
                    _timeLastUpdatedLocal = DateTime.Now;
                }
            }
        }

        internal static void IncrementLayerBuildCounter(int N, int M) {
            // Percentage from counts: 3 of 12 gives 25. An M of 0 yields infinity or NaN, not an
            // exception.
            BroadcastLayerBuildCounter((double)N / (double)M * 100d);
        }

        internal static void IncrementNodeBuildCounter(int N, int M) {
            BroadcastNodeBuildCounter((double)N / (double)M * 100d);
        }

        internal static void BroadcastNodeBuildCounter(double N) {
            // Node progress to the pipe is not throttled; every call sends.
            if (IsPiped) {
                PipeService.Send("0x27|" + N.ToString());
                _timeLastUpdatedClient = DateTime.Now;
            }

            // This is used when Clients are requesting builds from a server.
            if (Globals.ApplicationMode == ApplicationMode.BuildSwarm) {
                // Swarm preview reports are limited to one per 100 ms, and the pipe send above
                // resets that same timer.
                if (DateTime.Now.Subtract(_timeLastUpdatedClient).TotalMilliseconds > 100) {
                    BroadcastPreviewProgress(Repository.Instance.TargetLayer?.ToIndexedGuid(), (int)N);
                    _timeLastUpdatedClient = DateTime.Now;
                }
            }
            else {
                // Outside swarm mode the percentage is truncated and reported out of 100.
                BroadcastBuildProgress((int)N, 100);
            }
        }

        internal static void AddLayer(LayerBase layer, bool initialize = true, bool broadcast = true) {
            if (initialize) {
                layer.Initialize();
            }
            // Always appended; the cache entry is added only if missing, so re-adding a layer
            // keeps its existing cache.
            Repository.Layers.Items.Add(layer);
            if (!Cache.ContainsKey(layer.Id)) {
                Cache.Add(layer.Id, new CacheManager());
            }
            if (broadcast) {
                BroadcastLayerAdded(layer);
            }
        }

        internal static void RemoveLayer(LayerBase layer) {
            // A null layer triggers a sweep of orphaned cache entries instead of a removal.
            if (layer == null) {
                PurgeCache();
                return;
            }
            if (layer.IsOpen) {
                LayerEditor.Close(layer, true);
            }
            // Listeners are told before the cache entry and the list item go, so they can still
            // find the layer during the event.
            BroadcastLayerRemove(layer.Id);
            if (Cache.ContainsKey(layer.Id)) {
                Cache.Remove(layer.Id);
            }
            Repository.Layers.Items.Remove(layer);
        }

        // Connects the input port of the source to the output port of the target.
        internal static void ConnectLayers(ILayer source, ILayer target) {
            // Only the first In port of source and the first Out port of target are linked; if
            // either is missing, nothing changes.
            if (source.Ports.Any(p => p.Type == PortType.In)) {
                if (target.Ports.Any(p => p.Type == PortType.Out)) {
                    Port port = source.Ports.First(p => p.Type == PortType.In);
                    port.ConnectedLayer = target.Id;
                    port.ConnectedPort = target.Ports.First(p => p.Type == PortType.Out).Index;
                }
            }
        }

        // Removes cache entries whose layer no longer exists.
        internal static void PurgeCache() {
            // Orphans are gathered first because removing keys while enumerating Cache.Keys would
            // break the loop.
            List<Guid> orphans = new List<Guid>();
            foreach (Guid id in Cache.Keys) {
                if (Repository.Layers.Items.All(layer => layer.Id != id)) {
                    orphans.Add(id);
                }
            }
            foreach (Guid id in orphans) {
                Cache.Remove(id);
            }
        }

        internal void InsertLayers(LayerManager layers, int index = -1) {
            for (int i = 0; i < layers.Count; i++) {
                if (index == -1) {
                    Repository.Layers.Items.Add(layers[i]);
                }
                else {
                    // Layers keep their relative order from the given index: index 2 places them
                    // at 2, 3, 4 and so on.
                    Repository.Layers.Items.Insert(index + i, layers[i]);
                }
                // Unlike AddLayer, there is no existence check, so a layer id already in the cache
                // is added again.
                Cache.Add(layers[i].Id, new CacheManager());
            }
        }

        internal void Load(string path) {
        }

        internal void Save() {
            Save(Document);
        }

        internal void Save(string path) {
        }

        internal static string Document {
            get => _currentDocumentName;
            // Setting the name also copies the file name without its extension into the layer list
            // description.
            set {
                _currentDocumentName = value;
                if ((Repository.Layers) != null) {
                    Repository.Layers.Description = System.IO.Path.GetFileNameWithoutExtension(_currentDocumentName);
                }
            }
        }

        internal static string GetAssetsFolder() {
            // Assumes a four-character extension such as ".ter": "Map.ter" gives "Map_Assets". A
            // name shorter than four characters throws.
            string n = _currentDocumentName.Substring(0, _currentDocumentName.Length - 4) + "_Assets";

            if (!System.IO.Directory.Exists(n)) {
                System.IO.Directory.CreateDirectory(n);
            }
            return n;
        }

        
        /// <summary>
        /// Every item, including the last, is followed by "|"; no items give an empty string.
        /// </summary>
        internal static string BuildArgs(params string[] args) {
            System.Text.StringBuilder N = new System.Text.StringBuilder();
            foreach (string item in args) {
                N.Append(item + "|");
            }
            return N.ToString();
        }
    }
}
