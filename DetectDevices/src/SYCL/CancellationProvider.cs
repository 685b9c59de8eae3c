using System.Threading;

namespace DalsaTec.DetectDevices.SYCL;

/// <summary>
/// Provides centralized access to cancellation functionality with state management.
/// Implements pull pattern so that cancellation requests can be processed without callbacks.
/// </summary>
internal static class CancellationProvider
{
    /// <summary>
    /// Replaced in Reset once cancelled, so a Token read earlier stays cancelled and is not reused.
    /// </summary>
    private static CancellationTokenSource _cts = new();

    /// <summary>
    /// Delegate for cancellation events
    /// </summary>
    public delegate void CancellationRequestedHandler();

    /// <summary>
    /// Delegate for cancellation reset events
    /// </summary>
    public delegate void CancellationResetHandler();



    /// <summary>
    /// Gets the current cancellation token for async operations
    /// </summary>
    internal static CancellationToken Token => _cts.Token;

    /// <summary>
    /// Checks if cancellation has been requested
    /// </summary>
    internal static bool ShouldCancel => _cts.IsCancellationRequested;

    /// <summary>
    /// Requests cancellation of all operations that use NativeInterop
    /// </summary>
    internal static void Cancel()
    {
        // The token is cancelled before handlers run, so a handler that reads ShouldCancel already
        // sees true.
        _cts.Cancel();
        RaiseCancellationRequested();
    }

    /// <summary>
    /// Resets the cancellation state for a new operation.
    /// Should be called before starting new work after a cancellation.
    /// </summary>
    internal static void Reset()
    {
        // Only a cancelled source is swapped; calling Reset again without a cancel in between does
        // nothing and raises no event.
        if (_cts.IsCancellationRequested)
        {
            _cts.Dispose();
            _cts = new CancellationTokenSource();
            RaiseCancellationReset();
        }
    }

    /// <summary>
    /// Fired when cancellation is requested
    /// </summary>
    public static event CancellationRequestedHandler? CancellationRequested;

    /// <summary>
    /// Raises the CancellationRequested event
    /// </summary>
    internal static void RaiseCancellationRequested()
    {
        CancellationRequested?.Invoke();
    }

    /// <summary>
    /// Fired when cancellation state is reset
    /// </summary>
    public static event CancellationResetHandler? CancellationReset;

    /// <summary>
    /// Raises the CancellationReset event
    /// </summary>
    internal static void RaiseCancellationReset()
    {
        CancellationReset?.Invoke();
    }
}
