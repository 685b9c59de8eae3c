/*
 * Bundles managed callbacks into one struct whose delegate fields are marshaled as cdecl function
 * pointers, so native code can report progress, poll for cancellation, log at three levels, tell
 * the garbage collector about its unmanaged allocations and fetch the current token. The shared
 * default instance sends each callback to the engine's progress tracker, cancellation flag,
 * Serilog, GC memory pressure and NativeToken.
 */
using System.Runtime.InteropServices;

namespace DalsaTec.Gaea.Engine;

public struct InteropBridge
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ProgressDelegate(double p);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool CancelDelegate();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void LogDelegate(string message);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void LogWarningDelegate(string message);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void LogErrorDelegate(string message);

    /// <summary>
    /// Native code reports the byte count of unmanaged memory it allocates, and the default
    /// forwards it to GC.AddMemoryPressure so collections are scheduled with that memory in mind;
    /// frees should be reported in matching amounts through the remove delegate.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void AddMemoryPressureDelegate(long bytesAllocated);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void RemoveMemoryPressureDelegate(long bytesAllocated);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate ulong GetTokenDelegate();

    public ProgressDelegate progressDelegate;
    public CancelDelegate cancelDelegate;
    public LogDelegate logDelegate;
    public LogWarningDelegate logWarningDelegate;
    public LogErrorDelegate logErrorDelegate;
    public AddMemoryPressureDelegate addMemoryPressureDelegate;
    public RemoveMemoryPressureDelegate removeMemoryPressureDelegate;
    public GetTokenDelegate getTokenDelegate;

    /// <summary>
    /// This static field keeps every delegate referenced, so none is collected while native code
    /// may still call the pointers made from them.
    /// </summary>
    public static readonly InteropBridge defaultInteropBridge = new()
    {
        progressDelegate = ProgressTracker.SetProgress,
        cancelDelegate = () => Cancellation.IsCancelled,
        logDelegate = message => Serilog.Log.Information(message),
        logWarningDelegate = message => Serilog.Log.Warning(message),
        logErrorDelegate = message => Serilog.Log.Error(message),
        addMemoryPressureDelegate = GC.AddMemoryPressure,
        removeMemoryPressureDelegate = GC.RemoveMemoryPressure,
        getTokenDelegate = () => NativeToken.Token
    };
}
