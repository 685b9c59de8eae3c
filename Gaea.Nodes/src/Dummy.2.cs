/*
 * Passes the map on In straight through as a copy, while carrying two metadata strings,
 * MissingNodeType and MissingNodeData, that Build never reads.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes{
	[Name("Dummy")]
	[Family("Routing")]
	[Toolbox(NodeCategory.Utility)]
	[Classification((Classification.ShowInLibrary - 1))]
	[ShortCode("dum")]
	public class Dummy : Node{

		public Dummy(){
			Name=global::nv.edl(14050);
		}

		[Parameter(Parameters.Metadata)]
		public string MissingNodeType{ get; set; }

		[Parameter(Parameters.Metadata)]
		public string MissingNodeData{ get; set; }

		
		internal override void Build(){
			Commit(In.GetSourceMap().Copy(), global::oa.edr(1) != 0, global::oa.edr(1) != 0);
		}
	}
}
