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
	Bypass,
	Constant,
	Disabled,
	Enabled,
	ExecuteOnBuild,
	Frozen,
	Passthrough,
	UserBypass,
	UserMute,
	BypassOn,
	StubOn,
	Locked,
	Bake,
	Executed,
	HasState,
	NoOutput,
	Queued,
	Running,
	Stub,
	Unset,
}
