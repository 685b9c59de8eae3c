using Serilog;

namespace Gaea.Diagnostics.SYCL;

/// <summary>
/// Loads SYCL backends asynchronously at application startup
/// </summary>
public static class SyclLoader
{
    /// <summary>
    /// Load all available SYCL backends in the background (like vkCreateInstance)
    /// This warms up the GPU driver connections so they're ready instantly when needed
    /// </summary>
    public static Task LoadAllBackendsAsync()
    {
        return Task.Run(LoadAllBackendsAsyncTask);
    }

    /// <summary>
    /// Load all available SYCL backends (like vkCreateInstance)
    /// This warms up the GPU driver connections so they're ready instantly when needed
    /// </summary>
    public static void LoadAllBackendsAsyncTask()
    {
        // Get all available devices to trigger backend initialization
        var availableDevices = Sycl.GetAvailableDevices(true);

        // Explicitly activate each backend to establish driver connections
        foreach (var device in availableDevices)
        {
            // Fallback devices and devices needing a driver update are skipped, so activation is
            // never attempted on them.
            if (device.IsFallbackDevice) continue;
            if (device.RequiresDriverUpdate) continue;
            // This triggers the actual backend/driver loading
            if (Sycl.Device.TryActivate(device.Id))
                Log.Debug($"\tLoaded backend for device: {device.DeviceName} ({device.BackendName})");
            else
                Log.Warning($"\tFailed to load backend for device: {device.DeviceName} ({device.BackendName})");
        }
    }

    /// <summary>
    /// Load specific backend by ID asynchronously
    /// </summary>
    public static Task LoadBackendsAsync(IEnumerable<string> backendIds)
    {
        // Runs on the thread pool, so the caller's enumerable is enumerated after this method
        // returns and must stay valid until the task completes.
        return Task.Run(() => LoadBackendsAsyncTask(backendIds));
    }

    /// <summary>
    /// Load specific backends by ID
    /// </summary>
    public static void LoadBackendsAsyncTask(IEnumerable<string> backendIds)
    {
        // Ids are activated in the given order with no duplicate check. An empty sequence does
        // nothing.
        foreach (var id in backendIds)
        {
            if (Sycl.Device.TryActivate(id))
                Log.Debug("\tLoaded SYCL backend: " + id);
            else
                Log.Warning("\tFailed to load SYCL backend: " + id);
        }
    }
}
