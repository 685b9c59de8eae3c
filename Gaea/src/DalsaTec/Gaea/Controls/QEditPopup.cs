/*
 * A floating text box for typing a numeric value in place, styled from a NumericEditOptions and
 * placed relative to a target element. Open fills the box with the current value, formatted by
 * kind and culture, then focuses and selects it. Enter commits and Escape cancels. Losing focus
 * commits or cancels, depending on CommitOnLostFocus. A commit whose text fails to parse leaves
 * the popup open with a red border. The _closing flag makes the focus loss caused by closing the
 * popup return early instead of running Commit or Cancel a second time.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace DalsaTec.Gaea.Controls
{
	public sealed class QEditPopup
	{
		private readonly Popup _popup;
		private readonly TextBox _textBox;
		private NumericEditOptions _options;
		private bool _closing;

		public QEditPopup()
		{
			_textBox = new TextBox
			{
				Padding = new Thickness(4, 1, 4, 1),
				BorderThickness = new Thickness(1),
				MinWidth = 56,
				VerticalContentAlignment = VerticalAlignment.Center
			};

			_textBox.KeyDown += TextBoxOnKeyDown;
			_textBox.LostKeyboardFocus += TextBoxOnLostKeyboardFocus;

			_popup = new Popup
			{
				Child = _textBox,
				AllowsTransparency = true,
				Placement = PlacementMode.RelativePoint,
				StaysOpen = true,
				HorizontalOffset = -2,
				VerticalOffset = -2
			};
		}

		public bool IsOpen => _popup.IsOpen;

		public void Open(NumericEditOptions options, FrameworkElement placementTarget)
		{
			_options = options ?? throw new ArgumentNullException(nameof(options));

			var initial = options.Kind == NumericEditKind.Int
				? Convert.ToInt32(options.Value, options.Culture).ToString(options.Culture)
				: Convert.ToDouble(options.Value, options.Culture).ToString(options.Format, options.Culture);

			_textBox.Text = initial;
			// Clears any red error border left by a failed commit in an earlier session.
			_textBox.ClearValue(Control.BorderBrushProperty);
			_textBox.MinWidth = options.MinWidth;

			if (options.FontFamily != null)
				_textBox.FontFamily = options.FontFamily;

			_textBox.FontSize = options.FontSize;

			if (options.Foreground != null)
				_textBox.Foreground = options.Foreground;

			_popup.PlacementTarget = placementTarget;
			_popup.IsOpen = true;

			// Queued on the dispatcher so that focusing runs after the change to IsOpen has been
			// processed, not inside Open itself.
			_textBox.Dispatcher.BeginInvoke(new Action(() =>
			{
				_textBox.Focus();
				_textBox.SelectAll();
			}));
		}

		public void Cancel()
		{
			if (!_popup.IsOpen || _closing)
				return;

			_closing = true;
			_popup.IsOpen = false;
			_closing = false;

			_options?.Cancel?.Invoke();
		}

		private void Commit()
		{
			if (!_popup.IsOpen || _closing || _options == null)
				return;

			if (!TryParse(out var value))
			{
				_textBox.BorderBrush = Brushes.IndianRed;
				return;
			}

			_closing = true;
			_popup.IsOpen = false;
			_closing = false;

			_options.Commit?.Invoke(value);
		}

		private bool TryParse(out object value)
		{
			value = null;

			if (_options.Kind == NumericEditKind.Int)
			{
				if (!int.TryParse(_textBox.Text, NumberStyles.Integer, _options.Culture, out var i))
					return false;

				// The parsed value is clamped into the Minimum..Maximum range before it is handed
				// to the Commit callback.
				value = (int)Math.Clamp(i, _options.Minimum, _options.Maximum);
				return true;
			}

			if (!double.TryParse(_textBox.Text, NumberStyles.Float, _options.Culture, out var d))
				return false;

			// Snaps to a step grid anchored at Minimum, or at 0 when Minimum is infinite. For
			// example, with Minimum 1, Step 0.5 and typed text 2.2, the result is 1 + round(2.4) *
			// 0.5 = 2.0, which is then clamped.
			if (_options.SnapOnCommit && _options.Step > 0)
			{
				var baseline = double.IsFinite(_options.Minimum) ? _options.Minimum : 0.0;
				d = baseline + Math.Round((d - baseline) / _options.Step) * _options.Step;
			}

			value = Math.Clamp(d, _options.Minimum, _options.Maximum);
			return true;
		}

		private void TextBoxOnKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter)
			{
				Commit();
				e.Handled = true;
				return;
			}

			if (e.Key == Key.Escape)
			{
				Cancel();
				e.Handled = true;
			}
		}

		private void TextBoxOnLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			if (_closing || !_popup.IsOpen || _options == null)
				return;

			if (_options.CommitOnLostFocus)
				Commit();
			else
				Cancel();
		}
	}
}
