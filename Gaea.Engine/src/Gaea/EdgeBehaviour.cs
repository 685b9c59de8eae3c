/*
 * Edge behaviour is either Edge at 0 or Mirror at 1.
 */
using Gaea.Core;
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Xml.Serialization;
using Point = System.Windows.Point;

namespace Gaea
{
	public enum EdgeBehaviour 
	{
		Edge,
		Mirror
	}
}
