/*
 * Turns an input heightfield into scree by blending in inverted crater fields and an eroded,
 * warped flow pattern. It then commits that surface along with a normalized mask of what changed.
 * The optional Flow input feeds the flow simulation.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes
{
    [Toolbox(NodeCategory.Base), Family("Scatter"), Name("Scree"), Classification(Classification.Stable)]
    public class Scree : Node
    {
        #region Vars
        [Parameter(0.6f, 0f, 1f), Group("Stones", GroupType.Vertical, false)]
        public float Scale { get; set; } = 0.6f;

        [Parameter(1f, 0.0001f, 3f)]
        public float Height { get; set; } = 1;

        [Parameter(1, 1, 5)]
        public int Density { get; set; } = 1;

        [Parameter(0, -1, 1)] public float Spread { get; set; } = 0;

        [Parameter(0.4f, 0f, 1f)] public float Edge { get; set; } = 0.4f;

        [Parameter(Parameters.Seed)]
        public int Seed { get; set; } = Global.GetRandomSeed();
        #endregion

        #region Methods
        public Scree()
        {
            Name = "Scree";
            Ports.Add(new Port("In", PortType.Fixed));
            Ports.Add(new Port("Flow", PortType.Multi));
        }

        internal override void Build()
        {
            var source = In.GetMap()?.Copy();
            var flowSource = Ins[1].GetMap()?.Copy();

            if (source == null)
                throw ExHelper.RequiredNotConnected("In");

            var sourceCrat = source.Copy();

            // Each pass inverts the map, adds craters and inverts it back, so the craters stand up
            // as mounds. Seed + i gives each of the Density passes a different field.
            for (var i = 0; i < Density; i++)
                sourceCrat = 1f - Landscapes.Craterfield(1f - sourceCrat, context.Resolution, 0.3f * Scale, 0.4f,
                    Height, 0f, 0f, Seed + i);

            var addition = Simulations.Flow2(source, flowSource, 1f, Edge, Seed).Erosion().Warp(Spread);
            var hydraulic = MapOps.Overlay(source, sourceCrat, addition);

            Commit(hydraulic);
            // The mask is the normalized difference between the final surface and the source copy.
            Commit("Mask", MaskOps.Difference(hydraulic, source).Normalize(), RenderIntent.Display);
        }
        #endregion
    }
}
