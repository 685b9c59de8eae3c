/*
 * A button that shows the chosen color as its own background and opens a popup below it holding a
 * MinimalColorPicker. Color updates from that picker go through Mcp_OnColorUpdate, which repaints
 * the button, picks black or white text for contrast and raises ValueChanged. HistoryKey and
 * PresetKey are forwarded to the picker when they change, and again each time the popup opens; on
 * opening, the picker is also sized and a session is begun, and closing the popup ends that
 * session. A template part named PART_Picker, when present, starts a screen color pick whose
 * result is pushed into the same picker.
 */
using DalsaTec;
using DalsaTec.Gaea.Engine;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DalsaTec.Gaea.Controls
{
    public class ColorPicker : Button
    {
        public delegate void ValueChangedHandler(object sender, System.Windows.Media.Color color);

        public static readonly DependencyProperty HistoryKeyProperty;
        public static readonly DependencyProperty PresetKeyProperty;
        public readonly Popup popup;
        public readonly MinimalColorPicker mcp;

        public string HistoryKey
        {
            get => (string)GetValue(HistoryKeyProperty);
            set => SetValue(HistoryKeyProperty, value);
        }

        public string PresetKey
        {
            get => (string)GetValue(PresetKeyProperty);
            set => SetValue(PresetKeyProperty, value);
        }

        static ColorPicker()
        {
            // HistoryKey defaults to "Default" and PresetKey to null; each change callback
            // forwards the new value to mcp.
            HistoryKeyProperty = DependencyProperty.Register("HistoryKey", typeof(string), typeof(ColorPicker), new PropertyMetadata("Default", OnHistoryKeyChanged));
            PresetKeyProperty = DependencyProperty.Register("PresetKey", typeof(string), typeof(ColorPicker), new PropertyMetadata(null, OnPresetKeyChanged));
        }
        public ColorPicker()
                {
                    // With StaysOpen false, WPF closes the popup when the user clicks outside it,
                    // which raises Closed and ends the picker session. The -10 vertical offset
                    // pulls the popup up over the button's bottom edge.
                    popup = new Popup()
                    {
                        PlacementTarget = this,
                        Placement = PlacementMode.Bottom,
                        StaysOpen = false,
                        VerticalOffset = -10,
                        AllowsTransparency = true,
                    };
                    popup.Opened += Popup_Opened;
                    popup.Closed += Popup_Closed;
        
                    // The keys copied here are only initial values; Popup_Opened copies them
                    // again, so later changes reach the picker before each session.
                    mcp = new MinimalColorPicker()
                    {
                        HistoryKey = HistoryKey,
                        PresetKey = PresetKey,
                        IsPopup = true
                    };
                    popup.Child = mcp;
        
                    mcp.OnColorUpdate += Mcp_OnColorUpdate;
                }

                private QButton _btnPicker;

                public override void OnApplyTemplate()
                {
                    base.OnApplyTemplate();

                    // The previous template's part is unhooked before the new one is looked up, so
                    // reapplying a template never leaves a stale or doubled Click handler.
                    if (_btnPicker != null)
                        _btnPicker.Click -= BtnPicker_Click;

                    _btnPicker = Template?.FindName("PART_Picker", this) as QButton;

                    if (_btnPicker != null)
                        _btnPicker.Click += BtnPicker_Click;
                }

                private async void BtnPicker_Click(object sender, RoutedEventArgs e)
                {
                    // Marks the routed Click as handled so it does not bubble on to ancestors that
                    // listen for Click.
                    e.Handled = true;

                    // The screen pick is awaited with no cancellation. A result without a value
                    // means nothing was picked, and the picker is left unchanged.
                    var color = await ScreenColorPicker.PickAsync(Window.GetWindow(this), CancellationToken.None);
        
                    if (color.HasValue)
                        mcp.SelectColor(color.Value);
                }


        private void Popup_Opened(object sender, EventArgs e)
        {
            // The picker is as wide as the scaled button width and 48 units taller than that. For
            // example, a 120-wide button at a UIScale of 1.25 gives a 150 by 198 picker.
            var size = ActualWidth * O.Shell.UIScale;
            mcp.HistoryKey = HistoryKey;
            mcp.PresetKey = PresetKey;
            mcp.Width = size;
            mcp.Height = size + 48;
            mcp.BeginSession();
        }

        private void Popup_Closed(object sender, EventArgs e)
        {
            mcp.EndSession();
        }

        private static void OnHistoryKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var instance = (ColorPicker)d;

            if (instance.mcp == null)
                return;

            // A null, empty or whitespace key is replaced by "Default", and the palettes are
            // rebuilt for the new key.
            instance.mcp.HistoryKey = string.IsNullOrWhiteSpace((string)e.NewValue) ? "Default" : (string)e.NewValue;
            instance.mcp.RefreshPalettes();
        }

        private static void OnPresetKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var instance = (ColorPicker)d;

            if (instance.mcp == null)
                return;

            // Unlike HistoryKey, PresetKey is passed through unchanged, null included, and no
            // palette refresh follows.
            instance.mcp.PresetKey = (string)e.NewValue;
        }

        private void Mcp_OnColorUpdate(System.Windows.Media.Color color)
        {
            // Both brushes are frozen, which makes them immutable.
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            Background = brush;

            // The average byte brightness picks the text color: R+G+B over 765 below 0.5 gives
            // white, otherwise black. For example, (200, 50, 50) sums to 300, which is about 0.39,
            // so the text is white.
            var bw = ((color.R + color.G + color.B) / 765f) < 0.5f ? 1f : 0f;
            var wb = new SolidColorBrush(System.Windows.Media.Color.FromScRgb(1.0f, bw, bw, bw));
            wb.Freeze();
            Foreground = wb;

            OnValueChanged(color);
        }


        public event ValueChangedHandler ValueChanged;

        protected override void OnClick()
        {
            base.OnClick();
            // The base OnClick raises Click to other listeners first, then the picker popup is
            // opened.
            popup.IsOpen = true;
        }

        internal virtual void OnValueChanged(System.Windows.Media.Color color)
        {
            ValueChanged?.Invoke(this, color);
        }
    }
}
