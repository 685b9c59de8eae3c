/*
 * Defines syntax drivers and rules that match text and yield format instructions, tagged with
 * operation flags.
 */
using System;
using System.Collections.Generic;

namespace DalsaTec.Gaea.Controls.SyntaxBox;

/// <summary>
/// Byte-sized bit flags; Line, Block and FullText together make 7.
/// </summary>
[Flags]
public enum DriverOperation : byte
{
    None = 0,
    Line = 1,
    Block = 2,
    FullText = 4
}

public interface ISyntaxDriver
{
    DriverOperation Abilities { get; }

    IEnumerable<FormatInstruction> Match(DriverOperation Operation, string Text);
}

public interface ISyntaxRule
{
    int RuleId { get; set; }

    DriverOperation Op { get; set; }

    IEnumerable<FormatInstruction> Match(string Text);
}
