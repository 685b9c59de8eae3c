/*
 * A single syntax rule has an id and an operation kind, and Match turns text into format
 * instructions.
 */
using System.Collections.Generic;

namespace DalsaTec.Gaea.SyntaxBox
{
	public interface ISyntaxRule
	{
		int RuleId
		{
			get; set;
		}

		DriverOperation Op
		{
			get; set;
		}

		IEnumerable<FormatInstruction> Match(string Text);
	}
}
