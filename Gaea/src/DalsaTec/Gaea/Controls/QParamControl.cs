/*
 * Provides the base for the parameter editor controls and one concrete on/off control built on it.
 * QParamControl registers the shared appearance dependency properties, looks up named template
 * parts when the template is applied, and wraps each user edit in a session: BeginInteraction
 * records the original value and raises BeginEdit, each step raises ValueChanging and then
 * ValueChange and ValueChanged, and EndInteraction reports the original and final values through
 * EndEdit. Subclasses supply ResetToDefault and UpdateDisplay, set the press and drag flags around
 * mouse capture, and call MoveDash to scroll a dotted border while dragging. QToggleParam applies
 * this to a bool, turning clicks, vertical drags, keys and a label double-click into edit
 * sessions.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Controls
{
    /// <summary>
    /// Shared base class for Gaea parameter editor controls. Owns chrome properties plus the
    /// common double-click-to-reset, label gestures, and value-changed events.
    /// </summary>
    public abstract class QParamControl : Control
    {
        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register("Label", typeof(string), typeof(QParamControl), new FrameworkPropertyMetadata(""));

        public static readonly DependencyProperty HideLabelProperty =
            DependencyProperty.Register("HideLabel", typeof(bool), typeof(QParamControl), new FrameworkPropertyMetadata(false));

        public static readonly DependencyProperty OrientationProperty =
            DependencyProperty.Register("Orientation", typeof(Orientation), typeof(QParamControl), new FrameworkPropertyMetadata(Orientation.Horizontal));

        /// <summary>
        /// Written only by MoveDash through SetCurrentValue, so the public setter is protected and
        /// a binding on DashOffset is kept.
        /// </summary>
        public static readonly DependencyProperty DashOffsetProperty =
            DependencyProperty.Register("DashOffset", typeof(double), typeof(QParamControl), new FrameworkPropertyMetadata(0d));

        /// <summary>
        /// Border phase moved per pixel of drag; at 0.05, a 20-pixel drag shifts the dash phase by
        /// -1.
        /// </summary>
        public static readonly DependencyProperty DashDragScaleProperty =
            DependencyProperty.Register("DashDragScale", typeof(double), typeof(QParamControl), new FrameworkPropertyMetadata(0.05d));

        /// <summary>
        /// Together with IsEnabled, this decides IsBlockedForInput, which every input handler
        /// checks before acting.
        /// </summary>
        public static readonly DependencyProperty IsReadOnlyProperty =
            DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(QParamControl), new FrameworkPropertyMetadata(false));

        /// <summary>
        /// SetResetGlyph sets this to true when the value equals its default, so the reset glyph
        /// shows only for a changed value.
        /// </summary>
        public static readonly DependencyProperty HideResetProperty =
            DependencyProperty.Register(
                nameof(HideReset),
                typeof(bool),
                typeof(QParamControl),
                new PropertyMetadata(false));

        public static readonly DependencyProperty BorderStyleProperty =
            DependencyProperty.Register(
                nameof(BorderStyle),
                typeof(QParamBorder),
                typeof(QParamControl),
                new PropertyMetadata(QParamBorder.Dotted));

        public static readonly DependencyProperty LabelWidthProperty =
            DependencyProperty.Register(
                nameof(LabelWidth),
                typeof(double),
                typeof(QParamControl),
                new PropertyMetadata(0.0));

        public static readonly DependencyProperty LabelMaxWidthProperty =
            DependencyProperty.Register(
                nameof(LabelMaxWidth),
                typeof(double),
                typeof(QParamControl),
                new PropertyMetadata(0.0));

        public static readonly DependencyProperty SuffixProperty =
            DependencyProperty.Register(
                nameof(Suffix),
                typeof(string),
                typeof(QParamControl),
                new PropertyMetadata(null));

        public static readonly DependencyProperty ValueMinWidthProperty =
            DependencyProperty.Register(
                nameof(ValueMinWidth),
                typeof(double),
                typeof(QParamControl),
                new PropertyMetadata(0.0));

        public static readonly DependencyProperty ValueMaxWidthProperty =
            DependencyProperty.Register(
                nameof(ValueMaxWidth),
                typeof(double),
                typeof(QParamControl),
                new PropertyMetadata(96.0));

        public static readonly DependencyProperty HeaderBrushProperty =
            DependencyProperty.Register(
                nameof(HeaderBrush),
                typeof(Brush),
                typeof(QParamControl),
                new PropertyMetadata(null));

        public Brush HeaderBrush
        {
            get => (Brush)GetValue(HeaderBrushProperty);
            set => SetValue(HeaderBrushProperty, value);
        }


        public double ValueMaxWidth
        {
            get => (double)GetValue(ValueMaxWidthProperty);
            set => SetValue(ValueMaxWidthProperty, value);
        }

        public double ValueMinWidth
        {
            get => (double)GetValue(ValueMinWidthProperty);
            set => SetValue(ValueMinWidthProperty, value);
        }

        public string Suffix
        {
            get => (string)GetValue(SuffixProperty);
            set => SetValue(SuffixProperty, value);
        }

        public double LabelWidth
        {
            get => (double)GetValue(LabelWidthProperty);
            set => SetValue(LabelWidthProperty, value);
        }

        public double LabelMaxWidth
        {
            get => (double)GetValue(LabelMaxWidthProperty);
            set => SetValue(LabelMaxWidthProperty, value);
        }

        public QParamBorder BorderStyle
        {
            get => (QParamBorder)GetValue(BorderStyleProperty);
            set => SetValue(BorderStyleProperty, value);
        }

        public bool HideReset
        {
            get => (bool)GetValue(HideResetProperty);
            set => SetValue(HideResetProperty, value);
        }

        public string Label
        {
            get => (string)GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }

        public bool HideLabel
        {
            get => (bool)GetValue(HideLabelProperty);
            set => SetValue(HideLabelProperty, value);
        }

        public Orientation Orientation
        {
            get => (Orientation)GetValue(OrientationProperty);
            set => SetValue(OrientationProperty, value);
        }

        public double DashOffset
        {
            get => (double)GetValue(DashOffsetProperty);
            protected set => SetValue(DashOffsetProperty, value);
        }

        public double DashDragScale
        {
            get => (double)GetValue(DashDragScaleProperty);
            set => SetValue(DashDragScaleProperty, value);
        }

        public bool IsReadOnly
        {
            get => (bool)GetValue(IsReadOnlyProperty);
            set => SetValue(IsReadOnlyProperty, value);
        }

        /// <summary>
        /// Filled in OnApplyTemplate and null when the template has no part with that name, so each
        /// use needs a null check.
        /// </summary>
        protected Border? ValueHost { get; private set; }

        protected TextBlock? ValueText { get; private set; }

        protected TextBlock? LabelText { get; private set; }

        /// <summary>
        /// Raised once per edit session with the old value as both old and new value.
        /// </summary>
        public event EventHandler<ParameterEditEventArgs>? BeginEdit;

        public event EventHandler<ParameterEditEventArgs>? ValueChanging;

        /// <summary>
        /// Raised after each value step, followed at once by ValueChanged; EndEdit then reports the
        /// whole session.
        /// </summary>
        public event EventHandler<ParameterEditEventArgs>? ValueChange;

        public event EventHandler<ParameterEditEventArgs>? EndEdit;

        public delegate void ValueChangedHandler(object sender);

        public event ValueChangedHandler? ValueChanged;
        /// <summary>
        /// Pixels of vertical movement a press has to cover before QToggleParam treats it as a
        /// drag.
        /// </summary>
        protected const double ClickDragThreshold = 5d;
        protected const double LongPressSeconds = 0.3d;

        /// <summary>
        /// Guards the session: a repeated BeginInteraction keeps the first original value, and an
        /// EndInteraction without a session does nothing.
        /// </summary>
        private bool _interactionActive;
        private object? _interactionOriginalValue;
        /// <summary>
        /// Running sum of all dash movement, pushed into DashOffset each time it changes.
        /// </summary>
        private double _dashPhase;

        /// <summary>
        /// Set by a subclass while a left press it captured is held, and cleared on release or
        /// when capture is lost.
        /// </summary>
        protected bool _pressed;

        /// <summary>
        /// Set by a subclass once the press has become a drag and called BeginInteraction.
        /// </summary>
        protected bool _dragging;

        protected QParamControl()
        {
            // Needed for the keyboard handling in subclasses and for the Focus call QToggleParam
            // makes on press.
            Focusable = true;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // When the template is applied again, the handler is detached from the old label
            // element first so it is not left attached there and not added twice.
            if (LabelText != null)
            {
                LabelText.MouseLeftButtonDown -= LabelTextOnMouseLeftButtonDown;
            }

            ValueHost = GetTemplateChild("PART_ValueHost") as Border;
            ValueText = GetTemplateChild("PART_ValueText") as TextBlock;
            LabelText = GetTemplateChild("PART_LabelText") as TextBlock;

            if (LabelText != null)
            {
                LabelText.MouseLeftButtonDown += LabelTextOnMouseLeftButtonDown;
            }

            // Values set before the template existed had no text element to land in, so the
            // display and cursor are refreshed once the parts are known.
            UpdateDisplay();
            UpdateCursor();
        }

        protected abstract void ResetToDefault();

        protected abstract void UpdateDisplay();

        protected bool IsBlockedForInput()
        {
            return !IsEnabled || IsReadOnly;
        }

        protected void SetValueText(string? text)
        {
            if (ValueText == null)
            {
                return;
            }

            // A null text clears the displayed value instead of leaving the previous text.
            ValueText.Text = text ?? string.Empty;
        }

        protected void SetResetGlyph(bool isDefault)
        {
            HideReset = isDefault;
        }

        protected void BeginInteraction(object? oldValue)
        {
            if (_interactionActive)
            {
                return;
            }

            _interactionActive = true;
            _interactionOriginalValue = oldValue;
            // The original value is stored here and reported again by EndEdit, however many steps
            // the session has.
            BeginEdit?.Invoke(this, new ParameterEditEventArgs(oldValue, oldValue, false));
        }

        protected void RaiseValueChanging(object? oldValue, object? newValue)
        {
            ValueChanging?.Invoke(this, new ParameterEditEventArgs(oldValue, newValue, false));
        }

        protected void RaiseValueChange(object? oldValue, object? newValue)
        {
            ValueChange?.Invoke(this, new ParameterEditEventArgs(oldValue, newValue, false));
            ValueChanged?.Invoke(this);
        }

        protected void EndInteraction(object? newValue, bool cancelled = false)
        {
            if (!_interactionActive)
            {
                return;
            }

            // EndEdit pairs the value saved at the start with the final one, so listeners get a
            // single before and after even for a drag of many steps.
            EndEdit?.Invoke(this, new ParameterEditEventArgs(_interactionOriginalValue, newValue, cancelled));
            _interactionActive = false;
            _interactionOriginalValue = null;
        }

        /// <summary>
        /// When capture is lost mid-press (e.g. a window switch) the button-up never arrives, so
        /// the flags are cleared here and a drag ends its edit session. A normal release clears
        /// the flags before releasing capture, so this does nothing then.
        /// </summary>
        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);

            if (!_pressed)
            {
                return;
            }

            bool dragged = _dragging;
            _pressed = false;
            _dragging = false;

            if (dragged)
            {
                EndInteraction(DragEndValue, false);
            }
        }

        /// <summary>
        /// The value a drag cut short by lost capture reports to EndInteraction.
        /// </summary>
        protected virtual object? DragEndValue => null;

        protected void MoveDash(double dx)
        {
            // Only the dotted border scrolls; any other border style ignores drag movement.
            if (BorderStyle != QParamBorder.Dotted)
            {
                return;
            }

            // Dragging right or up by a positive dx moves the phase backwards; with scale 0.05, dx
            // 10 gives -0.5.
            _dashPhase -= dx * DashDragScale;
            SetCurrentValue(DashOffsetProperty, _dashPhase);
        }

        protected static double ModifierScale()
        {
            // Base step 0.15; Shift multiplies by 0.1 for 0.015, Control by 5 for 0.75, and both
            // together give 0.075.
            double scale = 0.15d;

            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            {
                scale *= 0.1d;
            }

            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                scale *= 5d;
            }

            return scale;
        }

        protected virtual void UpdateCursor()
        {
            // A null cursor sets no cursor of its own on this control while input is blocked.
            Cursor = IsBlockedForInput() ? null : Cursors.Hand;
        }

        protected virtual void OnLabelDoubleClick()
        {
            ResetToDefault();
        }

        private void LabelTextOnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Acts only on the second click of a double click, and marking it handled keeps that
            // click from also reaching the control's own press handling.
            if (e.ClickCount != 2 || IsBlockedForInput())
            {
                return;
            }

            OnLabelDoubleClick();
            e.Handled = true;
        }
    }

    /// <summary>
    /// On/off toggle control. Click toggles the value; a vertical drag switches it on or off.
    /// </summary>
    public class QToggleParam : QParamControl
    {
        /// <summary>
        /// Binds two-way by default so a bound source receives user changes, and the callback
        /// refreshes the text and reset glyph.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(
                nameof(Value),
                typeof(bool),
                typeof(QToggleParam),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnDisplayPropertyChanged));

        /// <summary>
        /// The reset glyph depends on the default too, so changing it also refreshes the display.
        /// </summary>
        public static readonly DependencyProperty DefaultValueProperty =
            DependencyProperty.Register(
                nameof(DefaultValue),
                typeof(bool),
                typeof(QToggleParam),
                new FrameworkPropertyMetadata(false, OnDisplayPropertyChanged));

        public static readonly DependencyProperty OnTextProperty =
            DependencyProperty.Register(
                nameof(OnText),
                typeof(string),
                typeof(QToggleParam),
                new FrameworkPropertyMetadata("On", OnDisplayPropertyChanged));

        public static readonly DependencyProperty OffTextProperty =
            DependencyProperty.Register(
                nameof(OffText),
                typeof(string),
                typeof(QToggleParam),
                new FrameworkPropertyMetadata("Off", OnDisplayPropertyChanged));

        /// <summary>
        /// Vertical pixels of drag needed per switch; the default of 18 means moving up 18 pixels
        /// turns the value on.
        /// </summary>
        public static readonly DependencyProperty DragThresholdProperty =
            DependencyProperty.Register(nameof(DragThreshold), typeof(double), typeof(QToggleParam), new FrameworkPropertyMetadata(18.0));

        /// <summary>
        /// The press origin, used only for the click-versus-drag test.
        /// </summary>
        private Point _downPoint;
        /// <summary>
        /// The previous mouse position, used to compute each move's dy.
        /// </summary>
        private Point _lastPoint;
        /// <summary>
        /// Drag distance not yet spent on switching; it keeps the remainder below DragThreshold
        /// between moves.
        /// </summary>
        private double _dragAccumulator;

        public bool Value
        {
            get => (bool)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public bool DefaultValue
        {
            get => (bool)GetValue(DefaultValueProperty);
            set => SetValue(DefaultValueProperty, value);
        }

        public string OnText
        {
            get => (string)GetValue(OnTextProperty);
            set => SetValue(OnTextProperty, value);
        }

        public string OffText
        {
            get => (string)GetValue(OffTextProperty);
            set => SetValue(OffTextProperty, value);
        }

        public double DragThreshold
        {
            get => (double)GetValue(DragThresholdProperty);
            set => SetValue(DragThresholdProperty, value);
        }

        protected override void UpdateCursor()
        {
            Cursor = IsBlockedForInput() ? null : Cursors.SizeNS;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (IsBlockedForInput())
            {
                return;
            }

            Focus();
            _pressed = true;
            _dragging = false;
            _dragAccumulator = 0d;
            _downPoint = e.GetPosition(this);
            _lastPoint = _downPoint;
            // Capturing the mouse means the move and release events still arrive after the pointer
            // leaves the control.
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (!_pressed || IsBlockedForInput())
            {
                return;
            }

            Point point = e.GetPosition(this);

            if (!_dragging)
            {
                Vector delta = point - _downPoint;

                // A drag starts only after at least 5 pixels of mostly vertical movement; a delta
                // of (3, 6) starts a drag, while (8, 6) keeps waiting.
                if (Math.Abs(delta.Y) < ClickDragThreshold || Math.Abs(delta.Y) < Math.Abs(delta.X))
                {
                    return;
                }

                _dragging = true;
                BeginInteraction(Value);
            }

            // Screen Y grows downward, so moving up gives a positive dy; the first drag move still
            // measures from the press point, so the movement that crossed the threshold counts
            // too.
            double dy = _lastPoint.Y - point.Y;
            _lastPoint = point;
            Drag(dy);
            e.Handled = true;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (!_pressed)
            {
                return;
            }

            bool dragged = _dragging;
            _pressed = false;
            _dragging = false;
            ReleaseMouseCapture();

            if (dragged)
            {
                // A drag has already applied its steps, so releasing only closes the session; a
                // press without a drag is a click and toggles.
                EndInteraction(Value, false);
            }
            else
            {
                Toggle();
            }

            e.Handled = true;
        }

        protected override object? DragEndValue => Value;

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (IsBlockedForInput())
            {
                return;
            }

            if (e.Key == Key.Enter || e.Key == Key.Space || e.Key == Key.Left || e.Key == Key.Right)
            {
                BeginInteraction(Value);
                // Right always turns on, Left always turns off, and Enter or Space invert: with
                // Value true, Enter gives false. Each key press is a full session of its own.
                SetInteractionValue(e.Key == Key.Right || (e.Key != Key.Left && !Value));
                EndInteraction(Value, false);
                e.Handled = true;
            }
        }

        private void Toggle()
        {
            BeginInteraction(Value);
            SetInteractionValue(!Value);
            EndInteraction(Value, false);
        }

        private void Drag(double dy)
        {
            // Holding Alt freezes the value during a drag.
            if ((Keyboard.Modifiers & ModifierKeys.Alt) != 0)
            {
                return;
            }

            _dragAccumulator += dy;
            bool newValue = Value;

            // At most one of these two loops runs; with threshold 18 and a total of 40 upward, the
            // value becomes true and 4 is left over.
            while (_dragAccumulator >= DragThreshold)
            {
                newValue = true;
                _dragAccumulator -= DragThreshold;
            }

            while (_dragAccumulator <= -DragThreshold)
            {
                newValue = false;
                _dragAccumulator += DragThreshold;
            }

            // When the value does not change, the dash does not move either, although the
            // accumulator has already been reduced.
            if (newValue == Value)
            {
                return;
            }

            SetInteractionValue(newValue);
            MoveDash(dy);
        }

        private void SetInteractionValue(bool value)
        {
            bool oldValue = Value;

            // Setting the same value raises no events, so a session can end with no step in
            // between.
            if (oldValue == value)
            {
                return;
            }

            RaiseValueChanging(oldValue, value);
            // SetCurrentValue changes the value without removing a binding set on Value, and the
            // two-way binding still carries it to the source.
            SetCurrentValue(ValueProperty, value);
            UpdateDisplay();
            RaiseValueChange(oldValue, value);
        }

        protected override void ResetToDefault()
        {
            // One full session even when the value is already the default, so BeginEdit and
            // EndEdit then report the same value.
            BeginInteraction(Value);
            SetInteractionValue(DefaultValue);
            EndInteraction(Value, false);
        }

        protected override void UpdateDisplay()
        {
            // The reset glyph hides when Value matches DefaultValue, and the text shows OnText or
            // OffText.
            SetResetGlyph(Value == DefaultValue);
            SetValueText(Value ? OnText : OffText);
        }

        /// <summary>
        /// Shared by Value, DefaultValue, OnText and OffText, since each of them affects what
        /// UpdateDisplay shows.
        /// </summary>
        private static void OnDisplayPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((QToggleParam)d).UpdateDisplay();
        }
    }
}
