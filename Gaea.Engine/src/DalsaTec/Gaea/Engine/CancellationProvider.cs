/*
 * Keeps one process-wide cancellation source. RequestCancellation cancels it and raises
 * CancellationRequested, and RequestReset swaps a cancelled source for a fresh one and raises
 * CancellationReset.
 */
using System.Threading;

namespace DalsaTec.Gaea.Engine;

internal static class CancellationProvider
{
    public delegate void CancellationRequestedHandler();

    public delegate void CancellationResetHandler();

    private static CancellationTokenSource _cts = new CancellationTokenSource();

    internal static CancellationToken Token => _cts.Token;

    internal static bool IsCancellationRequested => _cts.IsCancellationRequested;

    public static event CancellationRequestedHandler? CancellationRequested;

    public static event CancellationResetHandler? CancellationReset;

    internal static void RequestCancellation()
    {
        // Cancelling before raising the event means handlers already see IsCancellationRequested
        // as true.
        _cts.Cancel();
        OnCancellationRequested();
    }

    internal static void RequestReset()
    {
        // Without a prior cancellation this is a no-op and raises no event. Tokens read before a
        // reset stay tied to the old source, so Token must be read again afterwards.
        if (_cts.IsCancellationRequested)
        {
            _cts.Dispose();
            _cts = new CancellationTokenSource();
            OnCancellationReset();
        }
    }

    internal static void OnCancellationRequested()
    {
        CancellationRequested?.Invoke();
    }

    internal static void OnCancellationReset()
    {
        CancellationReset?.Invoke();
    }
}
