using System.Runtime.InteropServices;
using Serilog;

namespace DalsaTec.DetectDevices.SYCL;

/// <summary>
/// Bridge structure containing function pointers for native callbacks
/// </summary>
public struct InteropBridge
{
    /// <summary>
    /// Delegate for logging informational messages
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void LogDelegate(string message);

    /// <summary>
    /// Delegate for logging warning messages
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void LogWarningDelegate(string message);

    /// <summary>
    /// Delegate for logging error messages
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void LogErrorDelegate(string message);

    /// <summary>
    /// Delegate for reporting progress
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ProgressDelegate(double p);

    /// <summary>
    /// Delegate for checking if cancellation has been requested
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool CancelDelegate();

    /// <summary>
    /// Delegate for getting a token to use for cancellation
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate ulong GetTokenDelegate();

    /// <summary>
    /// Field order is the layout the native side reads, so reordering these breaks the callbacks it
    /// receives.
    /// </summary>
    public ProgressDelegate progressDelegate;
    public CancelDelegate cancelDelegate;
    public LogDelegate logDelegate;
    public LogWarningDelegate logWarningDelegate;
    public LogErrorDelegate logErrorDelegate;
    public GetTokenDelegate getTokenDelegate;
    
    // Default interop bridge instance with callbacks implemented
    public static readonly InteropBridge defaultInteropBridge = new()
    {
        progressDelegate = Progress.SetSimple,
        cancelDelegate = () => CancellationProvider.ShouldCancel,
        logDelegate = message => Log.Information(message),
        logWarningDelegate = message => Log.Warning(message),
        logErrorDelegate = message => Log.Error(message),
        getTokenDelegate = () => NativeToken.Token
    };
}
