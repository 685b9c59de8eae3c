using System.Windows;
using System.Windows.Media;

namespace DalsaTec.Gaea.SyntaxBox;

/// <summary>
///     Contains instructions on how to format text.
/// </summary>
public class FormatInstruction
{
    /// <summary>
    /// Plain fields without defaults; brushes and pen stay null unless set.
    /// </summary>
    public int RuleId;
    public int FromChar, Length;
    public Brush Background, Foreground;
    public Pen Outline;
}
