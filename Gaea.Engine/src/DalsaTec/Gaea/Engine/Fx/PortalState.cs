using System;
using Newtonsoft.Json;

namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// Different Portal States
/// </summary>
[Flags]
[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
public enum PortalState
{
	/// <summary>
	/// It's not a portal
	/// </summary>
	None = 1,

	/// <summary>
	/// It's a consumer (destination) of a portal
	/// </summary>
	Consuming = 2,

	/// <summary>
	/// It's a publisher (origin) of a portal
	/// </summary>
	Publishing = 4,

	/// <summary>
	/// It's any type of a portal
	/// </summary>
	Portal = 6,
	// Further port states the editor sets
	Entry = 8,
	Exit = 16,
	Error = 32,
	Free = 64,
	InActive = 128,
	OutActive = 256,
	Inputs = 512,
	Linked = 1024,
	NetSelectable = 2048,
	SetByUser = 4096,
	WriteTarget = 8192
}
