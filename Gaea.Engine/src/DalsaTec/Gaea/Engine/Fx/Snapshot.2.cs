/*
 * Mutable value type naming a snapshot with its description, time, version number and type. The
 * readonly getters let callers read readonly instances without a defensive copy.
 */
namespace DalsaTec.Gaea.Engine.Fx;

public struct Snapshot
{
	public string Name { readonly get; set; }

	public string Description { readonly get; set; }

	public DateTime Timecode { readonly get; set; }

	public int Version { readonly get; set; }

	public SnapshotType Type { readonly get; set; }
}
