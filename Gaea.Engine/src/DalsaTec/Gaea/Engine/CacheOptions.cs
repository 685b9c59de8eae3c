using System;
using System.ComponentModel;

namespace DalsaTec.Gaea.Engine;

/// <summary>
/// Cache options.
/// </summary>
[Serializable, Browsable(true)]
public class CacheOptions
{
    /// <summary>
    /// Enforces smart cache. Defaults to disabled to ensure project portability.
    /// </summary>
    [DefaultValue(false)]
	public bool SmartCache { get; set; }

    /// <summary>
    /// Always save the build cache. Defaults to false.
    /// </summary>
    [DefaultValue(false)]
	public bool AlwaysSaveCache { get; set; }

    /// <summary>
    /// How long in seconds a node can go unused before it is purged from local cache. Defaults to 300s, or 5 minutes.
    /// </summary>
	[DefaultValue(600)]
	public int NodeIdleThreshold { get; set; } = 300;

	/// <summary>
	/// If cache will be offloaded then the engine doesn't need to bother with it, improving performance a little.
	/// </summary>
	[DefaultValue(false)]
	public bool OffloadBuildCache { get; set; }
}
