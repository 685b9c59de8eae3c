/*
 * Builds the host-facing description of a node library: a set of fixed identity values plus one
 * list of node metadata. GetMetadata creates one instance of every node type and wraps each in
 * NodeMetadata. It then gives an icon key to every entry whose FamilyIcon came back empty,
 * building that key from the entry's Family. Every call builds a new list with new node instances,
 * so callers share no state and no particular call order is required. The identity properties
 * return the same literal values on every read. Version is the exception, because it creates a new
 * object each time.
 */
using System.Collections.Generic;
using System.Linq;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Fx.Plugin;
using DalsaTec.Gaea.Nodes.Nodes.Generator;
using DalsaTec.Gaea.Nodes.Nodes.Modifier;
using DalsaTec.Gaea.Nodes.Nodes.Generator.Base;
using DalsaTec.Gaea.Nodes.Nodes.Generator.V3;
using DalsaTec.Gaea.Nodes.Nodes.Modifier.Erode;
using DalsaTec.Gaea.Nodes.Nodes.Processor.Manipulator;
using DalsaTec.Gaea.Nodes.Nodes.Processor.Utility;
using DalsaTec.Gaea.Nodes.Nodes.Painter;
using DalsaTec.Gaea.Nodes.Nodes.Processor.Refinement;
using DalsaTec.Gaea.Nodes.Nodes.Processor.Math;
using DalsaTec.Gaea.Nodes.Nodes.Modifier.Distort;
using DalsaTec.Gaea.Nodes.Nodes.Processor;
using DalsaTec.Gaea.Nodes.Nodes.Modifier.Detail;
using DalsaTec.Gaea.Nodes.Nodes.Processor.Modifier;
using DalsaTec.Gaea.Nodes.Nodes.Modifier.Fold;
using DalsaTec.Gaea.Nodes.Nodes.Modifier.Blur;
using DalsaTec.Gaea.Nodes.Nodes.Modifier.Effect;
using DalsaTec.Gaea.Nodes.VX;
using V3Nodes = DalsaTec.Gaea.Nodes.Nodes.V3;

namespace DalsaTec.Gaea.Nodes;

[Official]
public class Plugin : IPlugin
{
	/// <summary>
	/// The identity members are expression-bodied and return constants, so repeated reads always
	/// give equal strings and nothing here can be changed at run time.
	/// </summary>
	public string Name => "Gaea Nodes";
	/// <summary>
	/// Each read allocates a new System.Version. Compare it with Equals, == or CompareTo, which
	/// compare by value. Comparing by reference would never find two reads the same.
	/// </summary>
	public System.Version Version => new(2, 0, 0, 0);
	public string Author => "DalsaTec";
	public string URL => "https://dalsatec.com";
	public string Identifier => "com.dalsatec.node";
	public string Description => "Gaea's official nodes";

