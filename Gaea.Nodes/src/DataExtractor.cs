/*
 * Extracts a mask from the node connected upstream, in the mode chosen by Data. ModifierMask
 * rebuilds height and slope masks from that node's modifiers. Difference and Boundary measure how
 * this node's input differs from the upstream node's input. MixerMask reads a cached layer from a
 * Mixer. UpdateUI shows or hides parameters according to Data, and Build returns without
 * committing when the data it needs is absent.
 */
using System.Linq;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;
using DalsaTec.Gaea.Nodes.Modifiers;

namespace DalsaTec.Gaea.Nodes;

[Name("DataExtractor")]
[Family("Utilities")]
[Toolbox(NodeCategory.Utility)]
[ShortCode("de")]
[Classification(Classification.ResizableMask)]
internal class DataExtractor : Node {
	private DataExtraction data;
	private int layer = global::oa.edr(1);
	private float level = global::oa.edt(241);

	public DataExtractor() {
		Name = nv.edl(8854);
	}

	/// <summary>
	/// Determines what data is extracted from the node.
	/// </summary>
	[Parameter(Parameters.Radio, DataExtraction.ModifierMask, 0f, 1f)]
	public DataExtraction Data {
		get => data;
		set => data = value;
	}

	/// <summary>
	/// For nodes like mixers, allows you to choose which layer you want to extract.
	/// </summary>
	[Parameter(1f, 1f, 6f)]
	public int Layer {
		get => layer;
		set => layer = value;
	}

	[Parameter(0.03f, 0f, 1f)]
	public float Level {
		get => level;
		set => level = value;
	}

	internal override void UpdateUI() {
		// Each entry shows one parameter only while Data equals the value it is compared with, so
		// switching modes changes which controls are visible.
		VisibilityTable[nv.edl(8884)] = Data == (DataExtraction)global::oa.edr(3);
		VisibilityTable[nv.edl(11413)] = Data == (DataExtraction)global::oa.edr(2);
	}

	internal override void Build() {
		RenderAsMask(global::oa.edr(1) != 0);

		var previousNode = In.GetPreviousNode();
		// With no upstream node Build returns before Commit, so this build commits nothing.
		if (previousNode == null) {
			return;
		}

		switch (Data) {
			case DataExtraction.ModifierMask:
				if (previousNode.Modifiers == null) {
					return;
				}

				// The mask starts blank and each found mask is added with +=, so with neither
				// modifier the committed mask is blank and with both it is their sum.
				var mapData = MapFactory.CreateBlank(global::oa.edr(1) != 0, true);
				// A blank map replaces the upstream input when that input is null.
				var map = previousNode.In.Get()?.Copy() ?? MapFactory.CreateBlank(global::oa.edr(1) != 0, true);
				// FirstOrDefault takes only the first Height modifier; any later Height modifiers
				// are ignored, and Slope below is handled the same way.
				var bestHeightMatch = previousNode.Modifiers.FirstOrDefault(x => x is Modifiers.Height) as Modifiers.Height;

				if (bestHeightMatch != null) {
					var heightMap = MaskFunctions.HeightMask(map, bestHeightMatch.Range.X, bestHeightMatch.Range.Y,
					    bestHeightMatch.Falloff);
					// The fractal warp runs only when Distort exceeds this constant, and
					// previousNode.Id is passed to the warp call.
					if (bestHeightMatch.Distort > global::oa.edt(0)) {
						heightMap = Warps.FractalWarp(heightMap, global::oa.edt(2), bestHeightMatch.Distort,
						    global::oa.edr(1) != 0, global::oa.edt(0), (WarpNoiseType)global::oa.edr(0),
						    global::oa.edt(2), global::oa.edr(13), global::oa.edt(2), global::oa.edr(0) != 0,
						    global::oa.edr(1), (IterativeWarpMode)global::oa.edr(1), (EdgeBehaviour)global::oa.edr(0),
						    previousNode.Id, null, global::oa.edt(0), global::oa.edt(88), global::oa.edt(106));
					}

					mapData += heightMap;
				}

				var bestSlopeMatch = previousNode.Modifiers.FirstOrDefault(x => x is Modifiers.Slope) as Modifiers.Slope;

				if (bestSlopeMatch != null) {
					mapData += MaskFunctions.SlopeMask(map, bestSlopeMatch.Range.X, bestSlopeMatch.Range.Y,
					    bestSlopeMatch.Falloff);
				}

				Commit(mapData, global::oa.edr(1) != 0, global::oa.edr(1) != 0);
				break;
			case DataExtraction.Difference:
			case DataExtraction.Boundary:
				var preMap = previousNode.In.Get();
				var postMap = In.Get();

				if (preMap == null || postMap == null) {
					return;
				}

				// The upstream input is subtracted from this node's input and the difference is
				// rescaled; the check below decides which of the two modes sharing this case also
				// applies Boundary with Level.
				var deltaMap = (postMap - preMap).Rescale();
				if (Data == (DataExtraction)global::oa.edr(3)) {
					deltaMap = MaskFunctions.Boundary(deltaMap, Level);
				}

				Commit(deltaMap, global::oa.edr(1) != 0, global::oa.edr(1) != 0);

				break;
			case DataExtraction.MixerMask:
				// When the upstream node is not a Mixer, this case commits nothing and throws
				// nothing.
				if (previousNode is Mixer mixer) {
					// The layer cache is read only when the mixer preserves its masks; otherwise
					// the build fails.
					if (mixer.PreserveMasks == false) {
						throw ExHelper.NodeFailed(nv.edl(11423));
					}

					var layerId = previousNode.Id;
					// The cache key is a fixed prefix followed by the Layer number, looked up
					// under the mixer's Id and the current cluster, and any data found is copied
					// before Commit.
					var subMap =
		                ProjectSession.FindCache(layerId, context.Cluster, $"{nv.edl(11343)}{Layer}")?.Data.Copy();

					if (subMap != null) {
						Commit(subMap, global::oa.edr(1) != 0, global::oa.edr(1) != 0);
					} else {
						// A missing cache entry fails the node with a message that includes the
						// Layer number.
						throw ExHelper.NodeFailed(
							$"{nv.edl(11356)}{Layer}{nv.edl(11814)}");
					}
				}

				break;
		}
	}
}
