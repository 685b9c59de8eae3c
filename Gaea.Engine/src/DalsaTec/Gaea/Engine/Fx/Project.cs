/*
 * Root of a saved project: an id, branch and iteration counters, and the asset list, whose first
 * entry is the main terrain. It also keeps macro ids with their loaded macros and a string
 * metadata table. The constructor builds a usable empty project with one default asset selected as
 * current. Its metadata holds the build version, the machine id and three timestamps in one shared
 * format. CurrentAsset and MacroSource are not written to JSON, so of the macros only the id list
 * survives a save.
 */
using System;
using System.Collections.Generic;

namespace DalsaTec.Gaea.Engine.Fx;

[Serializable]
public class Project
{
	private string flt;

	private int flu;

	private int flv;

	private Asset flw;

	private Dictionary<string, MacroAsset> flx;

	private List<string> fly;
	
	private Dictionary<string, string> flz;

	public List<Asset> Assets;

	public Project()
	{
		flt = MathHelpers.NewId(NumericConstants.Int(29));
		Assets = new List<Asset> { new Asset() };
		flu = 1;
		flx = new Dictionary<string, MacroAsset>();
		fly = new List<string>();
		flz = new Dictionary<string, string>
		{
			{ StringTable.Lookup(11927), "" },
			{ StringTable.Lookup(11833), "" },
			{ StringTable.Lookup(11829), BuildInfo.VersionBuild },
			{ StringTable.Lookup(11886), EngineSession.GetMachineId() },
			{ StringTable.Lookup(12177), "" },
			{ StringTable.Lookup(12331), DateTime.Now.ToString(StringTable.Lookup(13089)) },
			{ StringTable.Lookup(13151), DateTime.Now.ToString(StringTable.Lookup(13089)) },
			{ StringTable.Lookup(14578), DateTime.Now.ToString(StringTable.Lookup(13089)) }
		};
		// Must come after Assets is filled, because CurrentTerrain reads Assets[0].
		CurrentAsset = CurrentTerrain;
	}
	
	public string Id
	{
		get
		{
			return flt;
		}
		set
		{
			flt = value;
		}
	}

	public int Branch
	{
		get
		{
			return flu;
		}
		set
		{
			flu = value;
		}
	}

	public int Iteration
	{
		get
		{
			return flv;
		}
		set
		{
			flv = value;
		}
	}

	[Newtonsoft.Json.JsonIgnore]
	public Asset CurrentAsset
	{
		get
		{
			return flw;
		}
		set
		{
			flw = value;
		}
	}

	[Newtonsoft.Json.JsonIgnore]
	public Asset CurrentTerrain
	{
		// Always the first asset; throws when Assets is empty.
		get
		{
			return Assets[0];
		}
	}

	[Newtonsoft.Json.JsonIgnore]
	internal Dictionary<string, MacroAsset> MacroSource
	{
		get
		{
			return flx;
		}
		set
		{
			flx = value;
		}
	}

	public List<string> Macros
	{
		get
		{
			return fly;
		}
		set
		{
			fly = value;
		}
	}

	/// <summary>
	/// Returns null for a null or unknown id instead of throwing.
	/// </summary>
	internal MacroAsset GetMacro(string id)
	{
		if (id == null)
		{
			return null;
		}
		if (!MacroSource.ContainsKey(id))
		{
			return null;
		}
		return MacroSource[id];
	}

	/// <summary>
	/// Keeps Macros and MacroSource in step, checking each separately so a half-registered macro is
	/// completed. An existing entry under the same Id is kept, not replaced. Both use macro.Id,
	/// which is an empty string for a macro without a metadata id.
	/// </summary>
	internal void AddMacro(MacroAsset macro)
	{
		if (!Macros.Contains(macro.Id))
		{
			Macros.Add(macro.Id);
		}
		if (!MacroSource.ContainsKey(macro.Id))
		{
			MacroSource.Add(macro.Id, macro);
		}
	}
 

	public Dictionary<string, string> Metadata
	{
		get
		{
			return flz;
		}
		set
		{
			flz = value;
		}
	}
}
