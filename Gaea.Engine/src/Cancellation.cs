/// <summary>
/// Cancellation
/// </summary>
internal static class Cancellation
{
	private static CancelledHandler? cancelledHandlers;
	private static ResetHandler? resetHandlers;

	/// <summary>
	/// Cancellation token
	/// </summary>
	internal static System.Threading.CancellationToken Token => tokenSource.Token;
	/// <summary>
	/// Whether cancellation has been requested
	/// </summary>
	internal static bool IsCancelled => tokenSource.IsCancellationRequested;

	/// <summary>
	/// Call when should cancel
	/// </summary>
	internal static void RequestCancel()
	{
		// The source is cancelled before listeners run, so a handler that reads IsCancelled or
		// Token already sees the stop.
		tokenSource.Cancel();
		RaiseCancelled();
	}
	/// <summary>
	/// Restore cancellation (if cancelled)
	/// </summary>
	internal static void Restart()
	{
		// Without a prior stop this does nothing and Reset is not raised; a source that was never
		// cancelled is kept.
		if (tokenSource.IsCancellationRequested)
		{
			// Tokens handed out earlier belong to the disposed source and stay cancelled; callers
			// must read Token again after a restart.
			tokenSource.Dispose();
			tokenSource = new System.Threading.CancellationTokenSource();
			RaiseReset();
		}
	}
	/// <summary>
	/// Called when cancelling
	/// </summary>
	public delegate void CancelledHandler();
	// Event gateway
	/// <summary>
	/// Called when cancelling
	/// </summary>
	public static event CancelledHandler? Cancelled
	{
		add
		{
			// Lock-free update: the new list is only stored if no other thread changed it
			// meanwhile, otherwise the loop retries with the newer list.
			CancelledHandler? armLoad = cancelledHandlers;
			CancelledHandler? construct;
			do
			{
				construct = armLoad;
				CancelledHandler? swapper = (CancelledHandler?)System.Delegate.Combine(construct, value);
				armLoad = System.Threading.Interlocked.CompareExchange(ref cancelledHandlers, swapper, construct);
			} while ((object?)armLoad != (object?)construct);
		}
		remove
		{
			CancelledHandler? armLoad = cancelledHandlers;
			CancelledHandler? remove;
			do
			{
				remove = armLoad;
				CancelledHandler? swapper = (CancelledHandler?)System.Delegate.Remove(remove, value);
				armLoad = System.Threading.Interlocked.CompareExchange(ref cancelledHandlers, swapper, remove);
			} while ((object?)armLoad != (object?)remove);
		}
	}
	/// <summary>
	/// Execute the delegates
	/// </summary>
	internal static void RaiseCancelled()
	{
		// Handlers run on the thread that requested the stop; an exception from one skips the
		// handlers after it.
		cancelledHandlers?.Invoke();
	}

	/// <summary>
	/// Called when cancellation is reset
	/// </summary>
	public delegate void ResetHandler();
	// Event gateway
	/// <summary>
	/// Called when cancellation is reset
	/// </summary>
	public static event ResetHandler? Reset
	{
		add
		{
			ResetHandler? current = resetHandlers;
			ResetHandler? previous;
			do
			{
				previous = current;
				ResetHandler? combined = (ResetHandler?)System.Delegate.Combine(previous, value);
				current = System.Threading.Interlocked.CompareExchange<ResetHandler?>(ref resetHandlers, combined, previous);
			} while ((object?)current != (object?)previous);
		}
		remove
		{
			ResetHandler? current = resetHandlers;
			ResetHandler? previous;
			do
			{
				previous = current;
				ResetHandler? combined = (ResetHandler?)System.Delegate.Remove(previous, value);
				current = System.Threading.Interlocked.CompareExchange<ResetHandler?>(ref resetHandlers, combined, previous);
			} while ((object?)current != (object?)previous);
		}
	}
	/// <summary>
	/// Execute the delegates
	/// </summary>
	internal static void RaiseReset()
	{
		resetHandlers?.Invoke();
	}

	/// <summary>
	/// Replaced by Restart, so Token and IsCancelled always refer to the current source.
	/// </summary>
	private static System.Threading.CancellationTokenSource tokenSource = new();
}
