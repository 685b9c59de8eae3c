/*
 * A WPF numeric input that keeps a float Value and shows it in the text box txt, formatted
 * according to NumericType. Value changes along three paths: dragging a thumb, pressing Enter or
 * leaving the box, and assigning Value or calling SetValue from code. Dragged and typed input is
 * clamped to Minimum and Maximum. Each actual change of Value rewrites the text, once the box
 * exists, and raises ValueChanged through the property callback. When the control loads, the
 * behavior object receives the range, default and type.
 */
#region

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using DalsaTec.Gaea.Behaviors;
using Serilog;
using TextBox = System.Windows.Controls.TextBox;

#endregion

namespace DalsaTec.Gaea.UI.Controls
{
    /// <summary>
    ///     Interaction logic for NumericTextBox.xaml
    /// </summary>
    public partial class NumericTextBox
    {
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register("Header",
            typeof(string), typeof(NumericTextBox),
            new PropertyMetadata());


        public static readonly DependencyProperty SuffixProperty = DependencyProperty.Register("Suffix",
            typeof(string), typeof(NumericTextBox),
            new PropertyMetadata());


        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register("Maximum",
            typeof(float), typeof(NumericTextBox),
            new PropertyMetadata(2f));

        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register("Minimum",
            typeof(float), typeof(NumericTextBox),
            new PropertyMetadata(0f));

        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value",
            typeof(float), typeof(NumericTextBox),
            new PropertyMetadata(0f, OnValuePropertyChanged));

