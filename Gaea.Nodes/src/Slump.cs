/*
 * Builds a slumped or rugged landscape chosen by Style and multiplies it by any connected input.
 * Style A calls Landscapes.Slump with the X resolution. Styles B to D call Landscapes.Rugged with
 * the full resolution, a sub-style and a fixed integer.
 */
using System;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes
{
    [Name("Slump")]
    [Family("Landscape")]
    [Toolbox(NodeCategory.Landscapes)]
    [ShortCode("um")]
    [Classification(Classification.Primary)]
    [RequiresBaking]
    public class Slump : Node
    {
        [Parameter(0.5f, 0f, 1f)] public float Scale { get; set; } = 0.5f;
        [Parameter(Parameters.Selector)] public ABCD Style { get; set; }

        [Parameter(Parameters.Seed)] public int Seed { get; set; } = Global.GetRandomSeed();

        public Slump()
        {
            Name = "Slump";
        }

        internal override void Build()
        {
            // B, C and D pair sub-styles A, B and C with the integers 1, 6 and 9. An undefined
            // Style value throws.
            Map map = Style switch
            {
                ABCD.A => Landscapes.Slump(context.Resolution.X, Scale, ABC.A, ABC.A, Seed),
                ABCD.B => Landscapes.Rugged(context.Resolution, ABC.A, Scale, 1, Seed),
                ABCD.C => Landscapes.Rugged(context.Resolution, ABC.B, Scale, 6, Seed),
                ABCD.D => Landscapes.Rugged(context.Resolution, ABC.C, Scale, 9, Seed),
                _ => throw new ArgumentOutOfRangeException()
            };

            // The input scales the result by multiplication instead of being blended with it.
            if (In.IsConnected)
                map *= In.Connected();
            Commit(map);
        }
    }
}
