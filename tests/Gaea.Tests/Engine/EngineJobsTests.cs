using System.Resources;
using DalsaTec.Gaea;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Automation;
using DalsaTec.Gaea.Engine.Fx;

namespace Gaea.Tests.Engine;

/// <summary>
/// Each engine job runs on Linux until it first reads a hidden table (an embedded resource that is
/// not shipped); these tests pin where each job stops.
/// </summary>
public class EngineJobsTests
{
    private static string StopsAt(Action job)
    {
        var e = Record.Exception(job);
        while (e is TypeInitializationException { InnerException: not null }) e = e.InnerException;
        return Assert.IsType<MissingManifestResourceException>(e).Message;
    }

    [Fact]
    public void OpeningAProjectFileStopsAtTheResourceStrings()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "{}");
        Assert.StartsWith("ResourceStrings:", StopsAt(() => ProjectSession.OpenProject(path)));
    }

    [Fact]
    public void ANewProjectToSaveStopsAtTheNumericConstants() =>
        Assert.StartsWith("NumericConstants:", StopsAt(() => new Project()));

    [Fact]
    public void MigratingAnOlderProjectStopsAtTheResourceArrays() =>
        Assert.StartsWith("ResourceArrays:", StopsAt(() => NodeMigrationHelpers.MigrateText("{\"settings\":{\"LegacyVersion\":\"2.0.0\"}}")));

    [Fact]
    public void TheFirstMapANodeBuildAllocatesStopsInThePoolMonitor() =>
        Assert.StartsWith("NumericConstants:", StopsAt(() => new Map(new Resolution(8, 8), 1)));

    [Fact]
    public void ExportingANodesOutputStopsInTheSession()
    {
        // As a project holds it: the Export node's output marked for export; the build runners call
        // StartExport once the node is built.
        var node = new DalsaTec.Gaea.Nodes.Export { Id = 9003 };
        foreach (var port in node.Outs) port.IsExporting = true;
        Assert.StartsWith("NumericConstants:", StopsAt(node.StartExport));
    }

    [Fact]
    public void ReadingThePreferencesReadsTheSettingsFileUpToTheResourceStrings()
    {
        var settings = Paths.Settings + "Settings.terrain";
        Directory.CreateDirectory(Paths.Settings);
        File.WriteAllText(settings, """{ "Network": { "KnownWorkers": [ "127.0.0.1:5001" ] } }""");
        Logging.Initialize();
        PluginRegistry.LoadPreferences();
        Logging.Shutdown();
        // The reader logs its source, then its failure compressed: the file's text reached the
        // migration, which reads the hidden strings.
        var lines = Logging.Messages.Split('\n');
        var read = Array.FindLastIndex(lines, l => l.Contains("DES " + settings[..Math.Min(settings.Length, 66)]));
        var failure = lines.Skip(read + 1).First(l => l.Contains(" ERR] "));
        Assert.Contains("MissingManifestResourceException: ResourceStrings:", FileUtils.DecompressFromBase64(failure[(failure.IndexOf(" ERR] ") + 6)..].Trim()));
    }

    [Fact]
    public void ALoggedLineReachesTheSessionFileBeforeShutdown()
    {
        // Read as after a crash: only what has left the process reaches the file.
        Logging.Initialize();
        var marker = Guid.NewGuid().ToString("N");
        Serilog.Log.Information(marker);
        bool Written() => Directory.GetFiles(Paths.Logs, "*.log").Any(f =>
        {
            using var s = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(s).ReadToEnd().Contains(marker);
        });
        var written = SpinWait.SpinUntil(Written, 5000);
        Logging.Shutdown();
        Assert.True(written);
    }

    [Fact]
    public void EvaluatingAVariableExpressionStopsInTheSession() =>
        Assert.StartsWith("NumericConstants:", StopsAt(() => ExpressionEvaluator.TryCalculate("1+2")));

    [Fact]
    public void ListingComputeDevicesStopsAtTheStringTable() =>
        Assert.StartsWith("StringTable:", StopsAt(() => Sycl.GetAvailableDevices()));

    [Fact]
    public void ActivatingALicenceIsRefusedThenStopsInTheSession()
    {
        Assert.StartsWith("NumericConstants:", StopsAt(() => LicenseService.ActivateAsync("ABCDE-12345").GetAwaiter().GetResult()));
        Assert.Null(LicenseService.ActiveLicense);
    }

    [Fact]
    public void AnXyzPointCloudKeepsDecimalPointsOnACommaCulture()
    {
        var path = Path.GetTempFileName();
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        var comma = (System.Globalization.CultureInfo)System.Globalization.CultureInfo.InvariantCulture.Clone();
        comma.NumberFormat.NumberDecimalSeparator = ",";
        System.Globalization.CultureInfo.CurrentCulture = comma;
        try { new DalsaTec.Gaea.Engine.Services.Export.Formats.XYZ().WritePointCloud(path, [new System.Numerics.Vector3(1.5f, 2f, 0.25f)], default); }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
        Assert.Equal("1.5 2 0.25", File.ReadAllText(path).Trim());
    }

    [Fact]
    public void AFloat2VariableReadsBackFromItsJsonForm()
    {
        var json = Newtonsoft.Json.JsonConvert.SerializeObject(new Float2(1.5f, -2f));
        Assert.Equal(new Float2(1.5f, -2f), Variable.ConvertToFloat2(json));
        Assert.Equal(new Float2(3f, 0f), Variable.ConvertToFloat2("{\"X\":3}"));
    }

    [Fact]
    public void AParameterDeclarationReadsBackQuotedEnumItemsAndEscapedText()
    {
        Assert.Equal(new[] { "Flat", "Two Words" }, ParamSpecParser.Parse("enum:Mode({Flat, 'Two Words'})=1").EnumItems!);
        Assert.Equal(@"C:\maps\", ParamSpecParser.Parse(@"string:Folder('x')='C:\\maps\\'").Current);
    }

    [Fact]
    public void CharCodesReadBackDigitsAndPunctuation() =>
        Assert.Equal("MAP 2!", CharCodec.FromCharCodes(CharCodec.ToCharCodes("Map 2!")));

    [Fact]
    public void AColorVariableReadsBackFromItsJsonForm()
    {
        // A value that is already a colour still has its JSON default read.
        var edited = new Variable { Type = VarType.Color, Value = new Color(1f, 0f, 0f), Default = "{\"Green\":1}" };
        edited.RecastToType();
        Assert.Equal(new Color(0f, 1f, 0f), edited.Default);
        var loaded = new Variable { Type = VarType.Color, Value = "{\"Red\":1,\"Green\":0.5,\"Blue\":0}" };
        loaded.RecastToType();
        Assert.Equal(new Color(1f, 0.5f, 0f), loaded.Value);
    }

    [Fact]
    public void TheRoadToolsLastBezierSegmentKeepsItsEndHandle()
    {
        // As the road tool draws a road: its points, their coefficients, then a Bezier segment per span.
        var road = new DalsaTec.Gaea.Engine.Processing._2D.Spline2D();
        foreach (var x in new[] { 0f, 1f, 2f }) road.AddPoint(new System.Numerics.Vector2(x, 0f));
        road.CalculateCoefficients();
        var last = road.GetBezierSegment(1);
        Assert.True(last.P2.X < last.P3.X, $"end handle {last.P2} lies on the end point {last.P3}");
    }

    [Fact]
    public void GradientAndValueNoiseAtOrdinaryCoordinatesStayInsideTheirTablesAndRange()
    {
        // Ordinary corners hash to gradient rows, which must lie inside both tables.
        for (var x = 0.5; x < 40; x += 1.3)
        {
            Assert.True(double.IsFinite(NoiseMath.Trivar(x, x * 0.7, 0.25, 7, QualityMode.Low)));
            Assert.True(double.IsFinite(Utils.GradientCoherentNoise3D(x, x * 0.7, 0.25, 7, QualityMode.Low)));
            Assert.InRange(Utils.ValueNoise3D((int)x, 3, 1, 7), -1, 1);
        }
    }

    [Fact]
    public void XorShiftDrawsStayBelowTheirExclusiveUpperBound()
    {
        var random = new XorShift64Star2(12345);
        for (var i = 0; i < 4096; i++)
        {
            Assert.InRange(random.NextInt(10), 0, 9);
            Assert.InRange(random.NextInt(5, 15), 5, 14);
        }
    }

    [Fact]
    public void SmoothingRunsItsPassesOneAfterAnother()
    {
        var rng = new Random(1);
        var map = new float[512, 512];
        for (var x = 0; x < 512; x++) for (var y = 0; y < 512; y++) map[x, y] = (float)rng.NextDouble();
        var stepwise = (float[,])map.Clone();
        var adjustments = new global::Gaea.Engine.Engine.Utilities.Adjustments();
        for (var i = 0; i < 8; i++) adjustments.Smooth(stepwise, 1);
        Assert.Equal(stepwise, adjustments.Smooth(map, 8));
    }

    private sealed class Unwritable { public int Value => throw new InvalidOperationException("unreadable"); }

    [Fact]
    public void AFailedSerialisationLeavesTheSavedFileAsItWas()
    {
        var path = Path.Combine(Run.TempDir(), "preferences.json");
        File.WriteAllText(path, "{\"Saved\":1}");
        IoHelpers.WriteJsonAtomically(path, new Unwritable());
        Assert.Equal("{\"Saved\":1}", File.ReadAllText(path));
    }

    [Fact]
    public void AnArrayPoolStartsAndStops()
    {
        var pool = new GcAwareArrayPool<float>();
        pool.Return(pool.Rent(100));
        Assert.True(Task.Run(pool.Stop).Wait(TimeSpan.FromSeconds(30)), "Stop did not return");
    }

    [Fact]
    public void AHalfFloatRawFileReadsBack()
    {
        // As the heightmap import reads a half-float raw file: Half is a struct but not a primitive.
        var path = Path.GetTempFileName();
        RawFileIO.WriteArray(path, new[] { (Half)0.5f, (Half)1f });
        Assert.Equal(new[] { (Half)0.5f, (Half)1f }, RawFileIO.ReadArray<Half>(path));
    }

    [Fact]
    public void DataEncryptedWithAnOrdinaryPasswordReadsBackAndDiffersEachTime()
    {
        var data = System.Text.Encoding.UTF8.GetBytes("heightfield");
        Assert.Equal(data, FileUtils.DecryptAes(FileUtils.EncryptAes(data, "secret"), "secret"));
        Assert.Equal(data, IoHelpers.DecryptBytes(IoHelpers.EncryptBytes(data, "secret"), "secret"));
        Assert.NotEqual(IoHelpers.EncryptBytes(data, "sixteen-char-key"), IoHelpers.EncryptBytes(data, "sixteen-char-key"));
    }

    [Fact]
    public void ASplatMapColoursEachCellByItsOwnClass()
    {
        // Cell 0 lies below its bias (water), cell 1 high above it (snow).
        var colors = new A.HumidityColors { source = [0f, 1f], wet = [0.5f, 0.5f], bias = [0.2f, 0.2f], YScale = 10f };
        using var map = colors.GetSplatMap(0);
        using var pixels = map.GetPixels();
        Assert.Equal(colors.Ocean, pixels.GetPixel(0, 0).ToColor());
        Assert.Equal(colors.Snow, pixels.GetPixel(1, 0).ToColor());
    }

    [Fact]
    public void TheSummedAreaBlurStaysInsideTheMapAndEachPassBlursFurther()
    {
        var radius = Enumerable.Repeat(1f, 64).ToArray();
        Assert.All(new SummedAreaBlur().ApplyDirectionalBlur(Enumerable.Repeat(1f, 64).ToArray(), radius, 8), v => Assert.Equal(1f, v, 0.001f));
        var spot = new float[64];
        spot[27] = 1f;
        Assert.NotEqual(new SummedAreaBlur().ApplyIterativeBlur(spot, radius, 8, 1f, 1), new SummedAreaBlur().ApplyIterativeBlur(spot, radius, 8, 1f, 2));
    }

    [Fact]
    public void TwoLookupLayersKeepTheirOwnSourceLayerPositionClipAndFade()
    {
        // As a saved list of lookup layers reads back and is written again.
        const string json = "[{\"SourceLayer\":1,\"Position\":2,\"Clip\":{\"X\":0.1,\"Y\":0.9},\"Fade\":{\"X\":0.2,\"Y\":0.8},\"IsEnabled\":true,\"Flip\":false},"
            + "{\"SourceLayer\":3,\"Position\":4,\"Clip\":{\"X\":0.3,\"Y\":0.7},\"Fade\":{\"X\":0.4,\"Y\":0.6},\"IsEnabled\":false,\"Flip\":true}]";
        Assert.Equal(json, Newtonsoft.Json.JsonConvert.SerializeObject(Newtonsoft.Json.JsonConvert.DeserializeObject<CLUTLayer[]>(json)));
    }
}
