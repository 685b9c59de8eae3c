// Node library (009): the engine loads Gaea.Nodes as its plugin, and each node family turns a map the
// test makes into an output map, or stops where a hidden table, a missing native kernel or the licence stops it.
using System.Resources;
using DalsaTec.Gaea;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using Xunit;

namespace Gaea.Tests.Nodes;

public class NodesTests
{
    // Hands the test's map on through its Out port.
    sealed class Source(Map map) : Node
    {
        internal override void Build() => Commit(map, false, false);
    }

    static Map Ramp(int channels = 1)
    {
        var map = new Map(new Resolution(64, 64), channels);
        for (var c = 0; c < channels; c++)
            for (var y = 0; y < 64; y++)
                for (var x = 0; x < 64; x++)
                    map[c, x, y] = (x + y) / 128f;
        return map;
    }

    // What stops a node here: a hidden table (MissingManifestResourceException), the native compute
    // core (DllNotFoundException), a compute kernel answered by the stand-in device (NodeFailedException).
    static bool IsStop(Exception e) =>
        (e is TypeInitializationException or System.Reflection.TargetInvocationException ? e.InnerException : e)
        is MissingManifestResourceException or DllNotFoundException or EntryPointNotFoundException or NodeFailedException;

    [Fact]
    public void EngineLoadsThePluginButItsNodeListStopsAtAHiddenTable()
    {
        Paths.Root = AppContext.BaseDirectory;
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "Plugins", "Gaea.Nodes.dll")));
        NodeRegistry.RegisterCategories();
        NodeRegistry.LoadPlugins();
        // GetMetadata builds every node; the first constructor reading a hidden table ends the list.
        var stop = Assert.Throws<MissingManifestResourceException>(() => new Plugin().GetMetadata());
        Assert.Contains("is not shipped", stop.Message);
        Assert.Empty(NodeRegistry.Metadata);
        Assert.All(Enum.GetNames<NodeCategory>(), name => Assert.True(NodeRegistry.FamiliesByToolbox.ContainsKey(name)));
    }

    [Theory]
    [InlineData(typeof(Constant))]       // primitives
    [InlineData(typeof(Perlin))]         // noise
    [InlineData(typeof(Erosion2))]       // erosion
    [InlineData(typeof(Blur))]           // filters
    [InlineData(typeof(RGB))]            // colour
    [InlineData(typeof(Slope))]          // data maps
    [InlineData(typeof(Height))]         // selectors
    [InlineData(typeof(Rivers))]         // water
    [InlineData(typeof(Snow))]           // simulations
    [InlineData(typeof(Export))]         // output/export
    public void NodeFamilyTurnsTheInputMapIntoAnOutputOrStopsAtAHiddenPart(Type nodeType)
    {
        var input = Ramp();
        BuildOrchestrator.CurrentContext = new BuildContext(input.Resolution);
        var source = new Source(input) { Id = 9001 };
        var node = (Node)Activator.CreateInstance(nodeType)!;
        node.Id = 9002;
        source.ConnectNodes(node);
        source.Build();
        try
        {
            node.Build();
            var output = ProjectSession.FindCache(node.Id, BuildOrchestrator.CurrentContext.Cluster)?.Data;
            Assert.Equal(input.Resolution, output!.Resolution);
        }
        catch (Exception e) when (IsStop(e)) { }
    }

    [Fact]
    public void ModifierInvertsTheMap()
    {
        var map = new DalsaTec.Gaea.Nodes.Modifiers.Invert().Process(Ramp());
        Assert.Equal(1f - 10 / 128f, map[4, 6], 5);
    }

    [Fact]
    public void ColourSourceFillsEveryPixelWithItsColour()
    {
        var source = new DalsaTec.Gaea.Nodes.Fx.Colors.ConstantColor { Color = new DalsaTec.Gaea.Engine.Color(0.2f, 0.4f, 0.6f) };
        var map = source.Build(Ramp(), null)!;
        Assert.Equal((3, 0.6f), (map.NumberOfChannels, map[2, 63, 63]));
    }
}
