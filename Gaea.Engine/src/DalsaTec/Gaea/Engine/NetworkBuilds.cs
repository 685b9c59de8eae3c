using System;
using System.Collections.Generic;

namespace DalsaTec.Gaea.Engine;

/// <summary>
/// Settings related to network build processing.
/// </summary>
[Serializable]
public class NetworkBuilds
{
	/// <summary>
	/// Known workers (IP addresses)
	/// </summary>
	public List<string> KnownWorkers { get; set; } = [];

	/// <summary>
	/// Set the port for network communications. Defaults to 187.
	/// </summary>
	public int Port { get; set; } = 187;

	/// <summary>
	/// If a worker fails more than this value, it is reported back to the server.
	/// </summary>
	public int RetryThreshold { get; set; } = 5;
}
