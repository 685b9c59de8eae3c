using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace DalsaTec.Gaea.Engine;

/// <summary>
/// Settings related to compute configuration.
/// </summary>
[Serializable, Browsable(true)]
public class Compute
{
	/// <summary>
	/// List of preferred library backends, if any.
	/// </summary>
	public List<string> Backends { get; set; } = [];
}