        /// <summary>
        /// Runs only when the stored value actually differs, so assigning an equal Value neither
        /// rewrites the text nor raises ValueChanged.
        /// </summary>
        private static void OnValuePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (NumericTextBox)d;
            // The text box does not exist before InitializeComponent has run.
            if (control.txt != null)
                control.txt.Text = control.GetValueAsText();
            control.RaiseValueChanged();
        }

        public static readonly DependencyProperty DefaultProperty = DependencyProperty.Register("Default",
            typeof(float), typeof(NumericTextBox),
            new PropertyMetadata(0f));

        public static readonly DependencyProperty NumericTypeProperty = DependencyProperty.Register("NumericType",
            typeof(NumericType), typeof(NumericTextBox),
            new PropertyMetadata(NumericType.Float));

        /// <summary>
        /// Pixels-to-units factor for integer drags: a 10 pixel drag moves the value by 33.
        /// </summary>
        private const double multiplierInt = 3.3;
        /// <summary>
        /// Pixels-to-units factor for float drags: a 37 pixel drag moves the value by 0.37.
        /// </summary>
        private const double multiplierFloat = 0.01;

        private bool _round100 = false;

        public NumericTextBox()
        {
            // Drag steps are rounded to hundredths unless Round100 is set to false afterwards.
            _round100 = true;

            InitializeComponent();
            Loaded += NumericTextBox_Loaded;
        }

        public string Header
        {
            get => (string)GetValue(HeaderProperty);
            set => SetValue(HeaderProperty, value);
        }

        public string Suffix
        {
            get => (string)GetValue(SuffixProperty);
            set => SetValue(SuffixProperty, value);
        }

        public float Maximum
        {
            get => (float)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public float Minimum
        {
            get => (float)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        /// <summary>
        /// Code, bindings and styles all refresh the text and raise ValueChanged through the
        /// property changed callback when the value changes.
        /// </summary>
        public float Value
        {
            get => (float)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public float Default
        {
            get => (float)GetValue(DefaultProperty);
            set => SetValue(DefaultProperty, value);
        }

        public NumericType NumericType
        {
            get => (NumericType)GetValue(NumericTypeProperty);
            set => SetValue(NumericTypeProperty, value);
        }

        public bool Round100
        {
            get => this._round100;
            set { this._round100 = value; }
        }

        /// <summary>
        /// Range, default and type reach the behavior only here, so later changes to those
        /// properties are not copied by this handler.
        /// </summary>
        private void NumericTextBox_Loaded(object sender, RoutedEventArgs e)
        {
            behavior.Max = Maximum;
            behavior.Min = Minimum;
            behavior.Default = Default;
            behavior.Type = NumericType;

            Utilities.TextBoxFocusHelper.RegisterFocus(txt);
            txt.Text = GetValueAsText();
        }

        /// <summary>
        /// This overload is separate from DependencyObject.SetValue(dp, value). It assigns Value,
        /// which raises ValueChanged only when the value changes, and then refreshes the shown
        /// text.
        /// </summary>
        public void SetValue(float value)
        {
            Value = value;
            // Needed because the value callback skips equal values: if Value is already 2 and the
            // user types 5 with Maximum 2, the clamp yields 2 again, and only this line replaces
            // the typed 5.
            txt.Text = GetValueAsText();
        }

        /// <summary>
        /// Integers are shown rounded with the "0" format, so a stored 9.9 shows as 10 while Value
        /// keeps 9.9.
        /// </summary>
        private string GetValueAsText()
        {
            if (NumericType == NumericType.Float)
            {
                return Value.ToString(behavior.Format);
            }

            return Value.ToString("0");
        }

        #region Thumb Drag

        private void Thumb_OnDragStarted(object sender, DragStartedEventArgs e)
        {
            // Each drag delta is added to this starting value rather than to the current value.
            oldValue = Value;
        }

        private float oldValue;

        private void Thumb_OnDragDelta(object sender, DragDeltaEventArgs e)
        {
            if (NumericType == NumericType.Float)
            {
                var newValue = (float)(e.HorizontalChange * multiplierFloat);

                if (_round100)
                {
                    // Rounds the step to hundredths, so a change of 12.345 pixels gives 0.12345
                    // and then 0.12.
                    newValue = (float)Math.Round(newValue * 100) / 100;
                }

                SetValue(Math.Clamp(oldValue + newValue, Minimum, Maximum));
            }
            else
            {
                // Integer steps are not rounded here; a 3 pixel change adds 9.9, which is stored
                // as is and shown as 10.
                var newValue = (float)(e.HorizontalChange * multiplierInt);
                SetValue(Math.Clamp(oldValue + newValue, Minimum, Maximum));
            }
        }

        #endregion

        #region Event

        public delegate void ValueChangedHandler(object sender);


        public event ValueChangedHandler ValueChanged;

        protected virtual void RaiseValueChanged()
        {
            // The delegate is copied to a local so that the null check and the call see the same
            // handler.
            var handler = this.ValueChanged;
            if (handler == null)
            {
                return;
            }

            handler(this);
        }

        #endregion

        #region TextBox Keys

        private void Txt_OnKeyUp(object sender, KeyEventArgs e)
        {
            var defKey = e.Key;
            switch (defKey)
            {
                // Enter commits the typed text, parsed with the current culture and clamped to the
                // range; text that does not parse is replaced with the current value.
                case Key.Enter:
                    if (float.TryParse(txt.Text, out var newVal))
                    {
                        SetValue(Math.Clamp(newVal, Minimum, Maximum));
                    }
                    else
                    {
                        txt.Text = GetValueAsText();
                    }

                    break;
                // Tab discards the edit by restoring the text from Value.
                case Key.Tab:
                    txt.Text = GetValueAsText();
                    break;
            }

            // Every key release is marked handled, not only Enter and Tab.
            e.Handled = true;
        }

        /// <summary>
        /// Leaving the box commits the edit the same way as Enter, so typed text is kept even
        /// without pressing Enter.
        /// </summary>
        private void Txt_OnLostFocus(object sender, RoutedEventArgs e)
        {
            if (float.TryParse(txt.Text, out var newVal))
            {
                SetValue(Math.Clamp(newVal, Minimum, Maximum));
            }
            else
            {
                txt.Text = GetValueAsText();
            }
        }

        #endregion
    }
}
