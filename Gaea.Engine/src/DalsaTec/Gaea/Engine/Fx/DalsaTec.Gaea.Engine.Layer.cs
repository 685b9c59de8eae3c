using Newtonsoft.Json;
using System;

namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// Identity, name and upstream link are serialized. Everything under Runtime is JsonIgnore'd and
/// rebuilt per instance.
/// </summary>
public class Layer : IPropable
{
    private int _id;
    private string _name;
    private Layer _incoming;
    private Gizmo[] _gizmos;
    #region Utility
    public int Id { get => _id; set => _id = value; }
    public string Name { get => _name; set => _name = value; }
    public Layer Incoming { get => _incoming; set => _incoming = value; }
    [JsonIgnore]
    public Gizmo[] Gizmos { get => _gizmos; set => _gizmos = value; }
    /// <summary>
    /// For example "#3, Erosion".
    /// </summary>
    public override string ToString() => $"#{Id}, {Name}";

    #endregion

    #region Runtime

    /// <summary>
    /// What is the latest parity of this job that has been used to cache it
    /// </summary>
    [JsonIgnore]
    public Guid CacheParityId { get => _cacheParityId; set => _cacheParityId = value; }
    /// <summary>
    /// Each instance starts with a fresh Guid, so a new or deserialized layer matches no earlier
    /// cache parity.
    /// </summary>
    private Guid _cacheParityId = Guid.NewGuid();

    /// <summary>
    /// What build order is this layer in within a graph
    /// </summary>
    [JsonIgnore]
    public int BuildOrder { get => _buildOrder; set => _buildOrder = value; }
    private int _buildOrder;

    /// <summary>
    /// meta record of last updated - not included in hash builds
    /// </summary>
    [JsonIgnore]
    public DateTime LastUpdate { get => _lastUpdate; set => _lastUpdate = value; }
    /// <summary>
    /// MinValue means the layer has never been updated.
    /// </summary>
    private DateTime _lastUpdate = DateTime.MinValue;

    /// <summary>
    /// amount of milliseconds that it took to calculate
    /// </summary>
    [JsonIgnore]
    public float BuildTime { get => _buildTime; set => _buildTime = value; }
    private float _buildTime = 0f;

    /// <summary>
    /// The effective resolution that this layer was rendered at
    /// </summary>
    [JsonIgnore]
    public BuildResolution Resolution { get => _resolution; set => _resolution = value; }
    /// <summary>
    /// Stays Undefined until a render assigns it.
    /// </summary>
    private BuildResolution _resolution = BuildResolution.Undefined;
    #endregion
}
