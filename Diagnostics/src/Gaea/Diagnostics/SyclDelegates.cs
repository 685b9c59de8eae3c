/*
 * Declares the device type enum and the delegate signatures used to call native library exports
 * and to expose the benchmark to callers.
 */
using System;
using Gaea.Diagnostics.SYCL;

namespace Gaea.Diagnostics
{
    public static partial class Sycl
    {
        // Enums
        public enum DeviceType
        {
            /// <summary>
            /// Values follow member order, from 0 for Unknown to 5 for Accelerator, and are read
            /// directly from native DeviceInfo data, so this order must match the native values.
            /// </summary>
            Unknown,
            Cpu,
            CpuAccelerated,
            GpuIntegrated,
            GpuDiscrete,
            Accelerator,
        }
        
        /// <summary>
        /// Creates a SYCL queue on the device with the given ID. Returns nullptr if creation is unsuccessful.
        /// </summary>
        public delegate IntPtr CreateSyclQueueDelegate(string deviceId, Gaea.Diagnostics.SYCL.InteropBridge interopBridge);

        /// <summary>
        /// Destroys and frees the memory of the given SYCL queue.
        /// </summary>
        public delegate void DestroySyclQueueDelegate(IntPtr syclQueue);

        /// <summary>
        /// Outputs a native array of count DeviceInfo structs, freed with FreeDevices, and a
        /// problems C string that may be zero, freed with FreeString.
        /// </summary>
        public delegate void GetDevicesDelegate(out IntPtr devicesArray, out int count, out IntPtr problemsCStr, bool verbose, Gaea.Diagnostics.SYCL.InteropBridge interopBridge);


        /// <summary>
        /// Frees the memory of the SyclDevice array that gets returned from GetDevices.
        /// </summary>
        public delegate void FreeDevicesDelegate(IntPtr devicesArray);

        /// <summary>
        /// Returns a DeviceInfo struct containing the ID, vendor, and name of the device attached to the sycl queue.
        /// </summary>
        public delegate IntPtr GetDeviceInfoDelegate(IntPtr syclQueue);

        /// <summary>
        /// Frees the memory of the DeviceInfo that gets returned from GetDeviceInfo.
        /// </summary>
        public delegate void FreeDeviceInfoDelegate(IntPtr deviceInfo);

        /// <summary>
        /// Frees the memory of the C-string that gets returned from GetDevices.
        /// </summary>
        public delegate void FreeStringDelegate(IntPtr cStr);

        /// <summary>
        /// Returns the available memory on the device attached to the sycl queue.
        /// </summary>
        public delegate long GetAvailableDeviceMemoryDelegate(IntPtr syclQueue);

        /// <summary>
        /// Returns a relaxed estimate of the available memory on the device attached to the sycl queue.
        /// </summary>
        public delegate long GetAvailableDeviceMemoryRelaxedDelegate(IntPtr syclQueue);
        
        /// <summary>
        /// Public form that takes device IDs. The benchmark value comes back in result, and the
        /// return code tells whether a device finished.
        /// </summary>
        public delegate NativeResult ThermalBenchmarkWithTransferDelegate(
            List<string> deviceIds,
            float[] input,
            float[] output,
            int resolution,
            int blurIterations,
            int benchmarkIterations,
            out double result,
            Gaea.Diagnostics.SYCL.InteropBridge bridge);
        
        /// <summary>
        /// Same parameters as the public form, except that the device list is replaced by the raw
        /// queue pointer of one device.
        /// </summary>
        public delegate NativeResult ThermalBenchmarkWithTransferInternalDelegate(
            IntPtr syclQueue,
            float[] input,
            float[] output,
            int resolution,
            int blurIterations,
            int benchmarkIterations,
            out double result,
            Gaea.Diagnostics.SYCL.InteropBridge bridge);
    }
}
