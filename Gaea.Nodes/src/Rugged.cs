/*
 * Produces a rugged surface by sending the five Style values to five separate Surfaces generators,
 * which share the same resolution, scale and seed. Every result goes through Cd.Defrag before it
 * is committed or blended with a connected input through LcrBlend.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes
{
    [Name("Rugged")]
    [Family("Landscape")]
    [Toolbox(NodeCategory.Landscapes)]
    [Classification(Classification.Primary)]
    [ShortCode("gg")]
    [RequiresBaking]
    public class Rugged : Node
    {
        [Parameter(Parameters.Selector, ABCD.A, 0f, 1f)]
        public ABCDE Style { get; set; }

        [Parameter(0.5f, 0f, 1f)] public float Scale { get; set; } = 0.5f;

        [Parameter(Parameters.Seed)] public int Seed { get; set; } = Global.GetRandomSeed();

        public Rugged()
        {
            Name = "Rugged";
        }

        internal override void Build()
        {
            // Each Style value selects its own generator, M2 through M6, and the arguments are
            // identical for all of them.
            Map map = Style switch
            {
                ABCDE.A => Surfaces.M2(context.Resolution.X, Scale, Seed),
                ABCDE.B => Surfaces.M3(context.Resolution.X, Scale, Seed),
                ABCDE.C => Surfaces.M4(context.Resolution.X, Scale, Seed),
                ABCDE.D => Surfaces.M5(context.Resolution.X, Scale, Seed),
                ABCDE.E => Surfaces.M6(context.Resolution.X, Scale, Seed),
                _ => null
            };

            // Every branch's map passes through this call before any blending.
            map = Cd.Defrag(map);
            
            Map source = In.Connected();
            if (source != null)
            {
                // Blending happens only when an input is connected. Otherwise the processed
                // surface is committed as is.
                Map combined = Blend.LcrBlend(source, map, 1f, 0f);
                Commit(combined);
                return;
            }

            Commit(map);
        }
    }
}
