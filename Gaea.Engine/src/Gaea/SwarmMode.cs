/*
 * Five internal swarm modes, with None at 0 as the default.
 */
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Xml.Serialization;

namespace Gaea
{
	internal enum SwarmMode
	{
		None,
		Normal,
		Split,
		Tiled,
		Baker
	}
}
