/*
 * Keeps an attached TextBox to integer or float text, depending on Type. Each typed or pasted
 * fragment is checked in IsTextAllowed and dropped or cancelled if it fails to parse. On Tab,
 * Enter or loss of focus, ContraintValue parses the whole text and clamps it to Min..Max, or
 * replaces it with Default when parsing fails. Space keys are swallowed. OnDetaching removes every
 * handler that OnAttached adds.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Xaml.Behaviors;

namespace DalsaTec.Gaea.Controls
{

    /// <summary>
    /// Like FloatOnlyBehavior, but Type selects integer or float parsing and floats are shown using
    /// Format.
    /// </summary>
    public class NumericOnlyBehavior : Behavior<TextBox>
    {
        /// <summary>
        /// Used only in float mode, as a custom numeric format string for both the Default text and
        /// clamped values.
        /// </summary>
        public string Format { get; set; } = "0.00";    
        public float Min { get; set; }
        public float Max { get; set; } = 64;
        /// <summary>
        /// Default replaces text that fails to parse and is not itself clamped to Min..Max.
        /// </summary>
        public float Default { get; set; } = 32;
        public NumericType Type { get; set; }

        protected override void OnAttached()
        {
            base.OnAttached();
            // Each subscription here must be removed in OnDetaching, or the handlers keep running
            // after the behavior is detached.
            AssociatedObject.PreviewTextInput += OnPreviewTextInput;
            DataObject.AddPastingHandler(AssociatedObject, OnPaste);
            AssociatedObject.PreviewKeyDown += OnPreviewKeyDown;
            AssociatedObject.LostFocus += AssociatedObject_LostFocus;
            // Both focus events lead to clamping, so clamping runs whenever focus leaves the box.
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

        private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled drops the typed characters, so "a" never reaches the text in either
            // mode.
            e.Handled = !IsTextAllowed(e.Text);
        }

        private void OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            // A paste with no string data is cancelled outright.
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                string text = (string)e.DataObject.GetData(typeof(string));
                if (!IsTextAllowed(text)) e.CancelCommand();
            }
            else
            {
                e.CancelCommand();
            }
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Tab:
                case Key.Enter:
                    // Handled is left false, so after clamping Tab still moves focus and Enter
                    // still reaches the box.
                    ContraintValue();
                    break;

                case Key.Space:
                    // Space is swallowed at the key level, so it never reaches the text.
                    e.Handled = true;
                    break;
            }
        }


        private void ContraintValue()
        {
            if (Type == NumericType.Int)
            {
                if (!int.TryParse(AssociatedObject.Text, out int v1))
                {
                    // Integer mode truncates Default, Min and Max: Max 64.9 clamps to 64.
                    AssociatedObject.Text = ((int)Default).ToString();
                    return;
                }
                else
                {
                    // With Min 0 and Max 64, the text "100" becomes "64" and "-5" becomes "0".
                    v1 = Math.Max((int)Min, Math.Min((int)Max, v1));
                    AssociatedObject.Text = v1.ToString();
                }
            }
            else
            {
                if (!float.TryParse(AssociatedObject.Text, out float v2))
                {
                    // Float text is parsed and formatted with the current culture, unlike
                    // FloatOnlyBehavior.
                    AssociatedObject.Text = Default.ToString(Format);
                    return;
                }
                else
                {
                    // With Format "0.00", the text "70.5" clamps to 64 and is shown as "64.00".
                    v2 = Math.Max(Min, Math.Min(Max, v2));
                    AssociatedObject.Text = v2.ToString(Format);
                }
            }
            // Selection happens only after a successful parse, because the Default branches return
            // before reaching it.
            AssociatedObject.SelectAll();
        }

        /// <summary>
        /// Checks only the typed or pasted fragment, not the resulting text.
        /// </summary>
        private bool IsTextAllowed(string text)
        {
            // An empty fragment is accepted.
            if (string.IsNullOrEmpty(text)) return true;

            if (Type == NumericType.Int)
            {
                // A lone "-" is allowed so a negative number can be started.
                if (text == "-") return true;
                return int.TryParse(text, out _);
            }

            // Partial starts "-", "." and "-." pass so decimals can be typed a character at a
            // time.
            if (text == "-" || text == "." || text == "-.") return true;

            // A fragment with two dots, such as "1.2.3", is refused before parsing.
            if (text.Count(c => c == '.') > 1) return false;

            if (text.StartsWith("-") && text.Length > 1 && text[1] == '.')
                return float.TryParse(text, out _);

            return float.TryParse(text, out _);
        }

    }

}
