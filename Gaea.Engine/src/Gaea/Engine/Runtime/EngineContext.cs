/*
 * EngineContext is a process-wide hub. It holds the current Terrain, the cache, the resource
 * manager, the renderer and the build service in static fields, and it publishes static events for
 * id, layer, message and progress notifications. Each Raise and Report method checks for a
 * subscriber before invoking, so raising with no handlers does nothing. Generate runs Reset on a
 * background worker and polls it against a timeout read from the cache. It can repeat with a new
 * seed. TrackLayerProgress connects layer notifications to the message and layer-progress events.
 * Save and rename paths update Title and then tell Globals that the save finished.
 */
using System;
using Gaea.Core;
using Gaea.Core.World;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.World;
using Gaea.Core.Resources;
using System.Diagnostics;
using System.Threading;

namespace Gaea.Engine.Runtime
{
    partial class EngineContext
    {
        /**
         * Private constructor
         */
        EngineContext()
        {
        }

        private readonly Lazy<EngineContext> _instance = new Lazy<EngineContext>(() => new EngineContext());

        internal EngineContext Instance
        {
            get { return _instance.Value; }
        }


        /// <summary>
        /// ScaleDivisor and ScaleMultiplier feed Definition.TrueScale, so changing them changes the
        /// scale every terrain reports on its next read.
        /// </summary>
        internal static int CurrentCount;
        internal static int TotalCount;
        internal static int ScaleDivisor = 100;
        internal static int ScaleMultiplier = 1;

        /// <summary>
        /// These static initializers run once before the type is first used. Reset later replaces
        /// the terrain and the renderer.
        /// </summary>
        private static Terrain _terrain = Pool.RequestTerrain();
        private static BZA _cache = new BZA();
        private static ResourceManager _resourceManager = new ResourceManager();


        internal delegate void IdHandler(Guid id);
        internal static event IdHandler IdNotified;


        internal delegate void LayerHandler(LayerBase layer);

        internal static event LayerHandler LayerNotified;


        internal delegate void NotifyHandler();

        internal static event NotifyHandler Notified;


        /// <summary>
        /// Generate resets _startTime, and the timeout is measured from that point.
        /// </summary>
        private static DateTime _startTime = DateTime.Now;
        private static DateTime _currentTime = DateTime.Now;


        internal delegate void MessageHandler(string msg);

        internal static event MessageHandler MessagePosted;


        static MQE _renderer = new MQE();
        static RQE _buildService = new RQE();
        static string _title = "Untitled";
        static Process _unity = null;


        internal delegate void ProgressHandler(int current, int total);

        internal static event ProgressHandler ProgressChanged;


        private static bool _cancellationPending;
        private static bool _cancellationSucceeded;
        private static bool _isPiped;
        static bool _isDirty = true;
        static bool _isViewport3D = true;

        /// <summary>
        /// Only the terrain and the renderer are replaced. The cache, resource manager, build
        /// service, title and event subscribers survive a reset.
        /// </summary>
        internal static void Reset()
        {
            _terrain = Pool.RequestTerrain();
            _renderer = new MQE();
        }

        internal static void Evaluate(string title)
        {
            EvaluateCore(title);
        }

        internal static void Evaluate(params String[] parts)
        {
            // The parts are joined with no separator, so "a", "b" becomes "ab".
            EvaluateCore(Concat(parts));
        }

        internal static BZA Cache
        {
            get { return _cache; }
            set { _cache = value; }
        }


        internal static Terrain Terrain
        {
            get { return _terrain; }
            set { _terrain = value; }
        }


        internal static ResourceManager ResourceManager
        {
            get { return _resourceManager; }
            set { _resourceManager = value; }
        }


        internal static MQE Renderer
        {
            get { return _renderer; }
            set { _renderer = value; }
        }


        internal static RQE BuildService
        {
            get { return _buildService; }
            set { _buildService = value; }
        }


