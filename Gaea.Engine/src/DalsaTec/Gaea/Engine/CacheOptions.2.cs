/*
 * Holds cache settings as a serializable options group. The property initializers set the actual
 * starting values, some of them read from ResourceArrays, and DefaultValue only informs designers
 * and serializers.
 */
using System;
using System.ComponentModel;

namespace DalsaTec.Gaea.Engine;

[Serializable]
[Browsable(true)]
public class CacheOptions
{
	[DefaultValue(false)]
	public bool SmartCache { get; set; } = ResourceArrays.GetInt32(1) != 0;
	[DefaultValue(false)]
	public bool AlwaysSaveCache { get; set; } = false;
	[DefaultValue(600)]
	public int NodeIdleThreshold { get; set; } = ResourceArrays.GetInt32(11);
	[DefaultValue(false)]
	public bool OffloadBuildCache { get; set; } = false;
}
