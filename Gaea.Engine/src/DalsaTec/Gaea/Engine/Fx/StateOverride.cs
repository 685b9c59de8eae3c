namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// Payload state override
/// </summary>
public enum StateOverride
{
	/// <summary>
	/// There's no override
	/// </summary>
	None = 0,

	/// <summary>
	/// Payload should be bypassed
	/// </summary>
	Bypassed = 1,
	/// <summary>
	/// Pinned to 2 like its siblings, so the values stay stable.
	/// </summary>
	Baked = 2,
	// Names other versions' callers test that no state of this enum stands for.
	ExecuteOnBuild,
	UserMute,
	NoOutput,
	Queued,
	Running,
}
