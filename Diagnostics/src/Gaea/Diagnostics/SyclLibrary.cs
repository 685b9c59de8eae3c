/*
 * Loads each native library once per name, caches it and binds its exports into the internal and
 * utility tables the bridge calls. A library whose load or export binding fails is marked invalid
 * and kept out of the cache, so the next Load of that name tries again. Devices add and release
 * references on a library. When the count returns to zero, the native library is freed and its
 * cache entry removed, so a later Load reloads it.
 */
using System.Runtime.InteropServices;
using Serilog;

namespace Gaea.Diagnostics;

public static partial class Sycl
{
    private class SyclLibrary
    {
        #region Static Library Container Fields

        /// <summary>
        /// Keyed by the exact path or name passed to Load, and holds only valid libraries.
        /// </summary>
        private static Dictionary<string, SyclLibrary> syclLibraries = new (20);

        private static readonly object syclLibrariesLock = new ();

        #endregion

        #region  Library Related Fields

        public SyclFunctionsInternal SyclFunctionsInternal { get => _SyclFunctionsInternal; }
        public SyclUtilityFunctions SyclUtilityFunctions { get => _SyclUtilityFunctions; }
        public bool isInvalid { get => _isInvalid; }

        private readonly SyclFunctionsInternal _SyclFunctionsInternal;
        private readonly SyclUtilityFunctions _SyclUtilityFunctions;
        private LibraryHandle libraryHandle;
        private string pathOrDllNameString;
        
        private readonly bool _isInvalid;
        
        #endregion

        private bool disposed = false;
        /// <summary>
        /// Counts the live Device objects using this library; it is updated atomically.
        /// </summary>
        private int threadCount = 0;

        /// <summary>
        /// Counts Loads for a device that returned this library and whose AddReference has not yet
        /// followed.
        /// </summary>
        private int pendingLoads = 0;

        private SyclLibrary(string pathOrDllNameString)
        {
            // A missing export throws in GetFunction and ends up in the catch, which marks the
            // library invalid and frees the handle.
            try
            {
                libraryHandle = new LibraryHandle(pathOrDllNameString);

                _isInvalid = libraryHandle.IsInvalid;
                
                if (!libraryHandle.IsInvalid)
                {
                    _SyclFunctionsInternal = new SyclFunctionsInternal()
                    {
                        ThermalBenchmarkWithTransferNative = GetFunction<ThermalBenchmarkWithTransferInternalDelegate>(libraryHandle, "ThermalBenchmarkWithTransfer")
                    };

                    _SyclUtilityFunctions = new SyclUtilityFunctions()
                    {
                        CreateQueue = GetFunction<CreateSyclQueueDelegate>(libraryHandle, "CreateSyclQueue"),
                        DestroyQueue = GetFunction<DestroySyclQueueDelegate>(libraryHandle, "DestroySyclQueue"),
                        GetDevices = GetFunction<GetDevicesDelegate>(libraryHandle, "GetDevices"),
                        FreeDevices = GetFunction<FreeDevicesDelegate>(libraryHandle, "FreeDevices"),
                        GetDeviceInfo = GetFunction<GetDeviceInfoDelegate>(libraryHandle, "GetDeviceInfo"),
                        FreeDeviceInfo = GetFunction<FreeDeviceInfoDelegate>(libraryHandle, "FreeDeviceInfo"),
                        FreeString = GetFunction<FreeStringDelegate>(libraryHandle, "FreeString"),
                        GetAvailableMemory = GetFunction<GetAvailableDeviceMemoryDelegate>(libraryHandle, "GetAvailableDeviceMemory"),
                        GetAvailableMemoryRelaxed = GetFunction<GetAvailableDeviceMemoryRelaxedDelegate>(libraryHandle, "GetAvailableDeviceMemoryRelaxed")
                    };
                }

                this.pathOrDllNameString = pathOrDllNameString;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to load the native library: \"{pathOrDllNameString}\"", pathOrDllNameString);
                _isInvalid = true;
                libraryHandle?.Dispose();
            }
        }

        public static SyclLibrary Load(string pathOrDllNameString, bool forDevice = false)
        {
            lock (syclLibrariesLock)
            {
                if (!syclLibraries.TryGetValue(pathOrDllNameString, out var library))
                {
                    library = new SyclLibrary(pathOrDllNameString);

                    // Invalid libraries are returned but not cached, so each later Load of the same
                    // name retries the native load.
                    if (!library.isInvalid)
                    {
                        syclLibraries.Add(pathOrDllNameString, library);
                    }
                }

                if (forDevice)
                    library.pendingLoads++;

                return library;
            }
        }

        public void AddReference()
        {
            lock (syclLibrariesLock)
            {
                if (pendingLoads > 0)
                    pendingLoads--;

                Interlocked.Add(ref threadCount, 1);
            }
        }
        
        /// <summary>
        /// Reaching zero while no Load awaits its AddReference frees the native library and
        /// removes the cache entry, so the next Load
        /// builds a fresh instance. A library that never received a reference is never released
        /// here.
        /// </summary>
        public void ReleaseReference()
        {
            lock (syclLibrariesLock)
            {
                var newValue = Interlocked.Add(ref threadCount, -1);

                if (newValue == 0 && pendingLoads == 0)
                {
                    Dispose();
                    
                    syclLibraries.Remove(pathOrDllNameString);
                }
            }
        }
        
        /// <summary>
        /// Converts an export pointer into a delegate of type T. T's signature must match the
        /// native function exactly.
        /// </summary>
        private static T GetFunction<T>(LibraryHandle libraryHandle, string functionName) where T : Delegate
        {
            var ptr = NativeLibrary.GetExport(libraryHandle.DangerousGetHandle(), functionName);

            if (ptr == IntPtr.Zero)
                throw new Exception("Cannot find function: " + functionName);

            return Marshal.GetDelegateForFunctionPointer<T>(ptr);
        }
        
        #region IDisposable
        
        ~SyclLibrary()
        {
            Dispose(false);
        }

        private void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            libraryHandle?.Dispose();

            disposed = true;
        }

        #endregion
    }

}
