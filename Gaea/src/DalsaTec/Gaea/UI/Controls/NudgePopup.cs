/*
 * Builds a popup that holds a two-column grid of command buttons beside a text box. It reports
 * button presses through CommandClicked and confirmed text through EditSuccess. Brush must be set
 * before Generate, which creates the content once. ShowPopup then opens the popup and focuses the
 * text box. The popup closes when the mouse leaves, when focus moves somewhere other than a button
 * or text box, or on Escape, Enter or Space.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Humanizer;

namespace DalsaTec.Gaea.UI.Controls;

/// <summary>
/// Create a popup with nudge buttons and a value text box
/// </summary>
internal class NudgePopup : Popup
{
    /// <summary>
    /// Delegate (method signature) for button clicks
    /// </summary>
    public delegate void CommandClickedHandler(object sender, NudgeCommand command);

    /// <summary>
    /// Delegate (method signature) for a confirmed text edit
    /// </summary>
    public delegate void EditSuccessHandler(object sender, string text);

    /// <summary>
    /// Button style
    /// </summary>
    private readonly Style style;

    /// <summary>
    /// Created in the constructor, but it is docked and gets its key handlers only in Generate.
    /// </summary>
    public TextBox TextBox;

    /// <summary>
    /// Stays null until Generate runs, so both SetTextBoxLocation methods must be called after
    /// Generate.
    /// </summary>
    private Border border;

    /// <summary>
    /// Background brush of the nudge buttons
    /// </summary>
    public static readonly DependencyProperty BrushProperty
        = DependencyProperty.Register(
            nameof(Brush),
            typeof(Brush),
            typeof(NudgePopup), null);

    public Brush Brush
    {
        get => (Brush)GetValue(BrushProperty);
        set => SetValue(BrushProperty, value);
    }

    /// <summary>
    /// Constructor
    /// </summary>
    public NudgePopup()
    {
        TextBox = new TextBox();
        // FindResource throws if no resource with this key can be found from the popup.
        style = (Style)FindResource("tbtn");
        // When StaysOpen is false, a click outside the popup closes it. Command_Click switches it
        // to true.
        StaysOpen = false;
        AllowsTransparency = true;
        MouseLeave += NudgesPopup_MouseLeave;
        LostFocus += NudgesPopup_LostFocus;
    }

    /// <summary>
    /// Each call adds another pair of key handlers to the same TextBox, so calling it twice would
    /// raise EditSuccess twice for one Enter.
    /// </summary>
    internal void Generate()
    {
        var dock = new DockPanel();
        border = new Border
        {
            CornerRadius = new CornerRadius(2),
            Background = (Brush)FindResource("S_Brush.Border"),
            Margin = new Thickness(3, 3, 1, 3)
        };
        TextBox.SetValue(DockPanel.DockProperty, Dock.Right);
        TextBox.KeyUp += TextBox_KeyUp;
        TextBox.PreviewKeyUp += TextBox_PreviewKeyUp;

        // Nine buttons in two columns give five rows, with a single button in the last row.
        var grid2 = new UniformGrid();
        grid2.Columns = 2;
        grid2.Children.Add(CreateButton("F001", NudgeCommand.Add));
        grid2.Children.Add(CreateButton("F008", NudgeCommand.Subtract));


        grid2.Children.Add(CreateButton("F002", NudgeCommand.Top));
        grid2.Children.Add(CreateButton("F000", NudgeCommand.Bottom));
        // Bottom and Right use the same content string and differ only in their command and
        // tooltip.
        grid2.Children.Add(CreateButton("F000", NudgeCommand.Right));
        grid2.Children.Add(CreateButton("F009", NudgeCommand.Undo));
        grid2.Children.Add(CreateButton("F007", NudgeCommand.Left));
        grid2.Children.Add(CreateButton("F003", NudgeCommand.Reset));
        grid2.Children.Add(CreateButton("F004", NudgeCommand.Randomize));

        border.Child = grid2;
        dock.Children.Add(border);
        dock.Children.Add(TextBox);
        Child = dock;
    }
    public event CommandClickedHandler CommandClicked;

    protected virtual void RaiseCommandClicked(NudgeCommand command)
    {
        // Nothing happens when no handler is attached.
        CommandClicked?.Invoke(this, command);
    }

    public event EditSuccessHandler EditSuccess;

    protected virtual void RaiseEditSuccess(string text)
    {
        EditSuccess?.Invoke(this, text);
    }
    internal void SetTextBoxLocationLeft()
    {
        // Mirrors the margin and docking so that the text box sits on the left and the buttons on
        // the right.
        border.Margin = new Thickness(1, 3, 3, 3);
        TextBox.SetValue(DockPanel.DockProperty, Dock.Left);
        border.SetValue(DockPanel.DockProperty, Dock.Right);
    }

    internal void SetTextBoxLocationRight()
    {
        border.Margin = new Thickness(3, 3, 1, 3);
        TextBox.SetValue(DockPanel.DockProperty, Dock.Right);
        border.SetValue(DockPanel.DockProperty, Dock.Left);
    }

    private void NudgesPopup_MouseLeave(object sender, MouseEventArgs e)
    {
        IsOpen = false;
    }

    private Button CreateButton(string icon, NudgeCommand command)
    {
        var button = new Button();
        // Brush is copied once here, so changing it later does not recolour buttons that already
        // exist.
        button.Background = Brush;
        button.Style = style;
        button.Content = icon;
        button.Tag = command;
        // The tooltip is the enum name in title case, made by Humanizer.
        button.ToolTip = command.Humanize(LetterCasing.Title);
        button.Click += Command_Click;
        return button;
    }

    private void Command_Click(object sender, RoutedEventArgs e)
    {
        // Keeps the popup open after a button press until a lost-focus event resets StaysOpen.
        StaysOpen = true;
        RaiseCommandClicked((NudgeCommand)((FrameworkElement)sender).Tag);
    }

    private void NudgesPopup_LostFocus(object sender, RoutedEventArgs e)
    {
        // For LostFocus, OriginalSource is the element that is losing focus.
        object newFocus = e.OriginalSource;
        if (newFocus is Button or System.Windows.Controls.TextBox)
        {
            App.Q("TxtLockX2");
            // Marking the event handled keeps the popup open while focus moves between its own
            // buttons and text box.
            e.Handled = true;
            return;
        }

        StaysOpen = false;
        IsOpen = false;
    }

    private void TextBox_PreviewKeyUp(object sender, KeyEventArgs e)
    {
        // Escape closes the popup without raising EditSuccess, so the edit is abandoned.
        if (e.Key == Key.Escape)
        {
            IsOpen = false;
        }
    }

    /// <summary>
    /// Enter reports the current text and closes the popup. Space closes it without reporting
    /// anything.
    /// </summary>
    private void TextBox_KeyUp(object sender, KeyEventArgs e)
    {
        var key = e.Key;
        switch (key)
        {
            case Key.Enter:
                {
                    RaiseEditSuccess(TextBox.Text);
                    IsOpen = false;
                    return;
                }
            case Key.Space:
                IsOpen = false;
                break;
        }
    }

    /// <summary>
    /// The text is replaced and fully selected, so typing overwrites it. Without an argument the
    /// box starts empty.
    /// </summary>
    public void ShowPopup(string text = "")
    {
        IsOpen = true;
        TextBox.Text = text;
        TextBox.Focus();
        TextBox.SelectAll();
    }
}
