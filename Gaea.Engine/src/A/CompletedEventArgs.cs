/*
 * Event data with a success flag and an exception. Both are set by the constructor and exposed
 * through read-only properties.
 */
using System;

namespace A;

internal sealed class CompletedEventArgs : EventArgs
{
    internal bool success;

    internal Exception error;

    public CompletedEventArgs(bool a, Exception exception)
	{
		success = a;
		error = exception;
	}

	public bool Success
	{
		get
		{
			return success;
		}
	}

	public Exception Error
	{
		get
		{
			return error;
		}
	}
}
