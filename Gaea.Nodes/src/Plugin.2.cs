/*
 * Publishes the built-in node set to a host that loads plugins through IPlugin. The host reads
 * fixed identity values from expression-bodied properties and calls GetMetadata to get one
 * NodeMetadata per registered node class. GetMetadata builds that list from fresh node instances,
 * then gives every entry that has no family icon one derived from its family name before returning
 * the list. The only shared state is the static GetNodeThumbnail hook, which the host assigns and
 * node code can read; nothing here sets it or calls it, so there is no required call order between
 * the members shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Fx.Plugin;
using DalsaTec.Gaea.Nodes.Nodes.Processor;
using DalsaTec.Gaea.Nodes.Nodes.V3;
using DalsaTec.Gaea.Nodes.VX;
using Pattern = DalsaTec.Gaea.Nodes.Nodes.Processor.Pattern;

namespace DalsaTec.Gaea.Nodes
{
    /// <summary>
    /// The identity members below are expression-bodied, so each read runs its expression again
    /// rather than returning a stored value. For the string members that makes no difference, but
    /// Version creates a new object on every read.
    /// </summary>
    [OfficialAttribute]
    public class Plugin : IPlugin
    {
        public string Name => "Official Nodes";
        /// <summary>Set by the host: the coloured thumbnail of a node's input map, for previews.</summary>
        public static Func<DalsaTec.Gaea.Engine.Map, DalsaTec.Gaea.Engine.Map> GetNodeThumbnail { get; set; }
        /// <summary>
        /// A new Version is allocated on each read, so two reads give different objects with equal
        /// values. Compare them with == or Equals, which System.Version overloads for value
        /// equality, not with ReferenceEquals.
        /// </summary>
        public Version Version => new Version(2,0,0,0);
        public string Author => "DalsaTec LLC";
        public string URL => "http://www.dalsatec.example";
        /// <summary>
        /// This is a separate constant from Name, so the display text can change without changing
        /// this string, and the reverse.
        /// </summary>
        public string Identifier => "Dalsatec.Nodes.Official";
        public string Description => "Nodes provided with Gaea";

        /// <summary>
        /// Every call builds a new list and constructs a new instance of every listed node class,
        /// so the cost grows with the registry and callers never share entries between calls. The
        /// order of the returned list is exactly the order written in the initializer, which is
        /// mostly alphabetical but has later additions such as ColorThreshold and Var appended
        /// after Wizard, and Gradient placed among the L entries.
        /// </summary>
        public List<NodeMetadata> GetMetadata()
        {
            // Commented-out entries are simply absent from the result, so adding a node means
            // adding one constructor line here. The Pattern entry binds to the Processor
            // namespace's Pattern type through the using alias at the top of the file, so removing
            // that alias changes which type the name resolves to. Each constructor runs here, so a
            // constructor that throws makes the whole call fail and returns no list.
            List<NodeMetadata> metadata = new()
            {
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
                // new NodeMetadata(new Crater()), -- no current node class (only the left-out old engine layer in Gaea.Engine/src/Gaea/Layers)
                // new NodeMetadata(new CraterField()), -- no current node class (only the left-out old engine layer in Gaea.Engine/src/Gaea/Layers)
                new NodeMetadata(new Crumble()),
                new NodeMetadata(new Curvature()),
                new NodeMetadata(new Curve()),
                new NodeMetadata(new DataExtractor()),
                new NodeMetadata(new Debris()),
                new NodeMetadata(new Deflate()),
                new NodeMetadata(new Denoise()),
                new NodeMetadata(new DirectionalWarp()),
                new NodeMetadata(new Distance()),
                // new NodeMetadata(new DotNoise()), -- no node class of this name exists anywhere in the tree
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
                new NodeMetadata(new Hillify() ),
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
                new NodeMetadata(new Pattern()),
                new NodeMetadata(new Shape()),
                new NodeMetadata(new BlobRemover()),
                // new NodeMetadata(new Distress()), -- no node class of this name exists anywhere in the tree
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
                new NodeMetadata(new Cliffs()),
                new NodeMetadata(new Rockfield()),
                new NodeMetadata(new SRivers()),
                new NodeMetadata(new Construction()),
                new NodeMetadata(new DetectEdges()),
                new NodeMetadata(new FloodFill()),
                new NodeMetadata(new Mountain()),
                new NodeMetadata(new Colorize()),
                new NodeMetadata(new Fuzz()),
                new NodeMetadata(new Dummy()),
                new NodeMetadata(new Vector()),
                new NodeMetadata(new Glaciation()),
                new NodeMetadata(new Parametric()),
                new NodeMetadata(new Import()),
                new NodeMetadata(new Fracture()),
            };

            // Where is evaluated lazily as the loop walks the list. Assigning FamilyIcon inside
            // the loop only changes a property of an element and never adds or removes items, so
            // the enumeration stays valid. IsNullOrEmpty treats null and "" the same, so both get
            // a default icon, while any non-empty icon a node already set is left unchanged.
            foreach (var m in metadata.Where(m => string.IsNullOrEmpty(m.FamilyIcon)))
            {
                m.FamilyIcon = "tile://nodes/" + m.Family.ToLower();
            }
            // The list returned is the same object that was built and then changed in place above,
            // so every entry now has a non-empty FamilyIcon.
            return metadata;
        }
    }
}
