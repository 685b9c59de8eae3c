using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace DalsaTec.Gaea.SyntaxBox;

#region ┌ Class: FormattedLine ─────────────────────────────────────────────────┐

/// <summary>
///     Represents a line formatted using a certain Driver, with a specific set of format instructions in it.
/// </summary>
public class FormattedLine
{
    /// <summary>
    /// Text and both lists have no initial value, so they stay null until assigned; readers must
    /// set or check them before use.
    /// </summary>
    private string hob;

    public string Text
    {
        get
        {
            return this.hob;
        }
        set
        {
            this.hob = value;
        }
    }

    private List<FormatInstruction> hoc;

    public List<FormatInstruction> LineFormatInstructions
    {
        get
        {
            return this.hoc;
        }
        set
        {
            this.hoc = value;
        }
    }

    private List<FormatInstruction> hod;

    public List<FormatInstruction> BlockFormatInstructions
    {
        get
        {
            return this.hod;
        }
        set
        {
            this.hod = value;
        }
    }
}

#endregion
