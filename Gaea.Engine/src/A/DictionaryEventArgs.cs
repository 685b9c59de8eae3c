/*
 * Event data with a string-to-string dictionary and an exception, both taken from the constructor
 * and exposed read-only.
 */
using System;
using System.Collections.Generic;

namespace A;

internal sealed class DictionaryEventArgs : EventArgs
{
    internal Dictionary<string, string> values;

    internal Exception error;

    internal DictionaryEventArgs(Dictionary<string, string> e, Exception ç)
	{
		values = e;
		error = ç;
	}

	public Dictionary<string, string> Values
	{
		get
		{
			return values;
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
