/*
 * Holds the PreserveTiledCache, PersistOnSave, OpenFolder and CopyTerrain flags, all false by
 * default, and a PostBuildScript string.
 */
using System;
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Services;
using Serilog;
 
namespace DalsaTec.Gaea.Engine.Fx;

[Serializable]
public sealed class BuildRuntimeSettings
{
	private bool flh;

	private bool fli;

	private string flj;

	private bool flk;

	private bool fll;

	public bool PreserveTiledCache
	{
		get
		{
			return flh;
		}
		set
		{
			flh = value;
		}
	}
 
	public bool PersistOnSave
	{
		get
		{
			return fli;
		}
		set
		{
			fli = value;
		}
	}

	/// <summary>
	/// Starts null, and nothing here checks or normalizes the value.
	/// </summary>
	public string PostBuildScript
	{
		get
		{
			return flj;
		}
		set
		{
			flj = value;
		}
	}

	public bool OpenFolder
	{
		get
		{
			return flk;
		}
		set
		{
			flk = value;
		}
	}

	public bool CopyTerrain
	{
		get
		{
			return fll;
		}
		set
		{
			fll = value;
		}
	}
}
