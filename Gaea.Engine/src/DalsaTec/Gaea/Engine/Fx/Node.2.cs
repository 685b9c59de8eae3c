/*
 * Base class for graph nodes. It holds the node's ports, its layout settings and its per-session
 * build state, and it raises events when state, cosmetics, cache status, port count, build time or
 * the primary port change. A build runs in order: PreBuild may switch the active build context to
 * OverrideResolution, a derived Build produces a map and calls Commit, and Commit clamps and masks
 * that map before storing it in the "Modified"/"PreModified" caches, with ApplyModifiers running
 * any modifiers between them. PostBuild then restores the resolution. StartExport and
 * PerformExport write each exporting output as one file or as blended tiles, and ExportBucket
 * writes raw 16-bit files for the current world portion. Parity strings, Thumbprint and the Jobs
 * list let callers detect changes and superseded work.
 */
using System.ComponentModel;
using System.Numerics;
using System.Reflection;
using System.Text;
using Gaea.Core.Shared.Ports.Links;
using Humanizer;
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine.Anchor;
using DalsaTec.Gaea.Engine.Compatibility;
using DalsaTec.Gaea.Engine.Exceptions;
using DalsaTec.Gaea.Engine.Nodes.Adjust;
using DalsaTec.Gaea.Engine.Nodes.BuiltIn;
using DalsaTec.Gaea.Engine.Nodes.Data.Texture;
using DalsaTec.Gaea.Engine.Properties;
using DalsaTec.Gaea.Engine.Utilities;

namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// Represents a node.
/// </summary>
/// <exclude />
[Serializable]
public class Node : IPropable
{
    #region Internal Fields

    internal const float NONZEROMIN = .0001f;

    #endregion

    #region Properties

    [Category("Internal")]
    public int Id { get; set; }

    [Category("Internal")]
    public int Version { get; set; }

    [Category("Graph")]
    public string Name { get; set; }

    [JsonIgnore]
    [Category("Internal")]
    public NodeState State
    {
        get => _state;
        // Every assignment raises StateChanged, even when the new value equals the old one.
        set
        {
            _state = value;
            RaiseStateChanged();
        }
    }


    [JsonIgnore]
    [Category("Internal")]
    public ExportState ExportState
    {
        get => _exportState;
        // This raises StateChanged, so subscribers receive the current State value and not the
        // export state.
        set
        {
            _exportState = value;
            RaiseStateChanged();
        }
    }

    [JsonIgnore]
    [Category("Internal")]
    public string LastError { get; set; }

    [Category("Graph")]
    public NodeSize NodeSize { get; set; }

    [Category("Graph")]
    public int CustomColor
    {
        get => _customColor;
        // Each assignment raises CosmeticChange with a resource string describing the change,
        // whether or not the color actually changed.
        set
        {
            _customColor = value;
            RaiseCosmeticChange(Resources.Node_OnCosemeticChange);
        }
    }

    [Category("Graph")]
    public Float2 Position { get; set; }

    [Category("Graph")]
    public StateOverride StateOverride
    {
        get => _stateOverride;
        set
        {
            // Like ExportState, this raises StateChanged, and the handler receives State rather
            // than the override value.
            _stateOverride = value;
            RaiseStateChanged();
        }
    }

    [Category("Graph")]
    public bool IsExpanded { get; set; }

    [Category("Graph")]
    public int GraphIndex { get; set; }

    [Category("Graph")]
    public bool IgnoreUnderlay { get; set; }

    /// <summary>
    /// LockedNodeId is a single session value, so at most one node id matches it at any time.
    /// </summary>
    [JsonIgnore]
    public bool IsPreviewLocked => ProjectSession.LockedNodeId == Id;

    [Category("Graph")]
    public bool IsLocked { get; set; }

    [Category("Build")]
    public RenderIntent? RenderIntentOverride { get; set; }

    [Category("Build")]
    public List<SaveDefinition> SaveDefinitions { get; set; }

    [Category("Build")]
    public SaveDefinition SaveDefinition { get; set; }

    /// <summary>
    /// Reading this goes through Metadata, which looks up the registry on first use. If the
    /// metadata or its Directives are null, the result is an empty array.
    /// </summary>
    [Category("Internal")]
    public string[] Directives => Metadata?.Directives ?? [];

    [JsonIgnore]
    [Browsable(false)]
    internal Port InputPort => Ports[0];

    [JsonIgnore]
    [Browsable(false)]
    internal Port Out => Ports[1];

    /// <summary>
    /// The list is rebuilt on every access by testing the flags. A port whose type includes both
    /// Input and Output appears in both InputPorts and Outs.
    /// </summary>
    [JsonIgnore]
    [Browsable(false)]
    internal Port[] InputPorts => Ports.Where(x => x.Type.HasFlag(PortType.Input)).ToArray();

    [JsonIgnore]
    [Browsable(false)]
    internal Port[] Outs => Ports.Where(x => x.Type.HasFlag(PortType.Output)).ToArray();

    /// <summary>
    /// These output ports are marked IsExporting. PerformExport iterates them to decide which
    /// caches become files.
    /// </summary>
    [JsonIgnore]
    [Browsable(false)]
    internal Port[] Exportables => Outs.Where(x => x.IsExporting).ToArray();

