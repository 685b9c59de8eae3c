// Stand-in for Ookii.Dialogs.Wpf's task dialog: the members Watson calls, shown as a modal WPF window.
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Ookii.Dialogs.Wpf;

public enum ButtonType { Custom, Ok, Cancel, Close }

public enum TaskDialogIcon { Custom, Warning, Error, Information }

public enum ProgressBarState { Normal }

public enum ProgressBarStyle { None, ProgressBar, MarqueeProgressBar }

public class TaskDialogButton
{
    public TaskDialogButton(string text) => Text = text;

    public TaskDialogButton(ButtonType type)
    {
        ButtonType = type;
        Text = type == ButtonType.Ok ? "OK" : type.ToString();
    }

    public ButtonType ButtonType { get; }
    public string Text { get; set; }
}

public class TaskDialogRadioButton
{
    public string Text { get; set; } = "";
    public bool Checked { get; set; }
}

public class TimerEventArgs : EventArgs
{
}

public class TaskDialog
{
    private static readonly Regex Link = new("<a href=\"([^\"]*)\">(.*?)</a>");
    private Window? window;
    private TaskDialogButton? result;
    private bool expanded;

    public string WindowTitle { get; set; } = "";
    public string Content { get; set; } = "";
    public string ExpandedInformation { get; set; } = "";
    public string Footer { get; set; } = "";
    public bool AllowDialogCancellation { get; set; }
    public bool EnableHyperlinks { get; set; }
    public bool RaiseTimerEvent { get; set; }
    /// <summary>In dialog units, as the native dialog counts them (about 7/4 pixel each).</summary>
    public int Width { get; set; }
    public System.Drawing.Icon? WindowIcon { get; set; }
    public TaskDialogIcon MainIcon { get; set; }
    public TaskDialogIcon FooterIcon { get; set; }
    public ProgressBarStyle ProgressBarStyle { get; set; }
    public ProgressBarState ProgressBarState { get; set; }
    public int ProgressBarMarqueeAnimationSpeed { get; set; }
    public int ProgressBarValue { get; set; }
    public int ProgressBarMaximum { get; set; } = 100;
    public Collection<TaskDialogButton> Buttons { get; } = [];
    public Collection<TaskDialogRadioButton> RadioButtons { get; } = [];

    /// <summary>Raised about every 200 ms while the dialog is open, when RaiseTimerEvent is set; the dialog then shows the changed properties.</summary>
    public event EventHandler<TimerEventArgs>? Timer;

    public TaskDialogButton ShowDialog() => ShowDialog(null);

    /// <summary>
    /// Returns the button clicked; a dialog closed otherwise (allowed with AllowDialogCancellation
    /// or a Cancel button) returns its Cancel button.
    /// </summary>
    public TaskDialogButton ShowDialog(Window? owner)
    {
        result = null;
        window = new Window
        {
            Title = WindowTitle,
            Owner = owner,
            Width = Width > 0 ? Width * 7 / 4 : 450,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
        };
        if (WindowIcon is not null) window.Icon = Image(WindowIcon);
        window.Closing += (_, e) => e.Cancel = result is null && !AllowDialogCancellation && Buttons.All(b => b.ButtonType != ButtonType.Cancel);
        DispatcherTimer? timer = null;
        if (RaiseTimerEvent)
        {
            timer = new DispatcherTimer(TimeSpan.FromMilliseconds(200), DispatcherPriority.Normal, (_, _) =>
            {
                Timer?.Invoke(this, new TimerEventArgs());
                Render();
            }, window.Dispatcher);
        }

        Render();
        window.ShowDialog();
        timer?.Stop();
        window = null;
        return result ?? Buttons.FirstOrDefault(b => b.ButtonType == ButtonType.Cancel) ?? new TaskDialogButton(ButtonType.Cancel);
    }

    /// <summary>Lays the window out again from the current properties.</summary>
    private void Render()
    {
        if (window is null) return;
        var panel = new StackPanel { Margin = new Thickness(12) };
        panel.Children.Add(Row(MainIcon, new TextBlock { Text = Content, FontSize = 14, TextWrapping = TextWrapping.Wrap }));
        if (!string.IsNullOrEmpty(ExpandedInformation))
        {
            var expander = new Expander { Header = "Details", IsExpanded = expanded, Margin = new Thickness(0, 8, 0, 0), Content = new TextBlock { Text = ExpandedInformation, TextWrapping = TextWrapping.Wrap } };
            expander.Expanded += (_, _) => expanded = true;
            expander.Collapsed += (_, _) => expanded = false;
            panel.Children.Add(expander);
        }

        foreach (TaskDialogRadioButton item in RadioButtons)
        {
            var radio = new RadioButton { Content = item.Text, IsChecked = item.Checked, GroupName = "choice", Margin = new Thickness(0, 6, 0, 0) };
            radio.Checked += (_, _) => item.Checked = true;
            radio.Unchecked += (_, _) => item.Checked = false;
            panel.Children.Add(radio);
        }

        if (ProgressBarStyle != ProgressBarStyle.None)
        {
            panel.Children.Add(new ProgressBar
            {
                Height = 16, Margin = new Thickness(0, 8, 0, 0), Maximum = ProgressBarMaximum, Value = ProgressBarValue,
                IsIndeterminate = ProgressBarStyle == ProgressBarStyle.MarqueeProgressBar,
            });
        }

        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        foreach (TaskDialogButton item in Buttons)
        {
            var button = new Button { Content = item.Text, MinWidth = 80, Margin = new Thickness(6, 0, 0, 0), IsCancel = item.ButtonType is ButtonType.Cancel or ButtonType.Close };
            button.Click += (_, _) => { result = item; window?.Close(); };
            buttons.Children.Add(button);
        }

        panel.Children.Add(buttons);
        if (!string.IsNullOrEmpty(Footer)) panel.Children.Add(Row(FooterIcon, FooterText()));
        window.Content = panel;
    }

    /// <summary>With EnableHyperlinks, each &lt;a href="…"&gt;text&lt;/a&gt; becomes a link that opens its address.</summary>
    private TextBlock FooterText()
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };
        int at = 0;
        foreach (Match match in EnableHyperlinks ? Link.Matches(Footer) : Enumerable.Empty<Match>())
        {
            text.Inlines.Add(new Run(Footer[at..match.Index]));
            var link = new Hyperlink(new Run(match.Groups[2].Value)) { NavigateUri = new Uri(match.Groups[1].Value) };
            link.RequestNavigate += (_, e) => Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            text.Inlines.Add(link);
            at = match.Index + match.Length;
        }

        text.Inlines.Add(new Run(Footer[at..]));
        return text;
    }

    private static FrameworkElement Row(TaskDialogIcon icon, FrameworkElement text)
    {
        System.Drawing.Icon? system = icon switch
        {
            TaskDialogIcon.Warning => System.Drawing.SystemIcons.Warning,
            TaskDialogIcon.Error => System.Drawing.SystemIcons.Error,
            TaskDialogIcon.Information => System.Drawing.SystemIcons.Information,
            _ => null,
        };
        if (system is null) return text;
        var row = new DockPanel();
        var image = new System.Windows.Controls.Image { Source = Image(system), Width = 32, Height = 32, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Top };
        DockPanel.SetDock(image, Dock.Left);
        row.Children.Add(image);
        row.Children.Add(text);
        return row;
    }

    private static BitmapSource Image(System.Drawing.Icon icon) =>
        Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
}
