using System.Diagnostics;
using DalsaTec.DetectDevices.SYCL;

namespace Gaea.Tests.DetectDevices;

public class DetectDevicesTests
{
    [Fact]
    public void ActivatesAndDeactivatesEachDeviceIntoAFreshLog()
    {
        var dir = Run.TempDir();
        // Two runs in one folder: the log holds only the last one.
        for (var i = 0; i < 2; i++)
        {
            using var p = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "DetectDevices.dll")]) { WorkingDirectory = dir })!;
            Assert.True(p.WaitForExit(60_000));
            Assert.Equal(0, p.ExitCode);
        }

        var log = File.ReadAllLines(Path.Combine(dir, "Data", "Logs", "Devices.txt"));
        Assert.Single(log, l => l.StartsWith("INF Activating: AdaptiveCpp/Cpu/cpu/"));
        Assert.Single(log, l => l.StartsWith("INF Deactivating: AdaptiveCpp/Cpu/cpu/"));
        Assert.Equal("INF End", log[^1]);
    }

    /// <summary>Two devices share the library: it stays loaded until the last of them is deactivated.</summary>
    [Fact]
    public void ASecondDeviceKeepsItsLibraryLoaded()
    {
        string id = Sycl.GetActiveDevices()[0].Id;
        Assert.True(Sycl.Device.TryActivate("AdaptiveCpp/cpu"));
        Sycl.Device.TryDeactivate(id);
        Assert.Contains("Gaea.AdaptiveCpp.dll", File.ReadAllText("/proc/self/maps"));
        Sycl.Device.TryDeactivate(id);
        Assert.DoesNotContain("Gaea.AdaptiveCpp.dll", File.ReadAllText("/proc/self/maps"));
    }

    [Fact]
    public void ANewMultipleTaskProgressKeepsItsType()
    {
        var progress = typeof(Sycl).Assembly.GetType("DalsaTec.DetectDevices.SYCL.Progress")!;
        var type = progress.GetProperty("Type", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        var multiple = Enum.Parse(type.PropertyType, "Multiple");
        progress.GetMethod("StartNew", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, [multiple, 3]);
        Assert.Equal(multiple, type.GetValue(null));
    }
}
