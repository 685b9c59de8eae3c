/*
 * Groups one terrain graph with its automation, build definition, named build profiles, view
 * state, export plan and persisted annotations. Every part except ExportPlan starts as a fresh
 * instance, so ExportPlan stays null until assigned.
 */
using System;
using System.Collections.Generic;
using DalsaTec.Gaea.Engine.Builders;

namespace DalsaTec.Gaea.Engine.Fx;

public class Asset
{
	private AssetType fjv;

	private ExportPlan fka;

	public Terrain Terrain { get; set; } = new Terrain();

	public AssetType Type
	{
		get
		{
			return fjv;
		}
		set
		{
			fjv = value;
		}
	}

	public Automation Automation { get; set; } = new Automation();

	public BuildDefinition BuildDefinition { get; set; } = new BuildDefinition();

	public TerrainState State { get; set; } = new TerrainState();

	public Dictionary<string, BuildDefinition> BuildProfiles { get; set; } = new Dictionary<string, BuildDefinition>();

	public ExportPlan ExportPlan
	{
		get
		{
			return fka;
		}
		set
		{
			fka = value;
		}
	}

	/// <summary>
	/// Holds the persisted form that AnnotationStore.ToData produces and LoadData reads back.
	/// </summary>
	public AnnotationData Annotations { get; set; } = new AnnotationData();
}
