/*
 * Defines a snap-in whose constructor fills its Compatible list with one identifier string.
 */
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes.Snapins
{
	class OrographicErosion : SnapIn
	{
		public OrographicErosion()
		{
			Compatible = new string[1] { "Gaea.Nodes.Snapins.OrographicErosion3"};
		}
	}
}
