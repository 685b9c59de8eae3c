/*
 * Runs a high-quality, resolution-independent median filter over the result, passing the integer
 * Factor, which ranges from 1 to 10.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.SyclFunctions;

namespace DalsaTec.Gaea.Nodes.Modifiers
{
    public class Median : Modifier
    {
        [Parameter(1f, 1f, 10f)]
        [Name("Median")]
        public int Factor { get; set; } = 1;

        internal override Map Process(Map map)
        {
            return MedianFilter.ResolutionIndependent(map, Factor, MedianFilter.MedianQuality.High, true);
        }
    }
}
