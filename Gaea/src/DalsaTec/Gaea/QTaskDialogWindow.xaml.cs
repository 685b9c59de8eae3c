/*
 * Builds a dark-themed dialog window from a QTaskDialogOptions object and records how it was
 * dismissed. The constructor applies the theme and sizing, then BuildContent fills in the icon,
 * texts, expander, buttons, verification checkbox and footer, hiding any part whose option is
 * blank. Each generated button carries its QTaskDialogButton in Tag and sends clicks to
 * OnButtonClick, while Escape is routed to the configured cancel id. Both paths end in Finish,
 * which stores Result from the button's id, its result and the checkbox state, then closes the
 * window.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Dark.Net;
using DalsaTec.Gaea.Controls;

namespace DalsaTec.Gaea;

public partial class QTaskDialogWindow : Window
{
    /// <summary>
    /// Kept for the window's lifetime because the key handler and Finish read button ids and
    /// results from it after construction.
    /// </summary>
    private readonly QTaskDialogOptions _options;

    /// <summary>
    /// Assigned only in Finish, so a window closed by any other route leaves it at its default
    /// value.
    /// </summary>
    public QTaskDialogResult Result { get; private set; }

    public QTaskDialogWindow(QTaskDialogOptions options)
    {
        // Checked before InitializeComponent, so null options never yield a half-built window.
        ArgumentNullException.ThrowIfNull(options);

        InitializeComponent();
        DarkNet.Instance.SetWindowThemeWpf(this, Theme.Dark);

        _options = options;
        Title = options.Title ?? string.Empty;
        Width = options.Width;
        MaxHeight = options.MaxDialogHeight;
        // With SizeToContentHeight the height follows the content up to MaxHeight. Otherwise the
        // height stays manual.
        SizeToContent = options.SizeToContentHeight
            ? SizeToContent.Height
            : SizeToContent.Manual;

        // The Loaded handler runs after the buttons built below exist, so the default button can
        // take focus. The Preview key event reaches the window before the focused child.
        Loaded += OnLoaded;
        PreviewKeyDown += OnPreviewKeyDown;

        // BuildContent must run after _options is assigned, because every builder reads it.
        BuildContent();

        MouseLeftButtonDown += (_, _) => DragMove();
    }

    private void BuildContent()
    {
        ConfigureIcon(_options.Icon, _options.CustomIcon);
        QTaskDialogMarkup.SetPlainText(MainInstructionText, _options.MainInstruction);
        QTaskDialogMarkup.SetText(
            ContentText,
            _options.Content,
            _options.AllowHyperlinks,
            _options.LinkClicked,
            nameof(_options.Content));
        WarningTape.Visibility = _options.WarningTape.ToVisibility();

        // The expander appears only for non-blank expanded content. A null header falls back to
        // "More details", but an empty header string is kept as is.
        if (string.IsNullOrWhiteSpace(_options.ExpandedContent))
        {
            DetailsExpander.Visibility = Visibility.Collapsed;
        }
        else
        {
            DetailsExpander.Visibility = Visibility.Visible;
            DetailsExpander.Header = _options.ExpandedHeader ?? "More details";
            QTaskDialogMarkup.SetPlainText(ExpandedContentText, _options.ExpandedContent);
        }

        BuildButtons();
        BuildVerification();
        BuildFooter();
    }

    private void ConfigureIcon(QTaskDialogIcon icon, string? optionsCustomIcon = null)
    {
        // None collapses the host and leaves IconText untouched.
        if (icon == QTaskDialogIcon.None)
        {
            IconHost.Visibility = Visibility.Collapsed;
            return;
        }

        IconHost.Visibility = Visibility.Visible;
        // Custom uses the caller's icon name, or "square-rounded" when none is given. Unlisted
        // values get an empty icon name.
        IconText.Icon = icon switch
        {
            QTaskDialogIcon.Information => "a-info",
            QTaskDialogIcon.Question => "a-question",
            QTaskDialogIcon.Warning => "a-warning",
            QTaskDialogIcon.Error => "a-error",
            QTaskDialogIcon.Success => "a-check",
            QTaskDialogIcon.Shield => "a-shield",
            QTaskDialogIcon.Custom => optionsCustomIcon ?? "square-rounded",
            _ => string.Empty
        };
        // Custom and any unlisted value share the last, fallback brush.
        IconText.BorderBrush = icon switch
        {
            QTaskDialogIcon.Information   => new SolidColorBrush(Color.FromRgb(0x8a, 0xb4, 0xf8)),
            QTaskDialogIcon.Warning       => new SolidColorBrush(Color.FromRgb(0xff, 0xc6, 0x56)),
            QTaskDialogIcon.Question      => new SolidColorBrush(Color.FromRgb(0x64, 0xdc, 0xaf)),
            QTaskDialogIcon.Error         => new SolidColorBrush(Color.FromRgb(0xff, 0x76, 0x75)),
            QTaskDialogIcon.Success       => new SolidColorBrush(Color.FromRgb(0x7a, 0xc9, 0x80)),
            QTaskDialogIcon.Shield        => new SolidColorBrush(Color.FromRgb(0xde, 0x5a, 0x30)),
            _                             => new SolidColorBrush(Color.FromRgb(0x80, 0x94, 0x9e))
        };
    }

    private void BuildButtons()
    {
        // Clearing first means a repeated call rebuilds the buttons instead of appending
        // duplicates.
        ButtonPanel.Children.Clear();

        // Any layout other than Classic gets vertically stacked command buttons.
        if (_options.ButtonLayout == QTaskDialogButtonLayout.Classic)
        {
            BuildClassicButtons();
            return;
        }

        BuildCommandButtons();
    }

    private void BuildCommandButtons()
    {
        ButtonPanel.Orientation = Orientation.Vertical;
        ButtonPanel.HorizontalAlignment = HorizontalAlignment.Stretch;
        ButtonPanel.Margin = new Thickness(36, 18, 0, 0);

        foreach (var dialogButton in _options.Buttons)
        {
            var button = CreateBaseButton(dialogButton, "QTaskDialogCommandButtonStyle");
            button.HorizontalContentAlignment = HorizontalAlignment.Left;
            button.Margin = new Thickness(0, 2, 0, 2);
            // Passing true makes an Auto size resolve to CommandLink rather than Normal.
            ApplyButtonSize(button, dialogButton, true);

            var panel = new StackPanel();
            var label = new Label
            {
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("QDialogTextBrush")
            };
            QTaskDialogMarkup.SetPlainText(label, dialogButton.Text);
            panel.Children.Add(label);

            // The muted description line is added only when the text is non-blank, so plain
            // command buttons show just the label.
            if (!string.IsNullOrWhiteSpace(dialogButton.Description))
            {
                var description = new TextBlock
                {
                    Margin = new Thickness(4, 2, 0, 0),
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = (Brush)FindResource("QDialogMutedTextBrush"),
                    LineHeight = 18
                };
                QTaskDialogMarkup.SetPlainText(description, dialogButton.Description);
                panel.Children.Add(description);
            }

            button.Content = panel;
            ButtonPanel.Children.Add(button);
        }
    }

    private void BuildClassicButtons()
    {
        ButtonPanel.Orientation = Orientation.Horizontal;
        ButtonPanel.HorizontalAlignment = HorizontalAlignment.Center;
        ButtonPanel.Margin = new Thickness(0, 18, 0, 0);

        // An index loop lets the first button keep its margin. Each later button gets
        // ClassicButtonSpacing on its left, so three buttons with spacing 8 get left margins of 0,
        // 8 and 8.
        for (var index = 0; index < _options.Buttons.Count; index++)
        {
            var dialogButton = _options.Buttons[index];
            var button = CreateBaseButton(dialogButton, "QTaskDialogClassicButtonStyle");
            ApplyButtonSize(button, dialogButton, false);
            if (index > 0)
            {
                button.Margin = new Thickness(_options.ClassicButtonSpacing, 0, 0, 0);
            }

            var label = new AccessText
            {
                TextWrapping = TextWrapping.NoWrap,
                Foreground = (Brush)FindResource("QDialogTextBrush"),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            QTaskDialogMarkup.SetPlainText(label, dialogButton.Text);
            button.Content = label;
            ButtonPanel.Children.Add(button);
        }
    }

    private Button CreateBaseButton(QTaskDialogButton dialogButton, string styleKey)
    {
        // Default and cancel flags come from id equality with the options. If several buttons
        // share the default id, all are flagged, and OnLoaded focuses the first enabled one.
        var button = new Button
        {
            IsEnabled = dialogButton.IsEnabled,
            Tag = dialogButton,
            IsDefault = dialogButton.Id == _options.DefaultButtonId,
            IsCancel = dialogButton.Id == _options.CancelButtonId,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };

        // Color variants
        if (dialogButton.Kind == QTaskDialogButtonKind.Primary
            || dialogButton.Kind == QTaskDialogButtonKind.Destructive)
        {
            // Only Primary and Destructive override the background. Other kinds keep whatever the
            // style supplies.
            button.Background = BrushFor(dialogButton.Kind);
        }

        button.Click += OnButtonClick;

        return button;
    }

    private void ApplyButtonSize(Button button, QTaskDialogButton dialogButton, bool isCommandLink)
    {
        // A per-button Size overrides the dialog-wide ButtonSize. Auto is then resolved by layout.
        var size = dialogButton.Size ?? _options.ButtonSize;
        if (size == QTaskDialogButtonSize.Auto)
        {
            size = isCommandLink ? QTaskDialogButtonSize.CommandLink : QTaskDialogButtonSize.Normal;
        }

        switch (size)
        {
            case QTaskDialogButtonSize.Small:
                // Small caps the classic minimum width at 72: a ClassicButtonMinWidth of 88 gives
                // 72, and 60 stays 60. Command buttons get no minimum width because they stretch.
                button.MinWidth = isCommandLink ? 0 : Math.Min(_options.ClassicButtonMinWidth, 72);
                button.MinHeight = 28;
                button.Padding = isCommandLink
                    ? new Thickness(12, 7, 12, 7)
                    : new Thickness(12, 5, 12, 5);
                break;
            case QTaskDialogButtonSize.Normal:
                button.MinWidth = isCommandLink ? 0 : _options.ClassicButtonMinWidth;
                button.MinHeight = 32;
                button.Padding = isCommandLink
                    ? new Thickness(14, 9, 14, 9)
                    : new Thickness(14, 6, 14, 6);
                break;
            case QTaskDialogButtonSize.Large:
                // Large raises the classic minimum width to at least 112: 88 becomes 112, and 130
                // stays 130.
                button.MinWidth = isCommandLink ? 0 : Math.Max(_options.ClassicButtonMinWidth, 112);
                button.MinHeight = 40;
                button.Padding = isCommandLink
                    ? new Thickness(16, 11, 16, 11)
                    : new Thickness(18, 8, 18, 8);
                break;
            // CommandLink uses CommandButtonMinHeight and the same padding in either layout, even
            // when chosen explicitly for a classic button.
            case QTaskDialogButtonSize.CommandLink:
                button.MinWidth = 0;
                button.MinHeight = _options.CommandButtonMinHeight;
                button.Padding = new Thickness(14, 10, 14, 10);
                break;
        }
    }

    /// <summary>
    /// FindResource throws if a key is missing, so these brush keys must exist in the window's
    /// resources.
    /// </summary>
    private Brush BrushFor(QTaskDialogButtonKind kind)
    {
        return kind switch
        {
            QTaskDialogButtonKind.Primary => (Brush)FindResource("QDialogPrimaryBrush"),
            QTaskDialogButtonKind.Destructive => (Brush)FindResource("QDialogDestructiveBrush"),
            _ => (Brush)FindResource("QDialogButtonBrush")
        };
    }

    private void BuildVerification()
    {
        // The checkbox appears only for non-blank text. VerificationChecked sets just its initial
        // state, and the final state is read in Finish.
        if (string.IsNullOrWhiteSpace(_options.VerificationText))
        {
            VerificationCheckBox.Visibility = Visibility.Collapsed;
            return;
        }

        VerificationCheckBox.Visibility = Visibility.Visible;
        VerificationCheckBox.IsChecked = _options.VerificationChecked;
        var content = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)FindResource("QDialogTextBrush")
        };
        QTaskDialogMarkup.SetPlainText(content, _options.VerificationText);
        VerificationCheckBox.Content = content;
    }

    private void BuildFooter()
    {
        // Footer text goes through the same hyperlink-aware path as Content, so AllowHyperlinks
        // and LinkClicked apply to both.
        if (string.IsNullOrWhiteSpace(_options.FooterText))
        {
            FooterText.Visibility = Visibility.Collapsed;
            return;
        }

        FooterText.Visibility = Visibility.Visible;
        QTaskDialogMarkup.SetText(
            FooterText,
            _options.FooterText,
            _options.AllowHyperlinks,
            _options.LinkClicked,
            nameof(_options.FooterText));
    }

    /// <summary>
    /// If no button is both default and enabled, nothing is focused.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Focus the default button
        ButtonPanel.Children.OfType<Button>()
            .FirstOrDefault(b => b.IsDefault && b.IsEnabled)
            ?.Focus();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        // Without a CancelButtonId, Escape is left unhandled and the dialog stays open. With one,
        // Escape finishes with that id whether or not a matching button is enabled.
        if (_options.CancelButtonId is { } cancelButtonId)
        {
            Finish(cancelButtonId);
            e.Handled = true;
        }
    }

    private void OnButtonClick(object sender, RoutedEventArgs e)
    {
        // Only buttons made by CreateBaseButton carry a QTaskDialogButton Tag. Anything else is
        // ignored.
        if (sender is not Button { Tag: QTaskDialogButton button })
        {
            return;
        }

        Finish(button.Id);
    }

    private void Finish(string buttonId)
    {
        // The first button with a matching id supplies the result. An id that matches no button,
        // such as a cancel id without a button, yields Custom.
        var buttonResult = _options.Buttons
            .FirstOrDefault(button => button.Id == buttonId)?
            .Result ?? QTaskDialogButtonResult.Custom;

        // IsChecked is nullable, so only an explicit true counts as checked. Unchecked and
        // indeterminate both report false.
        Result = new QTaskDialogResult(
            buttonId,
            VerificationCheckBox.IsChecked == true,
            buttonResult);
        try
        {
            DialogResult = true;
        }
        catch (InvalidOperationException)
        {
            // A modelessly shown window does not accept DialogResult.
        }

        // Result is assigned before closing, so code that runs after ShowDialog returns or on
        // Closed can read it.
        Close();
    }
}
