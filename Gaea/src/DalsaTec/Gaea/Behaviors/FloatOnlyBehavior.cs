/*
 * Restricts a TextBox to text that parses as a float in the current culture, and clamps it into
 * Min..Max when Enter is pressed or focus leaves. Typing is checked against the text the keystroke
 * would produce. Pastes, non-text pastes and the space key are filtered separately.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Xaml.Behaviors;

namespace DalsaTec.Gaea.Behaviors
{
	public class FloatOnlyBehavior : Behavior<TextBox>
	{
		public float Min { get; set; }
		/// <summary>
		/// With Min and Default left at 0, the accepted range is 0 to 9999.
		/// </summary>
		public float Max { get; set; } = 9999;
		public float Default { get; set; }

		protected override void OnAttached()
		{
			base.OnAttached();

			AssociatedObject.PreviewTextInput += OnPreviewTextInput;
			AssociatedObject.PreviewKeyDown += OnPreviewKeyDown;
			DataObject.AddPastingHandler(AssociatedObject, OnPaste);
			AssociatedObject.LostFocus += AssociatedObject_LostFocus;
			// Both focus events run the clamp, and repeating it is harmless because a clamped
			// value clamps to itself.
			AssociatedObject.LostKeyboardFocus += AssociatedObject_LostFocus;
		}

		private void AssociatedObject_LostFocus(object sender, RoutedEventArgs e)
		{
			ContraintValue();
		}

		protected override void OnDetaching()
		{
			base.OnDetaching();

			AssociatedObject.PreviewTextInput -= OnPreviewTextInput;
			DataObject.RemovePastingHandler(AssociatedObject, OnPaste);
			AssociatedObject.PreviewKeyDown -= OnPreviewKeyDown;
			AssociatedObject.LostFocus -= AssociatedObject_LostFocus;
			AssociatedObject.LostKeyboardFocus -= AssociatedObject_LostFocus;
		}

		private static void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			// The text the input would produce is parsed; a trailing digit is tried so partial
			// numbers such as "-" or "." can be typed.
			var textBox = (TextBox)sender;
			// Selected text is replaced, so selecting "12" in "123" and typing "." gives ".3".
			string proposed = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength).Insert(textBox.SelectionStart, e.Text);
			e.Handled = !(FloatOnlyBehavior.IsTextAllowed(proposed) || FloatOnlyBehavior.IsTextAllowed(proposed + "0"));
		}

		private static void OnPaste(object sender, DataObjectPastingEventArgs e)
		{
			if (e.DataObject.GetDataPresent(typeof(string)))
			{
				// Only the pasted string is parsed, not the text it would produce after insertion.
				if (!FloatOnlyBehavior.IsTextAllowed((string)e.DataObject.GetData(typeof(string))))
				{
					e.CancelCommand();
				}
				return;
			}
			e.CancelCommand();
		}

		private void OnPreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Space)
			{
				e.Handled = true;
				return;
			}
			if (e.Key == Key.Return || e.Key == Key.Enter)
			{
				// Enter clamps without setting Handled, so the key still reaches the TextBox and
				// any other handlers.
				ContraintValue();
				return;
			}
		}

		private void ContraintValue()
		{
			if (!float.TryParse(AssociatedObject.Text, out float value))
			{
				AssociatedObject.Text = Default.ToString();
				return;
			}
			// With Min 0 and Max 9999, "12000" becomes "9999" and "-5" becomes "0".
			value = Math.Max(Min, Math.Min(Max, value));
			AssociatedObject.Text = value.ToString();
			// Puts the caret after the rewritten number.
			AssociatedObject.CaretIndex = AssociatedObject.Text.Length;
		}

		private static bool IsTextAllowed(string text)
		{
			// Empty or whitespace-only text is allowed, so the field can be cleared; the clamp
			// later replaces it with Default.
			return string.IsNullOrWhiteSpace(text) || float.TryParse(text, out _);
		}
	}
}
