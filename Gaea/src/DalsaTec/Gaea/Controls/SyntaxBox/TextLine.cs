/*
 * Holds one text line's number, start offset and text, and EndIndex is the start plus the text
 * length, or just the start when Text is null.
 */
namespace DalsaTec.Gaea.Controls.SyntaxBox
{
    public class TextLine
    {
        public int LineNumber;
        public int StartIndex;
        public string Text;

        public int EndIndex => StartIndex + (Text?.Length ?? 0);
    }
}