        internal static bool IsDirty
        {
            get { return _isDirty; }
            set { _isDirty = value; }
        }


        internal static String Title
        {
            get { return _title; }
            set
            {
                _title = value;
            }
        }


        internal static String TitleWithoutMarker()
        {
            // Removes every asterisk, so "Scene*" gives "Scene".
            return _title.Replace("*", "");
        }


        internal static String Concat(params String[] parts)
        {
            // Null elements are treated as empty strings, but a null array makes string.Concat
            // throw.
            return string.Concat(parts);
        }


        internal static Process Unity
        {
            get
            {
                return _unity;
            }
            set { _unity = value; }
        }


        internal delegate void LayerProgressHandler(string layer, int p);

        internal static event LayerProgressHandler LayerProgressChanged;


        /// <summary>
        /// Expects a fraction. 0.37 is sent as 37, and because Math.Round rounds halves to even,
        /// 0.125 gives 12. Nothing is sent in the Classic workflow. When a handler is attached,
        /// Layers.Current must be non-null.
        /// </summary>
        internal static void ReportLayerProgress(double progress)
        {
            if (LayerProgressChanged != null && _terrain.Workflow != Workflow.Classic)
            {
                LayerProgressChanged(_terrain.Layers.Current.DisplayName, (int)Math.Round(progress * 100f));
            }
        }


        internal static void ReportBuilt(int current, int total)
        {
            if (MessagePosted != null)
            {
                // For example, 3 and 12 give "3 of 12 built".
                MessagePosted(current + " of " + total + " built");
            }
        }

        internal static void ReportBuilt(double progress)
        {
            if (MessagePosted != null)
            {
                // Convert.ToInt32 also rounds halves to even, so 0.125 gives "12% built" and 0.135
                // gives "14% built".
                MessagePosted(Convert.ToInt32(progress * 100f) + "% built");
            }
        }

        /// <summary>
        /// Keeps the last subscribed delegate so the next call can unsubscribe it.
        /// </summary>
        private static LayerHandler _layerProgressTracker;

        /// <summary>
        /// Each call replaces the handler added by the previous call, so every layer notification
        /// is reported once.
        /// </summary>
        internal static void TrackLayerProgress(int progress)
        {
            if (_layerProgressTracker != null)
            {
                LayerNotified -= _layerProgressTracker;
            }
            // The lambda captures progress when it is created, so every later layer notification
            // reports that same percentage until TrackLayerProgress is called again.
            _layerProgressTracker = delegate (LayerBase layer)
            {
                // The int is taken as a percentage and passed on as a fraction, which
                // ReportLayerProgress scales back to a percentage.
                ReportLayerProgress(Convert.ToDouble(progress) / 100d);
                ReportBuilt(Convert.ToInt32(_terrain.Layers.IndexOf(layer)), _terrain.Layers.Count);
                // Gives the layer's position as a fraction of the count, e.g. index 3 of 12
                // gives 0.25, which ReportBuilt turns into a percentage. An empty layer list
                // reports nothing here.
                if (_terrain.Layers.Count > 0)
                {
                    ReportBuilt(Convert.ToDouble(Convert.ToInt32(_terrain.Layers.IndexOf(layer))) / Convert.ToDouble(_terrain.Layers.Count));
                }
            };
            LayerNotified += _layerProgressTracker;
        }


