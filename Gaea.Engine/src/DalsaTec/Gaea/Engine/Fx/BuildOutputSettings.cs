/*
 * Describes how build results are written: destination, overwrite mode, output type, file
 * organization, MaintainPrimeFolder, RemovePrimaryPortName and colorspace tagging. Destination
 * starts null, files are not organized and colorspace tagging is off.
 */
using System;
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Services;
using Serilog;

namespace DalsaTec.Gaea.Engine.Fx;

[Serializable]
public sealed class BuildOutputSettings
{
	private string fla;

	private OverwriteMode flb;

	private OutputType flc;

	private OrganizeFiles fld = OrganizeFiles.DoNotOrganize;

	private bool fle;

	/// <summary>
	/// The initializer runs on every construction, so each new instance copies the preference value
	/// current at that moment. Later preference changes do not reach it, and a value read from
	/// saved data replaces it.
	/// </summary>
	private bool flf = PluginRegistry.Preferences.Defaults.RemovePrimaryPortName;

	private Colorspace flg = Colorspace.NoColorspaceTagging;

	public string Destination
	{
		get
		{
			return fla;
		}
		set
		{
			fla = value;
		}
	}

	public OverwriteMode OverwriteMode
	{
		get
		{
			return flb;
		}
		set
		{
			flb = value;
		}
	}

	public OutputType Type
	{
		get
		{
			return flc;
		}
		set
		{
			flc = value;
		}
	}

	public OrganizeFiles OrganizeFiles
	{
		get
		{
			return fld;
		}
		set
		{
			fld = value;
		}
	}

	public bool MaintainPrimeFolder
	{
		get
		{
			return fle;
		}
		set
		{
			fle = value;
		}
	}

	public bool RemovePrimaryPortName
	{
		get
		{
			return flf;
		}
		set
		{
			flf = value;
		}
	}

	public Colorspace ColorSpace
	{
		get
		{
			return flg;
		}
		set
		{
			flg = value;
		}
	}
}
