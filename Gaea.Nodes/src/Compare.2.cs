/*
 * Compares two input maps in one of two modes. Build picks the pair, with Swap exchanging their
 * roles. In Difference mode it commits their subtraction under a name and passes the first map on
 * unchanged. In AB mode it commits a blend of the two through a split mask shaped by Comparison
 * and Perpendicular. GetCustomColorMap builds the preview: in Difference mode it thresholds a
 * recomputed subtraction by Comparison, otherwise it colorizes a NodeCache entry or returns a flat
 * map.
 */
using System;
using System.Threading.Tasks;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes{
        [Family("Routing")]
        [CustomColorization]
        [Name("Compare")]
        [ShortCode("cm")]
        [Keywords("ab comparison")]
        [Toolbox(NodeCategory.Utility)]
        [Classification((Classification.ShowInLibrary - 1))]
        public class Compare : Node{
                public enum CompareMode{
                        Difference = 0,
                        AB = 1
                }
                
                /// <summary>
                /// Backing fields for the parameter properties; the constructor seeds mode,
                /// comparison and colorize, while perp and swap start false.
                /// </summary>
                private CompareMode mode;
                private float comparison;
                private bool colorize;
                private bool perp;
                private bool swap;
        
        
                public Compare(){
                        mode = (CompareMode)global::oa.edr(1);
                        comparison=global::oa.edt(2);
                        colorize=global::oa.edr(1) != 0;
                        Name=global::nv.edl(12622);
                        Ports.Add(new Port(global::nv.edl(12639), (PortType)global::oa.edr(1)));
                }
                
                [Parameter(Parameters.Basic, CompareMode.AB, 0f, 1f)]
                public CompareMode Mode{
                        get{ return mode; }
                        set{ mode = value; }
                }

                [Parameter(0.5f, 0f, 1f)]
                [Name("A/B")]
                public float Comparison{
                        get{ return comparison; }
                        set{ comparison = value; }
                }

                [Parameter(true, 0f, 1f)]
                public bool Colorized{
                        get{ return colorize; }
                        set{ colorize = value; }
                }
                
                [Parameter(false, 0f, 1f)]
                public bool Perpendicular{
                        get{ return perp; }
                        set{ perp = value; }
                }
                
                [Parameter(false, 0f, 1f)]
                public bool Swap{
                        get{ return swap; }
                        set{ swap = value; }
                }

                internal override Map GetCustomColorMap(){
			                // Difference mode (enum value 0) recomputes the difference from the
			                // inputs rather than reading the cache.
			                if(Mode==0){
				                // The pair is chosen exactly as in Build, so keep both in step:
				                // with Swap off, map is In and sourceMap comes from the indexed
				                // port, or, when that gives null, from the input of the node
				                // feeding In; Swap exchanges them.
				                Map map = this.Swap ? this.Ins[global::oa.edr(1)]?.GetSourceMap() ?? this.In.GetSourceNode()?.In?.GetSourceMap() : this.In?.GetSourceMap();
				                Map sourceMap = this.Swap ? this.In?.GetSourceMap() : this.Ins[global::oa.edr(1)]?.GetSourceMap() ?? this.In.GetSourceNode()?.In?.GetSourceMap();
				                // Both temporaries are disposed once the colored result exists;
				                // Abs runs on a copy so difference keeps its signed values.
				                using (Map difference = MapMath.Subtract(map, sourceMap))
				                using (Map absolute = difference.Copy().Abs())
				                {
					                Map mask;
					                // Comparison is split at a threshold into two ranges, each
					                // rescaled and clamped to 0..1 as the strength: the lower
					                // range tests the signed difference against its absolute
					                // value, the upper tests the absolute value against the
					                // inverted difference.
					                if (Comparison <= global::oa.edu(18))
					                {
						                mask = MapMath.WhiteIfGreaterOrEqual(difference, absolute, MathEx.Clamp01(Comparison * global::oa.edt(1)));
					                }
					                else
					                {
						                using (Map inverted = difference.Copy().Invert())
						                {
							                mask = MapMath.WhiteIfGreaterOrEqual(absolute, inverted, MathEx.Clamp01((Comparison - global::oa.edt(2)) * global::oa.edt(1)));
						                }
					                }
					                // The Colorized branch below builds the same palette entries,
					                // so change both together.
					                Color[] colors = new Color[global::oa.edr(3)];
					                colors[global::oa.edr(0)] = new Color(global::oa.edt(19));
					                colors[global::oa.edr(1)] = new Color(global::oa.edt(72), global::oa.edt(82), global::oa.edt(82));
					                return mask.ColorizeWith(colors);
				                }
			                }
			                if(Colorized){
				                // This branch depends on a map already cached in NodeCache under
				                // this node's Id and a fixed key.
				                Map cached = NodeCache.Get(this.Id, global::nv.edl(12643)).Data;
				                Color[] colors = new Color[global::oa.edr(3)];
				                colors[global::oa.edr(0)] = new Color(global::oa.edt(19));
				                colors[global::oa.edr(1)] = new Color(global::oa.edt(72), global::oa.edt(82), global::oa.edt(82));
				                return cached.ColorizeWith(colors);
			                }
			                // With coloring off, the preview is a blank map at the current
			                // resolution cleared to one constant.
			                Map result = new Map(this.context.Resolution, global::oa.edr(2));
			                float[] clearValues = new float[global::oa.edr(1)];
			                clearValues[global::oa.edr(0)] = global::oa.edt(19);
			                result.Clear(clearValues);
			                return result;
                
                }
        
                internal override void UpdateUI(){
                        // Both entries get the same flag, so the two named parameters show and
                        // hide together as Mode changes.
                        bool isVisible = (int)Mode == global::oa.edr(0);
			                this.VisibilityTable[global::nv.edl(12450)] = (isVisible?1:0) == global::oa.edr(0);
			                this.VisibilityTable[global::nv.edl(12474)] = (isVisible?1:0) == global::oa.edr(0);
                }

                internal override void Build(){
                        Map map  = this.Swap ? this.Ins[global::oa.edr(1)]?.GetSourceMap() ?? this.In.GetSourceNode()?.In?.GetSourceMap() : this.In?.GetSourceMap();
			                Map sourceMap = this.Swap ? this.In?.GetSourceMap() : this.Ins[global::oa.edr(1)]?.GetSourceMap() ?? this.In.GetSourceNode()?.In?.GetSourceMap();
			
			                // Difference mode commits the signed subtraction under a name, and the
			                // main output is a copy of the first input.
			                if (Mode == CompareMode.Difference){
				                if (map == null || sourceMap == null)
				                {
					                throw ExHelper.RequiredNotConnected(global::nv.edl(15645));
				                }
				                this.Commit(global::nv.edl(12891), MapMath.Subtract(map, sourceMap));
				                this.Commit(map.Copy(), global::oa.edr(1) != 0, global::oa.edr(1) != 0);
				                return;
			                }
			
			                // AB mode needs both inputs as well, and throws before any map is
			                // allocated.
			                if (map == null || sourceMap == null)
			                {
				                throw ExHelper.RequiredNotConnected(global::nv.edl(15645));
			                }
			
			                // This is the split column. For example, with a resolution X of 1024
			                // and Comparison 0.5, splitColumn is 512, and every column from 512 onward
			                // gets the mask value.
			                var splitColumn = (int)((float)this.context.Resolution.X * Comparison);
			                // Edge cases of the split: Comparison 0 gives splitColumn 0 and fills
			                // the whole mask, while Comparison 1 gives splitColumn equal to
			                // Resolution.X, so the loops never run and the mask stays cleared.
			                var splitMask = new Map(this.context.Resolution, global::oa.edr(1));
			                splitMask.Clear(new float[global::oa.edr(1)]);
			                // Perpendicular only swaps the indexer order, so the filled band runs
			                // along the other axis; each Parallel.For iteration writes its own
			                // line, so no two iterations touch the same cell.
			                if (Perpendicular){
				                Parallel.For(global::oa.edr(0), splitMask.Resolution.Y, delegate(int y){
				                        for (int x = splitColumn; x < splitMask.Resolution.X; x += global::oa.edr(1)){
					                        splitMask[y, x] = global::oa.edt(5);
				                        }
				                });
			                } else {
				                Parallel.For(global::oa.edr(0), splitMask.Resolution.Y, delegate(int y){
				                        for (int x = splitColumn; x < splitMask.Resolution.X; x += global::oa.edr(1)){
					                        splitMask[x, y] = global::oa.edt(5);
				                        }
				                });
			                }
			
			                // The mask is committed under a name beside the main output, which
			                // blends map and sourceMap weighted by it.
			                this.Commit(global::nv.edl(12891), splitMask);
			                this.Commit(Blends.Blend(map, sourceMap, splitMask), global::oa.edr(1) != 0, global::oa.edr(1) != 0);
                }
        }
}
