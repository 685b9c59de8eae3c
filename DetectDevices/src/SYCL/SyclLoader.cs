using System.Threading.Tasks;

namespace DalsaTec.DetectDevices.SYCL;

using Serilog;
using System.Collections.Generic;

/// <summary>
/// Provides async loading capabilities for SYCL backend libraries
/// </summary>
public static class SyclLoader
{
    /// <summary>
    /// Asynchronously loads all available SYCL backends
    /// </summary>
    /// <returns>A task that completes when all backends are loaded</returns>
    public static Task LoadAllBackendsAsync()
    {
        return Task.Run(LoadAllBackendsAsyncTask);
    }

    public static void LoadAllBackendsAsyncTask()
    {
        var devices = Sycl.GetAvailableDevices();

        foreach (var device in devices)
        {
            // The fallback CPU device is already active from the Sycl static constructor, so it is
            // skipped here.
            if (device.IsFallbackDevice) continue;

            Sycl.Device.TryActivate(device.Id);

            Log.Debug($" Loading {device.DeviceName} ({device.BackendName})");
        }
    }

    /// <summary>
    /// Asynchronously loads specified SYCL backends
    /// </summary>
    /// <param name="backendIds">The backend IDs to load</param>
    /// <returns>A task that completes when the specified backends are loaded</returns>
    public static Task LoadBackendsAsync(IEnumerable<string> backendIds)
    {
        return Task.Run(() => LoadBackendsAsyncTask(backendIds));
    }

    /// <summary>
    /// The ids must be the full composite ids from GetAvailableDevices, or the short "cpu" key; any
    /// other form fails when split at the first slash.
    /// </summary>
    public static void LoadBackendsAsyncTask(IEnumerable<string> backendIds)
    {
        foreach (var backendId in backendIds)
        {
            Sycl.Device.TryActivate(backendId); 
            Log.Debug(" DEVICE: " + backendId);
        }
    }
}
