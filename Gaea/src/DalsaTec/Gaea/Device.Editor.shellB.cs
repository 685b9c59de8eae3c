// The start-up device check's members on the engine's compute devices (Sycl.Device).
using System.IO;
using DalsaTec.Gaea.Engine;
using Newtonsoft.Json;

namespace DalsaTec.Gaea;

internal static class DeviceEditorMembersshellB
{
    extension(Sycl.Device)
    {
        /// <summary>
        /// True when the fastest device of the last benchmark (Benchmark.json, highest score) is active;
        /// <paramref name="device"/> is its id. False without a benchmark.
        /// </summary>
        internal static bool HasFastestDeviceActive(out string device)
        {
            device = null;
            string file = Paths.Data + "\\Benchmark.json";
            if (!File.Exists(file)) return false;
            var scores = JsonConvert.DeserializeObject<Dictionary<string, double>>(File.ReadAllText(file));
            if (scores is not { Count: > 0 }) return false;
            string best = scores.MaxBy(x => x.Value).Key;
            device = Sycl.GetActiveDevices().FirstOrDefault(x => best.Split('=').Any(x.DeviceName.Contains)).Id;
            return device != null;
        }

        /// <summary>Deactivates the device and keeps it out of the saved compute backends.</summary>
        internal static void DisableDevice(string device)
        {
            Sycl.Device.TryDeactivate(device);
            User.Current.Compute?.Backends.Remove(device);
        }
    }
}
