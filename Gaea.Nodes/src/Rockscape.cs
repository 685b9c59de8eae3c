/*
 * Generates a rock field from eight user parameters and a seed at the context's X resolution. If
 * an input map is connected, the field is merged into it through LcrBlend with fixed weights.
 * Otherwise the field is committed alone.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes
{
    [Name("Rockscape")]
    [Family("Rocky")]
    [Toolbox(NodeCategory.Noise)]
    [Classification(Classification.Primary)]
    [ShortCode("rs")]
    [RequiresBaking]
    [Icon("x-rocky")]
    public class Rockscape : Node
    {
        /// <summary>
        /// Size, Erosion, Roughness and Jitter stay within 0 to 1, and Breakage has a 0.01 floor.
        /// </summary>
        [Parameter(0.5f, 0f, 1f)] public float Size { get; set; } = 0.5f;
        [Parameter(0.5f, 0f, 1f)] public float Erosion { get; set; } = 0.5f;
        [Parameter(0.25f, 0.01f, 1f)] public float Breakage { get; set; } = 0.25f;
        [Parameter(0.7f, 0f, 1f)] public float Roughness { get; set; } = 0.7f;
        [Parameter(0.5f, 0f, 1f)] public float Jitter { get; set; } = 0.5f;
        [Parameter(Parameters.Selector)] public RockClusters Clusters { get; set; }
        [Parameter(Parameters.Selector)] public RockRelief Relief { get; set; }
        [Parameter(Parameters.Seed)] public int Seed { get; set; } = Global.GetRandomSeed();

        public Rockscape()
        {
            Name = "Rockscape";
        }

        internal override void Build()
        {
            // Roughness is passed before Breakage here, unlike the property order, and a literal 0
            // sits before Clusters. Keep these positions when editing the call.
            Map map = Core.RockGenerators.RockField(
                context.Resolution.X,
                Size,
                Erosion,
                Roughness,
                Breakage,
                0, 
                Clusters,
                Relief,
                Jitter,
                Seed);

            Map source = In.Connected();
            if (source != null)
            {
                // The fixed 1 and 0 weights do not depend on any node parameter.
                Map combined = Blend.LcrBlend(source, map, 1f, 0f);
                Commit(combined);
                return;
            }

            Commit(map);
        }
    }
}
