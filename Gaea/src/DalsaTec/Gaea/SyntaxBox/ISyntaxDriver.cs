/*
 * A syntax driver reports the operations it supports as flags, and Match returns format
 * instructions for text under one of those operations.
 */
using System;
using System.Collections.Generic;

namespace DalsaTec.Gaea.SyntaxBox
{
	public interface ISyntaxDriver
	{
		DriverOperation Abilities { get; }
		IEnumerable<FormatInstruction> Match(DriverOperation Operation, string Text);
	}

	/// <summary>
	/// Each member is its own bit, so Abilities can combine them; for example, Line | FullText is
	/// 5.
	/// </summary>
	[Flags]
	public enum DriverOperation : byte
	{
		None = 0,
		Line = 1,
		Block = 2,
		FullText = 4
	}
}
