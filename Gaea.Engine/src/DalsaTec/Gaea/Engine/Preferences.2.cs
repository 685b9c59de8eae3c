/*
 * Root serializable preferences object that groups the cache, compute, defaults, locations and
 * network option classes with general flags and numbers. Each group is constructed together with
 * the root, so a fresh Preferences carries a full set of initial values. The scalar values come
 * from initializers, some read from ResourceArrays.
 */
using System;
using System.ComponentModel;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Services.Export;

namespace DalsaTec.Gaea.Engine;

[Serializable]
[Browsable(true)]
public class Preferences
{
	/// <summary>
	/// Browsable(false) hides this version number from property grids, so only code reads or sets
	/// it.
	/// </summary>
	[Browsable(false)]
	public int OptionsVersion { get; set; } = ResourceArrays.GetInt32(4);

	public CacheOptions Cache { get; set; } = new CacheOptions();
	public Compute Compute { get; set; } = new Compute();
	public Defaults Defaults { get; set; } = new Defaults();
	public Locations Locations { get; set; } = new Locations();
	public NetworkBuilds Network { get; set; } = new NetworkBuilds();
	public double GCSensitivity { get; set; } = ResourceArrays.GetDouble(1);
	[DefaultValue(false)]
	public bool AllowSliderValuesBeyondRange { get; set; } = false;
	[DefaultValue(false)]
	public bool AllowHeightfieldValuesBeyondRange { get; set; } = false;
	[DefaultValue(false)]
	public bool SendUsage { get; set; } = false;
	[DefaultValue(false)]
	public bool SendExceptionReports { get; set; } = false;

	/// <summary>
	/// The starting value comes from ResourceArrays; the DefaultValue attribute does not assign it.
	/// </summary>
	[DefaultValue(true)]
	public bool ShowOrphanVariableWarning { get; set; } = ResourceArrays.GetInt32(0) != 0;
	public int HoudiniTimeout { get; set; } = ResourceArrays.GetInt32(20);
	public double Heartbeat { get; set; } = ResourceArrays.GetDouble(2);
	public bool SaveJSONBackup { get; set; } = false;
}
