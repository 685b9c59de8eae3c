using Serilog;

namespace DalsaTec.Gaea.Engine;

/// <summary>
/// Handles asynchronous loading and activation of SYCL/oneAPI backends.
/// </summary>
public static class SyclLoader
{
    /// <summary>
    /// Asynchronously activates all available devices that don't require driver updates
    /// and aren't fallback devices.
    /// </summary>
    public static Task LoadAllBackendsAsync()
    {
        // Runs on the thread pool so the caller is not blocked while devices are enumerated and
        // activated one by one.
        return Task.Run(LoadAllBackendsAsyncTask);
    }

    /// <summary>
    /// Synchronous implementation that activates all backend devices.
    /// </summary>
    public static void LoadAllBackendsAsyncTask()
    {
        var devices = Sycl.GetAvailableDevices(false);
        foreach (var device in devices)
        {
            if (device.RequiresDriverUpdate || device.IsFallbackDevice)
                continue;

            if (Sycl.Device.TryActivate(device.Id))
                Log.Debug($"SYCL {device.DeviceName}:{device.BackendName} Loaded");
            else
                Log.Warning($"SYCL {device.DeviceName}:{device.BackendName} Failed to Load");
        }
    }

    /// <summary>
    /// Asynchronously activates only the specified backend IDs.
    /// </summary>
    public static Task LoadBackendsAsync(IEnumerable<string> backendIds)
    {
        return Task.Run(() => LoadBackendsAsyncTask(backendIds));
    }

    /// <summary>
    /// Synchronous implementation that activates the given backend IDs.
    /// </summary>
    public static void LoadBackendsAsyncTask(IEnumerable<string> backendIds)
    {
        // IDs are tried in the order given, and a failed ID is logged as a warning before moving
        // on to the next one.
        foreach (var id in backendIds)
        {
            if (Sycl.Device.TryActivate(id))
            {
                Log.Debug("SYCL Backend '" + id + "' Loaded");
            }
            else
            {
                Log.Warning("SYCL Backend '" + id + "' Failed to Load");
            }
        }
    }
}
