/*
 * Bundles one terrain with its asset type, automation, build definition, named build profiles,
 * editor state and annotation data. Every reference member except ExportPlan starts non-null.
 */
using DalsaTec.Gaea.Engine.Builders;

namespace DalsaTec.Gaea.Engine.Fx;

public class Asset
{
	public Terrain Terrain { get; set; } = new();

	public AssetType Type { get; set; }

	public Automation Automation { get; set; } = new();

	public BuildDefinition BuildDefinition { get; set; } = new();

	public TerrainState State { get; set; } = new();

	public Dictionary<string, BuildDefinition> BuildProfiles { get; set; } = new();

	public ExportPlan ExportPlan { get; set; }

	public AnnotationData Annotations { get; set; } = new();
}
