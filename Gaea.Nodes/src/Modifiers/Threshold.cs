/*
 * Hands the result to Utils.Threshold with Level, a setting from 0 to 1 that defaults to 0.5.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes.Modifiers
{
    public class Threshold : Modifier
    {
        [Parameter(0.5f, 0f, 1f)] [Name("Threshold")] public float Level { get; set; } = 0.5f;

        internal override Map Process(Map map)
        {
            return Utils.Threshold(map, Level);
        }
    }
}
