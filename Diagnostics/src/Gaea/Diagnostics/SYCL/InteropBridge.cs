/*
 * Connects managed progress, cancellation, logging and token callbacks to native code through a
 * struct of Cdecl delegates. Progress and CancellationProvider hold process-wide static state: the
 * last reported progress value, and a cancellation source that native code polls through the
 * cancel delegate. NativeToken builds a 64-bit value from a SHA-256 hash of a time-based string
 * and replaces it every 24 hours, under a lock. defaultInteropBridge wires each delegate to these
 * static members and to Sycollector's logging methods.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Gaea.Diagnostics.SYCL;

internal static class Progress
{
    /// <summary>
    /// Handlers receive no value, so subscribers read SimpleProgress after the event fires.
    /// </summary>
    internal delegate void ProgressUpdatedHandler();

    internal static float SimpleProgress { get; set; }

    /// <summary>
    /// Unlike SetProgress, this raises no ProgressUpdated event.
    /// </summary>
    internal static void ResetProgress()
    {
        SimpleProgress = 0f;
    }

    internal static void SetProgress(float progress)
    {
        SimpleProgress = progress;
        RaiseProgressUpdated();
    }

    /// <summary>
    /// Receives progress from the native callback and narrows the double to float before storing
    /// and notifying, so 0.25 becomes 0.25f.
    /// </summary>
    internal static void ReportProgress(double obj)
    {
        SetProgress((float)obj);
    }

    internal static event ProgressUpdatedHandler? ProgressUpdated;

    internal static void RaiseProgressUpdated()
    {
        // Handlers run synchronously on whichever thread invoked the progress delegate.
        ProgressUpdated?.Invoke();
    }
}

internal static class CancellationProvider
{
    /// <summary>
    /// A cancelled CancellationTokenSource cannot be un-cancelled, so ResetCancellation swaps in a
    /// new one, and tokens handed out earlier stay cancelled.
    /// </summary>
    private static CancellationTokenSource source = new CancellationTokenSource();

    internal static CancellationToken Token => source.Token;

    internal static bool ShouldCancel => source.IsCancellationRequested;

    /// <summary>
    /// Callbacks registered on the token run inside Cancel, before the CancellationRequested event
    /// is raised.
    /// </summary>
    internal static void RequestCancel()
    {
        source.Cancel();
        RaiseCancellationRequested();
    }

    internal static void ResetCancellation()
    {
        // When no cancel is pending this does nothing, so CancellationReset fires only when a new
        // source is actually created.
        if (source.IsCancellationRequested)
        {
            source.Dispose();
            source = new CancellationTokenSource();
            RaiseCancellationReset();
        }
    }

    public static event CancellationRequestedHandler? CancellationRequested;

    internal static void RaiseCancellationRequested()
    {
        CancellationRequested?.Invoke();
    }

    public static event CancellationResetHandler? CancellationReset;

    internal static void RaiseCancellationReset()
    {
        CancellationReset?.Invoke();
    }

    public delegate void CancellationRequestedHandler();
    public delegate void CancellationResetHandler();
}

public static class NativeToken
{
    /// <summary>
    /// The static field keeps the timer reachable, so it is not collected while the type is in use.
    /// </summary>
    private static Timer? rotationTimer;
    private static ulong currentToken;
    private static readonly Lock tLock = new Lock();

    /// <summary>
    /// The first token is computed when the type is first used, and the timer first fires 24 hours
    /// later.
    /// </summary>
    static NativeToken()
    {
        currentToken = GenerateToken();
        rotationTimer = new Timer(RotateToken, null, TimeSpan.FromHours(24), TimeSpan.FromHours(24));
    }

    private static ulong GenerateToken()
    {
        // The string changes only with the local hour, so calls within the same hour of the same
        // day produce the same token.
        string dateString = DateTime.Now.ToString("yyyyMMddddHH")
                        + "9JKSO7";
        using (var sha256 = System.Security.Cryptography.SHA256.Create())
        {
            byte[] hash = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(dateString));
            // Packs the hash bytes at indices 1, 4, 10, 12, 16, 18, 22 and 28 into a ulong, most
            // significant first: hash[1] fills bits 56–63 and hash[28] fills bits 0–7.
            return ((ulong)hash[1] << 56) |
                   ((ulong)hash[4] << 48) |
                   ((ulong)hash[10] << 40) |
                   ((ulong)hash[12] << 32) |
                   ((ulong)hash[16] << 24) |
                   ((ulong)hash[18] << 16) |
                   ((ulong)hash[22] << 8) |
                   ((ulong)hash[28]);
        }
    }

    public static ulong Token
    {
        get
        {
            // Reads under the same lock as RotateToken's write, so a caller never sees a
            // half-written 64-bit value.
            using (tLock.EnterScope())
            {
                return currentToken;
            }
        }
    }

    private static void RotateToken(object? state)
    {
        using (tLock.EnterScope())
        {
            currentToken = GenerateToken();
        }
    }
}

public struct InteropBridge
{
    public ProgressDelegate progressDelegate;
    public CancelDelegate cancelDelegate;
    public LogDelegate logDelegate;
    public LogWarningDelegate logWarningDelegate;
    public LogErrorDelegate logErrorDelegate;
    public GetTokenDelegate getTokenDelegate;

    /// <summary>
    /// The lambdas read ShouldCancel and Token on every call, so native code sees later cancels and
    /// token rotations.
    /// </summary>
    public static readonly InteropBridge defaultInteropBridge = new()
    {
        progressDelegate = Progress.ReportProgress,
        cancelDelegate = () => CancellationProvider.ShouldCancel,
        logDelegate = Sycollector.Information,
        logWarningDelegate = Sycollector.Warning,
        logErrorDelegate = Sycollector.Error,
        getTokenDelegate = () => NativeToken.Token,
    };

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

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate ulong GetTokenDelegate();
}
