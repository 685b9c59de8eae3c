/*
 * Holds one numbered line of text and its start offset. EndIndex adds the length of Text, or 0
 * when Text is null.
 */
namespace DalsaTec.Gaea.SyntaxBox
{
    public class TextLine
    {
        public int LineNumber;
        public int StartIndex;
        public string? Text;

        public int EndIndex => StartIndex + (Text?.Length ?? 0);
    }
}
