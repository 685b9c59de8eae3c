/*
 * Declares enums, an event-handler delegate and a read-only interface in namespace A, with no
 * logic, shared state or required call order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace A
{
	/// <summary>
	/// Handlers receive the raising object and a DPA argument, in the usual event pattern.
	/// </summary>
	internal delegate void ItemEventHandler(object sender, DPA e);

	internal enum TripleMode
	{
		Primary = 0,
		Secondary = 1,
		Tertiary = 2
	}

	public enum RJE
	{
		C = 0,
		S = 1,
		E = 2,
		M = 3,
		I = 4,
		D = 5,
		U = 6,
		O = 7,
		N = 8,
		W = 9,
		J = 10,
		RC = 11,
		CC = 12,
		SC = 13
	}

	internal enum StepKind
	{
		First = 0,
		Second = 1,
		Third = 2,
		Fourth = 3,
		Fifth = 4
	}

	/// <summary>
	/// Stored as ulong and numbered from 1, so default(SDE) is zero and matches no named member.
	/// </summary>
	public enum SDE : ulong
	{
		C = 1ul,
		S = 2ul,
		E = 3ul
	}

	[Flags]
	public enum SGE
	{
		C = 7,
		S = 1,
		E = 2,
		M = 4,
		I = 8
	}

	/// <summary>
	/// Every member is read-only, and the debugger attributes make stepping skip these getters and
	/// O.
	/// </summary>
	public interface SMA
	{
		string C
		{
			[DebuggerNonUserCode]
			[DebuggerStepThrough]
			get;
		}

		Version S
		{
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			get;
		}

		string E
		{
			[DebuggerNonUserCode]
			[DebuggerStepThrough]
			get;
		}

		string M
		{
			[DebuggerNonUserCode]
			[DebuggerStepThrough]
			get;
		}

		string I
		{
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			get;
		}

		string D
		{
			[DebuggerNonUserCode]
			[DebuggerStepThrough]
			get;
		}

		bool U
		{
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			get;
		}

		[DebuggerNonUserCode]
		[DebuggerStepThrough]
		List<Type> O();
	}

	internal enum SelectionKind
	{
		Primary = 0,
		Secondary = 1,
		Tertiary = 2
	}

	public enum SQE
	{
		C = 0,
		S = 1,
		E = 2,
		M = 3
	}
}
