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
	Portal = 6
}
