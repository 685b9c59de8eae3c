/*
 * Holds mutable dialog settings with defaults: a 640-wide dialog capped at 720 high, command-link
 * button layout, hyperlinks allowed and an expander header of "More details". No value is
 * validated here.
 */
using System.Collections.Generic;

namespace DalsaTec.Gaea;

public sealed class QTaskDialogOptions
{
    public string? Title { get; set; }

    public string? MainInstruction { get; set; }

    public string? Content { get; set; }

    public string? ExpandedHeader { get; set; } = "More details";

    public string? ExpandedContent { get; set; }

    public string? FooterText { get; set; }

    public string? VerificationText { get; set; }

    public bool VerificationChecked { get; set; }

    public QTaskDialogIcon Icon { get; set; }

    public string? CustomIcon { get; set; }

    public string? DefaultButtonId { get; set; }

    public string? CancelButtonId { get; set; }

    public bool AllowHyperlinks { get; set; } = true;

    public bool SizeToContentHeight { get; set; } = true;

    public double Width { get; set; } = 640d;

    public double MaxDialogHeight { get; set; } = 720d;

    public QTaskDialogButtonSize ButtonSize { get; set; }

    public QTaskDialogButtonLayout ButtonLayout { get; set; } = QTaskDialogButtonLayout.CommandLinks;

    public double ClassicButtonMinWidth { get; set; } = 88d;

    public double ClassicButtonSpacing { get; set; } = 8d;

    public double CommandButtonMinHeight { get; set; } = 58d;

    /// <summary>
    /// Each options instance starts with its own empty list, so adding buttons never touches
    /// another instance.
    /// </summary>
    public List<QTaskDialogButton> Buttons { get; set; } = [];

    public bool WarningTape { get; set; }

    public System.Action<QTaskDialogLinkClick>? LinkClicked { get; set; }
}
