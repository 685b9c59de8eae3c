/*
 * Serializable network-build settings: known worker names, starting as an empty list, plus a port
 * and a retry threshold, both read from ResourceArrays.
 */
using System;
using System.Collections.Generic;

namespace DalsaTec.Gaea.Engine;

[Serializable]
public class NetworkBuilds
{
    public List<string> KnownWorkers { get; set; } = new List<string>();
    public int Port { get; set; } = ResourceArrays.GetInt32(21);
    public int RetryThreshold { get; set; } = ResourceArrays.GetInt32(4);
}
