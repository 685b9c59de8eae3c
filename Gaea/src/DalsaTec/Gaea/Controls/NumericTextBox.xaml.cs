/*
 * Edits a float value that is shown as text in txt and kept between Minimum and Maximum. The value
 * changes in two ways: typed text is parsed and clamped on Enter, Tab or loss of focus, and
 * dragging the thumb adds a scaled horizontal offset to the value captured when the drag began.
 * Any change to Value refreshes the text and raises ValueChanged through the property callback. On
 * Loaded, the limits, default and numeric type are copied into behavior once.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace DalsaTec.Gaea.Controls
{
    /// <summary>
    /// Interaction logic for NumericTextBox.xaml
    /// </summary>
    public partial class NumericTextBox : UserControl
    {
        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register(nameof(Header), typeof(string), typeof(NumericTextBox),
                new PropertyMetadata(default(string)));

        public static readonly DependencyProperty SuffixProperty =
            DependencyProperty.Register(nameof(Suffix), typeof(string), typeof(NumericTextBox),
                new PropertyMetadata(default(string)));

        /// <summary>
        /// With the default range of 0 to 1, an Int box can only hold 0 or 1 unless Maximum is set.
        /// </summary>
        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register(nameof(Maximum), typeof(float), typeof(NumericTextBox),
                new PropertyMetadata(1f));

        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register(nameof(Minimum), typeof(float), typeof(NumericTextBox),
                new PropertyMetadata(0f));

        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(float), typeof(NumericTextBox),
                new PropertyMetadata(0f, OnValuePropertyChanged));

        /// <summary>
        /// WPF calls this only when the stored value actually differs, so assigning an equal value
        /// raises no ValueChanged.
        /// </summary>
        private static void OnValuePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (NumericTextBox)d;
            if (control.txt != null)
                control.txt.Text = control.GetValueAsText();
            control.RaiseValueChanged();
        }

        public static readonly DependencyProperty DefaultProperty =
            DependencyProperty.Register(nameof(Default), typeof(float), typeof(NumericTextBox),
                new PropertyMetadata(0f));

        public static readonly DependencyProperty NumericTypeProperty =
            DependencyProperty.Register(nameof(NumericType), typeof(NumericType), typeof(NumericTextBox),
                new PropertyMetadata(NumericType.Int));

        // Header
        public string Header
        {
            get => (string)GetValue(HeaderProperty);
            set => SetValue(HeaderProperty, value);
        }

        // Suffix
        public string Suffix
        {
            get => (string)GetValue(SuffixProperty);
            set => SetValue(SuffixProperty, value);
        }

        // Maximum
        public float Maximum
        {
            get => (float)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        // Minimum
        public float Minimum
        {
            get => (float)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        // Value
        public float Value
        {
            get => (float)GetValue(ValueProperty);
            set
            {
                // Code, bindings and styles all refresh the text and raise ValueChanged through
                // the property changed callback when the value changes.
                SetValue(ValueProperty, value);
            }
        }

        // Default
        public float Default
        {
            get => (float)GetValue(DefaultProperty);
            set => SetValue(DefaultProperty, value);
        }

        // NumericType
        public NumericType NumericType
        {
            get => (NumericType)GetValue(NumericTypeProperty);
            set => SetValue(NumericTypeProperty, value);
        }

        public bool Round100 { get; set; } = false;

        /// <summary>
        /// The value at drag start; each drag delta is added to this, not to the current value.
        /// </summary>
        float oldValue = 0;

        /// <summary>
        /// Value units per unit of horizontal drag: a change of 10 adds 33 in Int mode and 0.1
        /// otherwise.
        /// </summary>
        const double multiplierInt = 3.3;
        const double multiplierFloat = 0.01;

        public NumericTextBox()
        {
            InitializeComponent();
            Loaded += NumericTextBox_Loaded;
        }

        private void NumericTextBox_Loaded(object sender, RoutedEventArgs e)
        {
            // These are copied once at load; the clamps in this class read Minimum and Maximum
            // directly each time.
            behavior.Max = Maximum;
            behavior.Min = Minimum;
            behavior.Default = Default;
            behavior.Type = NumericType;

            TextBoxFocusHelper.RegisterFocus(txt);

            txt.Text = GetValueAsText();
        }

        /// <summary>
        /// Unlike the Value setter, this also rewrites the text when the value is unchanged, which
        /// restores the display after typed text clamps to the current value.
        /// </summary>
        public void SetValue(float value)
        {
            Value = value;
            txt.Text = GetValueAsText();
        }

        private string GetValueAsText()
        {
            // Int mode formats with "0", so a stored 2.6 shows as "3" while Value stays 2.6.
            return NumericType switch
            {
                NumericType.Int => Value.ToString("0"),
                _ => Value.ToString(behavior.Format)
            };
        }

        private void Thumb_OnDragStarted(object sender, DragStartedEventArgs e)
        {
            oldValue = Value;
        }

        private void Thumb_OnDragDelta(object sender, DragDeltaEventArgs e)
        {
            if (NumericType == NumericType.Int)
            {
                float delta = (float)(e.HorizontalChange * multiplierInt);
                if (Round100)
                    delta = (float)Math.Round(delta / 100.0) * 100.0f;
                // Math.Clamp throws if Minimum is greater than Maximum.
                SetValue((float)Math.Clamp(oldValue + delta, Minimum, Maximum));
            }
            else
            {
                float delta = (float)(e.HorizontalChange * multiplierFloat);
                SetValue((float)Math.Clamp(oldValue + delta, Minimum, Maximum));
            }
        }

        // ValueChanged
        public delegate void ValueChangedHandler(object sender);
        public event ValueChangedHandler ValueChanged;

        protected virtual void RaiseValueChanged()
        {
            ValueChanged?.Invoke(this);
        }

        private void Txt_OnKeyUp(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Tab:
                case Key.Enter:
                    {
                        // Parsing follows the current culture; an out-of-range entry such as 5
                        // with Maximum 1 is stored as 1, and unparsable text is replaced by the
                        // current value.
                        if (float.TryParse(txt.Text, out float value))
                            SetValue((float)Math.Clamp(value, Minimum, Maximum));
                        else
                            txt.Text = GetValueAsText();
                    }
                    break;

                case Key.Escape:
                    txt.Text = GetValueAsText();
                    break;
            }

            // Every key release is marked handled, not only the keys handled above.
            e.Handled = true;
        }

        private void Txt_OnLostFocus(object sender, RoutedEventArgs e)
        {
            // Losing focus commits the text like Enter; Escape is the only way to discard typed
            // text.
            if (float.TryParse(txt.Text, out float value))
                SetValue((float)Math.Clamp(value, Minimum, Maximum));
            else
                txt.Text = GetValueAsText();
        }
    }
}
