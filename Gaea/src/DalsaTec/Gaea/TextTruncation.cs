/*
 * Shortens text to fit the current ActualWidth of a WPF TextBlock by measuring candidate strings
 * with FormattedText in that block's font, flow direction and DPI. TruncatePath keeps the path
 * root plus as much of the path's end as fits after an ellipsis. TruncateMiddle keeps a head and
 * tail of near-equal length around the ellipsis. Both find the longest fitting length by binary
 * search over character counts, and both return the input unchanged when the block has no width
 * yet or when measuring throws.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DalsaTec.Gaea;

public static class TextTruncation
{
    private const string Ellipsis = "...";

    public static string TruncatePath(string path, TextBlock textBlock)
    {
        // ActualWidth is 0 before layout, so no truncation happens until the block has been
        // measured.
        if (string.IsNullOrEmpty(path) || textBlock.ActualWidth <= 0)
            return path;

        try
        {
            // For "C:\Data\Maps\big.terrain" the root is "C:\" and remainingPath is
            // "Data\Maps\big.terrain". A relative path has an empty root, so only its tail
            // survives.
            var root = Path.GetPathRoot(path) ?? "";
            var remainingPath = path[root.Length..];

            if (Fits(path, textBlock))
                return path;

            var rootWithEllipsis = root + Ellipsis;
            var rootEllipsisWidth = Measure(rootWithEllipsis, textBlock);

            // Gives, for example, "C:\...big.terrain". If root plus ellipsis already fills the
            // width, the trim gets a non-positive width and returns "", leaving just "C:\...".
            return rootWithEllipsis + TrimFromStartToFit(remainingPath, textBlock, textBlock.ActualWidth - rootEllipsisWidth);
        }
        catch
        {
            return path;
        }
    }

    public static string TruncateMiddle(string text, TextBlock textBlock)
    {
        if (string.IsNullOrEmpty(text) || textBlock is null || textBlock.ActualWidth <= 0)
            return text;

        try
        {
            if (Fits(text, textBlock))
                return text;

            var ellipsisWidth = Measure(Ellipsis, textBlock);

            // If even the ellipsis leaves no room, the result is just the ellipsis.
            if (textBlock.ActualWidth - ellipsisWidth <= 0)
                return Ellipsis;

            var left = 0;
            var right = text.Length;

            // Invariant: left is a kept-character count known to fit (0, the ellipsis alone, was
            // checked above) and right is an upper bound. This relies on width growing as more
            // characters are kept.
            while (left < right)
            {
                // Rounds up so the loop always moves: with left 3 and right 4, total 4 either fits
                // or sets right to 3.
                var total = (left + right + 1) / 2;
                // When the count is odd, the head gets the extra character: total 5 gives start 3
                // and end 2. text[^0..] is empty, so total 1 yields "a...".
                var start = (total + 1) / 2;
                var end = total / 2;
                var candidate = text[..start] + Ellipsis + text[^end..];

                if (Measure(candidate, textBlock) <= textBlock.ActualWidth)
                    left = total;
                else
                    right = total - 1;
            }

            // Repeats the same split for the final count, e.g. "abcdefgh" with left 5 becomes
            // "abc...gh".
            var startCount = (left + 1) / 2;
            var endCount = left / 2;

            return text[..startCount] + Ellipsis + text[^endCount..];
        }
        catch
        {
            return text;
        }
    }

    /// <summary>
    /// Binary-searches for the longest suffix of text whose measured width is within
    /// availableWidth, with left always a suffix length that fits.
    /// </summary>
    private static string TrimFromStartToFit(string text, TextBlock textBlock, double availableWidth)
    {
        if (availableWidth <= 0)
            return "";

        var left = 0;
        var right = text.Length;

        while (left < right)
        {
            // Rounded up for the same reason as in TruncateMiddle, so the loop always terminates.
            var count = (left + right + 1) / 2;

            if (Measure(text[^count..], textBlock) <= availableWidth)
                left = count;
            else
                right = count - 1;
        }

        return left == 0 ? "" : text[^left..];
    }

    internal static bool Fits(string text, TextBlock textBlock)
    {
        return Measure(text, textBlock) <= textBlock.ActualWidth;
    }

    /// <summary>
    /// WidthIncludingTrailingWhitespace counts trailing spaces, so a candidate ending in a space is
    /// not undersized. The brush does not affect width.
    /// </summary>
    internal static double Measure(string text, TextBlock textBlock)
    {
        var typeface = new Typeface(
            textBlock.FontFamily,
            textBlock.FontStyle,
            textBlock.FontWeight,
            textBlock.FontStretch
        );

        var formatted = new FormattedText(
            text,
            CultureInfo.CurrentUICulture,
            textBlock.FlowDirection,
            typeface,
            textBlock.FontSize,
            Brushes.Black,
            VisualTreeHelper.GetDpi(textBlock).PixelsPerDip);

        return formatted.WidthIncludingTrailingWhitespace;
    }

    /// <summary>
    /// Overload for callers without a TextBlock. It fixes flow direction to left-to-right instead
    /// of reading it from a block.
    /// </summary>
    internal static double Measure(string text, Typeface typeface, double fontSize)
    {
        var formatted = new FormattedText(
            text,
            CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            typeface,
            fontSize,
            Brushes.Black,
            VisualTreeHelper.GetDpi(O.Shell).PixelsPerDip);

        return formatted.WidthIncludingTrailingWhitespace;
    }
}
