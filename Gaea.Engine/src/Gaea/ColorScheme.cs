/*
 * Three color schemes, with Normal at 0 and Primary at 2.
 */
using Gaea.Core;
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Xml.Serialization;

namespace Gaea
{
	public enum ColorScheme
	{
		Normal,
		Bright,
		Primary
	}
}
