/*
 * Turns a height map into a mask of its curvature by passing the chosen type, range and falloff to
 * CurvatureTools.GetCurvature and committing its result.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;
using static DalsaTec.Gaea.Nodes.NodeInputs;

namespace DalsaTec.Gaea.Nodes
{
	[Family("Aspect")]
	[Name("Curvature")]
	[Toolbox(NodeCategory.Lists)]
	[ShortCode("cv")]
	[Classification(Classification.Terraform)]
	public class Curvature: Node
	{
		private CurvatureType _curvatureType;
		private Float2 _range = new Float2(0f, 5f);
		private float falloff = 0.2f;

		public Curvature()
		{
			Name = "Curvature";
		}

		[Parameter(0f, 1f, 0f, 1f)]
		public Float2 Range
		{
			get { return _range; }
			set { _range = value; }
		}

		[Parameter(Parameters.Dropdown)]
		public CurvatureType Type
		{
			get { return _curvatureType; }
			set { _curvatureType = value; }
		}
        
		[Parameter(0.2f, 0f, 1f)]
		public float Falloff
		{
			get { return falloff; }
			set { falloff = value; }
		}

		internal override void Build()
		{
            // The output is marked as a mask before the input map is read.
            RenderAsMask();
            Map inMap = Check<Map>(In);
            // Range.X and Range.Y go to GetCurvature as its two range arguments in that order; the
            // backing field starts at 0 and 5.
            Map outMap = CurvatureTools.GetCurvature(inMap, Range.X, Range.Y, falloff, Type);
            Commit(outMap);
		}
	}
}
