/*
 * Probes every device the native backends report: it activates each one that needs no driver
 * update, then deactivates the whole list, logging each step.
 */
namespace DalsaTec.DetectDevices;

using SYCL;
using System.IO;
using Serilog;

class Program
{
    static void Main(string[] args)
    {
        // Reading Logging.Logfile first runs Paths' static setup, which creates the log folder
        // this truncating write needs.
        File.WriteAllText(Logging.Logfile, string.Empty);

        Logging.Initialize();

        var devices = Sycl.GetAvailableDevices();

        foreach (var device in devices)
        {
            if (device.RequiresDriverUpdate) continue;

            Log.Information("Activating: " + device.Id);
            Sycl.Device.TryActivate(device.Id);
        }

        foreach (var device in devices)
        {
            Log.Information("Deactivating: " + device.Id);
            Sycl.Device.TryDeactivate(device.Id);
        }

        Log.Information("End");
    }
}
