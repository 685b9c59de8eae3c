/*
 * Marks edges in the input terrain as a mask by taking its profile curvature, normalizing it, and
 * then widening the peaks with a circular maximum filter.
 */
using DalsaTec.Engine.IntelliSense;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Nodes.Core;
using System;

namespace DalsaTec.Gaea.Nodes
{
    [New(NewNodeType.PredictionMark)]
    [Family("Structure")]
    [Name("DetectEdges")]
    [ShortCode("dte")]
    [Toolbox(NodeCategory.Misc)]
    [Classification(Engine.Fx.Classification.Terrain)]
    public class DetectEdges : Node
    {
        private float size = 0.05f;

        public DetectEdges()
        {
            Name = "DetectEdges";
        }

        [Parameter(0.05f, 0.0f, 1.0f)]
        public float Size
        {
            get { return size; }
            set { size = value; }
        }

        internal override void Build()
        {
            RenderAsMask();
            Map map = Filters.Normalize(Curvature.GetCurvature(GetInMap(In), 0.0f, 5f, 5f, CurvatureType.Profile));
            // The filter size scales with resolution: at Resolution.X 1024 and Size 0.05 it is
            // 51.2.
            Commit(Aperture.Apply(map, context.Resolution.X * Size, ApertureKernel.Circular, ApertureMode.Maximum, 5));
        }
    }
}
