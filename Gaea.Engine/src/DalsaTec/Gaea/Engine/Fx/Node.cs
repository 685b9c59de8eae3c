/*
 * Keeps a terrain node's ports, graph state, session cache keys, timing and job records, and
 * raises events when state, looks, cache state, port count, build time or prime change. A build
 * runs as PreBuild, then the subclass's Build, then PostBuild. PreBuild may swap the shared
 * context resolution for a local override, and PostBuild restores it. Build results go through the
 * map Commit, which clamps the map, blends it under a connected mask, and stores it in the session
 * cache either directly or through the modifier chain. Exports then read the cached maps back and
 * write them as one file, as a grid of tiles with matching edges, or as per-bucket raw files.
 * ToScript describes the parameters that differ from the registered defaults.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Text;
using Humanizer;
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine.Core;
using DalsaTec.Gaea.Engine.Utilities;
using Transformer = DalsaTec.Gaea.Engine.Utilities.Transformer;
using EngineSession = global::ProjectSession;

namespace DalsaTec.Gaea.Engine.Fx
{
    using Cs = Core.Constants;

    /// <summary>
    ///     Base node class
    /// </summary>
    [Serializable]
    public class Node : IPropable
    {
        internal const float NONZEROMIN = 0.0001f;
        private int _id;
        private int _version;
        private string _name;
        [JsonIgnore] private NodeState _state;
        [JsonIgnore] private ExportState _exportState;
        private string _error;
        private NodeSize _nodeSize;
        private int _customColor;
        private Float2 _position;
        private StateOverride _stateOverride;
        private bool _expanded;
        private int _index;
        private bool _ignoreUnderlay;
        private bool _locked;
        private RenderIntent? _renderIntent;
        private List<SaveDefinition> _saveDefinitions;
        private SaveDefinition _saveDefinition;
        /// <summary>
        /// The default pair of ports is order-dependent: In reads index 0 and Out reads index 1, so
        /// any replacement list must keep an input first and the primary output second.
        /// </summary>
        private List<Port> _ports = [new(Cs.Port.X) { Type = PortType.In | PortType.Mask }, new Port(Cs.Port.Y) { Type = PortType.Out | PortType.Primary | PortType.Underlay }];
        private bool _canMask = true;
        private List<Modifier> _modifiers = [];
        private bool _isHQ;
        protected NodeMetadata _metadata;
        private int _buildOrder;
        private int _group;
        private bool _isDirty;
        private NodeCacheStatus _cacheStatus;
        private int _nearestHeightfield;
        private string _parity;
        private string _lastParity;
        /// <summary>
        /// Name-to-port lookup behind P, built on first use and never rebuilt here, so ports added
        /// or renamed later are missing from it.
        /// </summary>
        [JsonIgnore] private Dictionary<string, Port> _p;
        private Dictionary<string, bool> _visibilityTable;
        private Dictionary<string, bool> _enableTable;
        private DateTime _lastUpdate = DateTime.MinValue;
        private float _buildTime;
        private BuildResolution _resolution = BuildResolution.Default;
        private Guid _thumbprint;
        private List<Guid> _jobs = [];
        private Guid _jobID = Guid.Empty;
        /// <summary>
        /// When set, this context takes precedence over the orchestrator's current context for
        /// every member that reads context.
        /// </summary>
        internal BuildContext _localContext;
        private bool _gizmoAllowed = true;
        /// <summary>
        /// X extent of the run resolution saved by PreBuild while a local override is active; zero
        /// means no override is in force.
        /// </summary>
        [JsonIgnore] private int _oldResolution;

        /// <summary>
        ///     Seeds remembered by the node
        /// </summary>
        [JsonIgnore]
        internal List<int> SeedMemory = [];

        /// <summary>Gives every seed parameter of the node a new random seed.</summary>
        internal void GenerateNewSeed()
        {
            foreach (var property in GetType().GetProperties())
                if (property.CanWrite && (Attribute.GetCustomAttribute(property, typeof(ParameterAttribute)) as ParameterAttribute)?.ParameterType == Parameters.Seed)
                    property.SetValue(this, Global.GetRandomSeed());
        }

        /// <summary>
        ///     Constructor
        /// </summary>
        public Node()
        {
            // The field initialisers have already built the default ports, so In is valid here.
            // Any classification other than Other adds the Default, External and Hide flags to the
            // primary input, keeping the flags it already has.
            var attribute = AttributeHelper.GetAttribute(this, typeof(ClassificationAttribute)) as ClassificationAttribute;
            if (attribute != null && attribute.Classification != Classification.Other)
            {
                In.Type |= PortType.Default | PortType.External | PortType.Hide;
            }
        }

        #region Doubly serialized properties

        /// <summary>
        ///     ID for node
        /// </summary>
        [Category("Internal")]
        public int Id
        {
            get => _id;
            set => _id = value;
        }

        /// <summary>
        ///     Version of node
        /// </summary>
        [Category("Internal")]
        public int Version
        {
            get => _version;
            set => _version = value;
        }

        /// <summary>
        ///     Name of node
        /// </summary>
        [Category("Graph")]
        public string Name
        {
            get => _name;
            set => _name = value;
        }

        /// <summary>
        ///     Node state
        /// </summary>
        [Category("Internal")]
        [JsonIgnore]
        public NodeState State
        {
            get => _state;
            set
            {
                // The event fires on every assignment, even when the new value equals the old one.
                _state = value;
                RaiseStateChanged();
            }
        }

        /// <summary>
        ///     How the node is being exported if at all
        /// </summary>
        [Category("Internal")]
        [JsonIgnore]
        public ExportState ExportState
        {
            get => _exportState;
            set
            {
                // Shares the StateChanged event, so listeners receive the node state and not the
                // export state that changed.
                _exportState = value;
                RaiseStateChanged();
            }
        }

        /// <summary>
        ///     Recorded last error
        /// </summary>
        [Category("Internal")]
        [JsonIgnore]
        public string LastError
        {
            get => _error;
            set => _error = value;
        }

        /// <summary>
        ///     Node size
        /// </summary>
        [Category("Graph")]
        public NodeSize NodeSize
        {
            get => _nodeSize;
            set => _nodeSize = value;
        }

        /// <summary>
        ///     Custom color as integer
        /// </summary>
        [Category("Graph")]
        public int CustomColor
        {
            get => _customColor;
            set
            {
                // Listeners get the color trigger key and can repaint without treating the node as
                // changed for builds.
                _customColor = value;
                RaiseCosmeticChange(Cs.CosmeticTrigger.Color);
            }
        }

        /// <summary>
        ///     Node position [2D]
        /// </summary>
        [Category("Graph")]
        public Float2 Position
        {
            get => _position;
            set => _position = value;
        }

        /// <summary>
        ///     Node state override
        /// </summary>
        [Category("Graph")]
        public StateOverride StateOverride
        {
            get => _stateOverride;
            set
            {
                _stateOverride = value;
                RaiseStateChanged();
            }
        }

        /// <summary>The node takes part in builds: it is not muted or bypassed by the user.</summary>
        [JsonIgnore]
        public bool Enabled => StateOverride is not (StateOverride.Bypassed or StateOverride.UserMute);

        /// <summary>The node also runs in previews: an ExecuteOnBuild node runs only in builds.</summary>
        [JsonIgnore]
        public bool EnabledForPreview => Enabled && StateOverride != StateOverride.ExecuteOnBuild;

        /// <summary>The node's cached maps in the current build cluster, by port name.</summary>
        [JsonIgnore]
        internal CacheCollection Cache => EngineSession.GetCacheCollection(Id, context.Cluster) ?? new CacheCollection();

        /// <summary>An optional preview colouring a host sets on the node; while unset the node colours its preview itself.</summary>
        [JsonIgnore]
        public Func<Map, Map>? Custom { get; set; }

        /// <summary>
        ///     Node is expanded
        /// </summary>
        [Category("Graph")]
        public bool IsExpanded
        {
            get => _expanded;
            set => _expanded = value;
        }

        /// <summary>
        ///     Index of node in graph
        /// </summary>
        [Category("Graph")]
        public int GraphIndex
        {
            get => _index;
            set => _index = value;
        }


        /// <summary>
        ///     Ignores underlay port
        /// </summary>
        [Category("Graph")]
        public bool IgnoreUnderlay
        {
            get => _ignoreUnderlay;
            set => _ignoreUnderlay = value;
        }

        /// <summary>
        ///     Indicates whether or not preview is locked on this node
        /// </summary>
        [JsonIgnore]
        public bool IsPreviewLocked => EngineSession.LockedNodeId == Id;

        /// <summary>
        ///     When true, prevents changes to node
        /// </summary>
        [Category("Graph")]
        public bool IsLocked
        {
            get => _locked;
            set => _locked = value;
        }

        /// <summary>
        ///     The value of a node's output port render intent can be overridden programmatically for special cases
        /// </summary>
        [Category("Build")]
        public RenderIntent? RenderIntentOverride
        {
            get => _renderIntent;
            set => _renderIntent = value;
        }

        /// <summary>
        ///     Isolated save definitions
        /// </summary>
        [Category("Build")]
        public List<SaveDefinition> SaveDefinitions
        {
            get => _saveDefinitions;
            set => _saveDefinitions = value;
        }

        /// <summary>
        ///     Node cluster isolated save definition
        /// </summary>
        [Category("Build")]
        public SaveDefinition SaveDefinition
        {
            get => _saveDefinition;
            set => _saveDefinition = value;
        }

        /// <summary>
        ///     Returns node directives
        /// </summary>
        [Category("Internal")]
        public string[] Directives => Metadata?.Directives ?? [];
        #endregion

        #region Singly serialized collections

        /// <summary>
        ///     Returns node's primary input port
        /// </summary>
        [JsonIgnore]
        [Browsable(false)]
        internal Port In => Ports[0];

        /// <summary>
        ///     Returns node's primary output port
        /// </summary>
        [JsonIgnore]
        [Browsable(false)]
        internal Port Out => Ports[1];

        /// <summary>
        ///     Returns all input ports
        /// </summary>
        [JsonIgnore]
        [Browsable(false)]
        internal Port[] Ins => Ports.Where(x => x.Type.HasFlag(PortType.In)).ToArray();

        /// <summary>
        ///     Returns all output ports
        /// </summary>
        [JsonIgnore]
        [Browsable(false)]
        internal Port[] Outs => Ports.Where(x => x.Type.HasFlag(PortType.Out)).ToArray();

        /// <summary>
        ///     The port of the given name (null if none), and the map connected to a port
        /// </summary>
        internal Port GetPort(string name) => Ports.FirstOrDefault(x => x.Name == name);

        internal Map GetMap(Port port) => port?.GetMap();

        internal Map GetMap(string portName) => GetPort(portName)?.GetMap();

        /// <summary>
        ///     The cached output of a node (by id) on the given port, from the last build
        /// </summary>
        internal Cache Snapshot(int nodeId, string port) => ProjectSession.FindOutputCache(nodeId, port);

        /// <summary>
        ///     Returns all active exports
        /// </summary>
        [JsonIgnore]
        [Browsable(false)]
        internal Port[] Exportables => Outs.Where(x => x.IsExporting).ToArray();

        /// <summary>
        ///     Ports
        /// </summary>
        [Category("Collections")]
        public List<Port> Ports
        {
            get => _ports;
            set => _ports = value;
        }

        /// <summary>
        ///     States whether or not this node allows to be masked
        /// </summary>
        [JsonIgnore]
        public bool CanMask
        {
            get => _canMask;
            set => _canMask = value;
        }

        /// <summary>
        ///     States whether or not this node is maskable
        /// </summary>
        [JsonIgnore]
        public bool IsMaskable
        {
            get
            {
                // Color-classified nodes are never maskable, whatever CanMask says; every other
                // classification defers to CanMask.
                switch (Metadata.Classification)
                {
                    case Classification.Color:
                        return false;
                }
                return CanMask;
            }
        }

        /// <summary>
        ///     Modifiers
        /// </summary>
        [Category("Collections")]
        public List<Modifier> Modifiers
        {
            get => _modifiers;
            set => _modifiers = value;
        }
        #endregion

        #region Events

        /// <summary>
        ///     Updates the user interface for this node
        /// </summary>
        internal virtual void UpdateUI()
        {
        }

        /// <summary>
        /// Base implementation copies nothing; subclasses copy their own fields into the target.
        /// </summary>
        internal virtual void CopyTo(Node node)
        {
        }

        /// <summary>
        /// Internal method reconstructs references to state not serialized across instances
        /// </summary>
        internal virtual void Reconstruct()
        {
            // Override this method to reconstruct items not serialized across instances
        }

        /// <summary>
        ///     Returns any generally problematic issues with node
        /// </summary>
        /// <returns></returns>
        internal virtual string[] CheckValidity()
        {
            // Only ports flagged as required are checked, and an empty array means the node is
            // valid.
            List<string> messages = [];
            foreach (Port port in _ports)
            {
                if (port.IsRequired)
                {
                    if (port.IsConnected)
                    {
                        var map = NodeOps.GetResult(port);
                        // A connected required port fails when its upstream result is missing or
                        // its resolution differs from the active context's, for example a 512
                        // input feeding a 1024 build.
                        if (map == null || map.Resolution != context.Resolution) messages.Add("Port \"" + port.Name + "\" requires same resolution as node");
                    }
                    else
                    {
                        messages.Add("Port \"" + port.Name + "\" is required");
                    }
                }
            }
            return messages.ToArray();
        }

        /// <summary>
        ///     Returns a visual string representation of this object
        /// </summary>
        /// <returns>A non-introspective visual string representation of this object</returns>
        public override string ToString()
        {
            // Shows the id and name only, such as Node [7] - 'Erosion, for logs and debugging.
            return $"Node [{Id}] - '{Name}";
        }

        #region Event Raisers

        public delegate void StateChangedHandler(object sender, NodeState state);

        public delegate void CosmeticChangeHandler(object sender, string param);

        public event StateChangedHandler StateChanged;

        protected virtual void RaiseStateChanged()
        {
            // Passes the current State, so ExportState and StateOverride changes also report the
            // node state.
            StateChanged?.Invoke(this, State);
        }

        public event CosmeticChangeHandler CosmeticChange;

        protected virtual void RaiseCosmeticChange(string param)
        {
            CosmeticChange?.Invoke(this, param);
        }

        public delegate void CacheStateChangedHandler(object sender, NodeCacheStatus state);

        public event CacheStateChangedHandler CacheStateChanged;

        protected virtual void RaiseCacheStateChanged()
        {
            CacheStateChanged?.Invoke(this, CacheStatus);
        }

        public delegate void PortCountChangedHandler(object sender);

        public event PortCountChangedHandler PortCountChanged;

        protected virtual void RaisePortCountChanged()
        {
            PortCountChanged?.Invoke(this);
        }

        public delegate void BuildTimeUpdatedHandler(object sender);

        public event BuildTimeUpdatedHandler BuildTimeUpdated;

        protected virtual void RaiseBuildTimeUpdated()
        {
            BuildTimeUpdated?.Invoke(this);
        }

        public delegate void PrimeChangedHandler(object sender, string newPrime);

        public event PrimeChangedHandler PrimeChanged;

        protected internal virtual void RaisePrimeChanged(string newPrime)
        {
            PrimeChanged?.Invoke(this, newPrime);
        }
        #endregion
        #endregion

        #region Temporally serialized properties

        /// <summary>
        ///     Icon text
        /// </summary>
        [JsonIgnore]
        [Category("Private")]
        internal string IconText { get; set; } = string.Empty;

        /// <summary>
        ///     Holds string values that are recovered if JSON runs into deserializing errors
        /// </summary>
        [JsonIgnore]
        public string RecoveredData { get; set; }

        /// <summary>
        ///     Contains the secondary data to present to UI
        /// </summary>
        [JsonIgnore]
        internal string Secondary { get; set; }

        /// <summary>
        ///     Node purge description and future UI markers
        /// </summary>
        [JsonIgnore]
        internal Purge Purge { get; set; }

        /// <summary>
        /// Timing data for the node, left out of serialisation with the other session-only values.
        /// </summary>
        [JsonIgnore]
        internal NodeTiming MemoryInfo { get; set; }

        /// <summary>
        ///     Local resolution override for this node
        /// </summary>
        public Resolution? OverrideResolution { get; set; }

        /// <summary>
        ///     States whether or not node is masked
        /// </summary>
        internal bool IsMasked => NodeOps.GetPort(this, "Mask") != null;

        /// <summary>
        ///     Props associative array
        /// </summary>
        internal Dictionary<string, PropertyInfo> Props { get; set; }

        /// <summary>
        ///     States whether or not this node is the same type as a heightfield
        /// </summary>
        internal bool IsHeightfield
        {
            get
            {
                // World-unit intent counts only when the node is not color, so a Color-classified
                // node with a world-units override still reports false.
                if (RenderIntentOverride == RenderIntent.WorldUnits || Out.RenderIntent == RenderIntent.WorldUnits) return IsColor == false;
                return false;
            }
        }

        /// <summary>
        ///     States whether or not this node is the same type as a color data pool
        /// </summary>
        internal bool IsColor
        {
            get
            {
                switch (Metadata.Classification)
                {
                    case Classification.Color:
                        return true;
                }
                // A non-color classification can still count as color through the primary output's
                // render intent.
                return Out.RenderIntent == RenderIntent.Color;
            }
        }
        #endregion

        #region Unlogged, unmemorized, untracked properties

        /// <summary>
        ///     Indicates that it's okay to use HQ if this node is configured for it
        /// </summary>
        [JsonIgnore]
        [Category("Session")]
        public bool IsHQ
        {
            get => _isHQ;
            set
            {
                _isHQ = value;
                RaiseCosmeticChange(Cs.CosmeticTrigger.Quality);
            }
        }

        /// <summary>
        ///     Node metadata reference
        /// </summary>
        [JsonIgnore]
        [Category("Session")]
        public NodeMetadata Metadata =>
            _metadata ??= PluginRegistry.Metadata[GetType().Name];

        /// <summary>
        ///     Build order for this node maintained by engine, not user manipulated. 0=none
        /// </summary>
        [JsonIgnore]
        [Category("Session")]
        public int BuildOrder
        {
            get => _buildOrder;
            set => _buildOrder = value;
        }

        /// <summary>
        ///     Used for grouping nodes allowing for bursts of calculations for efficiency
        /// </summary>
        [JsonIgnore]
        [Category("Session")]
        public int Group
        {
            get => _group;
            set => _group = value;
        }

        /// <summary>
        ///     States whether or not this node needs recomputing
        /// </summary>
        [JsonIgnore]
        [Category("Session")]
        public bool IsDirty
        {
            get => _isDirty;
            set => _isDirty = value;
        }

        /// <summary>
        ///     Indicates state of cache for node
        /// </summary>
        [JsonIgnore]
        [Category("Session")]
        public NodeCacheStatus CacheStatus
        {
            get => _cacheStatus;
            set => _cacheStatus = value;
        }

        /// <summary>
        ///     Nearest heightfield to this node in blackbox
        /// </summary>
        [JsonIgnore]
        [Category("Session")]
        public int NearestHeightfield
        {
            get => _nearestHeightfield;
            set => _nearestHeightfield = value;
        }

        /// <summary>
        ///     Cached card state used for checking against incoming states
        /// </summary>
        [JsonIgnore]
        [Category("Session")]
        public string Parity
        {
            get => _parity;
            set => _parity = value;
        }

        /// <summary>
        ///     Cached last card state used for checking against incoming states
        /// </summary>
        [JsonIgnore]
        [Category("Session")]
        public string LastParity
        {
            get => _lastParity;
            set => _lastParity = value;
        }

        /// <summary>
        ///     Synthetic port names
        /// </summary>
        [JsonIgnore]
        internal Dictionary<string, Port> P => _p ??= Ports.Select(x => new KeyValuePair<string, Port>(x.Name, x)).ToDictionary();

        /// <summary>
        ///     Returns information about the card
        /// </summary>
        internal string GetParityString()
        {
            // Key made of the Id and, for each connected input, the port name, the upstream port
            // name, the upstream node Id and this node's Thumbprint. Changing the wiring or
            // calling Touch changes the string.
            var stringBuilder = new StringBuilder();
            stringBuilder.Append($"[{Id}");
            foreach (var port in Ins.Where(port => port.IsConnected))
            {
                stringBuilder.Append($"[{port.Name}:{port.Connection.Target.Name}:{port.Connection.Target.Parent.Id}:{Thumbprint}]");
                // Each pass strips these tokens from the whole builder, so text added earlier is
                // stripped again; ports that differ only by these tokens give the same key.
                stringBuilder.Replace(".001", string.Empty).Replace("Begin", string.Empty).Replace("From", string.Empty).Replace("End", string.Empty);
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        ///     Updates card state based on ports
        /// </summary>
        internal bool UpdateParity()
        {
            // The previous key is kept so the two can be compared; the method returns true when
            // the orchestrator's key has not changed since the last call.
            LastParity = Parity;
            Parity = BuildOrchestrator.GetParityKey(this, false);
            return LastParity == Parity;
        }

        /// <summary>
        ///     Keeps a table of what parameters are visible
        /// </summary>
        [JsonIgnore]
        [Category("Session")]
        public Dictionary<string, bool> VisibilityTable
        {
            get => _visibilityTable;
            set => _visibilityTable = value;
        }

        /// <summary>
        ///     Keeps a table of what parameters are enabled for editing
        /// </summary>
        [JsonIgnore]
        [Category("Session")]
        public Dictionary<string, bool> EnableTable
        {
            get => _enableTable;
            set => _enableTable = value;
        }

        /// <summary>
        ///     Returns information about the card
        /// </summary>
        internal string GetPropertyParityString()
        {
            // One value per parameter-attributed property, in the order GetParameters returns
            // them, each followed by a colon. A null parameter value throws on ToString.
            var properties = NodeOps.GetParameters(this);
            var stringBuilder = new StringBuilder();
            foreach (var propertyInfo in properties)
            {
                var attr = propertyInfo.GetCustomAttributes(false).FirstOrDefault(x => x is ParameterAttribute);
                if (attr is ParameterAttribute)
                {
                    stringBuilder.Append($"{propertyInfo.GetValue(this).ToString()}:");
                }
            }
            return stringBuilder.ToString().TrimEnd('~');
        }

        /// <summary>
        ///     Builds the tables of visible and enabled parameters
        /// </summary>
        internal void CreateVisibilityTable()
        {
            // Both tables are replaced outright, so they reflect the attribute defaults and drop
            // any flags set at runtime.
            VisibilityTable = new Dictionary<string, bool>();
            EnableTable = new Dictionary<string, bool>();
            foreach (var propertyInfo in NodeOps.GetParameters(this))
            {
                // Every property from GetParameters must carry a ParameterAttribute, and names
                // must be unique, or Add throws.
                var attribute = NodeOps.GetAttribute(propertyInfo, typeof(ParameterAttribute)) as ParameterAttribute;
                VisibilityTable.Add(propertyInfo.Name, attribute.IsVisible);
                EnableTable.Add(propertyInfo.Name, attribute.IsEnabled);
            }
        }
        #endregion

        #region Session properties/caching data

        /// <summary>
        ///     States when node was last updated
        /// </summary>
        [JsonIgnore]
        [Category("Session")]
        public DateTime LastUpdate
        {
            get => _lastUpdate;
            set => _lastUpdate = value;
        }

        /// <summary>
        ///     Last build session time for node in milliseconds
        /// </summary>
        [JsonIgnore]
        [Category("Session")]
        public float BuildTime
        {
            get => _buildTime;
            set
            {
                _buildTime = value;
                // Listeners hear of every assignment, so the readout can refresh as soon as timing
                // is stored.
                RaiseBuildTimeUpdated();
            }
        }

        /// <summary>
        ///     Last build session resolution
        /// </summary>
        [JsonIgnore]
        [Category("Session")]
        public BuildResolution Resolution
        {
            get => _resolution;
            set => _resolution = value;
        }

        /// <summary>
        ///     Last operation conditional. Used to determine if cached results are valid.
        /// </summary>
        [Category("Session")]
        public Guid Thumbprint
        {
            get => _thumbprint;
            set => _thumbprint = value;
        }

        /// <summary>
        ///     Triggers state change
        /// </summary>
        internal void Touch()
        {
            // A fresh random Guid makes Thumbprint, and therefore the parity string, differ from
            // every earlier value, which forces cached results to be treated as stale.
            Thumbprint = Guid.NewGuid();
        }

        /// <summary>
        ///     Working history of jobs
        /// </summary>
        [Category("Session")]
        [JsonIgnore]
        public List<Guid> Jobs
        {
            get => _jobs;
            set => _jobs = value;
        }

        /// <summary>
        ///     Current job
        /// </summary>
        [Category("Session")]
        [JsonIgnore]
        public Guid JobID
        {
            get => _jobID;
            set => _jobID = value;
        }

        /// <summary>
        ///     Returns true if the last job ID recorded for the node is the same as current job, or if no jobs are recorded
        /// </summary>
        internal bool IsJobFinished => Jobs.Count == 0 || JobID == Jobs.Last();
        #endregion

        #region Memory

        /// <summary>
        ///     Node memories
        /// </summary>
        [JsonIgnore]
        public List<object> Memories = [];
        #endregion
        #region Running operations

        /// <summary>
        ///     Adds a new job ID for this node.
        /// </summary>
        internal void AddJob()
        {
            // With job logging off this is a no-op; when on, it appends a new Guid as the newest
            // entry.
            if (EngineFlags.LogJobs == false) return;
            Jobs.Add(Guid.NewGuid());
        }

        /// <summary>
        ///     Adds a new current job ID for this node.
        /// </summary>
        internal void StartJob()
        {
            // Makes sure at least one job exists, then makes the newest entry the current one, so
            // IsJobFinished reports true right after this call.
            if (EngineFlags.LogJobs == false) return;
            if (Jobs.Count == 0) AddJob();
            JobID = Jobs.Last();
        }

        /// <summary>
        ///     Clears all recorded jobs.
        /// </summary>
        internal void ClearJobs()
        {
            // Clears the history whatever the logging flag, after which IsJobFinished is true.
            Jobs.Clear();
        }
        #endregion

        #region Serialization and migration

        internal virtual void Migrate()
        {
        }

        /// <summary>
        /// Prevents thumbprint from serializing when preferences are set not to
        /// </summary>
        public bool ShouldSerializeThumbprint()
        {
            // Newtonsoft.Json's ShouldSerialize naming convention makes Thumbprint appear in saved
            // JSON only when relative paths are enabled.
            return FileUtils.UseRelativePaths;
        }
        #endregion

        #region Port evaluation
        /// <summary>
        ///     Dictates whether or not node's output is height based or mask/color
        /// </summary>
        internal void RenderAsHeightfield(bool main = true)
        {
            // Passing main as false applies the intent to every non-primary output instead of the
            // primary one.
            SetIntent(RenderIntent.WorldUnits, main);
        }

        public virtual void WhenInvalidated()
        {
        }

        /// <summary>
        ///     Dictates whether or not node's output is height based or mask/color
        /// </summary>
        internal void RenderAsMask(bool main = true)
        {
            SetIntent(RenderIntent.Normalized, main);
        }

        /// <summary>
        ///     Dictates whether or not node's output is height based or mask/color
        /// </summary>
        internal void RenderAsColor(bool main = true)
        {
            SetIntent(RenderIntent.Color, main);
        }
        #endregion

        /// <summary>
        /// Only one group is changed per call: either the primary Out port or every non-primary
        /// output, never both.
        /// </summary>
        internal void SetIntent(RenderIntent intent, bool main = true)
        {
            if (main)
            {
                Out.RenderIntent = intent;
            }
            else
            {
                foreach (var port in Outs)
                {
                    // Skips primary outputs so Out keeps its intent when secondary outputs are
                    // set.
                    if (port.IsPrimary()) continue;
                    port.RenderIntent = intent;
                }
            }
        }

        /// <summary>
        ///     Depending on implementation, this method will return a new port to add
        /// </summary>
        internal virtual Port AddNewPort()
        {
            return null;
        }

        /// <summary>
        ///     Sets read out tag
        /// </summary>
        internal string GetReadout(string src)
        {
            // Replaces each placeholder token in the template. For example, a BuildTime of 1500 ms
            // fills the build time token with a humanized "1 second" and the build frame token
            // with the number formatted by the app's number format.
            var m = Metadata;
            return src
                .Replace(Cs.Token.BuildFrame, BuildTime.ToString("0.0"))
                .Replace(Cs.Token.BuildTime, TimeSpan.FromMilliseconds(BuildTime).Humanize(minUnit: Humanizer.TimeUnit.Millisecond))
                .Replace(Cs.Token.Secondary, Secondary)
                .Replace(Cs.Token.Family, m.Family)
                .Replace(Cs.Token.Name, Name);
        }

        #region Overriding


        /// <summary>
        ///     Where the magic happens. Use this method to compute this node per build context
        /// </summary>
        internal virtual void Build()
        {
        }

        /// <summary>
        ///     Gets build context
        /// </summary>
        internal BuildContext context => _localContext ?? BuildOrchestrator.CurrentContext;

        /// <summary>
        ///     Retrieves any map for color export
        /// </summary>
        internal virtual Map GetCustomColorMap()
        {
            return null;
        }

        /// <summary>
        ///     Retrieves any custom print
        /// </summary>
        internal virtual int GetCustomUnderlay()
        {
            // Base nodes report 2; subclasses return their own underlay value.
            return 2;
        }
        #endregion

        #region Streamlined nodes methods

        /// <summary>
        ///     Internal method, called from streamlined nodes to apply modifications
        /// </summary>
        internal void ApplyModifiers()
        {
            // Get preApplied data
            var src = EngineSession.FindCache(Id, context.Cluster, PortBuild.MODONLY);
            // The MODONLY cache holds the unmodified map. When it is absent, it is seeded from a
            // copy of the active PREAPP cache, and with no PREAPP cache there is nothing to
            // modify, so the method returns.
            if (src == null)
            {
                var source = EngineSession.FindCache(Id, BuildOrchestrator.CurrentContext.Cluster, PortBuild.PREAPP);
                if (source == null)
                {
                    return;
                }
                Commit(PortBuild.MODONLY, source.Data.Copy());
                src = EngineSession.FindCache(Id, context.Cluster, PortBuild.MODONLY);
            }

            // Dependencies are built before the modifiers run, so any inputs the modifiers read
            // are already in cache.
            BuildOrchestrator.BuildDependencies(this);

            // Without modifiers the unmodified map is copied straight into OUT.
            if (Modifiers == null || Modifiers.Count == 0)
            {
                var map = src.Data.Copy();
                Commit(PortBuild.OUT, map);
            }
            else
            {
                // Copy data to apply modifiers
                var map = src.Data.Copy();
                // Modifiers run in ascending Order, each on a copy of the previous output. Because
                // the chain always starts from the MODONLY snapshot, running it again does not
                // stack effects.
                foreach (var m in Modifiers.OrderBy(x => x.Order))
                {
                    map = m.Process(map.Copy());
                }

                // The modified map goes to OUT, while MODONLY keeps the unmodified source.
                Commit(PortBuild.OUT, map);
            }
        }

        /// <summary>
        ///     Internal method, called from streamlined nodes to commit map for result
        /// </summary>
        internal void Commit(Map map, bool allowMasking = true, bool clamp = true)
        {
            // Clamping runs before masking, so the blend mixes the clamped result with the input
            // source.
            if (PluginRegistry.Preferences.AllowHeightfieldValuesBeyondRange == false && clamp) MapFlip.Clamp(map);

            if (IsMaskable && allowMasking)
            {
                var portMask = NodeOps.GetPort(this, "Mask");
                // Blend is source × (1 − mask) + result × mask. With mask 0.25, source 0.8 and
                // result 0.4, the pixel becomes 0.6 + 0.1 = 0.7; a mask of 0 keeps the source and
                // a mask of 1 keeps the result.
                if (portMask is { IsConnected: true })
                {
                    var mask = NodeOps.GetResult(portMask);
                    // When the primary input has no result, a cached secondary map is the source
                    // of the blend.
                    var source = (In == null ? null : NodeOps.GetResult(In)) ?? MapExtensions.GetCachedSecondaryMap(true);
                    // The two products are temporaries disposed once the sum is built; only the
                    // sum becomes the map that is committed.
                    using (var masked = source * (1 - mask))
                    using (var blended = map * mask)
                    {
                        map = masked + blended;
                    }
                }
            }

            // With modifiers, the masked map goes to PREAPP and ApplyModifiers takes over. Without
            // them, it is stored under the OUT port name directly.
            if (Modifiers?.Count > 0)
            {
                // Commit to artificial pre set port for caching
                Commit(PortBuild.PREAPP, map); // PreApp

                // Apply modifiers, commit new data to OUT port, then clear port
                ApplyModifiers();
            }
            else
            {
                // Commit to out port
                Commit(PortBuild.OUT, map); // Out
            }
        }

        /// <summary>
        ///     Internal method, called from streamlined nodes to commit map for result
        /// </summary>
        internal void Commit(string portname, Map map, RenderIntent? portintent = null)
        {
            var port = NodeOps.GetPort(this, portname);
            // During a cached build, a port with no downstream connection is stored only when
            // there is no save definition or it is enabled; otherwise the commit is skipped and
            // nothing is cached.
            if (EngineSession.AppMode == ApplicationMode.Build && EngineFlags.CacheNodes && !BuildOrchestrator.IsPortConnected(port))
            {
                if (SaveDefinition != null && SaveDefinition.IsEnabled == false) return;
            }

            // If we've locally overriden resolution, we need to resize back
            if (_oldResolution != 0 && BuildOrchestrator.CurrentContext.AllowLocalResolutions)
            {
                // Resize map back to run (scaled down) resolution
                map = Transformer.Resize(map, GeneralExtensions.ToResolution(_oldResolution));
            }

            // The intent comes from the explicit argument first, then the named port, then the
            // primary Out port.
            map.Info.RenderIntent = portintent ?? NodeOps.GetPort(this, portname)?.RenderIntent ?? Out.RenderIntent;
            // Commit to cache
            EngineSession.CreateCache(Id, portname, map, context.Cluster);
        }
        #endregion

        #region Gizmo Methods

        /// <summary>
        ///     Returns gizmo allowed state
        /// </summary>
        [JsonIgnore]
        internal bool GizmoAllowed
        {
            get => _gizmoAllowed;
            set
            {
                _gizmoAllowed = value;
                // Changing the flag re-raises node selection so listeners can show or hide the
                // gizmo.
                NodeGraphHub.RaiseNodeSelected(this);
            }
        }

        /// <summary>
        ///     If applicable, returns a position for the gizmo
        /// </summary>
        /// <returns>A Vector3 position</returns>
        internal virtual Vector3 GetGizmoPosition()
        {
            // Base nodes have no gizmo and report the origin.
            return Vector3.Zero;
        }

        /// <summary>
        ///     Interacts with gizmo hit
        /// </summary>
        internal virtual void GizmoHit(Vector3 hit)
        {
        }

        /// <summary>
        ///     Interacts with gizmo hit
        /// </summary>
        internal virtual void Gizmo2DHit(Vector3 hit, float rotate = 0, float scale = 1)
        {
        }

        /// <summary>
        ///     Interacts with gizmo hit but includes more properties
        /// </summary>
        internal virtual void Gizmo2DHit(Vector3 hit, float rotate = 0, float scale = 1, params float[] others)
        {
        }

        /// <summary>
        ///     If applicable, returns a position for the 2d gizmo
        /// </summary>
        /// <returns>A Vector3 position</returns>
        internal virtual Vector3 Gizmo2DPosition()
        {
            return Vector3.Zero;
        }

        /// <summary>
        ///     If applicable, returns scale of 2d editor
        /// </summary>
        /// <returns>A Vector2 scale</returns>
        internal virtual Vector2 GizmoRotateScale()
        {
            return Vector2.Zero;
        }
        #endregion
        #region Misc

        /// <summary>
        ///     Resets node to default
        /// </summary>
        internal virtual void ResetToDefaults()
        {
        }

        /// <summary>
        ///     Called when the node is being saved
        /// </summary>
        internal virtual void OnSaving()
        {
        }

        /// <summary>
        ///     Returns path for export. Useful when overriding to export with a different naming convention.
        /// </summary>
        internal virtual string GetExportFilename(string portName, string suffix = "", Dictionary<string, object> criteria = null)
        {
            // The criteria argument is not passed on; the orchestrator receives null for it.
            return BuildOrchestrator.BuildFileName(this, portName, suffix, null);
        }
        #endregion
        #region Build Methods

        /// <summary>
        ///     Override this method to add any per-build preconditions
        /// </summary>
        internal virtual void PreBuild()
        {
            // Applies only when an override exists and the context allows local resolutions. The
            // run width is saved first, so Commit and PostBuild can size the result and the
            // context back.
            if (OverrideResolution.HasValue && BuildOrchestrator.CurrentContext.AllowLocalResolutions)
            {
                _oldResolution = BuildOrchestrator.CurrentContext.Resolution.X;
                BuildOrchestrator.CurrentContext.Resolution = OverrideResolution.Value;
            }
        }

        /// <summary>
        ///     Override this method to remove any temporal items
        /// </summary>
        internal virtual void PostBuild()
        {
            // During a build, a node that is not exporting lets the session purge unused nodes
            // from the build cache when the offload preference is on.
            if (EngineSession.AppMode == ApplicationMode.Build && PluginRegistry.Preferences.Cache.OffloadBuildCache && ExportState == ExportState.None)
                EngineSession.PurgeUnusedNodes(CacheClusters.Build);
            // Restores the context resolution from the saved X extent and clears the marker, so
            // the next node builds at the run resolution.
            if (_oldResolution > 0)
            {
                // Restore any local resolution overrides
                BuildOrchestrator.CurrentContext.Resolution = GeneralExtensions.ToResolution(_oldResolution);
                _oldResolution = 0;
            }
        }
        #endregion
        #region Export Methods

        /// <summary>
        ///     Starts export build
        /// </summary>
        internal virtual void StartExport()
        {
            // Export runs only when IsSaveEnabled reports false for this node.
            if (NodeExtensions.IsSaveEnabled(this)) return;
            PerformExport();
        }

        /// <summary>
        ///     Performs export
        /// </summary>
        internal virtual void PerformExport()
        {
            foreach (var port in Exportables)
            {
                // The primary OUT port gets an empty suffix when the build definition removes the
                // primary name; any other port gets delimiter plus name. For example, with "_" and
                // port Flow the suffix is "_Flow".
                string delimiter = port.Name == PortBuild.OUT ? EngineSession.CurrentBuildDefinition.Output.RemovePrimaryPortName ? string.Empty : PluginRegistry.Preferences.Defaults.FilenameDelimiter + port.Name : PluginRegistry.Preferences.Defaults.FilenameDelimiter + port.Name;
                // Single-map output and tiling layouts write one file per port here; any other
                // layout cuts the map into tiles below.
                if (EngineSession.CurrentBuildDefinition.Output.Type == OutputType.SingleImage || EngineSession.CurrentBuildDefinition.Mode.Type == BuildType.Tiled)
                {
                    // The suffix is passed as the port-name argument, so it becomes the
                    // distinguishing part of the file name.
                    var filename = GetExportFilename(delimiter);

                    // Fetch the resulting map to export
                    var source = EngineSession.FindCache(Id, BuildOrchestrator.CurrentContext.Cluster, port.Name)?.Data?.Copy();
                    // A missing cache entry skips this port; later ports are still exported.
                    if (source == null) continue; // If the source is null, there was an error we're already capturing before we step into export here

                    BuildOrchestrator.RaiseNodeMessage(this, filename);

                    // Export custom color maps if need be
                    ExportMap(source, filename, port);

                    BuildOrchestrator.RaiseNodeWarning(this, filename);
                }
                else
                {
                    // The shared output folder is switched to a per-definition, per-port subfolder
                    // and must be put back on every exit path, as the null branch below does.
                    var previousExportTarget = BuildOrchestrator.OutputFolder;
                    BuildOrchestrator.OutputFolder = ExportHelpers.CombinePaths(BuildOrchestrator.OutputFolder, SaveDefinition.Filename, port.Name);
                    Directory.CreateDirectory(BuildOrchestrator.OutputFolder);

                    // Fetch the resulting map to export
                    var source = EngineSession.FindCache(Id, BuildOrchestrator.CurrentContext.Cluster, port.Name)?.Data?.Copy();
                    if (source == null)
                    {
                        BuildOrchestrator.OutputFolder = previousExportTarget;
                        continue; // If the source is null, there was an error we're already capturing before we step into export here
                    }

                    var resolution = EngineSession.CurrentBuildDefinition.Tiles.Resolution;
                    // Under tiling the grid side is source width over tile width, such as 4096 /
                    // 1024 = 4 for a 4 × 4 grid; otherwise the build definition's count per axis
                    // is used.
                    var gridSize = EngineSession.CurrentBuildDefinition.Mode.Type == BuildType.Tiled ? source.Resolution.X / resolution : EngineSession.CurrentBuildDefinition.Tiles.CountPerAxis;
                    // One Tile instance is reused; only its Position changes between iterations.
                    var tile = new Tile();

                    // Create tiles
                    var maps = new Dictionary<Int2, Map>();
                    for (var j = 0; j < gridSize; j++)
                    {
                        for (var i = 0; i < gridSize; i++)
                        {
                            // Tile (i, j) is cut at pixel offset (i × resolution, j × resolution),
                            // so with 1024-pixel tiles tile (2, 1) starts at x 2048, y 1024.
                            var map = Transformer.ExtractRegion(source, i * resolution, j * resolution, GeneralExtensions.ToResolution(resolution));
                            tile.Position = new Int2(i, j);
                            maps.Add(tile.Position, map);
                        }
                    }

                    // Overlap tiles
                    var overlap = EngineSession.CurrentBuildDefinition.Tiles.OverlappingPixels;
                    // Edge sharing runs in two passes: first each tile takes the bottom edge of
                    // the tile above it, then the right edge of the tile to its left. The
                    // horizontal pass sees the already updated vertical edges.
                    if (overlap != 0)
                    {
                        foreach (var (key, value) in maps)
                        {
                            (Int2 mapPos, Map data) = (key, value);
                            var topPos = mapPos.Top();
                            // A neighbour position with a negative coordinate has no tile, so that
                            // tile keeps its own edge.
                            if (topPos.X < 0 || topPos.Y < 0) continue;

                            // Select data and apply
                            var topMap = maps.First(x => x.Key == topPos).Value;
                            if (topMap != null)
                            {
                                BuildOrchestrator.CopyBottomEdge(topMap, data, overlap);
                                maps[mapPos] = data;
                            }
                        }
                        foreach (var (key, value) in maps)
                        {
                            (Int2 mapPos, Map data) = (key, value);
                            var leftPos = mapPos.Left();
                            if (leftPos.X < 0 || leftPos.Y < 0) continue;

                            // Select data and apply
                            var leftMap = maps.First(x => x.Key == leftPos).Value;
                            if (leftMap != null)
                            {
                                BuildOrchestrator.CopyRightEdge(leftMap, data, overlap);
                                maps[mapPos] = data;
                            }
                        }
                    }

                    // Export tiles
                    for (var j = 0; j < gridSize; j++)
                    {
                        for (var i = 0; i < gridSize; i++)
                        {
                            tile.Position = new Int2(i, j);
                            // Tiles are looked up by position value, because the same Tile object
                            // was used for every key.
                            var map = maps.First(a => a.Key == tile.Position).Value;
                            // The tile's suffix comes from the build definition's naming pattern
                            // and is combined with the port delimiter into each file name.
                            var nameFormat = tile.TileSuffix(EngineSession.CurrentBuildDefinition.Tiles.Naming.Pattern);
                            var filename = GetExportFilename(delimiter, nameFormat);
                            BuildOrchestrator.RaiseNodeMessage(this, filename);
                            ExportMap(map, filename, port, tile);
                            BuildOrchestrator.RaiseNodeWarning(this, filename);
                        }
                    }

                    foreach (var map in maps.Values) map.Dispose();
                    source.Dispose();

                    // Restore folder
                    BuildOrchestrator.OutputFolder = previousExportTarget;
                }
            }

            // Wrap up
            ExportState = ExportState.Finished;

            // Trim caches just in case they're exorbitant
            if (PluginRegistry.Preferences.Cache.OffloadBuildCache)
                EngineSession.PurgeUnusedNodes(CacheClusters.Build);
        }

        /// <summary>The file in the build's temp directory that lists the bucket maps nodes export, one record a line.</summary>
        internal static string ExportBucketManifest => BuildOrchestrator.TempDirectory + "buckets.manifest";

        /// <summary>
        ///     Performs a bucket export
        /// </summary>
        internal virtual void ExportBucket()
        {
            // Fetch the resulting map to export bucket
            foreach (var port in Outs)
            {
                // Only ports marked for export produce bucket files; a port without a cached map
                // is skipped silently.
                if (port.IsExporting == false) continue;
                var map = EngineSession.FindCache(Id, BuildOrchestrator.CurrentContext.Cluster, port.Name)?.Data.Copy();
                if (map == null)
                {
                    continue;
                }
                // NaNs are removed and the map copied before saving; the copy is disposed after
                // the raw write.
                map = MapFlip.RemoveNans(map);
                map = map.Copy();
                // The name joins id, node name, port, then the bucket's Y and X, such as
                // "12-Erosion-Out-0-1" for row 0, column 1. It is written under the orchestrator's
                // temp directory.
                string exportName = $"{Id}-{Name}-{port.Name}-{BuildOrchestrator.currentBucket.Position.Y}-{BuildOrchestrator.currentBucket.Position.X}";
                ExportHelpers.SaveRawAlt(BuildOrchestrator.TempDirectory + exportName, map);
                map.Dispose();
            }
        }

        /// <summary>
        ///     Exports input map
        /// </summary>
        internal virtual void ExportMap(Map map, string filename, Port port = null, params object[] extraObjects)
        {
            // Create new map so we do not manipulate reference
            map = MapFlip.RemoveNans(map);
            map = map.Copy();
            // The output path is resolved from the file name before saving, and the node's own
            // save definition controls how the file is written.
            BuildOrchestrator.SaveExport(SaveDefinition, FileUtils.ResolveOutputPath(filename, null), map);
        }

        // Marks the node as exporting while the named file is written.
        internal void BeginFileExport(string filename) => ExportState = ExportState.Pending;

        // Marks the named file as written and reports it, as the build's export loop does after ExportMap.
        internal void EndFileExport(string filename)
        {
            ExportState = ExportState.HasExported;
            BuildOrchestrator.RaiseNodeWarning(this, filename);
        }
        #endregion

        internal virtual string ToScript()
        {
            // Builds "TypeName.New(" followed by "Name:value¬" for every parameter whose string
            // form differs from the registered default instance. For example, Scale 2 against a
            // default of 1 adds "Scale:2¬".
            var properties = NodeOps.GetParameters(this);
            var script = $"{GetType().Name}.New(";
            foreach (var propertyInfo in properties)
            {
                var val = propertyInfo.GetValue(this);
                if (NodeOps.GetAttribute(propertyInfo, typeof(ParameterAttribute)) is ParameterAttribute)
                {
                    // Values are compared by ToString, so a null value or default throws here, and
                    // values whose strings match count as unchanged.
                    if (NodeOps.GetPropertyValue(Metadata.Instance, propertyInfo.Name).ToString() != val.ToString())
                    {
                        script += $"{propertyInfo.Name}:{val}¬";
                    }
                }
            }
            script = script.TrimEnd('¬');
            script += ")";
            return script;
        }

        // The graph operations the editor calls on nodes, under its names
        internal static int InternalGraphIndex => NodeGraphHub.graphIndex;

        internal static Node CreateFrom(Node node) => NodeExtensions.CreateNodeCopy(node);

        internal static void ToggleExport(Node node) => node.ToggleSaveDefinition();

        internal static void MarkForExport(Node node) => node.EnableSaveDefinition();

        internal static void UnmarkForExport(Node node) => node.DisableSaveDefinition();

        internal static void LockPreview(Node node, bool locked) => node.SetNodeLocked(locked);

        internal static bool IsNodeBookmarked(Node node) => node.IsBookmarked();

        internal static void ChangeState(Port port, PortalState state) => port.SetPortalState(state);

        internal static void RemoveConnection(Port port) => port.DisconnectPort();

        internal static void UpdateNodeSize(Node node, NodeSize size) => node.SetNodeSize(size);

        /// <summary>A copy keeps its source's graph tab until it is pasted onto the current one.</summary>
        internal static void SetTempGraphIndex(Node copy, Node source) => copy.GraphIndex = source.GraphIndex;

        /// <summary>Bypasses the node (the Bypassed override) unless it already is.</summary>
        internal static void SetBypassed(Node node)
        {
            if (node.StateOverride != StateOverride.Bypassed) node.ToggleNodeBypass();
        }

        internal static void Release(Guid thumbprint) => EngineSession.RemoveThumbprintBuffer(thumbprint);

        internal Node Duplicate() => NodeGraphHub.CloneNode(this);

        internal void Rename(string name) => this.RenameNode(name);

        internal void SetSelected() => this.SelectNode();

        internal Connection BindTo(Node to, Port fromPort, Port toPort) => this.ConnectPorts(to, fromPort, toPort);

        internal object GetProperty(string name) => this.GetPropertyValue(name);

        public event EventHandler NodeBakeCompleted;

        internal void RaiseNodeBakeCompleted(EventArgs e) => NodeBakeCompleted?.Invoke(this, e);

        internal void SetPropertyValue(string name, object value) => this.FindProperty(name)?.SetValue(this, value);

        internal PropertyInfo[] GetProperties() => NodeOps.GetProperties(this);

        internal T GetAttribute<T>() where T : Attribute => AttributeHelper.GetAttribute(this, typeof(T)) as T;

        /// <summary>
        /// The ids of this node and of every node upstream of it
        /// </summary>
        internal IEnumerable<int> GetBranch() => BuildOrchestrator.GetBuildOrder(this).Select(n => n.Id);
    }
}
