/*
 * Activates compute backends on a thread-pool task so callers are not blocked. One path asks Sycl
 * for every available device and activates each usable one; the other activates a caller-given
 * list of backend ids. Both async methods only wrap the matching synchronous method in Task.Run,
 * so exceptions thrown inside Sycl surface through the returned Task rather than at the call site.
 */
using Serilog;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DalsaTec.Gaea.Engine
{
    public static class SyclLoader
    {
        /// <summary>
        /// Async version of <see cref="LoadAllBackendsAsyncTask()"/>.
        /// Fire and forget-alike, just hands off the work to a separate <see cref="Task"/>.
        /// </summary>
        public static Task LoadAllBackendsAsync()
        {
            return Task.Run(LoadAllBackendsAsyncTask);
        }

        /// <summary>
        /// Task version of <see cref="LoadAllBackendsAsync()"/>.
        /// Do not use directly, only intended to pass this method as the argument to Task.Run().
        /// </summary>
        public static void LoadAllBackendsAsyncTask()
        {
            var availableDevices = Sycl.GetAvailableDevices(false);
            foreach (var device in availableDevices)
            {
                // Skip devices that require driver updates AND fallback devices (they have no backend)
                if (device.RequiresDriverUpdate || device.IsFallbackDevice || device.DeviceType == DeviceType.Fallback)
                    continue;

                if (Sycl.Device.TryActivate(device.Id))
                    Log.Debug($"Backend {device.DeviceName} ({device.BackendName}) loaded.");
                else
                    Log.Warning($"Backend {device.DeviceName} ({device.BackendName}) not available.");
            }
        }

        /// <summary>
        /// Async version of <see cref="LoadBackendsAsyncTask"/>.
        /// Fire and forget-alike, just hands off the work to a separate <see cref="Task"/>.
        /// </summary>
        public static Task LoadBackendsAsync(IEnumerable<string> backendIds)
        {
            // The lambda captures backendIds, so a lazy sequence is enumerated on the worker
            // thread, after this call has returned.
            return Task.Run(() => LoadBackendsAsyncTask(backendIds));
        }

        /// <summary>
        /// Task version of <see cref="LoadBackendsAsync"/>.
        /// Do not use directly, only intended to pass this method as the argument to Task.Run() with an extra argument.
        /// </summary>
        public static void LoadBackendsAsyncTask(IEnumerable<string> backendIds)
        {
            foreach (var backendId in backendIds)
            {
                // Unlike the all-devices path, ids are activated without any filtering, and a
                // false result is logged as a warning.
                if (Sycl.Device.TryActivate(backendId))
                    Log.Debug("Backend " + backendId + " loaded.");
                else
                    Log.Warning("Backend " + backendId + " not available.");
            }
        }

    }
}
