/*
 * Scatters stones over a required input map and publishes two results. The main output is a crater
 * field built on the inverted input and then inverted again. A "Stones" port receives a stone map
 * derived from that output and the input, converted to alpha.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes
{
    [Family("Scatter")]
    [Name("Stones")]
    [ShortCode("on")]
    [Toolbox(NodeCategory.Noise)]
    [Classification(Classification.Scatter)]
    [RequiresBaking]
    public class Stones : Node
    {
        [Group("Stones")]
        [Parameter(0.6f, 0f, 1f)]
        public float Scale { get; set; } = 0.6f;
        
        [Parameter(1,0.0001f, 3.0f)]
        public float Height { get; set; } = 1f;
        
        [Parameter(0.5f,0.0001f, 1f)]
        public float Density { get; set; } = 0.5f;
        
        [Parameter(Parameters.Seed)]
        public int Seed { get; set; } = Global.GetRandomSeed();
        
        public Stones()
        {
            Name = "Stones";
            
            // Build commits to this port by name, so it must exist before any build.
            Ports.Add(new Port("Stones", PortType.StoneMap));
        }

        internal override void Build()
        {
            // A missing input stops the build with an exception instead of producing an empty map.
            Map input = In.Connected()?.Copy();
            if (input == null)
                throw ExHelper.RequiredNotConnected("Input");
            
            // The input is inverted here, and the crater result is inverted back below.
            Map cn = 1 - input;
            // Scale is mapped through Range with bounds 0.05 and 4. Multiplying Height by 1 leaves
            // it unchanged, and both literal zeros are fixed arguments.
            Map out1 = 1 - Landscapes.Craterfield(cn, context.Resolution, Scale.Range(0.05f, 4f), Density, Height * 1f, 0, 0,
                Seed);
            Commit(out1);
            // The stone map uses the committed output together with the original input, not the
            // inverted one.
            Commit("Stones", Blend.GetStoneMap(out1, input).ToAlpha(), RenderIntent.Unit);
        }
    }
}
