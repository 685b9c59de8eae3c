using System;

namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// Type of snapshot
/// </summary>
public enum SnapshotType
{
	/// <summary>
	/// Automatic snapshot
	/// </summary>
	Automatic,

	/// <summary>
	/// User snapshot
	/// </summary>
	User,

	/// <summary>
	/// Duplicate snapshot
	/// </summary>
	Duplicate
}
