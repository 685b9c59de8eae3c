/*
 * Holds a score, a verdict and reasons; IsAccepted is true only when the verdict is Accept.
 */
using System.Collections.Generic;

namespace Gaea.Diagnostics;

public sealed class CommentValidationResult
{
    public int Score { get; set; }
    public CommentVerdict Verdict { get; set; }
    public List<string> Reasons { get; } = new();
    public bool IsAccepted => Verdict == CommentVerdict.Accept;
}
