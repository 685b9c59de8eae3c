using System.Resources;
using DalsaTec.Gaea.Engine;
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

    [Theory]
    [InlineData("png")]
    [InlineData("raw")]
    public void ExportingAMapStopsAtTheResourceArrays(string format) =>
        Assert.StartsWith("ResourceArrays:", StopsAt(() =>
        {
            if (format == "png") MapExport.SavePng(Path.GetTempFileName(), null);
            else MapExport.SaveRawFloat(Path.GetTempFileName(), null);
        }));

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
    public void AFloat2VariableReadsBackFromItsJsonForm()
    {
        var json = Newtonsoft.Json.JsonConvert.SerializeObject(new Float2(1.5f, -2f));
        Assert.Equal(new Float2(1.5f, -2f), Variable.ConvertToFloat2(json));
        Assert.Equal(new Float2(3f, 0f), Variable.ConvertToFloat2("{\"X\":3}"));
    }
}
