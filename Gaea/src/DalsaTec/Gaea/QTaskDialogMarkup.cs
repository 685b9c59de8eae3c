/*
 * Renders dialog text into WPF controls, turning simple double-quoted <a href> anchors into
 * clickable Hyperlink inlines or flattening them to their inner text. SetText for TextBlock walks
 * the anchor matches in order and emits plain runs between them. AddPlain decodes HTML entities
 * and turns line endings into LineBreak inlines. Clicks are reported through the supplied
 * callback, along with the given source tag.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace DalsaTec.Gaea;

public static class QTaskDialogMarkup
{
    /// <summary>
    /// Matches only an href attribute in double quotes directly after &lt;a. With Singleline set,
    /// the lazy text group stops at the first &lt;/a&gt; and may span newlines.
    /// </summary>
    private static readonly Regex AnchorRegex = new(
        """<a\s+href\s*=\s*\"(?<href>[^\"]*)\"\s*>(?<text>.*?)</a>""",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    public static void SetPlainText(System.Windows.Controls.Label textBlock, string? text)
    {
        SetText(textBlock, text);
    }

    public static void SetPlainText(System.Windows.Controls.AccessText target, string? text)
    {
        target.Text = StripAnchors(text ?? string.Empty);
    }

    public static void SetPlainText(System.Windows.Controls.TextBlock textBlock, string? text)
    {
        SetText(textBlock, text, false, null, string.Empty);
    }

    public static void SetText(System.Windows.Controls.Label label, string? text)
    {
        label.Content = text;
    }

    public static void SetText(System.Windows.Controls.TextBlock textBlock, string? text, bool allowHyperlinks, Action<QTaskDialogLinkClick>? linkClicked, string source)
    {
        // Clearing first makes repeated calls replace the content rather than append to it. Null
        // or empty text hides the block entirely.
        textBlock.Inlines.Clear();
        if (string.IsNullOrEmpty(text))
        {
            textBlock.Visibility = Visibility.Collapsed;
            return;
        }

        textBlock.Visibility = Visibility.Visible;
        if (!allowHyperlinks)
        {
            // Anchor text is kept raw here because AddPlain decodes the whole string once
            // afterwards.
            AddPlain(textBlock, AnchorRegex.Replace(text, match => match.Groups["text"].Value));
            return;
        }

        // cursor marks the end of the last consumed anchor. For example, "See <a
        // href="x">docs</a>." yields Run "See ", Hyperlink "docs", Run ".".
        int cursor = 0;
        foreach (Match match in AnchorRegex.Matches(text))
        {
            if (match.Index > cursor)
            {
                AddPlain(textBlock, text.Substring(cursor, match.Index - cursor));
            }

            string href = Decode(match.Groups["href"].Value);
            string label = Decode(match.Groups["text"].Value);
            System.Windows.Documents.Hyperlink hyperlink = new System.Windows.Documents.Hyperlink(new Run(label))
            {
                Cursor = System.Windows.Input.Cursors.Hand,
                Tag = href
            };
            hyperlink.Click += (_, e) =>
            {
                // Marking the event as handled keeps the click from routing further up the element
                // tree.
                e.Handled = true;
                linkClicked?.Invoke(new QTaskDialogLinkClick(href, label, source));
            };
            textBlock.Inlines.Add(hyperlink);
            cursor = match.Index + match.Length;
        }

        if (cursor < text.Length)
        {
            AddPlain(textBlock, text.Substring(cursor));
        }
    }

    public static string? StripAnchors(string? text)
    {
        return text is null ? null : AnchorRegex.Replace(text, match => Decode(match.Groups["text"].Value));
    }

    private static void AddPlain(System.Windows.Controls.TextBlock textBlock, string text)
    {
        // \r\n is replaced before a lone \r, so a Windows line ending becomes one break, not two.
        text = Decode(text)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n');
        string[] lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            if (i > 0)
            {
                textBlock.Inlines.Add(new LineBreak());
            }
            // Empty segments add no Run, so "a\n\nb" gives Run a, two LineBreaks, Run b.
            if (lines[i].Length > 0)
            {
                textBlock.Inlines.Add(new Run(lines[i]));
            }
        }
    }

    private static string Decode(string text) => WebUtility.HtmlDecode(text);
}
