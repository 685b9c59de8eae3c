/*
 * Three serializable application modes, with Gaea at 0 as the default.
 */
using Gaea.Core;
using System;
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Xml.Serialization;

namespace Gaea
{
	[Serializable]
	internal enum ApplicationMode
	{
		Gaea,
		ErosionStudio,
		BuildSwarm
	}
}
