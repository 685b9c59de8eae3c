using Weltevel.Diagnostics;

namespace Gaea.Tests.Diagnostics;

public class CrashCommentTests
{
    [Theory]
    [InlineData("не знаю")]   // a listed spam phrase, Cyrillic only
    [InlineData("aaaaaaa")]   // a held-down key
    public void RejectsSpamAndHeldDownKeys(string comment)
    {
        Assert.Equal(CommentVerdict.Reject, CrashCommentValidator.Evaluate(comment).Verdict);
    }
}
