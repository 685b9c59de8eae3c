/*
 * Builds the layers of a node tree, reporting progress through events. Build runs a fixed chain of
 * static steps on this instance. PerformBuild invalidates unprocessed inputs, checks that the
 * output directory exists, collects and de-duplicates the layers to evaluate, then evaluates each
 * layer not already marked done and saves the non-save layers. NextBuild raises the finish events
 * and calls CHZ.N again. ClearOrphanCache sets a cache level on cached graphs that no save layer
 * port refers to.
 */
using A;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Layers.Primitives;
using Gaea.Services;
using Gaea.Services.Renderer;
using NLog;

namespace Gaea.Build.Builders
{
    /// <summary>
    /// Builder to build all layers in a tree. Caching is enabled.
    /// </summary>
    public class Builder : LLZ
    {
        /// <summary>
        /// Static, so one logger is shared by every Builder instance.
        /// </summary>
        private protected static readonly Logger log = LogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// True if build failed
        /// </summary>
        public bool Failed { get; set; }
        /// <summary>
        /// Current build number
        /// </summary>
        public int CurrentBuild { get; set; } = JBZ.N(1616);
        /// <summary>
        /// Total amount of builds
        /// </summary>
        public int TotalBuilds { get; set; } = JBZ.N(1620);

        /// <summary>
        /// Start the build
        /// </summary>
        public virtual void Build()
        {
            // These calls run in this order on the current instance; CHZ.N(this, false) also ends
            // NextBuild.
            ZDZ.N(this);
            YDZ.N(this);
            NDZ.N(this);
            XHZ.N(this);
            CHZ.N(this, false);
        }

        /// <summary>
        /// Load the cache
        /// </summary>
        public virtual void LoadCache()
        {
            // QDZ.N is applied to the XCZ.OY cache before either branch runs.
            QDZ.N(XCZ.OY, (CacheLevel) JBZ.N(1504), false);
            // If MXZ.D() is false and any layer from WSZ.N(XCZ.KY) is a TileInput, the code
            // reports it, calls JDZ.N and throws, so loading the cache ends with an exception.
            if ((MXZ.D()))
            {
                MXZ.E((CacheLevel)JBZ.N(1512));
            } else if ((WSZ.N(XCZ.KY).Any((LayerBase node) => node is TileInput)))
            {
                VSZ.N(ZBZ.N(6582));
                JDZ.N(this, false);
                throw new Exception(ZBZ.N(6695));
            }   
        }

        /// <summary>
        /// Perform the build
        /// </summary>
        public virtual void PerformBuild()
        {
            this.BuildStarted?.Invoke(this, null);
            this.BucketStarted?.Invoke(this, ZBZ.N(6810));
            // The match uses exact GetType equality, so subclasses of UnprocessedInput are not
            // invalidated here, unlike an `is` test.
            foreach (LayerBase item in WSZ.N(XBZ.N()).Where((LayerBase node) => node.GetType() == typeof(UnprocessedInput)))
            {
                TDZ.N(XCZ.VY, item, (BuildService.InvalidationMode)JBZ.N(1556));
            }
            ADZ.N(EUZ.N(), false);
            // When the directory from XMZ.N is missing, errors are logged and the method returns
            // before any layer is evaluated, although BuildStarted and BucketStarted have already
            // fired.
            if (!Directory.Exists(XMZ.N(EUZ.N())))
            {
                log.Error(ZBZ.N(6837), XMZ.N(EUZ.N()) ?? "");
                log.Error(ZBZ.N(6892));
                return;
            }

            int currentBuildPercentage = JBZ.N(1568);
            int totalBuilds = WSZ.N(XBZ.N()).Count;
            List<LayerBase> nodesBeingEvaluated = new List<LayerBase>();
            // When KDZ.N() is true, every layer is taken. Otherwise the start layers are those
            // passing TEZ.N, plus exact UnprocessedInput or TemporaryOutput layers, and CUZ.N's
            // result for each start layer is added.
            if ((KDZ.N()))
            {
                nodesBeingEvaluated.AddRange(WSZ.N(XBZ.N()));
            } else
            {
                foreach (LayerBase layer in WSZ.N(XBZ.N()).Where((LayerBase node) => TEZ.N(node) 
                                                                                      || node.GetType() == typeof(UnprocessedInput) 
                                                                                      || node.GetType() == typeof(TemporaryOutput)))
                {
                    nodesBeingEvaluated.AddRange(CUZ.N(EUZ.N(), layer));
                }
            }

            // A layer reached from several start layers would otherwise be evaluated more than
            // once; Distinct keeps one copy by LayerBase equality.
            IEnumerable<LayerBase> output = nodesBeingEvaluated.Distinct();
            
            foreach (LayerBase b in output)
            {
                LayerBase current = b;
                // Layers for which VDZ.N returns true are skipped and raise no events.
                if ((VDZ.N(current) == false))
                {
                    log.Info(ZBZ.N(6923) + TSZ.N(current));
                    this.BuildProgress?.Invoke(this, TSZ.N(current));
                    // current is passed by ref, so DUZ.N may replace it. The error check, the
                    // events, the save and the background task all use the replaced instance.
                    DUZ.N(EUZ.N(), ref current, false);
                    // A failing layer raises NodeError and is not saved, but NodeFinished still
                    // fires and the loop goes on. Failed is not set here.
                    if (YHZ.N(current))
                    {
                        log.Fatal(ZBZ.N(6944) + TSZ.N(current));
                        this.NodeError?.Invoke(this, TSZ.N(current));
                    } else if (current is SaveLayer == false)
                    {
                        // SaveLayer instances are never passed to ODZ.N.
                        this.NodeSaving?.Invoke(this, TSZ.N(current));
                        ODZ.N(this, current);
                    }   
                    this.NodeFinished?.Invoke(this, TSZ.N(current));
                    // current is declared inside the loop, so each Task.Run lambda captures its
                    // own layer. HEZ.N runs unawaited and may still be running while later layers
                    // are evaluated.
                    currentBuildPercentage += JBZ.N(1580);
                    // ReSharper disable once AccessToModifiedClosure
                    _ = Task.Run(() => { HEZ.N(this, current); });
                }
            }
        }