    [Category("Collections")]
    public List<Port> Ports { get; set; }

    [JsonIgnore]
    public bool CanMask { get; set; }

    /// <summary>
    /// A flow-control node is never maskable, whatever CanMask says. Commit applies the "Mask"
    /// input only when this is true.
    /// </summary>
    [JsonIgnore]
    public bool IsMaskable => Metadata.Classification != Classifications.FlowControl
                                  ? CanMask
                                  : false;

    /// <summary>
    /// Gets or sets modifiers.
    /// </summary>
    [Category("Collections")]
    public List<Modifier> Modifiers { get; set; }

    #endregion

    #region Constructors
    /// <summary>
    /// Constructor
    /// </summary>
    public Node()
    {
        // Every node starts with two ports: a utility "In" port and an "Out" port flagged as both
        // input and output. InputPort and Out rely on this order.
        Ports =
        [
            new Port("In") { Type = PortType.Utility },
            new Port("Out") { Type = PortType.Both }
        ];
        CanMask = true;
        Modifiers = new List<Modifier>();
        // The collections are created here so that AddJob, StartJob and IsJobFinished can use Jobs
        // without a null check. LastUpdate starts at DateTime.MinValue until a real update time is
        // set.
        SeedMemory = [];
        IconText = string.Empty;
        Memories = [];
        LastUpdate = DateTime.MinValue;
        Resolution = BuildResolution.Standard;
        Jobs = [];
        JobID = Guid.Empty;
        _gizmoAllowed = true;
        // When the attribute lookup returns a ClassificationAttribute whose Classification is not
        // None, the "In" port also gets the Input and Output flags. That makes it appear in
        // InputPorts and Outs, and so in parity strings and exports.
        if (AttributeHelper.GetAttribute(this, typeof(ClassificationAttribute)) is ClassificationAttribute { Classification: not Classifications.None })
        {
            InputPort.Type |= PortType.Output | PortType.Input;
        }
    }
    #endregion

    #region Virtual Methods
    /// <summary>
    /// Node should call anything that updates UI
    /// </summary>
    internal virtual void UpdateUI()
    {

    }

    /// <summary>
    /// Used by implementing class to copy its own fields to new instance of itself 
    /// </summary>
    /// <param name="node"></param>
    internal virtual void CopyTo(Node node)
    {
    }

    /// <summary>
    /// Called after deserialization has complete. Useful for setting up relationships between nodes.
    /// </summary>
    internal virtual void Reconstruct()
    {
        
    }
    
    /// <summary>
    /// Checks that the required inputs are connected and valid
    /// </summary>
    /// <returns>List of problems found</returns>
    internal virtual string[] CheckValidity()
    {
        // The result has one message per failing required port, and an empty array means every
        // required port passed. Ports that are not required are skipped entirely.
        var errors = new List<string>();
        foreach (var port in Ports)
        {
            if (!port.IsRequired)
            {
                continue;
            }
            
            if (port.IsConnected)
            {
                var input = NodeGraphHub.GetConnectedMap(port);
                // A connected port still fails if GetConnectedMap returns null, or if the map's
                // resolution differs from the current context's resolution. For example, a 512
                // input fails during a 1024 build.
                if (input == null || input.Resolution != context.Resolution)
                {
                    errors.Add($"{port.Name} input is invalid.");
                }
            }
            else
            {
                errors.Add($"{port.Name} input not connected.");
            }
        }
        return errors.ToArray();
    }
        
    #endregion

