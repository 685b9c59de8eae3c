/*
 * Gathers an asset's build settings into six sections: mode, scope, sizing, tiles, output and
 * runtime. Each section starts as a new instance. The deserialization callback puts a new one back
 * for any section saved as null, so code reading a loaded definition can reach every section
 * without null checks.
 */
using System;
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Services;
using Serilog;

namespace DalsaTec.Gaea.Engine.Fx;

[Serializable]
public sealed class BuildDefinition
{
	private BuildModeSettings fke = new BuildModeSettings();

	private BuildScopeSettings fkf = new BuildScopeSettings();

	private BuildSizingSettings fkg = new BuildSizingSettings();

	private BuildTileSettings fkh = new BuildTileSettings();

	private BuildOutputSettings fki = new BuildOutputSettings();

	private BuildRuntimeSettings fkj = new BuildRuntimeSettings();

	/// <summary>
	/// The setters accept null, and only deserialization repairs it, so assigning null in code
	/// leaves that section null.
	/// </summary>
	public BuildModeSettings Mode
	{
		get
		{
			return fke;
		}
		set
		{
			fke = value;
		}
	}

	public BuildScopeSettings Scope
	{
		get
		{
			return fkf;
		}
		set
		{
			fkf = value;
		}
	}

	public BuildSizingSettings Sizing
	{
		get
		{
			return fkg;
		}
		set
		{
			fkg = value;
		}
	}

	public BuildTileSettings Tiles
	{
		get
		{
			return fkh;
		}
		set
		{
			fkh = value;
		}
	}

	public BuildOutputSettings Output
	{
		get
		{
			return fki;
		}
		set
		{
			fki = value;
		}
	}

	public BuildRuntimeSettings Runtime
	{
		get
		{
			return fkj;
		}
		set
		{
			fkj = value;
		}
	}

	/// <summary>
	/// Runs after deserialization, since Newtonsoft.Json honours this attribute. Without it, a
	/// section written as null would stay null and an access such as Sizing.Resolution would throw;
	/// sections that loaded normally are left untouched.
	/// </summary>
	[System.Runtime.Serialization.OnDeserialized]
	internal void OnDeserialized(global::System.Runtime.Serialization.StreamingContext context)
	{
		if (Mode == null)
		{
			BuildModeSettings buildModeSettings;
			Mode = (buildModeSettings = new BuildModeSettings());
		}
		if (Scope == null)
		{
			BuildScopeSettings buildScopeSettings;
			Scope = (buildScopeSettings = new BuildScopeSettings());
		}
		if (Sizing == null)
		{
			BuildSizingSettings buildSizingSettings;
			Sizing = (buildSizingSettings = new BuildSizingSettings());
		}
		if (Tiles == null)
		{
			BuildTileSettings buildTileSettings;
			Tiles = (buildTileSettings = new BuildTileSettings());
		}
		if (Output == null)
		{
			BuildOutputSettings buildOutputSettings;
			Output = (buildOutputSettings = new BuildOutputSettings());
		}
		if (Runtime == null)
		{
			BuildRuntimeSettings buildRuntimeSettings;
			Runtime = (buildRuntimeSettings = new BuildRuntimeSettings());
		}
	}
}
