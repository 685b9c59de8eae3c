/*
 * Restricts a TextBox to numeric text and clamps its value between Min and Max. IsTextAllowed
 * screens each typed or pasted fragment. ContraintValue parses and clamps the whole text only when
 * focus leaves the box or when Tab or Enter is pressed. The settings are read at clamp time, so
 * they may change after attaching.
 */
using Microsoft.Xaml.Behaviors;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DalsaTec.Gaea.Behaviors
{
    public class NumericOnlyBehavior : Behavior<TextBox>
    {
        private string _format = "F2";
        private float _max = 100;
        private float _min = 0;
        private float _default = 0;
        /// <summary>
        /// Int by default. Format is used only when Type is any other value, and every such value
        /// takes the float path.
        /// </summary>
        private NumericType _type = NumericType.Int;

        public string Format
        {
            get
            {
                return _format;
            }

            set
            {
                _format = value;
            }
        }

        public float Min
        {
            get { return _min; }
            set { _min = value; }
        }
        public float Max
        {
            get { return _max; }
            set { _max = value; }
        }
        public float Default
        {
            get { return _default; }
            set { _default = value; }
        }

        public NumericType Type
        {
            get { return _type; }
            set { _type = value; }
        }

        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.LostFocus += AssociatedObject_LostFocus;
            AssociatedObject.PreviewKeyDown += OnPreviewKeyDown;
            AssociatedObject.PreviewTextInput += OnPreviewTextInput;
            // Both focus events share one handler, so a single focus change can clamp twice.
            AssociatedObject.LostKeyboardFocus += AssociatedObject_LostFocus;
            DataObject.AddPastingHandler(AssociatedObject, OnPaste);
        }

        private void AssociatedObject_LostFocus(object sender, RoutedEventArgs e)
        {
            ContraintValue();
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            AssociatedObject.LostFocus -= AssociatedObject_LostFocus;
            AssociatedObject.LostKeyboardFocus -= AssociatedObject_LostFocus;
            AssociatedObject.PreviewKeyDown -= OnPreviewKeyDown;
            AssociatedObject.PreviewTextInput -= OnPreviewTextInput;
            DataObject.RemovePastingHandler(AssociatedObject, OnPaste);
        }

        private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only the incoming fragment is tested, not the text it would produce. The range is
            // therefore enforced only by the clamp.
            e.Handled = IsTextAllowed(e.Text) == false;
        }

        private void OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                var text = (string)e.DataObject.GetData(typeof(string));
                if (IsTextAllowed(text) == false)
                    e.CancelCommand();
            }
            else
                e.CancelCommand();
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            var key = e.Key;
            switch (key)
            {
                // Tab and Enter clamp the text but stay unhandled, so focus still moves.
                case Key.Tab:
                case Key.Enter:
                    ContraintValue();
                    break;
                // Space is swallowed here because IsTextAllowed accepts whitespace-only text, so a
                // space would otherwise get in.
                case Key.Space:
                    e.Handled = true;
                    break;
            }
        }

        private void ContraintValue()
        {
            if (Type == NumericType.Int)
            {
                // Unparsable text, including empty text, becomes Default truncated to int. The
                // method then returns before the RefreshSource call.
                if (!int.TryParse(AssociatedObject.Text, out var intValue))
                {
                    AssociatedObject.Text = ((int)Default).ToString();
                    return;
                }

                // The casts truncate the bounds toward zero. With Min 0 and Max 100, "150" becomes
                // "100" and "-5" becomes "0".
                intValue = System.Math.Max((int)Min, System.Math.Min((int)Max, intValue));
                AssociatedObject.Text = intValue.ToString();
            }
            else
            {
                if (!float.TryParse(AssociatedObject.Text, out var fValue))
                {
                    AssociatedObject.Text = Default.ToString(Format);
                    return;
                }

                // With Format F2 and a range of 0 to 100, "3.14159" becomes "3.14" and "250"
                // becomes "100.00".
                fValue = System.Math.Max(Min, System.Math.Min(Max, fValue));
                AssociatedObject.Text = fValue.ToString(Format);
            }

            AssociatedObject.RefreshSource();
        }

        private bool IsTextAllowed(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return true;

            if (Type == NumericType.Int)
            {
                // In Int mode, a fragment without a minus sign must parse as an int. A fragment
                // with a minus passes unchecked and is left to the clamp.
                if (text.Contains("-") == false)
                    return int.TryParse(text, out _);

                return true;
            }

            // In float mode, fragments holding '-', '.' or 'e' pass at once, so partial input such
            // as "1e" can be typed. The clamp later replaces any text that will not parse with
            // Default.
            if (text.Contains("-") ||
                text.Contains(".") ||
                text.Contains("e"))
                return true;

            if (text.Count(c => c == '.') > 1)
                return false;

            if (text.StartsWith("-"))
            {
                if (text.Length > 1 && text[1] == '.')
                    return float.TryParse(text, out _);
            }

            return float.TryParse(text, out _);
        }
    }

}
