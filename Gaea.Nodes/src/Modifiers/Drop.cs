/*
 * Finds the lowest value in the map and clips the map to the range from that value up to 1; it has
 * no UI.
 */
using JetBrains.Annotations;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;
using System;

namespace DalsaTec.Gaea.Nodes.Modifiers
{
    /// <summary>
    /// A drop.
    /// </summary>
    public class Drop : Modifier
    {
        public Drop()
        {
            HasUI = false;
        }

        internal override Map? Process(Map map)
        {
            // Starting at 1 caps the result at 1. For example, values {0.3, 0.7} give min 0.3 and
            // then Clip(0.3, 1). An empty array leaves min at 1.
            var min = 1.0f;
            var values = map.ToArray();
            for (var count = 0; count < values.Length; count++)
            {
                min = Math.Min(values[count], min);
            }

            return map.Clip(min, 1);
        }
    }
}
