using System.Reflection;
using Gaea.Diagnostics;

namespace Gaea.Tests.Diagnostics;

public class DeviceListingTests
{
    [Fact]
    public void ListsTheCpuDeviceOfTheAdaptiveCppLibrary()
    {
        // Windows finds the library "AdaptiveCpp" as AdaptiveCpp.dll beside the program; Linux's loader
        // searches no such folder, so the backend is pointed at that file by its path.
        var backends = (Dictionary<string, string>)typeof(Sycl).GetField("SyclBackends", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        backends["OpenCL"] = Path.Combine(AppContext.BaseDirectory, backends["OpenCL"] + ".dll");

        var device = Assert.Single(Sycl.GetAvailableDevices());
        Assert.Equal(Sycl.DeviceType.Cpu, device.DeviceType);
        Assert.Equal("OpenCL/Cpu-cpu-StandIn-CPU-0", device.Id);
    }
}
