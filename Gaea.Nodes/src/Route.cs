/*
 * Passes on a copy of the map from the single input selected by Choice, which is used as a
 * position in Ins; the constructor adds ports Input 2 to Input 11.
 */
using System;

namespace DalsaTec.Gaea.Nodes
{
    using DalsaTec.Gaea.Engine.Fx;

    [Name("Route")]
    [Family("Routing")]
    [Toolbox(NodeCategory.RoutingGeneratorsProcessors)]
    [Classification(Classification.Predictable)]
    [Icon("x-route")]
    [ShortCode("ro")]
    public class Route : Node
    {
        private int _input;

        [Parameter(0, 0, 9)]
        public int Choice
        {
            get { return _input; }
            set { _input = value; }
        }

        public Route()
        {
            Name = "Route";

            for (int i = 2; i < 12; ++i)
            {
                Ports.Add(new Port(this, $"Input {i}") { Type = PortType.Fixed });
            }
        }

        internal override void Build()
        {
            // Choice indexes Ins directly, starting at 0.
            Commit(Ins[Choice].Input.Copy(), true, true);
        }
    }
}