    #region Object Methods
    /// <summary>
    /// String representation
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
        // For example, Id 7 and Name "Erosion" give "(7) Erosion".
        return $"({Id}) {Name}";
    }
    #endregion

    #region Public Events

    #region OnStateChanged

    /// <summary>
    /// Node state changed delegate
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="state"></param>
    public delegate void StateChangedHandler(object sender, NodeState state);

    /// <summary>
    /// Node state changed event
    /// </summary>
    public event StateChangedHandler StateChanged;

    /// <summary>
    /// Raise on state changed
    /// </summary>
    protected virtual void RaiseStateChanged()
    {
        // Handlers receive the State value at the moment of raising. This is so even when
        // ExportState or StateOverride triggered the call.
        StateChanged?.Invoke(this, State);
    }
    #endregion

    #region OnCosemeticChange
    /// <summary>
    /// Cosmetic change delegate
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="param"></param>
    public delegate void CosmeticChangeHandler(object sender, string param);

    /// <summary>
    /// Cosmetic change event
    /// </summary>
    public event CosmeticChangeHandler CosmeticChange;

    /// <summary>
    /// Raise on cosmetic change
    /// </summary>
    /// <param name="param">Info on what changed</param>
    protected virtual void RaiseCosmeticChange(string param)
    {
        CosmeticChange?.Invoke(this, param);
    }
    #endregion

    #region OnCacheStateChanged

    public delegate void CacheStateChangedHandler(object sender, NodeCacheStatus state);

    /// <summary>
    /// Cache state changed event
    /// </summary>
    public event CacheStateChangedHandler CacheStateChanged;

    /// <summary>
    /// Raise on cache state changed
    /// </summary>
    protected virtual void RaiseCacheStateChanged()
    {
        // CacheStatus is a plain property and raises nothing itself. Code that changes it must
        // call this method if listeners should hear about the change.
        CacheStateChanged?.Invoke(this, CacheStatus);
    }
    #endregion

    #region OnPortCountChanged

    /// <summary>
    /// Port count changed delegate
    /// </summary>
    /// <param name="sender"></param>
    public delegate void PortCountChangedHandler(object sender);

    /// <summary>
    /// Port count changed event
    /// </summary>
    public event PortCountChangedHandler PortCountChanged;

    /// <summary>
    /// Raise on port count chagned
    /// </summary>
    protected virtual void RaisePortCountChanged()
    {
        PortCountChanged?.Invoke(this);
    }
    #endregion

    #region OnBuildTimeUpdated

    /// <summary>
    /// Node BuildTime updated delegate
    /// </summary>
    /// <param name="sender"></param>
    public delegate void BuildTimeUpdatedHandler(object sender);

    /// <summary>
    /// Node BuildTime updated event
    /// </summary>
    public event BuildTimeUpdatedHandler BuildTimeUpdated;

    /// <summary>
    /// Raise BuildTimeUpdated
    /// </summary>
    protected virtual void RaiseBuildTimeUpdated()
    {
        BuildTimeUpdated?.Invoke(this);
    }
    #endregion

    #region OnPrimeChanged
    /// <summary>
    /// Node default port prime changed delegate
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="newPrime"></param>
    public delegate void PrimeChangedHandler(object sender, string newPrime);

    /// <summary>
    /// Node default port prime changed event
    /// </summary>
    public event PrimeChangedHandler PrimeChanged;

    /// <summary>
    /// Raise PrimeChanged
    /// </summary>
    protected internal virtual void RaisePrimeChanged(string newPrime)
    {
        PrimeChanged?.Invoke(this, newPrime);
    }
    #endregion
    #endregion

    #region Internal Properties

    [JsonIgnore]
    internal List<int> SeedMemory;

    [JsonIgnore]
    [Category("Private")]
    internal string IconText { get; set; } = "";

    [JsonIgnore]
    public string RecoveredData { get; set; } = null;

    [JsonIgnore]
    internal string Secondary { get; set; }

    [JsonIgnore]
    internal Purge Purge { get; set; }

    [JsonIgnore]
    internal NodeTiming MemoryInfo { get; set; }

    [JsonIgnore]
    public List<object> Memories;

    /// <summary>
    /// When this has a value and the active context allows local resolutions, PreBuild builds this
    /// node at this resolution. Commit then resizes the results back.
    /// </summary>
    public Resolution? OverrideResolution { get; set; } = null;

    /// <summary>
    /// This is true whenever a port named "Mask" is found, whether or not it is connected. Commit
    /// additionally checks IsConnected before masking.
    /// </summary>
    internal bool IsMasked => NodeGraphHub.FindInputPort(this, "Mask") != null;

    internal Dictionary<string, PropertyInfo> Props { get; set; } 

    internal bool IsHeightfield
    {
        get
        {
            // Either an explicit override or Out's intent can mark the node as a heightfield.
            // Because IsColor is true for every flow-control node, a flow-control node never
            // reports as a heightfield.
            if (RenderIntentOverride is RenderIntent.Heightfield || Out.RenderIntent == RenderIntent.Heightfield)
            {
                return IsColor == false;
            }
            return false;
        }
    }

    internal bool IsColor
    {
        get
        {
            // Only non-flow-control nodes consult Out's intent. Flow-control nodes are always
            // treated as color.
            if (Metadata.Classification != Classifications.FlowControl)
            {
                return Out.RenderIntent == RenderIntent.Color;
            }

            return true;
        }
    }

    [JsonIgnore]
    [Category("Session")]
    public bool IsHQ
    {
        get => _hq;
        set
        {
            // Toggling quality raises CosmeticChange so that listeners can redraw. The flag is not
            // serialized.
            _hq = value;
            RaiseCosmeticChange(Resources.Properties_ToggleQuality);
        }
    }

    [JsonIgnore]
    [Category("Session")]
    public NodeMetadata Metadata => _metadata ??= NodeRegistry.Metadata[GetType().Name];

    [JsonIgnore]
    [Category("Session")]
    public int BuildOrder { get; set; }

    [JsonIgnore]
    [Category("Session")]
    public int Group { get; set; }

    [JsonIgnore]
    [Category("Session")]
    public bool IsDirty { get; set; }

    [JsonIgnore]
    [Category("Session")]
    public NodeCacheStatus CacheStatus { get; set; }

    [JsonIgnore]
    [Category("Session")]
    public int NearestHeightfield { get; set; }

    [JsonIgnore]
    [Category("Session")]
    public string Parity { get; set; }

    [JsonIgnore]
    [Category("Session")]
    public string LastParity { get; set; }

    /// <summary>
    /// The dictionary is built once from Ports and cached in _p. Ports added or replaced afterwards
    /// are not reflected, and two ports with the same name make ToDictionary throw.
    /// </summary>
    [JsonIgnore]
    internal Dictionary<string, Port> PortsByName => _p ??= Ports.Select(x => new KeyValuePair<string, Port>(x.Name, x)).ToDictionary();

    #endregion

    #region Internal Methods
    /// <summary>
    /// Gets a string to be used for parity check
    /// </summary>
    /// <returns></returns>
    internal string GetParityString()
    {
        // The string starts with "(Id". Each connected input port then adds a segment with the
        // port name, the linked port's name, the linked node's Id and this node's Thumbprint.
        // Touch therefore changes the string even when the links stay the same.
        var result = new StringBuilder();
        result.Append($"({Id}");
        var connectedPorts = InputPorts.Where(port => port.IsConnected);
        foreach (var port in connectedPorts)
        {
            // After each append, the Replace calls rewrite the whole builder. For example,
            // "<port:In:Out:5:guid>" becomes "<port:5:guid>" with the hyphens removed from the
            // guid. Any "-", "Out:", "In:" or newline elsewhere in the accumulated text is
            // stripped too.
            result.Append(
                    $"<port:{port.Name}:{port.Connection.Target.Name}:{port.Connection.Target.Parent.Id}:{Thumbprint}>")
                .Replace("-", string.Empty).Replace("Out:", string.Empty).Replace("In:", string.Empty).Replace("\n", string.Empty);
        }

        return result.ToString();
    }

    internal bool UpdateParity()
    {
        // The previous key is kept in LastParity before recomputing. The result is true when the
        // new key matches the old one, meaning nothing relevant changed since the last call.
        LastParity = Parity;
        Parity = BuildOrchestrator.BuildParityKey(this, false);
        return LastParity == Parity;
    }

    [JsonIgnore]
    [Category("Session")]
    public Dictionary<string, bool> VisibilityTable { get; set; }

    [JsonIgnore]
    [Category("Session")]
    public Dictionary<string, bool> EnableTable { get; set; }

    internal string GetPropertyParityString()
    {
        // Only properties that carry a ParameterAttribute contribute. Each value is formatted with
        // its ToString and followed by a hyphen, so values 0.5 and true give "0.5-True-".
        var properties = NodeGraphHub.GetAttributedProperties(this);
        var result = new StringBuilder();
        foreach (var p in properties)
        {
            if (p.GetCustomAttributes(false).FirstOrDefault(x => x is ParameterAttribute) is
                ParameterAttribute)
            {
                result.Append($"{p.GetValue(this)}-");
            }
        }

        return result.ToString().TrimEnd(',');
    }

    internal void CreateVisibilityTable()
    {
        // Both tables are replaced rather than merged. After this call they hold exactly the
        // ParameterAttribute properties, keyed by property name, with the attribute's initial
        // visible and enabled flags.
        VisibilityTable = new Dictionary<string, bool>();
        EnableTable = new Dictionary<string, bool>();
        var properties = NodeGraphHub.GetAttributedProperties(this);
        foreach (var property in properties)
        {
            if (NodeGraphHub.FindAttribute(property, typeof(ParameterAttribute)) is not ParameterAttribute parameter)
            {
                continue;
            }
            
            VisibilityTable.Add(property.Name, parameter.IsVisible);
            EnableTable.Add(property.Name, parameter.IsEnabled);
        }
    }

    [JsonIgnore]
    [Category("Session")]
    public DateTime LastUpdate { get; set; }

    [JsonIgnore]
    [Category("Session")]
    public float BuildTime
    {
        get => _buildTime;
        set
        {
            _buildTime = value;
            RaiseBuildTimeUpdated();
        }

    }

    [JsonIgnore]
    [Category("Session")]
    public BuildResolution Resolution { get; set; }

    [Category("Session")]
    public Guid Thumbprint { get; set; } = Guid.Empty;

    internal void Touch()
    {
        // A new random Thumbprint changes this node's GetParityString output, which is how a node
        // can be marked changed without any link changing.
        Thumbprint = Guid.NewGuid();
    }

    [Category("Session")]
    [JsonIgnore]
    public List<Guid> Jobs { get; set; }

    [Category("Session")]
    [JsonIgnore]
    public Guid JobID { get; set; } = Guid.Empty;

    internal bool IsJobFinished
    {
        get
        {
            // With no jobs the node counts as finished. Otherwise it is finished only while JobID
            // equals the newest job, so an AddJob after StartJob makes this false until StartJob
            // runs again.
            if (Jobs.Count > 0)
            {
                return JobID == Jobs.Last();
            }

            return true;
        }
    }

    internal void AddJob()
    {
        // When FeatureSettings.SecondSetting is off, no job is ever added. Jobs then stays empty
        // and IsJobFinished stays true.
        if (!FeatureSettings.SecondSetting)
        {
            return;
        }

        Jobs.Add(Guid.NewGuid());
    }

    internal void StartJob()
    {
        if (!FeatureSettings.SecondSetting)
        {
            return;
        }

        // The node adopts the newest job, and creates one first if none exist, so JobID always
        // names an entry of Jobs after this returns with the setting on.
        if (Jobs.Count == 0)
        {
            AddJob();
        }

        JobID = Jobs.Last();
    }

    internal void ClearJobs()
    {
        // This empties the list but leaves JobID unchanged. IsJobFinished is true afterwards
        // because Jobs is empty.
        Jobs.Clear();
    }
    #endregion

    #region Migrations
    /// <summary>
    /// Auto migrations
    /// </summary>
    internal virtual void Migrate()
    {
    }

    /// <summary>
    /// Json.NET calls a ShouldSerialize&lt;Property&gt; method by convention. Thumbprint is written
    /// only when IoHelpers.IsEnabled is true.
    /// </summary>
    public bool ShouldSerializeThumbprint()
    {
        return IoHelpers.IsEnabled;
    }
    #endregion

    /// <summary>
    /// Render as heightfield
    /// </summary>
    internal void RenderAsHeightfield(bool main = true)
    {
        SetIntent(RenderIntent.Heightfield, main);
    }

    /// <summary>
    /// When nodes are invalidated this method is executed before the build happens
    /// </summary>
    public virtual void WhenInvalidated()
    {
        
    }

    /// <summary>
    /// Render as mask
    /// </summary>
    internal void RenderAsMask(bool main = true)
    {
        SetIntent(RenderIntent.Mask, main);
    }

    /// <summary>
    /// Render as color
    /// </summary>
    internal void RenderAsColor(bool main = true)
    {
        SetIntent(RenderIntent.Color, main);
    }

    internal void SetIntent(RenderIntent intent, bool main = true)
    {
        // With main set, only Out, the port at index 1, changes. Otherwise every output port whose
        // IsPrimary() is false takes the intent and Out is left alone.
        if (main)
        {
            Out.RenderIntent = intent;
        }
        else
        {
            foreach (var port in Outs)
            {
                if (port.IsPrimary() == false)
                {
                    port.RenderIntent = intent;
                }
            }
        }
    }

    internal virtual Port AddNewPort()
    {
        // The base returns null, meaning the node adds no port. Nodes with a variable number of
        // ports override this.
        return null;
    }

    /// <summary>
    /// Fills the readout template with the node's runtime values.
    /// </summary>
    /// <param name="src"></param>
    /// <returns></returns>
    internal string GetReadout(string src)
    {
        // Placeholders must match exactly, including the spaces inside the markers. For example,
        // BuildTime 1534.2 gives "1534.2" for mstime, and Humanizer renders time at precision 1
        // between milliseconds and seconds, giving "1 second".
        return src
            .Replace("<% mstime %>", BuildTime.ToString("0.0"))
            .Replace("<% time %>", TimeSpan.FromMilliseconds(BuildTime).Humanize(1, null, TimeUnit.Second, TimeUnit.Millisecond))
            .Replace("<% secondary %>", Secondary)
            .Replace("<% type %>", Metadata.Family)
            .Replace("<% name %>", Name);
    }

    /// <summary>
    /// Base build method
    /// </summary>
    internal virtual void Build()
    {
    }

    /// <summary>
    /// A non-null _localContext overrides the orchestrator's shared context. PreBuild and
    /// PostBuild, however, change ActiveBuildContext directly, not this property.
    /// </summary>
    internal BuildContext context => _localContext ?? BuildOrchestrator.ActiveBuildContext;

    /// <summary>
    /// This method allows a node to override a specific cache being treated as a color ramp.
    /// </summary>
    /// <returns>Map to use</returns>
    internal virtual Map GetCustomColorMap()
    {
        return null;
    }

    internal virtual int GetCustomUnderlay()
    {
        return -1;
    }

    internal void ApplyModifiers()
    {
        // The "Modified" cache holds the map before modifiers run, and "PreModified" receives the
        // result. If "Modified" is missing, it is seeded from a copy of the primary "PreModified"
        // cache. If both are missing, the method does nothing, not even the upstream reset.
        var postModifiersCache = ProjectSession.FindCache(Id, context.Cluster, "Modified");
        if (postModifiersCache == null)
        {
            var preModifiersCache = ProjectSession.FindPrimaryCache(Id, "PreModified");
            if (preModifiersCache == null)
            {
                return;
            }
            
            Commit("Modified", preModifiersCache.Data.Copy());
            postModifiersCache = ProjectSession.FindCache(Id, context.Cluster, "Modified");
        }
        
        // The upstream reset happens before the modifiers run. It occurs on every path that
        // reaches this point, including the case with no modifiers.
        BuildOrchestrator.ResetUpstreamNodes(this);
        if (Modifiers is not {Count: > 0})
        {
            // With no modifiers, "PreModified" becomes a plain copy of "Modified".
            var dataOut = postModifiersCache.Data.Copy();
            Commit("PreModified", dataOut);
            return;
        }
        
        var data = postModifiersCache.Data.Copy();
        // Modifiers run in ascending Order, and OrderBy keeps list order for equal values. Each
        // one receives a copy of the previous output, so a modifier cannot alter the cached
        // "Modified" data.
        foreach (var modifier in Modifiers.OrderBy(x => x.Order))
        {
            data = modifier.Process(data.Copy());
        }
        Commit("PreModified", data);
    }

    internal void Commit(Map map, bool allowMasking = true, bool clamp = true)
    {
        // Values are forced into the unit range unless the preferences allow heightfield values
        // beyond it or the caller passes clamp as false.
        if (NodeRegistry.Preferences.AllowHeightfieldValuesBeyondRange == false && clamp)
        {
            MapExtensions.EnsureUnitRange(map);
        }
        if (IsMaskable && allowMasking)
        {
            var maskPort = NodeGraphHub.FindInputPort(this, "Mask");
            if (maskPort is { IsConnected: true })
            {
                var mask = NodeGraphHub.GetConnectedMap(maskPort);
                // Where the input port has no map, a zeros map is the base. The blend is
                // base*(1-mask) + map*mask, so base 0.8, map 0.4 and mask 0.25 give 0.6 + 0.1 =
                // 0.7. The two intermediates are disposed at the end of the block, and map is
                // replaced by their sum.
                var baseMap = (InputPort == null ? null : NodeGraphHub.GetConnectedMap(InputPort)) ?? MapConversions.GetZerosMap(true);
                using var result = baseMap * (1 - mask);
                using var top = map * mask;
                map = result + top;
            }
        }

        // With modifiers, the result goes to the "Modified" cache and ApplyModifiers builds
        // "PreModified" from it. Without modifiers, the map goes straight to "PreModified".
        if (Modifiers?.Count > 0)
        {
            Commit("Modified", map);
            ApplyModifiers();
        }
        else
        {
            Commit("PreModified", map);
        }
    }

    internal void Commit(string portname, Map map, RenderIntent? portintent = null)
    {
        // The port is looked up by name through FindInputPort. Storage is skipped in Default app
        // mode with ThirdSetting on when that port feeds no node and the save definition is
        // disabled, so such a port produces no cache at all.
        var port = NodeGraphHub.FindInputPort(this, portname);
        if (ProjectSession.AppMode == AppMode.Default && FeatureSettings.ThirdSetting && BuildOrchestrator.IsPortConnectedToAnyNode(port) == false &&
            SaveDefinition.IsEnabled == false)
        {
            return;
        }
        // A non-zero _oldResolution means PreBuild switched to OverrideResolution. The map is
        // resized back to the outer build's resolution so that caches keep the resolution of the
        // surrounding build.
        if (_oldResolution != 0 && BuildOrchestrator.ActiveBuildContext.AllowLocalResolutions)
        {
            map = Transformer.Resize(map, GeneralExtensions.ToResolution(_oldResolution));
        }
        // The intent comes first from the explicit argument, then from the named port's
        // RenderIntent, and finally from Out's.
        map.Info.RenderIntent = portintent ?? NodeGraphHub.FindInputPort(this, portname)?.RenderIntent ?? Out.RenderIntent;
        ProjectSession.CreateCache(Id, portname, map, context.Cluster);
    }

    [JsonIgnore]
    internal bool GizmoAllowed
    {
        get => _gizmoAllowed;
        set
        {
            // Every assignment notifies the session that the node was updated, even when the value
            // is unchanged.
            _gizmoAllowed = value;
            ProjectSession.RaiseNodeUpdated(this);
        }
    }

    internal virtual Vector3 GetGizmoPosition()
    {
        return Vector3.Zero;
    }

    /// <summary>
    /// Override this to handle gizmo changes
    /// </summary>
    internal virtual void GizmoHit(Vector3 hit)
    {
    }

    /// <summary>
    /// Gets called when a 2D gizmo should follow a hit spot.
    /// </summary>
    /// <param name="hit">The vector that represents the change in the gizmo</param>
    /// <param name="rotate">The rotation in degrees of the gizmo</param>
    /// <param name="scale">The scale factor of the gizmo</param>
    internal virtual void Gizmo2DHit(Vector3 hit, float rotate = 0f, float scale = 1f)
    {
    }

    internal virtual void Gizmo2DHit(Vector3 hit, float rotate = 0, float scale = 1f, params float[] others)
    {
    }

    internal virtual Vector3 Gizmo2DPosition() => Vector3.Zero;

    internal virtual Vector2 GizmoRotateScale() => Vector2.Zero;

    #region Virtual Methods

    /// <summary>
    /// Resets properties to their defaults.
    /// </summary>
    internal virtual void ResetToDefaults()
    {
        
    }
    /// <summary>
    /// Override if node needs to perform a task once when saving.
    /// </summary>
    internal virtual void OnSaving()
    {
    }

    /// <summary>
    /// Gets the filename to use for the a specific port
    /// </summary>
    /// <param name="portName">Name of the port</param>
    /// <param name="suffix">Optional filename suffix</param>
    /// <returns></returns>
    internal virtual string GetExportFilename(string portName, string suffix = "", Dictionary<string, object> criteria = null)
    {
        // The base ignores criteria and leaves path building to the orchestrator. PerformExport
        // passes its port tag as portName.
        return BuildOrchestrator.BuildNodeFilePath(this, portName, suffix, null);
    }

    internal virtual void PreBuild()
    {
        // Only the X component of the current resolution is remembered, and PostBuild rebuilds it
        // with ToResolution. PreBuild and PostBuild must run as a pair, or the shared context
        // keeps the override for later nodes.
        if (OverrideResolution.HasValue && BuildOrchestrator.ActiveBuildContext.AllowLocalResolutions)
        {
            _oldResolution = BuildOrchestrator.ActiveBuildContext.Resolution.X;
            BuildOrchestrator.ActiveBuildContext.Resolution = OverrideResolution.Value;
        }
    }

    internal virtual void PostBuild()
    {
        // In Default mode with cache offloading on, a node that is not exporting purges unused
        // caches of the Export cluster after each build.
        if (ProjectSession.AppMode == AppMode.Default && NodeRegistry.Preferences.Cache.OffloadBuildCache && ExportState == ExportState.None)
        {
            ProjectSession.PurgeUnusedNodes(CacheClusters.Export);
        }
        // The saved resolution is restored and _oldResolution is reset to 0, which also stops
        // Commit from resizing until the next PreBuild.
        if (_oldResolution > 0)
        {
            BuildOrchestrator.ActiveBuildContext.Resolution = GeneralExtensions.ToResolution(_oldResolution);
            _oldResolution = 0;
        }
    }

    internal virtual void StartExport()
    {
        // When NodeExtensions.IsSaveEnabled returns true, this method exports nothing and
        // PerformExport is not called.
        if (NodeExtensions.IsSaveEnabled(this))
        {
            return;
        }

        PerformExport();
    }

    internal virtual void PerformExport()
    {
        foreach (var portAndCache in Exportables)
        {
            // The "Out" port gets an empty tag when the build definition removes the primary port
            // name. Every other port, and "Out" otherwise, gets the filename delimiter followed by
            // the port name, so a "_" delimiter and port "Normals" give "_Normals".
            var portTag = portAndCache.Name == "Out" 
                ? ProjectSession.CurrentBuildDefinition.Output.RemovePrimaryPortName ? "" : $"{NodeRegistry.Preferences.Defaults.FilenameDelimiter}{portAndCache.Name}"
                : $"{NodeRegistry.Preferences.Defaults.FilenameDelimiter}{portAndCache.Name}"; 
            
            // Map outputs, and BucketGrid mode, write the whole cached map to one file. Ports
            // without a cached map are skipped.
            if (ProjectSession.CurrentBuildDefinition.Output.Type == AssetType.Map || ProjectSession.CurrentBuildDefinition.Mode.Type == ExportMode.BucketGrid)
            {
                var filename = GetExportFilename(portTag);
                var map = ProjectSession.FindPrimaryCache(Id, portAndCache.Name)?.Data?.Copy();
                if (map == null)
                {
                    continue;
                }
                BuildOrchestrator.RaiseNodeMessage(this, filename);
                ExportMap(map, filename, portAndCache);
                BuildOrchestrator.RaiseNodeWarning(this, filename);
            }
            else
            {
                var oldPath = BuildOrchestrator.OutputDirectory;
                
                // The shared OutputDirectory is redirected to a folder for this save filename and
                // port, and it is created if absent. Every exit from this branch restores oldPath,
                // including the missing-map case.
                BuildOrchestrator.OutputDirectory = MapExport.CombinePaths(BuildOrchestrator.OutputDirectory, SaveDefinition.Filename, portAndCache.Name);
                
                Directory.CreateDirectory(BuildOrchestrator.OutputDirectory);
                
                var map = ProjectSession.FindPrimaryCache(Id, portAndCache.Name)?.Data?.Copy();
                if (map == null)
                {
                    BuildOrchestrator.OutputDirectory = oldPath;
                    continue;
                }

                var resolution = ProjectSession.CurrentBuildDefinition.Tiles.Resolution;
                // In BucketGrid mode the count is the map width divided by the tile resolution,
                // for example 4096 / 1024 = 4. Otherwise it is the configured CountPerAxis, giving
                // tilesPerAxis squared crops at offsets (tx*resolution, ty*resolution).
                var tilesPerAxis = ProjectSession.CurrentBuildDefinition.Mode.Type == ExportMode.BucketGrid
                    ? map.Resolution.X / resolution
                    : ProjectSession.CurrentBuildDefinition.Tiles.CountPerAxis;
                // One Tile instance is reused. Its Position is set before every use, and the
                // dictionary keys are taken from it at each step.
                var tile = new Tile();
                
                var mapTiles = new Dictionary<Int2, Map>();
                for (var ty = 0; ty < tilesPerAxis; ty++)
                {
                    for (var tx = 0; tx < tilesPerAxis; tx++)
                    {
                        var tileMap = Transformer.CropMap(map, tx * resolution, ty * resolution, GeneralExtensions.ToResolution(resolution));
                        tile.Position = new Int2(tx, ty);
                        mapTiles.Add(tile.Position, tileMap);
                    }
                }

                var overlappingPixels = ProjectSession.CurrentBuildDefinition.Tiles.OverlappingPixels;
                
                // With a non-zero overlap, every tile's seam with its Top() neighbour is blended
                // first, then its seam with its Left() neighbour. Neighbour positions with a
                // negative coordinate are skipped.
                if (overlappingPixels != 0)
                {
                    foreach (var mapTile in mapTiles)
                    {
                        var (key, val) = mapTile;
                        var topPos = key.Top();

                        if ((topPos.X < 0) || (topPos.Y < 0))
                        {
                            continue;
                        }

                        var topMap = mapTiles.First(x => x.Key == topPos).Value;
                        if (topMap != null)
                        {
                            BuildOrchestrator.BlendVerticalSeam(topMap, val, overlappingPixels);
                            mapTiles[key] = val;
                        }
                    }
                    
                    foreach (var mapTile in mapTiles)
                    {
                        var (key, val) = mapTile;
                        var leftPos = key.Left();

                        if ((leftPos.X < 0) || (leftPos.Y < 0))
                        {
                            continue;
                        }

                        var leftMap = mapTiles.First(x => x.Key == leftPos).Value;
                        if (leftMap != null)
                        {
                            BuildOrchestrator.BlendHorizontalSeam(leftMap, val, overlappingPixels);
                            mapTiles[key] = val;
                        }
                    }
                }

                // Tiles are written row by row. Each filename combines the port tag with a suffix
                // generated from the tile position and the naming pattern.
                for (var y = 0; y < tilesPerAxis; y++)
                {
                    for (var x = 0; x < tilesPerAxis; x++)
                    {
                        tile.Position = new Int2(x, y);
                        var tileMap = mapTiles.First(a => a.Key == tile.Position).Value;
                        var suffix = tile.TileSuffix(ProjectSession.CurrentBuildDefinition.Tiles.Naming.Pattern);
                        var filename = GetExportFilename(portTag, suffix);
                        BuildOrchestrator.RaiseNodeMessage(this, filename);
                        ExportMap(tileMap, filename, portAndCache, tile);
                        BuildOrchestrator.RaiseNodeWarning(this, filename);
                    }
                }
                // The cropped tiles and the copied source map are disposed once all tiles have
                // been written.
                foreach (var mapTile in mapTiles)
                {
                    mapTile.Value.Dispose();
                }
                map.Dispose();
                // The shared output directory was redirected for tiling and is restored here for
                // later exports.
                BuildOrchestrator.OutputDirectory = oldPath;
            }
        }

        // Setting Finished raises StateChanged. With cache offloading on, unused Export-cluster
        // caches are purged afterwards whatever the app mode.
        ExportState = ExportState.Finished;
        if (NodeRegistry.Preferences.Cache.OffloadBuildCache)
        {
            ProjectSession.PurgeUnusedNodes(CacheClusters.Export);
        }
    }

    internal virtual void ExportBucket()
    {
        foreach (var output in Outs)
        {
            if (output.IsExporting == false)
            {
                continue;
            }

            // Each exporting output with a cache is clamped to the unit range and passed through
            // the orchestrator's map transform before being written, as in ExportMap.
            var map = ProjectSession.FindPrimaryCache(Id, output.Name)?.Data.Copy();
            if (map == null)
            {
                continue;
            }
            map = MapExtensions.ClampToUnit(map);
            map = BuildOrchestrator.InvokeMapTransform(map);
            // The file name puts the portion's Y before X. Node 12 "Mountain", port "Out" and
            // portion position X=2, Y=3 give "12_Mountain_Out_3_2.r16" in the temp directory.
            var filename = $"{Id}_{Name}_{output.Name}_{BuildOrchestrator.CurrentWorldPortion.Position.Y}_{BuildOrchestrator.CurrentWorldPortion.Position.X}.r16";
            MapExport.SaveRaw16($"{BuildOrchestrator.TempDirectory}/{filename}", map);
            map.Dispose();
        }
    }

    internal virtual void ExportMap(Map map, string filename, Port port = null, params object[] extraObjects)
    {
        // The map is clamped before the transform, and the path is resolved through IoHelpers
        // before SaveMap writes it using the node's SaveDefinition.
        map = MapExtensions.ClampToUnit(map);
        map = BuildOrchestrator.InvokeMapTransform(map);
        BuildOrchestrator.SaveMap(SaveDefinition, IoHelpers.ResolveOutputPath(filename, null), map);
    }

    internal virtual string ToScript()
    {
        var properties = NodeGraphHub.GetAttributedProperties(this);
        // The script line is the type name and a colon, then "Name/value" for each parameter
        // property whose string form differs from the registered default instance, separated by
        // spaces and ending with a newline. For example, Scale 2 against a default of 1 gives
        // "Erosion:Scale/2\n", and a node left entirely at defaults gives "Erosion:\n".
        var result = GetType().Name + ":";
        foreach (var p in properties)
        {
            var value = p.GetValue(this);
            if (NodeGraphHub.FindAttribute(p, typeof(ParameterAttribute)) is not ParameterAttribute)
            { 
                continue;
            }
            if (NodeGraphHub.GetPropertyValue(Metadata.Instance, p.Name).ToString() == value.ToString())
            {
                continue;
            }
            result += $"{p.Name}/{value} ";
        }
        result = result.TrimEnd(' ');
        result += "\n";
        return result;
    }
    #endregion

    [JsonIgnore] private NodeState _state;
    [JsonIgnore] private ExportState _exportState;
    private int _customColor;
    private StateOverride _stateOverride;
    private bool _hq;
    protected NodeMetadata _metadata;

    /// <summary>
    /// Backing cache for PortsByName. It is filled on first access and never rebuilt.
    /// </summary>
    [JsonIgnore] private Dictionary<string, Port> _p;
    private float _buildTime;
    /// <summary>
    /// When set, the context property uses this in place of the orchestrator's active build
    /// context.
    /// </summary>
    internal BuildContext _localContext;
    private bool _gizmoAllowed;

    /// <summary>
    /// Zero means no resolution override is active. Otherwise it holds the X resolution that
    /// PreBuild replaced, which Commit resizes back to and PostBuild restores.
    /// </summary>
    [JsonIgnore] private int _oldResolution;
}
