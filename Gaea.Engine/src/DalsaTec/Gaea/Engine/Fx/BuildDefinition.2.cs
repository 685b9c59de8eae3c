/*
 * Splits build settings into six sections. Each section is created with the definition and is
 * re-created after deserialization if the data left it null. Sizing and tile sections expose
 * derived sizes that carry JsonIgnore, so they are recomputed from the stored values rather than
 * saved.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine.Builders;

namespace DalsaTec.Gaea.Engine.Fx;

[Serializable]
public sealed class BuildDefinition
{
	public BuildModeSettings Mode { get; set; } = new();

	public BuildScopeSettings Scope { get; set; } = new();

	public BuildSizingSettings Sizing { get; set; } = new();

	public BuildTileSettings Tiles { get; set; } = new();

	public BuildOutputSettings Output { get; set; } = new();

	public BuildRuntimeSettings Runtime { get; set; } = new();

	// Sections missing from the serialized data come back as null;
	// default them back in.
	[OnDeserialized]
	internal void OnDeserialized(StreamingContext context)
	{
		Mode ??= new BuildModeSettings();
		Scope ??= new BuildScopeSettings();
		Sizing ??= new BuildSizingSettings();
		Tiles ??= new BuildTileSettings();
		Output ??= new BuildOutputSettings();
		Runtime ??= new BuildRuntimeSettings();
	}
}

[Serializable]
public sealed class BuildModeSettings
{
	public BuildType Type { get; set; } = BuildType.Full;

	public HybridSubdivision HybridSubdivision { get; set; }
}

[Serializable]
public sealed class BuildScopeSettings
{
	public WorldPortion Portion { get; set; }

	public Float2 Position { get; set; } = new();
}

[Serializable]
public sealed class BuildSizingSettings
{
	/// <summary>
	/// Resolution, bake resolution and bucket resolution all default to 183.
	/// </summary>
	public int Resolution { get; set; } = 183;

	public int BakeResolution { get; set; } = 183;

	public int BucketResolution { get; set; } = 183;

	public float EdgeBlending { get; set; } = 0.04f;

	[JsonIgnore]
	public int BucketCount => Resolution / BucketResolution;

	[JsonIgnore]
	public int EdgeSize => (int)(BucketResolution * EdgeBlending);

	[JsonIgnore]
	public int BucketSizeWithMargin => BucketResolution + EdgeSize * 2;
}

[Serializable]
public sealed class BuildTileSettings
{
	public int Resolution { get; set; } = 50;

	public int CountPerAxis { get; set; } = 4;

	public int OverlappingPixels { get; set; }

	public TileNamingSettings Naming { get; set; } = new();

	[JsonIgnore]
	public int TotalTiles => CountPerAxis * CountPerAxis;

	[JsonIgnore]
	public int WorldResolution => CountPerAxis * Resolution;

	public bool FlipY { get; set; }
}

[Serializable]
public sealed class TileNamingSettings
{
	public bool PadDigits { get; set; }

	public bool ZeroIndex { get; set; }

	public string Pattern { get; set; }
}

[Serializable]
public sealed class BuildOutputSettings
{
	public string Destination { get; set; }

	public OverwriteMode OverwriteMode { get; set; }

	public OutputType Type { get; set; }

	public OrganizeFiles OrganizeFiles { get; set; } = OrganizeFiles.NodeSubFolder;

	public bool MaintainPrimeFolder { get; set; }

	/// <summary>
	/// Read from the preferences each time an instance is constructed, so new settings follow the
	/// preference as it stands then.
	/// </summary>
	public bool RemovePrimaryPortName { get; set; } = NodeRegistry.Preferences.Defaults.RemovePrimaryPortName;

	public Colorspace ColorSpace { get; set; } = Colorspace.Default;
}

[Serializable]
public sealed class BuildRuntimeSettings
{
	public bool PreserveTiledCache { get; set; }

	public bool PersistOnSave { get; set; }

	public string PostBuildScript { get; set; }

	public bool OpenFolder { get; set; }

	public bool CopyTerrain { get; set; }
}
