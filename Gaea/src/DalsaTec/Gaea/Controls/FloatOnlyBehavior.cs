/*
 * Attached to a TextBox, it filters typed and pasted text to digits, '.', '-' or a string that
 * parses as an integer. On Tab, Enter or loss of focus it rewrites the text as an
 * invariant-culture float clamped to Min..Max, or as Default when the text does not parse.
 * Filtering checks each input event on its own, so a text such as "1-.2" can still be built up and
 * is settled only by the clamp step.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Linq;
using Microsoft.Xaml.Behaviors;

namespace DalsaTec.Gaea.Controls
{
    /// <summary>
    /// Keeps a text box to a number clamped into Min..Max, falling back to Default when the text
    /// does not parse. Typing and pasting admit a whole integer or only digits, '.' and '-'.
    /// </summary>
    public class FloatOnlyBehavior : Behavior<TextBox>
    {

        public float Min { get; set; }
        /// <summary>
        /// The defaults give a range of 0 to 1 with a fallback of 0. When Min exceeds Max the clamp
        /// always yields Min: with Min 2 and Max 1, Min(1, v) is at most 1, and Max(2, that) is 2.
        /// </summary>
        public float Max { get; set; } = 1.00f;
        public float Default { get; set; }

        protected override void OnAttached()
        {
            base.OnAttached();

            AssociatedObject.PreviewTextInput += OnPreviewTextInput;
            DataObject.AddPastingHandler(AssociatedObject, OnPaste);

            AssociatedObject.PreviewKeyDown += OnPreviewKeyDown;
            AssociatedObject.LostFocus += AssociatedObject_LostFocus;
            // Both focus events call the same clamp. Clamping an already clamped text gives the
            // same text, so a second run changes nothing.
            AssociatedObject.LostKeyboardFocus += AssociatedObject_LostFocus;
        }

        private void AssociatedObject_LostFocus(object sender, System.Windows.RoutedEventArgs e)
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

        private static void OnPreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Each keystroke is checked alone against the allowed characters.
            e.Handled = !IsTextAllowed(e.Text);
        }

        private static void OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                var text = (string)e.DataObject.GetData(typeof(string));
                if (!IsTextAllowed(text))
                {
                    e.CancelCommand();
                }
            }
            else
            {
                // Pastes with no string form, such as images or files, are refused outright.
                e.CancelCommand();
            }
        }
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Tab:
                case Key.Enter:
                    ContraintValue();
                    break;

                // Space is swallowed at key-down, so a space never reaches the text.
                case Key.Space:
                    e.Handled = true;
                    break;
            }
        }


        private void ContraintValue()
        {
            // NumberStyles.Float with the invariant culture takes '.' as the decimal point and
            // accepts a leading sign and an exponent. An empty text or a lone "-" fails here and
            // falls back to Default.
            if (!float.TryParse(AssociatedObject.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float value))
            {
                AssociatedObject.Text = Default.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                // Example with Min 0 and Max 1: "1.7" becomes "1", "-3" becomes "0", and "0.25"
                // stays as it is.
                value = System.MathF.Max(Min, System.MathF.Min(Max, value));
                AssociatedObject.Text = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                AssociatedObject.SelectAll();
            }
        }

        /// <summary>
        /// The int.TryParse branch also admits forms outside the character set, such as "+5" or a
        /// number with surrounding whitespace. A text like "1e3" fails both tests and is refused.
        /// </summary>
        private static bool IsTextAllowed(string text)
        {
            return string.IsNullOrEmpty(text) || int.TryParse(text, out _) || text.All(c => (c >= '0' && c <= '9') || c == '.' || c == '-');
        }

    }

}
