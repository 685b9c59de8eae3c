/*
 * Pulls the modifier's result back toward the parent's input by Factor, or only scales it under
 * Affect render intent.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes.Modifiers
{
    public class Influence : Modifier
    {
        [Parameter(1f, 0f, 1f)] [Name("Influence")] public float Factor { get; set; } = 1;
        internal override Map Process(Map map)
        {
            // A Factor of exactly 1 returns the map untouched.
            if (Factor != 1)
            {
                var other = (Parent.In is null ? null : (Map)Parent.In) ??
                           Map.New(true, 1);
                if (Parent.Out.RenderIntent == RenderIntent.Affect ||
                    (Parent.RenderIntentOverride ?? RenderIntent.Terrain) == RenderIntent.Affect)
                {
                    return map.Multiply(Factor);
                }
                // Linear mix: with Factor 0.25, result is 0.25 × map plus 0.75 × input.
                return map.Multiply(Factor).Add(other.Multiply(1 - Factor));
            }

            return map;
        }
    }
}
