using System.Diagnostics;

namespace Gaea.Tests.Observer;

public class ObserverTests
{
    [Fact]
    public void StoresGaeaLinkInApplicationData()
    {
        var config = Run.TempDir();
        var folder = Directory.CreateDirectory(Path.Combine(config, "DalsaTec", "Gaea", "2.0")).FullName;

        Assert.Equal(0, Run.Exit("Observer.dll", new Dictionary<string, string> { ["XDG_CONFIG_HOME"] = config }, "gaea://open?x=1"));
        Assert.Equal("gaea://open?x=1", File.ReadAllText(Path.Combine(folder, "temp.uri")));
    }

    [Fact]
    public void EndsTheOtherProcessWhenOneExits()
    {
        using var first = Process.Start("sleep", "60");
        using var second = Process.Start("sleep", "60");
        // The monitor waits on a key press, so it runs on a terminal of its own.
        var command = $"dotnet {Path.Combine(AppContext.BaseDirectory, "Observer.dll")} {first.Id} {second.Id}";
        using var observer = Process.Start(new ProcessStartInfo("script", ["-qec", command, "/dev/null"]) { RedirectStandardInput = true, RedirectStandardOutput = true });
        Thread.Sleep(1500);

        first.Kill();
        Assert.True(second.WaitForExit(10_000), "the second process was not ended");
        Assert.True(observer.WaitForExit(10_000), "the monitor did not exit");
    }
}
