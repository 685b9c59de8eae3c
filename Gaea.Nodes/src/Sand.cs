/*
 * Generates a sand surface from scale, chaos, height, softness, direction and seed. When
 * WarpByTerrain is set, the connected input is handed to the generator. Otherwise the input is
 * blended with the result afterwards.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes
{
    [Name("Sand")]
    [Family("Superficial")]
    [Toolbox(NodeCategory.Noise)]
    [ShortCode("sd")]
    [Classification(Classification.Primary)]
    [RequiresBaking]
    public class Sand : Node
    {
        [Parameter(0.5f, 0f, 1f)] public float Scale { get; set; } = 0.5f;

        /// <summary>
        /// A whole number between 0 and 360, passed straight to the generator.
        /// </summary>
        [Parameter(0f, 0f, 360f)]
        public int Direction { get; set; }

        [Parameter(0.5f, 0.1f, 1f)] public float Chaos { get; set; } = 0.5f;

        [Parameter(0.5f, 0.1f, 1f)] public float Softness { get; set; } = 0.5f;

        [Parameter(0.25f, 0.1f, 1f)] public float Height { get; set; } = 0.25f;

        [Parameter(false, 0f, 1f)]
        public bool WarpByTerrain { get; set; }
        
        [Parameter(Parameters.Seed)] public int Seed { get; set; } = Global.GetRandomSeed();

        public Sand()
        {
            Name = "Sand";
        }

        internal override void Build()
        {
            // The input is read before generation because the generator may need it as its last
            // argument.
            Map source = In.Connected();
            // Only Height goes through ScaleFloat, and the other values are passed as they are.
            Map map = Landscapes.Sand(context.Resolution, Scale, Chaos, Height.ScaleFloat(),
                Softness, Direction, Seed, WarpByTerrain ? source : null);
            // Blending applies only without warping, so a warped result is never blended again.
            if(source != null && !WarpByTerrain)
                map = Blend.LcrBlend(source, map, 1f, 0f);
            Commit(map);
        }
    }
}
