/*
 * Event data with a process and an exception. It adds a Handled flag that handlers can set.
 */
using System;
using System.Diagnostics;

namespace A;

internal sealed class ProcessEventArgs : EventArgs
{
    internal Process process;

    internal Exception error;

    internal bool handled;

    internal ProcessEventArgs(Process O, Exception Ç)
	{
		// Handled starts true if the Int32 at offset 3236 of the constant table is nonzero.
		handled = ConstantTable.GetInt32(3236) != 0;
		process = O;
		error = Ç;
	}

	public Process Process
	{
		get
		{
			return process;
		}
	}

	public Exception Error
	{
		get
		{
			return error;
		}
	}

	public bool Handled
	{
		get
		{
			return handled;
		}
		set
		{
			handled = value;
		}
	}
}
