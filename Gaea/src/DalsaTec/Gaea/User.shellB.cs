// User members the Shell's start and open code read.
using System.IO;
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea;

internal static partial class User
{
    /// <summary>The CPU button shows from the start when no GPU is among the active compute devices.</summary>
    internal static bool ShowCpuButton => !Sycl.GetActiveDevices().Any(x => x.DeviceType is Sycl.DeviceType.GpuDiscrete or Sycl.DeviceType.GpuIntegrated);

    /// <summary>Appends the file that failed to open, with the time and the reason, to failed-files.txt in the settings folder.</summary>
    internal static void RecordFailedFile(string file, string reason) =>
        File.AppendAllText(Path.Combine(Paths.Settings, "failed-files.txt"), $"{DateTime.Now:u}\t{file}\t{reason}{Environment.NewLine}");
}
