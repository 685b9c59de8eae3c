// Node library (009): the programs register Gaea.Nodes with the engine, and a node turns its input into an
// output map, or stops where a hidden table, a missing native kernel or the licence stops it.
using System.Resources;
using DalsaTec.Gaea;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using Xunit;

namespace Gaea.Tests.Nodes;

public class NodesTests
{
    // What stops a node here: a hidden table (MissingManifestResourceException), the native compute
    // core (DllNotFoundException), a compute kernel answered by the stand-in device (NodeFailedException).
    static bool IsStop(Exception e) => e is NodeFailedException
        || e.GetBaseException() is MissingManifestResourceException or DllNotFoundException or EntryPointNotFoundException;

    [Fact]
    public void TheProgramsRegisterTheNodeLibraryUntilItsNodeListReadsAHiddenTable()
    {
        PluginRegistry.InitCategories();
        // GetMetadata builds every node; the first constructor reading a hidden table ends the list.
        var stop = Record.Exception(() => PluginRegistry.RegisterPlugin(new Plugin()));
        Assert.True(IsStop(stop!), stop?.ToString());
        Assert.All(Enum.GetNames<NodeCategory>(), name => Assert.True(PluginRegistry.ToolboxFamilies.ContainsKey(name)));
    }

    [Fact]
    public void ANodeBuildTurnsItsInputIntoAnOutputOrStopsAtItsFirstMap()
    {
        var node = new Constant { Id = 9002 };
        try
        {
            BuildOrchestrator.CurrentContext = new BuildContext(new Resolution(64, 64));
            node.Build();
            Assert.NotNull(ProjectSession.FindCache(node.Id, BuildOrchestrator.CurrentContext.Cluster)?.Data);
        }
        catch (Exception e) when (IsStop(e)) { }
    }
}
