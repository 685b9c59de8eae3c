/*
 * Passes its In map through as a copy after resetting the node that feeds one of its indexed
 * inputs. That node, or each node behind it when it is a Combine, is reset in one of two ways: a
 * Var gets SetToDefaultValue, and any other node has its connections cleared and is then rebuilt.
 * Information1 only stores a byte.
 */
using System.ComponentModel;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes{
        [Name("LoopBegin")]
        [Family("Routing")]
        [Toolbox(NodeCategory.Utility)]
        [Classification((Classification.ShowInLibrary - 1))]
        [Icon("x-loopbegin")]
        [ShortCode("lb")]
        public class LoopBegin : Node{

                private byte data;
        
        
                public LoopBegin(){
                        Name=global::nv.edl(15738);
                        Ports.Add(new Port(global::nv.edl(15639), (PortType)global::oa.edr(1)));
                }

                [Parameter]
                [Description("This node is under construction and will be available in a near-future build.")]
                public byte Information1{
                        get{ return data; }
                        set{ data = value; }
                }
        
        
                internal override void Build(){
                        // When that port has no source node nothing is reset, but the pass-through
                        // below still runs.
                        Node obj = this.Ins[global::oa.edr(1)]?.GetSourceNode();
			                if (obj != null)
			                {
				                // Only one level behind a Combine is walked: the nodes feeding its
				                // inputs are reset, not anything further upstream.
				                if (obj is Combine combine)
				                {
					                Port[] array = combine.Ins;
					                foreach (Port port in array)
					                {
						                Node sourceNode = port?.GetSourceNode();
						                if (sourceNode != null)
						                {
							                if (sourceNode is Var var)
							                {
								                var.SetToDefaultValue();
								                continue;
							                }
							                sourceNode.ClearConnections();
							                sourceNode.Build();
						                }
					                }
				                }
				                else if (obj is Var varNode)
				                {
					                varNode.SetToDefaultValue();
				                }
				                else
				                {
					                obj.ClearConnections();
					                obj.Build();
				                }
			                }
			                // The copy is committed whether or not any reset took place.
			                this.Commit(this.In.GetSourceMap().Copy(), global::oa.edr(1) != 0, global::oa.edr(1) != 0);
                }
        }
}
