/*
 * Holds a layer's heightfields in two string-keyed maps, one for final builds and one for preview
 * builds.
 */
using System.Collections.Generic;

namespace Gaea.Engine.Core.Layer
{
    public class Cache
    {
        public Dictionary<string, Gaea.Engine.Core.Cache.Heightfield> Final = new Dictionary<string, Gaea.Engine.Core.Cache.Heightfield>();

        public Dictionary<string, Gaea.Engine.Core.Cache.Heightfield> Preview = new Dictionary<string, Gaea.Engine.Core.Cache.Heightfield>();
    }
}
