/*
 * An Asset whose Type is set to MacroTerrain on construction and which carries macro metadata.
 */
namespace DalsaTec.Gaea.Engine.Fx;

public class MacroAsset : Asset
{
	private MacroMetadata _metadata = new();

	public MacroAsset()
	{
		Type = AssetType.MacroTerrain;
	}

	/// <summary>
	/// Returns "unknown-id" when either Metadata or its Id is null.
	/// </summary>
	internal string Id => Metadata?.Id ?? "unknown-id";

	public MacroMetadata Metadata
	{
		get => _metadata;
		set => _metadata = value;
	}
}
