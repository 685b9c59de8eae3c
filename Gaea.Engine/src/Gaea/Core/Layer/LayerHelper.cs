/*
 * Returns the first heightfield in the array whose LBQ.W value equals the port. It returns null if
 * none matches or the array is empty.
 */
using A;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using System.Linq;

namespace Gaea.Core.Layer
{
	public static class LayerHelper
	{
		public static Heightfield GetByPort(this Heightfield[] h, string port)
		{
			return h.FirstOrDefault((Heightfield j) => LBQ.W(j) == port);
		}
	}
}
