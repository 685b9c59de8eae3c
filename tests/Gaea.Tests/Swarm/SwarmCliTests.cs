using System.Text.Json;
using DalsaTec.Gaea.Engine.Statistics;
using DalsaTec.Gaea.Swarm;

namespace Gaea.Tests.Swarm;

public class SwarmCliTests
{
    private static Dictionary<string, string> Env(string dir) => new() { ["LOCALAPPDATA"] = dir, ["HOME"] = dir };

    [Fact]
    public void BadOptionExitsTwoWithUsage()
    {
        using var p = Run.Start("Gaea.Swarm.dll", Env(Run.TempDir()), "--bogus");
        string err = p.StandardError.ReadToEnd();
        Assert.True(p.WaitForExit(60_000));
        Assert.Equal(2, p.ExitCode);
        Assert.Contains("'--bogus'", err);
        Assert.Contains("Usage:", err);
    }

    /// <summary>
    /// Every operation starts the engine first; here that stops at the engine's hidden tables (not
    /// shipped), ahead of the licence check, and is reported as a failed run, not a crash. The
    /// options are written as the editor writes them: its batch builds (SwarmCommandFormatter) as in
    /// the first line, its CLI runner with the file alone in front.
    /// </summary>
    [Theory]
    [InlineData("-f", "demo.terrain", "--Operation", "Statistics", "-r", "North", "--Resolution", "512")]
    [InlineData("demo.terrain", "-v", "height:0.5", "--Seed", "42")]
    [InlineData("-f", "demo.terrain", "--Operation", "Preflight", "--Budget", "budget.json")]
    [InlineData("-f", "demo.terrain", "--Operation", "Profile", "--Report", "report.json")]
    [InlineData("--Operation", "Compare", "--Baseline", "budget.json", "--Current", "budget.json")]
    public void OperationsEndAtTheEngineStart(params string[] args)
    {
        var dir = Run.TempDir();
        File.WriteAllText(Path.Combine(dir, "demo.terrain"), "{}");
        File.WriteAllText(Path.Combine(dir, "budget.json"), "{}");
        using var p = Run.Start("Gaea.Swarm.dll", Env(dir), [.. args.Select(a => a.EndsWith(".json") || a.EndsWith(".terrain") ? Path.Combine(dir, a) : a)]);
        string err = p.StandardError.ReadToEnd();
        Assert.True(p.WaitForExit(60_000));
        Assert.Equal(1, p.ExitCode);
        Assert.Contains("Error: Failed: The type initializer for 'ProjectSession' threw an exception.", err);
        Assert.False(File.Exists(Path.Combine(dir, "report.json")));
    }

    private static string Report(string dir, string name, double buildMs)
    {
        var report = new SwarmBuildReport { Operation = "Profile", Result = "Success", Version = "1", Resolution = 512, Level = StatisticsLevel.Enhanced, BuildExecutionMilliseconds = buildMs, Environment = new("os", "x64", 8, 1) };
        var path = Path.Combine(dir, name);
        SwarmProduction.Write(path, report);
        return path;
    }

    [Fact]
    public void ProfileReportIsWrittenAsJsonAndHtml()
    {
        var path = Report(Run.TempDir(), "profile.json", 200);
        Assert.Equal(200, JsonDocument.Parse(File.ReadAllText(path)).RootElement.GetProperty("BuildExecutionMilliseconds").GetDouble());
        Assert.Contains("\"BuildExecutionMilliseconds\": 200", File.ReadAllText(Path.ChangeExtension(path, ".html")));
    }

    [Fact]
    public void CompareFailsOnlyARegressionOverTenPercent()
    {
        var dir = Run.TempDir();
        string baseline = Report(dir, "a.json", 200), slower = Report(dir, "b.json", 230), steady = Report(dir, "c.json", 210);

        var regressed = new SwarmBuildReport();
        Assert.False(SwarmProduction.Compare(regressed, baseline, slower));
        Assert.Equal("Fail", regressed.Checks.Single(c => c.Name == "Build execution milliseconds").Status);

        var passed = new SwarmBuildReport();
        SwarmProduction.Compare(passed, baseline, steady);
        Assert.Equal("Pass", passed.Checks.Single(c => c.Name == "Build execution milliseconds").Status);
    }

    [Fact]
    public void PreflightFailsAResolutionOutsideTheBudget()
    {
        var budget = Path.Combine(Run.TempDir(), "budget.json");
        File.WriteAllText(budget, """{ "TargetResolution": 1024, "MaxNodeCount": 10, "RequireExports": false, "RequireNoErrors": false }""");
        var report = new SwarmBuildReport { Resolution = 2048, NodeCount = 3, Analysis = new(3, 3, null, null, "") };

        Assert.False(SwarmProduction.Preflight(report, budget));
        Assert.Equal(new[] { "Fail", "Pass" }, report.Checks.Select(c => c.Status));
    }

    /// <summary>
    /// A stream may decrypt in place, the same buffer and offset in and out; with a block held back,
    /// the second call must read its input before it writes over it.
    /// </summary>
    [Fact]
    public void ManagedAesDecryptsInPlace()
    {
        byte[] key = new byte[32], iv = new byte[16], plain = [.. Enumerable.Range(0, 48).Select(i => (byte)i)];
        using var aes = System.Security.Cryptography.Aes.Create();
        aes.Key = key;
        byte[] data = aes.EncryptCbc(plain, iv);

        using var decryptor = new ManagedAes().CreateDecryptor(key, iv);
        int first = decryptor.TransformBlock(data, 0, 32, data, 0);
        int second = decryptor.TransformBlock(data, 32, 32, data, 32);
        byte[] last = decryptor.TransformFinalBlock(data, 64, 0);
        Assert.Equal(plain, data[..first].Concat(data[32..(32 + second)]).Concat(last).ToArray());
    }

    /// <summary>
    /// Every swarm start reads the metadata of each .macro in the macro folder; a file without
    /// metadata.json is skipped, not a stop for the start.
    /// </summary>
    [Fact]
    public void MacroWithoutMetadataIsSkipped()
    {
        string file = Path.Combine(Run.TempDir(), "bare.macro");
        using (var zip = System.IO.Compression.ZipFile.Open(file, System.IO.Compression.ZipArchiveMode.Create))
            zip.CreateEntry("data.bin");
        DalsaTec.Gaea.MacroManager.LoadMetadata(file);
    }
}
