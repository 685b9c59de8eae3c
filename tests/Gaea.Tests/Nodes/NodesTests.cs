// Node library (009): the programs register Gaea.Nodes with the engine, and a node turns its input into an
// output map, or stops where a hidden table, a missing native kernel or the licence stops it.
using System.Numerics;
using System.Resources;
using DalsaTec.Gaea;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.Nodes.Core.ShapeCore;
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

    // Match reads its reference from its second input; unconnected, it reports that input missing.
    [Fact]
    public void AnUnconnectedMatchReportsItsReferenceNotConnected()
    {
        var stop = Record.Exception(new DalsaTec.Gaea.Nodes.Match().Build);
        Assert.Contains("'Reference' is not connected", Assert.IsType<NodeValidationException>(stop).Message);
    }

    [Fact]
    public void ANodeBuildTurnsItsInputIntoAnOutputOrStopsInTheSession()
    {
        var node = new Constant { Id = 9002 };
        var stop = Record.Exception(() =>
        {
            BuildOrchestrator.CurrentContext = new BuildContext(new Resolution(64, 64));
            node.Build();
        });
        if (stop == null)
            Assert.NotNull(ProjectSession.FindCache(node.Id, BuildOrchestrator.CurrentContext.Cluster)?.Data);
        else
            Assert.StartsWith("NumericConstants:", Assert.IsType<MissingManifestResourceException>(stop.GetBaseException()).Message);
    }

    // These nodes take their names from the library's Lang resource; made as NodeMetadata.Create
    // makes them, they build up to the session's hidden table.
    [Theory]
    [InlineData(typeof(DalsaTec.Gaea.Nodes.Nodes.Processor.Pattern), "Pattern")]
    [InlineData(typeof(DalsaTec.Gaea.Nodes.Nodes.V3.Fracture), "Fracture")]
    [InlineData(typeof(DalsaTec.Gaea.Nodes.Nodes.V3.Rockfield), "Rockfield")]
    public void NodesNamedFromTheLangResourceAreMadeAndBuildUpToTheSession(Type type, string name)
    {
        var node = (Node)Activator.CreateInstance(type)!;
        Assert.Equal(name, node.Name);
        var stop = Record.Exception(node.Build);
        Assert.StartsWith("NumericConstants:", Assert.IsType<MissingManifestResourceException>(stop?.GetBaseException()).Message);
    }

    // With two points a Bezier spline still bends along its handles, as its derivative does.
    [Fact]
    public void ABezierSplineOfTwoPointsFollowsItsHandles()
    {
        var spline = new Spline2D { Interpolation = SplineInterpolation.Bezier };
        spline.Add(new SplinePoint(Vector2.Zero) { OutHandle = Vector2.UnitY, TangentMode = SplineTangentMode.Free });
        spline.Add(new SplinePoint(Vector2.UnitX) { InHandle = Vector2.UnitY, TangentMode = SplineTangentMode.Free });
        Assert.Equal(0.75f, spline.EvaluateSegment(0, 0.5f).Y, 4);
    }

    // The settings panel builds a node's tables, then the node shows and enables the settings its
    // build reads.
    [Fact]
    public void TheSettingsPanelShowsAndEnablesTheSettingsABuildReads()
    {
        static T Panel<T>(T node) where T : Node { node.CreateVisibilityTable(); node.UpdateUI(); return node; }
        var erosion = Panel(new ColorErosion { Diffusion = 0.5f });
        Assert.True(erosion.EnableTable["Diffusion"]);
        Assert.False(erosion.EnableTable["LaminarFlow"]);
        var warp = Panel(new DirectionalWarp());
        Assert.True(warp.VisibilityTable["Direction"]);
        Assert.False(warp.VisibilityTable["Seed"]);
        var merge = Panel(new Combine { Mechanism = BlendMechanism.Extend });
        Assert.True(merge.VisibilityTable["Extend"]);
        Assert.False(merge.VisibilityTable["Threshold"]);
        Assert.True(Panel(new Distance { Method = DistanceMode.Precise }).VisibilityTable["Falloff"]);
        Assert.True(Panel(new FractalTerraces()).VisibilityTable["Seed"]);
    }

    static T OnPanel<T>(T node) where T : Node { node.CreateVisibilityTable(); node.UpdateUI(); return node; }

    // Mountain is internal to the node library, so it is made and set by name.
    static Node MountainOnPanel(string mode)
    {
        var type = typeof(Plugin).Assembly.GetType("DalsaTec.Gaea.Nodes.Mountain")!;
        var node = (Node)Activator.CreateInstance(type, true)!;
        var property = type.GetProperty("Mode")!;
        property.SetValue(node, Enum.Parse(property.PropertyType, mode));
        return OnPanel(node);
    }

    // Only the Imposing mode places the mountain in a corner.
    [Fact]
    public void TheMountainCornerChoiceShowsInImposingModeAlone()
    {
        Assert.False(MountainOnPanel("Gentle").VisibilityTable["Location"]);
    }

    [Fact]
    public void AMountainShowsHeightInTheModesThatScaleByIt()
    {
        Assert.True(MountainOnPanel("Peaks").VisibilityTable["Height"]);
        Assert.False(MountainOnPanel("Expansive").VisibilityTable["Height"]);
    }

    [Fact]
    public void AnExpansiveMountainShowsTheDowncuttingItErodesWith()
    {
        Assert.True(MountainOnPanel("Expansive").VisibilityTable["Downcutting"]);
    }

    // The New type builds without Style and Bulk.
    [Fact]
    public void AMountainRangeOfTheNewTypeHidesStyleAndBulk()
    {
        var range = OnPanel(new MountainRange { Type = MountainRangeType.New });
        Assert.False(range.VisibilityTable["Style"]);
        Assert.False(range.VisibilityTable["Bulk"]);
    }

    // The noise scale is read by every build, warped or not.
    [Fact]
    public void AMultiFractalWithoutAWarpShowsItsScale()
    {
        Assert.True(OnPanel(new MultiFractal { Perturb = Perturb.None }).VisibilityTable["Size"]);
    }

    [Fact]
    public void ALinesPatternShowsItsDirection()
    {
        Assert.True(OnPanel(new DalsaTec.Gaea.Nodes.Nodes.Processor.Pattern { Type = DalsaTec.Gaea.Nodes.Nodes.Processor.PatternType.Lines }).VisibilityTable["Direction"]);
    }

    // A required port has no fallback map to choose.
    [Fact]
    public void ARequiredMacroPortHidesItsFallback()
    {
        Assert.False(OnPanel(new MacroPort { IsOptional = false }).VisibilityTable["Fallback"]);
    }

    // The Shade panel shows the sun for the two styles that aim the light with it, and the
    // quality switch for the two styles whose occlusion model it picks.
    [Fact]
    public void TheShadeSettingsPanelShowsTheSunForSoftLightAndHighQualityForTableTop()
    {
        var soft = OnPanel(new Shade { RenderStyle = ShadeStyle.SoftLight });
        Assert.True(soft.VisibilityTable["SunAzimuth"]);
        Assert.True(soft.VisibilityTable["SunElevation"]);
        Assert.False(soft.VisibilityTable["HighQuality"]);
        Assert.True(OnPanel(new Shade { RenderStyle = ShadeStyle.TableTop }).VisibilityTable["HighQuality"]);
    }

    // With Real Scale on, the build takes the terrain's own size, so the Snow panel hides the
    // terrain scale it would ignore and keeps the Real Scale switch itself.
    [Fact]
    public void TheSnowSettingsPanelHidesTheTerrainScaleWhileRealScaleIsOn()
    {
        var snow = OnPanel(new Snow { RealScale = true });
        Assert.True(snow.VisibilityTable["RealScale"]);
        Assert.False(snow.VisibilityTable["TerrainScale"]);
    }

    // A Swirl node built with nothing connected reports its missing input instead of running on.
    [Fact]
    public void ASwirlBuiltWithoutInputReportsTheMissingInput()
    {
        Assert.Throws<NodeValidationException>(() => new Swirl().Build());
    }

    // The hash that places the Trees node's clearings and preview trees gives values in [0, 1), so
    // a position scaled by the map size stays inside the map.
    [Fact]
    public void TheTreesHashGivesValuesFromZeroUpToOne()
    {
        var randomUnit = typeof(Trees).GetMethod("RandomUnit", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        for (uint id = 0; id < 49; id++)
        {
            var value = (float)randomUnit.Invoke(null, [id, 124u, 12u])!;
            Assert.True(value >= 0f && value < 1f, $"{id}: {value}");
        }
    }

    // The warps' cubic interpolation passes through its two middle samples, so neighbouring cells
    // join: fade 0 gives the second sample and fade 1 the third.
    [Fact]
    public void TheWarpCubicPassesThroughItsMiddleSamples()
    {
        var cubic = typeof(Trees).Assembly.GetType("DalsaTec.Gaea.Nodes.Warps")!
            .GetMethod("cubic", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        Assert.Equal(0.3f, (float)cubic.Invoke(null, [0.8f, 0.3f, 0.6f, 0.1f, 0f])!, 5);
        Assert.Equal(0.6f, (float)cubic.Invoke(null, [0.8f, 0.3f, 0.6f, 0.1f, 1f])!, 5);
    }

    // A Warp node's second input is its modulator: with none connected the panel hides the
    // settings that only a modulator uses.
    [Fact]
    public void TheWarpPanelHidesTheModulatorSettingsWhileNoModulatorIsConnected()
    {
        var warp = OnPanel(new Warp());
        Assert.Equal("Modulator", warp.Ins[1].Name);
        Assert.False(warp.VisibilityTable["Iterations"]);
    }

    const System.Reflection.BindingFlags Hidden = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance;

    // The uniform draw can be 1, which must not give the Box-Muller log a zero.
    [Fact]
    public void GaussianNoiseGivesOnlyFiniteSamples()
    {
        var next = typeof(DalsaTec.Gaea.Nodes.Core.GaussianNoiseGenerator).GetMethod("NextGaussian", Hidden)!;
        var noise = new DalsaTec.Gaea.Nodes.Core.GaussianNoiseGenerator(0f, 1f, 7);
        for (var i = 0; i < 4096; i++)
            Assert.True(float.IsFinite((float)next.Invoke(noise, null)!), $"sample {i}");
    }

    // Slope warp (Push) and slope blur (Smear, antialiasing off) trace each pixel down ever coarser
    // levels; a flat map stays flat.
    [Fact]
    public void SlopeWarpAndBlurKeepAFlatMapFlat()
    {
        var kernels = typeof(Plugin).Assembly.GetType("DalsaTec.Gaea.Nodes.Core.SlopeBlurKernels")!;
        const int n = 64;
        var data = Enumerable.Repeat(0.5f, n * n).ToArray();
        var guide = Enumerable.Range(0, n * n).Select(i => (i % n) / (float)n).ToArray();
        var bell = Enum.ToObject(kernels.GetNestedType("Window", Hidden)!, 0);
        var pushed = (float[])kernels.GetMethod("Push", Hidden)!.Invoke(null, [data, guide, null, n, 0.25f, 1, 0f, false, 0, 0, 0])!;
        var smeared = (float[])kernels.GetMethod("Smear", Hidden)!.Invoke(null, [data, guide, n, 0.25f, 0, 0f, 1f, false, bell, 0, 0, 1, false])!;
        Assert.All(pushed.Concat(smeared), v => Assert.Equal(0.5f, v, 4));
    }

    // The Texture Baker warns of a connected map whose node will not export its file.
    [Fact]
    public void TheTextureBakerWarnsOfAConnectedNodeWhoseExportIsDisabled()
    {
        static string[] Check(bool enabled)
        {
            var source = new Constant { Id = 9003, SaveDefinition = new SaveDefinition(9003, "map", DalsaTec.Gaea.Engine.Services.Export.FileFormats.PNG, enabled) };
            var baker = new TextureBaker();
            baker.Ports.Add(new Port(baker, "Color_0") { Type = PortType.In, Connection = new Connection { Target = new Port(source, "Out") } });
            return baker.CheckValidity();
        }
        Assert.Equal("Constant is disabled. File will not be exported.", Assert.Single(Check(false)));
        Assert.Empty(Check(true));
    }

    // A Contours node built with nothing connected reports its missing input instead of crashing.
    [Fact]
    public void AContoursNodeBuiltWithoutInputReportsTheMissingInput()
    {
        Assert.Throws<NodeValidationException>(() => new Contours().Build());
    }

    // A faceted rock picks its four corners from a ring of 21 points, whatever the seed, and the
    // plane under its four facets runs through three points that do not share a place, so it has
    // a height everywhere.
    [Fact]
    public void TheFloorPlaneOfAFacetedRockIsDefinedForEverySeed()
    {
        var floor = typeof(DalsaTec.Gaea.Nodes.Core.FacetedRock).GetField("facet10", Hidden)!;
        for (var seed = 0; seed < 64; seed++)
        {
            var plane = (DalsaTec.Gaea.Nodes.Core.Plane)floor.GetValue(new DalsaTec.Gaea.Nodes.Core.FacetedRock(seed))!;
            Assert.True(float.IsFinite(plane.Z(new Vector2(1f, 2f))), $"seed {seed}");
        }
    }

    // An even asymmetry of 0 smears half forward and half backward along the slope, so a smeared
    // step keeps its low and high sides apart.
    [Fact]
    public void AnEvenAdaptiveSlopeSmearKeepsBothSidesOfAStep()
    {
        var kernels = typeof(Plugin).Assembly.GetType("DalsaTec.Gaea.Nodes.Core.SlopeBlurKernels")!;
        const int n = 64;
        var step = Enumerable.Range(0, n * n).Select(i => i % n >= n / 2 ? 1f : 0f).ToArray();
        var guide = Enumerable.Range(0, n * n).Select(i => (i % n) / (float)n).ToArray();
        var bell = Enum.ToObject(kernels.GetNestedType("Window", Hidden)!, 0);
        var smeared = (float[])kernels.GetMethod("Smear", Hidden)!.Invoke(null, [step, guide, n, 0.25f, 0, 0f, 0f, false, bell, 0, 0, 1, true])!;
        Assert.True(smeared[32 * n + 20] + 0.1f < smeared[32 * n + 43], $"{smeared[32 * n + 20]} {smeared[32 * n + 43]}");
    }
}
