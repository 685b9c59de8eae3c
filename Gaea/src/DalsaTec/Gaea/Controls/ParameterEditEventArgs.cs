/*
 * Immutable event data that carries the value before and after an edit, plus a flag marking the
 * edit as cancelled.
 */
using System;

namespace DalsaTec.Gaea.Controls
{
	public sealed class ParameterEditEventArgs : EventArgs
	{
		public ParameterEditEventArgs(object oldValue, object newValue, bool cancelled = false)
		{
			OldValue = oldValue;
			NewValue = newValue;
			Cancelled = cancelled;
		}

		public object OldValue { get; }

		public object NewValue { get; }

		public bool Cancelled { get; }
	}
}
