/*
 * Holds the user-wide settings as one serializable object that owns one instance each of the
 * cache, compute, defaults, locations and network groups, plus a few scalar options. The
 * constructor gives every setting its starting value. DefaultValue attributes only describe
 * defaults to designers and serializers and never assign anything, so a property marked only with
 * one keeps its type default until code sets it.
 */
using System;
using System.ComponentModel;
using DalsaTec.Gaea.Engine.Services.Export;

namespace DalsaTec.Gaea.Engine;

/// <summary>
/// Storage for preferences that affect multiple components of the software.
/// These things usually aren't project related, but do influence how the software works.
/// </summary>
[Serializable, Browsable(true)]
public class Preferences
{
	/// <summary>
	/// Preference Options Version
	/// </summary>
	[Browsable(false)]
	public int OptionsVersion { get; set; }

	/// <summary>
	/// Cache related options, saving, loading, time limit, etc.
	/// </summary>
	public CacheOptions Cache { get; set; }

	/// <summary>
	/// Compute preferences.
	/// </summary>
	public Compute Compute { get; set; }
	/// <summary>
	/// Default settings such as the default Heightfield format
	/// </summary>
	public Defaults Defaults { get; set; }

	/// <summary>
	/// Preferred paths/locations set by the user
	/// </summary>
	public Locations Locations { get; set; }

	/// <summary>
	/// Settings related to Gaea Network Processing
	/// </summary>
	public NetworkBuilds Network { get; set; }

	/// <summary>
	/// Garbage collection sensitivity. Defaults to 0.5.
	/// </summary>
	public double GCSensitivity { get; set; }

	/// <summary>
	/// Allow slider values to go beyond their min and max values. Defaults to false.
	/// </summary>
	[DefaultValue(false)]
	public bool AllowSliderValuesBeyondRange { get; set; }

	/// <summary>
	/// Allow heightfield values to be beyond normal levels, defaults to false.
	/// -1 to 2 would be a valid range, 0 to 1 is normalized range for example.
	/// </summary>
	[DefaultValue(false)]
	public bool AllowHeightfieldValuesBeyondRange { get; set; }

	/// <summary>
	/// Send anonymous usage stats?
	/// </summary>
	[DefaultValue(false)]
	public bool SendUsage { get; set; }

	/// <summary>
	/// Send exception reports?
	/// </summary>
	[DefaultValue(false)]
	public bool SendExceptionReports { get; set; }

	/// <summary>
	/// Show a warning if the user executes a network job without any variables. Defaults to true.
	/// </summary>
	[DefaultValue(true)]
	public bool ShowOrphanVariableWarning { get; set; }

	/// <summary>
	/// HTTP timeout in seconds for Houdini execution. Defaults to 600 (10 minutes).
	/// </summary>
	public int HoudiniTimeout { get; set; }

	/// <summary>
	/// The amount of seconds between timed events, independent of any Build system restrictions.
	/// Building live project backups is an example of this kind of event.
	/// EG A value of 5 means "every 5 seconds". Uses floating-point numbers for more detail.
	/// This needs to be exposed as the default (2 seconds) may not work on all system boot up times.
	/// </summary>
	public double Heartbeat { get; set; }

	/// <summary>
	/// Save a .json backup of your current main project. Will clutter your 'Projects' folder.
	/// </summary>
	public bool SaveJSONBackup { get; set; }

	/// <summary>
	/// Preferences constructor
	/// </summary>
	public Preferences()
	{
		OptionsVersion = 5;
		// Creating every group here means that none of the nested settings objects is null on a
		// newly constructed instance.
		Cache = new CacheOptions();
		Compute = new Compute();
		Locations = new Locations();
		Defaults = new Defaults();
		Network = new NetworkBuilds();
		// GCSensitivity, HoudiniTimeout and Heartbeat have no DefaultValue attribute, so these
		// assignments are the only place their defaults of 0.5, 600 seconds and 2 seconds are set.
		GCSensitivity = 0.5;
		// The property is marked DefaultValue(true), but a bool starts out false, so this
		// assignment is what actually makes it true.
		ShowOrphanVariableWarning = true;
		HoudiniTimeout = 600;
		Heartbeat = 2.0;
	}
}
