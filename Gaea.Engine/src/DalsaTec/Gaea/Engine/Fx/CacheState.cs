namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// Loaded is 0, so a default value reads as loaded, not as empty.
/// </summary>
public enum CacheState
{
	/// <summary>
	/// The cache block is loaded
	/// </summary>
	Loaded,

	/// <summary>
	/// The cache block is offloaded
	/// </summary>
	Offloaded,

	/// <summary>
	/// The cache block is empty
	/// </summary>
	Empty,
	Dirty,
	NoCache,
	Ready,
	Rendered,
	Requested,
}