	/// <summary>
	/// The result has one entry per node type, in the order written below. The order is
	/// alphabetical only in the early part; entries after Wizard are not sorted, so any code that
	/// depends on position sees this exact sequence. Icon defaults are applied before the list is
	/// returned, so callers never see an entry whose FamilyIcon is still empty.
	/// </summary>
	public List<NodeMetadata> GetMetadata()
	{
		// The collection expression runs every node constructor each time GetMetadata is called.
		// The cost therefore grows with the number of nodes, and any side effect in a node
		// constructor repeats on every call. The V3Nodes alias and the fully qualified names for
		// Pattern and Vector bind those entries to one exact type, whatever same-named types the
		// imported namespaces also bring in.
		List<NodeMetadata> ret =
		[
			new NodeMetadata(new Accumulator()),
			new NodeMetadata(new Adjust()),
			new NodeMetadata(new Angle()),
			new NodeMetadata(new AO()),
			new NodeMetadata(new Aperture()),
			new NodeMetadata(new Blur()),
			new NodeMetadata(new Bomber()),
			new NodeMetadata(new Bulbous()),
			new NodeMetadata(new Canyon()),
			new NodeMetadata(new Cartography()),
			new NodeMetadata(new Cellular()),
			new NodeMetadata(new Cellular3D()),
			new NodeMetadata(new Chokepoint()),
			new NodeMetadata(new ColorErosion()),
			new NodeMetadata(new Combine()),
			new NodeMetadata(new Constant()),
			new NodeMetadata(new Contours()),
			new NodeMetadata(new Cracks()),
			new NodeMetadata(new Craggy()),
			new NodeMetadata(new Crater()),
			new NodeMetadata(new CraterField()),
			new NodeMetadata(new Crumble()),
			new NodeMetadata(new Curvature()),
			new NodeMetadata(new Curve()),
			new NodeMetadata(new DataExtractor()),
			new NodeMetadata(new Debris()),
			new NodeMetadata(new Deflate()),
			new NodeMetadata(new Denoise()),
			new NodeMetadata(new DirectionalWarp()),
			new NodeMetadata(new Distance()),
			new NodeMetadata(new DotNoise()),
			new NodeMetadata(new Draw()),
			new NodeMetadata(new DriftNoise()),
			new NodeMetadata(new Dusting()),
			new NodeMetadata(new Erosion()),
			new NodeMetadata(new Erosion2()),
            new NodeMetadata(new Export()),
			new NodeMetadata(new Extend()),
			new NodeMetadata(new Filter()),
			new NodeMetadata(new Flip()),
			new NodeMetadata(new FlowMap()),
			new NodeMetadata(new Fold()),
			new NodeMetadata(new FractalTerraces()),
			new NodeMetadata(new Gabor()),
			new NodeMetadata(new Gamma()),
			new NodeMetadata(new Gate()),
			new NodeMetadata(new GraphicEQ()),
			new NodeMetadata(new Grid()),
			new NodeMetadata(new GroundTexture()),
			new NodeMetadata(new Halftone()),
			new NodeMetadata(new Height()),
			new NodeMetadata(new Hillify()),
			new NodeMetadata(new HydroFix()),
			new NodeMetadata(new Island()),
			new NodeMetadata(new Lake()),
			new NodeMetadata(new Layers()),
			new NodeMetadata(new Lichtenberg()),
			new NodeMetadata(new Gradient()),
			new NodeMetadata(new LineNoise()),
			new NodeMetadata(new LoopBegin()),
			new NodeMetadata(new LoopEnd()),
			new NodeMetadata(new Mask()),
			new NodeMetadata(new Match()),
			new NodeMetadata(new MathX()),
			new NodeMetadata(new Median()),
			new NodeMetadata(new Mesher()),
			new NodeMetadata(new Meshify()),
			new NodeMetadata(new Mixer()),
			new NodeMetadata(new MountainRange()),
			new NodeMetadata(new MountainSide()),
			new NodeMetadata(new MultiFractal()),
			new NodeMetadata(new Noise()),
			new NodeMetadata(new Normals()),
			new NodeMetadata(new Occlusion()),
			new NodeMetadata(new Origami()),
			new NodeMetadata(new Outcrops()),
			new NodeMetadata(new Peaks()),
			new NodeMetadata(new Perlin()),
			new NodeMetadata(new Pixelate()),
			new NodeMetadata(new Plates()),
			new NodeMetadata(new Pockmarks()),
			new NodeMetadata(new PointCloud()),
			new NodeMetadata(new Recurve()),
			new NodeMetadata(new Repeat()),
			new NodeMetadata(new RGB()),
			new NodeMetadata(new Ridge()),
			new NodeMetadata(new Rivers()),
			new NodeMetadata(new RockMap()),
			new NodeMetadata(new RockNoise()),
			new NodeMetadata(new Rockscape()),
			new NodeMetadata(new Roughen()),
			new NodeMetadata(new Route()),
			new NodeMetadata(new Rugged()),
			new NodeMetadata(new Sand()),
			new NodeMetadata(new Sandstone()),
			new NodeMetadata(new Sea()),
			new NodeMetadata(new Seamless()),
			new NodeMetadata(new Sediments()),
			new NodeMetadata(new Shaper()),
			new NodeMetadata(new Sharpen()),
			new NodeMetadata(new Shatter()),
			new NodeMetadata(new Shear()),
			new NodeMetadata(new Slope()),
			new NodeMetadata(new SlopeBlur()),
			new NodeMetadata(new SlopeWarp()),
			new NodeMetadata(new Slump()),
			new NodeMetadata(new Snow()),
			new NodeMetadata(new SoftClip()),
			new NodeMetadata(new Steps()),
			new NodeMetadata(new Stones()),
			new NodeMetadata(new Stratify()),
			new NodeMetadata(new Sunlight()),
			new NodeMetadata(new Swirl()),
			new NodeMetadata(new Switch()),
			new NodeMetadata(new Terraces()),
			new NodeMetadata(new TextureBase()),
			new NodeMetadata(new Texturizer()),
			new NodeMetadata(new Thermal()),
			new NodeMetadata(new ThermalShaper()),
			new NodeMetadata(new Threshold()),
			new NodeMetadata(new TileInput()),
			new NodeMetadata(new Transform()),
			new NodeMetadata(new Transform3D()),
			new NodeMetadata(new Trees()),
			new NodeMetadata(new Unity()),
			new NodeMetadata(new Unreal()),
			new NodeMetadata(new Uplift()),
			new NodeMetadata(new VariableBlur()),
			new NodeMetadata(new Volcano()),
			new NodeMetadata(new Voronoi()),
			new NodeMetadata(new Warp()),
			new NodeMetadata(new WaterColor()),
			new NodeMetadata(new WaveShine()),
			new NodeMetadata(new Weathering()),
			new NodeMetadata(new Wizard()),
			new NodeMetadata(new ColorThreshold()),
			new NodeMetadata(new Var()),
			new NodeMetadata(new Glacier()),
			new NodeMetadata(new Shade()),
			new NodeMetadata(new TextureBaker()),
			new NodeMetadata(new Compare()),
			new NodeMetadata(new DalsaTec.Gaea.Nodes.Nodes.Processor.Pattern()),
			new NodeMetadata(new Shape()),
			new NodeMetadata(new BlobRemover()),
			new NodeMetadata(new Distress()),
			new NodeMetadata(new Snowfield()),
			new NodeMetadata(new IceFloe()),
			new NodeMetadata(new Scree()),
			new NodeMetadata(new Macro()),
			new NodeMetadata(new MacroPort()),
			new NodeMetadata(new Heal()),
			new NodeMetadata(new TriplanarDisplacement()),
			new NodeMetadata(new Road()),
			new NodeMetadata(new Dunes()),
			new NodeMetadata(new Render()),
			new NodeMetadata(new Minerals()),
			new NodeMetadata(new V3Nodes.Cliffs()),
			new NodeMetadata(new V3Nodes.Rockfield()),
			new NodeMetadata(new SRivers()),
			new NodeMetadata(new Construction()),
			new NodeMetadata(new DetectEdges()),
			new NodeMetadata(new FloodFill()),
			new NodeMetadata(new Mountain()),
			new NodeMetadata(new V3Nodes.Colorize()),
			new NodeMetadata(new Fuzz()),
			new NodeMetadata(new Dummy()),
			new NodeMetadata(new DalsaTec.Gaea.Nodes.VX.Vector()),
			new NodeMetadata(new Glaciation()),
			new NodeMetadata(new Parametric()),
			new NodeMetadata(new Import()),
			new NodeMetadata(new V3Nodes.Fracture())
		];

		// Both null and "" count as a missing icon, while entries that already have an icon are
		// left unchanged. For example, an entry with Family "Erosion" and no icon gets
		// "node_erosion". Where is evaluated lazily as the loop runs. This is fine because the
		// loop only sets a property on each element and never adds or removes list items, so
		// enumeration stays valid.
		foreach (var meta in ret.Where(m => string.IsNullOrEmpty(m.FamilyIcon)))
			meta.FamilyIcon = "node_" + meta.Family.ToLower();

		// The list handed back is the one built above, with defaults already filled in. Because
		// the next call builds everything anew, changes the caller makes to this list or its
		// entries do not carry over into later results.
		return ret;
	}
}
