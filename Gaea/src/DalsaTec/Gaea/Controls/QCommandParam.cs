/*
 * A button-like parameter control that raises CommandExecuted when the left button is released or
 * Enter or Space is pressed, unless IsBlockedForInput reports input as blocked. Changing Text
 * redraws the value slot through the static change callback.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace DalsaTec.Gaea.Controls
{
	public class QCommandParam : QParamControl
	{
		/// <summary>
		/// Defaults to "Run". Any change to Text calls UpdateDisplay, so the shown label tracks the
		/// property.
		/// </summary>
		public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
			nameof(Text),
			typeof(string),
			typeof(QCommandParam),
			new FrameworkPropertyMetadata("Run", OnDisplayPropertyChanged));

		public event EventHandler CommandExecuted;

		public string Text
		{
			get => (string)GetValue(TextProperty);
			set => SetValue(TextProperty, value);
		}

		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			if (IsBlockedForInput())
				return;

			CommandExecuted?.Invoke(this, EventArgs.Empty);
			e.Handled = true;
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (IsBlockedForInput())
				return;

			if (e.Key == Key.Enter || e.Key == Key.Space)
			{
				CommandExecuted?.Invoke(this, EventArgs.Empty);
				e.Handled = true;
			}
		}

		/// <summary>
		/// Left empty because the class holds no value that a reset could restore.
		/// </summary>
		protected override void ResetToDefault()
		{
		}

		protected override void UpdateDisplay()
		{
			// The value slot shows Text, and the reset glyph is always set to
			// true.
			SetResetGlyph(true);
			SetValueText(Text);
		}

		private static void OnDisplayPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((QCommandParam)d).UpdateDisplay();
		}
	}
}
