/*
 * An asset typed as Macro at construction and identified through its metadata.
 */
using System;

namespace DalsaTec.Gaea.Engine.Fx;

public class MacroAsset : Asset
{
	private MacroMetadata fkc = new MacroMetadata();

	/// <summary>
	/// Falls back to an empty string when Metadata or its Id is null.
	/// </summary>
	internal string Id => Metadata?.Id ?? "";

	public MacroMetadata Metadata
	{
		get
		{
			return fkc;
		}
		set
		{
			fkc = value;
		}
	}

	public MacroAsset()
	{
		Type = AssetType.Macro;
	}
}