        /// <summary>
        /// Each run starts Reset on a background thread, which does not keep the process alive, and
        /// then busy-waits with Thread.Yield until that thread ends. A run that passes the cache's
        /// GeneratorTimeoutMilliseconds calls Restart and aborts the worker. For count 3 there are
        /// three runs, each through a further recursive call, and the seed goes up by one before
        /// the second and before the third.
        /// </summary>
        internal static void Generate(int count = 1)
        {
            Thread worker = new Thread(() => Reset()) { IsBackground = true };
            worker.Start();

            // In the Graph and Simple workflows the current layer is reported at 75 before timing
            // begins. This needs Layers.Current to be non-null.
            if (LayerProgressChanged != null && (Terrain.Workflow == Workflow.Graph || Terrain.Workflow == Workflow.Simple))
            {
                LayerProgressChanged(_terrain.Layers.Current.DisplayName, 75);
            }
            _startTime = DateTime.Now;

            while (worker.IsAlive)
            {
                _currentTime = DateTime.Now;
                double elapsed = (_currentTime - _startTime).TotalMilliseconds;

                if (elapsed >= Cache.Get().IU().GeneratorTimeoutMilliseconds)
                {
                    Restart();
                    worker.Abort();
                }
                Thread.Yield();
            }

            if (count > 1)
            {
                _terrain.Layers.Seed = _terrain.Layers.Current.Seed + 1;
                Generate(count - 1);
            }
        }


        internal static bool CancellationPending
        {
            get { return _cancellationPending; }
            set { _cancellationPending = value; }
        }

        internal static bool CancellationSucceeded
        {
            get { return _cancellationSucceeded; }
            set { _cancellationSucceeded = value; }
        }

        internal static bool IsPiped
        {
            get { return _isPiped; }
            set { _isPiped = value; }
        }


        /// <summary>
        /// The current layer is hidden first, so it cannot win the search. Scanning from index 0,
        /// the first visible layer is selected, and each hidden layer passed over on the way is
        /// made visible. For example, [hidden, visible] makes index 0 visible and selects index 1.
        /// With limit 2, only indices 0 to 2 are examined. The final fallback selects index 0 when
        /// nothing is current.
        /// </summary>
        internal void SelectFirstVisible(LayerManager layers, int limit = -1)
        {
            if (layers.Current != null)
            {
                layers.Current.Visible = false;
            }

            for (int i = 0; i < layers.Count; ++i)
            {
                if (limit == -1)
                {
                    if (layers[i].Visible)
                    {
                        layers.Select(layers[i]);
                        break;
                    }
                    layers[i].Visible = true;
                }
                else if (i <= limit)
                {
                    if (layers[i].Visible)
                    {
                        layers.Select(i);
                        break;
                    }
                    layers[i].Visible = true;
                }
            }

            if (layers.Current == null)
            {
                layers.Select(layers[0]);
            }
        }


        internal void CompleteSave(String title)
        {
            // The title is set before the notification, so handlers of HandleSaveComplete see the
            // new name.
            Title = title;
            Globals.Instance.HandleSaveComplete(this, null);
        }


        internal void ResetName()
        {
            Title = "Untitled";
            Globals.Instance.HandleSaveComplete(this, null);
        }


        internal void ResetName(String title)
        {
            // Prefixing "" turns a null title into an empty string instead of storing null.
            Title = "" + title;
            Globals.Instance.HandleSaveComplete(this, null);
        }


        internal static bool IsViewport3D
        {
            get { return _isViewport3D; }
            set { _isViewport3D = value; }
        }


        internal static void RaiseNotified()
        {
            if (Notified != null)
            {
                Notified();
            }
        }


        internal static void RaiseLayerNotified(LayerBase layer)
        {
            if (LayerNotified != null)
            {
                LayerNotified(layer);
            }
        }


        internal static void RaiseIdNotified(Guid id)
        {
            if (IdNotified != null)
            {
                IdNotified(id);
            }
        }


        internal static void RaiseMessage(string message)
        {
            if (MessagePosted != null)
            {
                MessagePosted(message);
            }
        }


        internal static void RaiseProgress(int current, int total)
        {
            if (ProgressChanged != null)
            {
                ProgressChanged(current, total);
            }
        }


        internal static void RaiseLayerProgress(string layer, int progress)
        {
            if (LayerProgressChanged != null)
            {
                LayerProgressChanged(layer, progress);
            }
        }
    }
}
