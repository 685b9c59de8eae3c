/*
 * A WPF popup that shows a row of nudge buttons next to a text box for editing a value. Generate
 * builds the layout once: a DockPanel holding the text box and a bordered one-row UniformGrid of
 * nine buttons, each tagged with its NudgeCommand. Button clicks raise CommandClicked. Enter or
 * Tab raises EditSuccess with the text and closes the popup, while Escape only closes it.
 * ShowPopup makes every button visible and opens the popup; OnOpened then scales the content,
 * focuses and selects the text, and hides most buttons if space is tight. Generate must run before
 * the visibility and docking methods, because they dereference the grid and border it creates.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Humanizer;
using Serilog;

namespace DalsaTec.Gaea.Controls;

internal class NudgePopup : Popup
{
	#region Fields

	/// <summary>
	/// Holds every button in the order it was added, so the visibility methods can reach them
	/// without walking the grid.
	/// </summary>
	private readonly List<Button> buttons = [];
	private readonly Style style;
	public TextBox textBox = new();

	private Border? border;

	private UniformGrid? grid;

	#endregion Fields

	#region Constructors

	public NudgePopup() {
		// Resolved once and shared by all buttons; FindResource throws if the key cannot be found.
		style = (Style)FindResource("NudgeButton");
		// Lets a click outside close the popup; Command_Click switches it to true.
		StaysOpen = false;
		AllowsTransparency = true;

		LostFocus += NudgesPopup_LostFocus;
		MouseLeave += NudgesPopup_MouseLeave;
	}

	#endregion Constructors

	#region Delegates

	public delegate void CommandClickedHandler(object sender, NudgeCommand command);

	public delegate void EditSuccessHandler(object sender, string text);

	#endregion Delegates

	#region Events

	public event CommandClickedHandler? CommandClicked;

	public event EditSuccessHandler? EditSuccess;

	#endregion Events

	#region Properties

	public Brush Brush
	{
		get => (Brush)GetValue(BrushProperty);
		set => SetValue(BrushProperty, value);
	}

	#endregion Properties

	#region Methods

	internal void Generate() {
		DockPanel dp = new();

		border = new Border {
			CornerRadius = new CornerRadius(3),
			Background = (Brush)FindResource("Nudge-Background"),
			Margin = new Thickness(0, 0, 6, 0)
		};

		grid = new UniformGrid {
			Rows = 1
		};

		border.Child = grid;

		textBox.Width = 96;

		dp.Children.Add(textBox);
		dp.Children.Add(border);

		DockPanel.SetDock(textBox, Dock.Right);

		Child = dp;

		AddButton("nudge-half", NudgeCommand.Half, 0);
		AddButton("nudge-double", NudgeCommand.Double, 1);

		AddButton("nudge-min", NudgeCommand.Min, 2);

		AddButton("nudge-down10", NudgeCommand.Down10, 3);
		AddButton("nudge-down1", NudgeCommand.Down1, 4);

		AddButton("nudge-default", NudgeCommand.Default, 5);

		AddButton("nudge-up1", NudgeCommand.Up1, 6);
		AddButton("nudge-up10", NudgeCommand.Up10, 7);

		AddButton("nudge-max", NudgeCommand.Max, 8);

		textBox.KeyUp += TextBox_KeyUp;
		textBox.PreviewKeyDown += TextBox_PreviewKeyUp;
	}

	/// <summary>
	/// UniformGrid places children left to right in one row, so the on-screen order follows the
	/// call order in Generate.
	/// </summary>
	private void AddButton(string icon, NudgeCommand command, int column) {
		Button button = CreateButton(icon, command);
		buttons.Add(button);

		grid!.Children.Add(button);
	}

	private void ResetButtonLayout() {
		for (int i = 0; i < buttons.Count; i++) {
			buttons[i].Visibility = Visibility.Visible;
		}
	}

	private void UpdateButtonVisibility() {
		// Returns without changes when there is no placement target element or no content yet.
		if (PlacementTarget is not FrameworkElement || Child is not FrameworkElement) {
			return;
		}

		// The text box is 96 wide, so a grid narrower than 192 switches to minimal mode, which
		// leaves only Half, Double and Default visible.
		bool showMinimal = grid!.ActualWidth < textBox.ActualWidth * 2;

		foreach (Button b in buttons) {
			NudgeCommand command = (NudgeCommand)b.Tag;

			// only some commands are shown if there is not enough room
			b.Visibility = showMinimal && command is not ( NudgeCommand.Half or NudgeCommand.Double or NudgeCommand.Default ) ? Visibility.Collapsed : Visibility.Visible;
		}
	}

	/// <summary>
	/// Swaps the docking sides and moves the 6-pixel gap to the border's left edge so it still
	/// separates the two.
	/// </summary>
	internal void SetTextBoxLocationLeft() {
		border!.Margin = new Thickness(6, 0, 0, 0);
		DockPanel.SetDock(textBox, Dock.Left);
		DockPanel.SetDock(border, Dock.Right);
	}

	internal void SetTextBoxLocationRight() {
		border!.Margin = new Thickness(0, 0, 6, 0);
		DockPanel.SetDock(textBox, Dock.Right);
		DockPanel.SetDock(border, Dock.Left);
	}

	private void NudgesPopup_MouseLeave(object sender, MouseEventArgs e) {
		IsOpen = false;
	}

	private Button CreateButton(string icon, NudgeCommand command) {
		Button btn = new() {
			Foreground = Brush,
			Style = style,
			Content = icon,
			Tag = command,
			ToolTip = command.Humanize(LetterCasing.Title)
		};

		btn.Click += Command_Click;

		return btn;
	}

	private void Command_Click(object sender, RoutedEventArgs e) {
		// Explicit check keeps the popup open unless it's closed by code
		// subscribing to these events.
		StaysOpen = true;

		if (sender is FrameworkElement { Tag: NudgeCommand command }) {
			RaiseCommandClicked(command);
		}
	}

	private void NudgesPopup_LostFocus(object sender, RoutedEventArgs e) {
		// Focus moving between the popup's own buttons or text box is swallowed so the popup stays
		// open; any other source resets StaysOpen and closes it.
		if (e.Source is Button or TextBox) {
			Log.Debug("handled");
			e.Handled = true; // stops the general LostFocus for the control
			return;
		}

		StaysOpen = false;
		IsOpen = false;
	}

	/// <summary>
	/// Attached to PreviewKeyDown, so Tab commits the text before focus leaves the text box.
	/// </summary>
	private void TextBox_PreviewKeyUp(object sender, KeyEventArgs e) {
		if (e.Key == Key.Tab) {
			RaiseEditSuccess(textBox.Text);
			IsOpen = false;
		}
	}

	private void TextBox_KeyUp(object sender, KeyEventArgs e) {
		switch (e.Key) {
			case Key.Enter:
				RaiseEditSuccess(textBox.Text);
				IsOpen = false;
				break;

			case Key.Escape:
				IsOpen = false; // this will cause an edit cancel
				break;
		}
	}

	public void ShowPopup(string text = "") {
		// Restores buttons collapsed during an earlier opening; OnOpened decides their visibility
		// again once the popup has been laid out.
		ResetButtonLayout();

		textBox.Text = text;

		IsOpen = true;
	}

	protected override void OnOpened(EventArgs e) {
		((FrameworkElement)Child!).LayoutTransform = new ScaleTransform(User.Options.UiScale, User.Options.UiScale);

		base.OnOpened(e);

		// Deferred to Render priority so the content has been measured and the ActualWidth values
		// are valid when visibility is computed.
		Dispatcher.BeginInvoke(DispatcherPriority.Render, () => {
			Keyboard.Focus(textBox);
			textBox.SelectAll();
			UpdateButtonVisibility();
		});
	}

	protected virtual void RaiseCommandClicked(NudgeCommand command) {
		CommandClicked?.Invoke(this, command);
	}

	protected virtual void RaiseEditSuccess(string text) {
		EditSuccess?.Invoke(this, text);
	}

	#endregion Methods

	/// <summary>
	/// Buttons copy this value as their Foreground when they are created, so a later change to
	/// Brush does not reach existing buttons.
	/// </summary>
	public static readonly DependencyProperty BrushProperty = DependencyProperty.Register(nameof(Brush), typeof(Brush), typeof(NudgePopup), new PropertyMetadata(null));
}