        /// <summary>
        /// Set up the next build
        /// </summary>
        public virtual void NextBuild()
        {
            // BucketFinished fires before BuildFinished; both run synchronously before CHZ.N.
            this.BucketFinished?.Invoke(this, ZBZ.N(6978));
            this.BuildFinished?.Invoke(this, null);
            CHZ.N(this, false);
        }

        /// <summary>
        /// Finish the build
        /// </summary>
        public virtual void FinishBuild(bool hasFailed = false)
        {
            // KLZ.YY is called only when BDZ.N() returns true.
            if ((BDZ.N()))
                KLZ.YY();
        }

        /// <summary>
        /// Clear out all the cached instances of other graph nodes
        /// </summary>
        /// <param name="layer">Current layer</param>
        public void ClearOrphanCache(LayerBase layer)
        {
            // Candidates come from CUZ.N over XCZ.VY for this layer, de-duplicated, and only those
            // for which VDZ.N is true are kept.
            IEnumerable<LayerBase> okGraphs = CUZ.N(XCZ.VY, layer).Distinct().Where((LayerBase node) => VDZ.N(node));
            foreach (LayerBase graph in okGraphs)
            {
                // A graph with the same UUZ.N key as the layer itself is never cleared.
                if (UUZ.N(graph) == UUZ.N(layer))
                {
                    continue;
                }

                // used becomes true as soon as any port of any exact-type SaveLayer in XCZ.GY has
                // a USZ.N value equal to the graph's key.
                bool used = JBZ.N(1596) != 0;
                foreach (LayerBase saveLayer in XCZ.GY.Where((LayerBase node) => node.GetType() == typeof(SaveLayer)))
                {
                    bool comparePortAsRenderable(Port port) => (USZ.N(port) == UUZ.N(graph));
                    if (ISZ.N(saveLayer).Any(comparePortAsRenderable))
                    {
                        used = (true);
                        break;
                    }
                }

                // The IDZ.N test depends on layer, not graph, so when it matches, every graph in
                // the loop is skipped.
                if (used || (IDZ.N(layer) ? 1 : 0) == JBZ.N(1604))
                    continue;
                // The ContainsKey check means SDZ.N only receives keys already present in XCZ.OY.
                if (XCZ.OY.ContainsKey(UUZ.N(graph)))
                {
                    SDZ.N(XCZ.OY, UUZ.N(graph), (CacheLevel) JBZ.N(1612));
                }
            }
        }

        #region Events

        /// <summary>
        /// BuildProgress, NodeSaving, NodeFinished and NodeError receive the TSZ.N text of the
        /// current layer; handlers run synchronously on the building thread.
        /// </summary>
        public event EventHandler<string>? BuildProgress;
        public event EventHandler<string>? NodeStarted;
        public event EventHandler<string>? NodeFinished;
        public event EventHandler<string>? NodeSaving;
        public event EventHandler? BuildStarted;
        public event EventHandler? BuildFinished;
        public event EventHandler<string>? BucketStarted;
        public event EventHandler<string>? BucketFinished;
        public event EventHandler<float>? NodeProgress;
        public event EventHandler<string>? NodeError;

        #endregion
    }
}
