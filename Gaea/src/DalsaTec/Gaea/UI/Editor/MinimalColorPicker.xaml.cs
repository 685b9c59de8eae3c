/*
 * An HSV colour picker with a hue slider and a saturation/brightness canvas. The state lives in
 * _hue, _sat and _val. UpdateColor turns that state into the opaque CurrentColor and raises
 * OnColorUpdate. SetColor works the other way: it converts an RGB colour to HSV and places both
 * markers using the controls' current actual sizes. For that reason it runs again on Loaded and on
 * SizeChanged, with the event suppressed. A right-click opens a text popup showing the colour, and
 * text accepted there is parsed into a new colour.
 */
using ActiproSoftware.Windows.Media;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.UI.Controls;
using DalsaTec.Gaea.UI.Utilities;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using FxColor = DalsaTec.Gaea.Engine.Fx.Color;

namespace DalsaTec.Gaea.UI.Editor
{
    /// <summary>
    /// Interaction logic for MinimalColorPicker.xaml
    /// </summary>
    public partial class MinimalColorPicker
    {        

        public delegate void ColorUpdate(Color color);
        public event ColorUpdate? OnColorUpdate;
        /// <summary>
        /// The default is opaque white. The setter is private, so the value changes only through
        /// UpdateColor.
        /// </summary>
        private static readonly DependencyProperty CurrentColorProperty = DependencyProperty.Register("CurrentColor", typeof(Color), typeof(MinimalColorPicker), new PropertyMetadata(Color.FromArgb(255, 255, 255, 255)));
        public Color CurrentColor
        {
            get { return (Color)GetValue(CurrentColorProperty); }
            private set { SetValue(CurrentColorProperty, value); }
        }
        float _hue = 0; //value from 0 to 360
        float _sat = 0; //value from 0 to 1
        float _val = 0; //value from 0 to 1
        /// <summary>
        /// This is read only in the Loaded handler, where false strips the border. It must
        /// therefore be set before the control loads.
        /// </summary>
        public bool IsPopup { get; set; } = false;


        /// <summary>
        /// This stays null until the Loaded handler has built it.
        /// </summary>
        EditablePopup? editablePopup;

        public MinimalColorPicker()
        {
            InitializeComponent();
            DataContext = this;
            Loaded += ColorPicker_Loaded;
        }

        /// <summary>
        /// The marker positions scale with the actual sizes, so a resize re-applies the current
        /// colour to move them without reporting a change.
        /// </summary>
        private void MinimalColorPicker_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            SetColor(CurrentColor, false);
        }

        private void ColorPicker_Loaded(object sender, RoutedEventArgs e)
        {
            if (!IsPopup)
            {
                border.BorderThickness = new Thickness(0);
                border.Background = null;
            }

            SetColor(CurrentColor, false);

            // The popup is built through the dispatcher at Loaded priority, and its width is
            // capped at 25 more than the picker's ActualWidth.
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                editablePopup = new EditablePopup(null)
                {
                    PlacementTarget = this,
                    Placement = System.Windows.Controls.Primitives.PlacementMode.Center,
                    MinWidth = 180,
                    MaxWidth = ActualWidth + 25,
                    TextBox =
                    {
                        FontFamily = (FontFamily)FindResource(BlocksetVM.CodeFontFamilyID),
                        Height = 25
                    }
                };

                editablePopup.EditSuccess -= EditablePopup_EditSuccess;
                editablePopup.EditSuccess += EditablePopup_EditSuccess;

            }));

            // Loaded can fire more than once for the same control, so each handler is removed
            // before it is added to keep exactly one subscription.
            MouseRightButtonUp -= MinimalColorPicker_MouseRightButtonUp;
            MouseRightButtonUp += MinimalColorPicker_MouseRightButtonUp;
            SizeChanged -= MinimalColorPicker_SizeChanged;
            SizeChanged += MinimalColorPicker_SizeChanged;
        }

        private void MinimalColorPicker_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            editablePopup.ShowPopup(GeneralHelper.ToColor(CurrentColor).ToString().Replace("RGB", string.Empty));
        }

        /// <summary>
        /// Text containing "RGB" goes to FxColor's string constructor. Three comma-separated bytes
        /// are scaled to 0–1, so "255, 128, 0" gives (1.0, about 0.502, 0); whitespace around each
        /// number is accepted. A single byte gives a grey, so "128" sets each channel to about
        /// 0.502. Text that fails to parse leaves the colour unchanged, and exceptions are logged
        /// rather than thrown. Every path calls SetColor with the event enabled.
        /// </summary>
        private void EditablePopup_EditSuccess(object sender, string text)
        {
            try
            {
                if (text.Contains("RGB"))
                {
                    SetColor(GeneralHelper.ToWPFColor(new FxColor(text), 1.0f));
                    return;
                }
                var components = text.Split(',', StringSplitOptions.None);
                if (components.Length == 3)
                {
                    if (!text.Contains("RGB"))
                    {
                        if (byte.TryParse(components[0], out var r) && byte.TryParse(components[1], out var g) && byte.TryParse(components[2], out var b))
                        {
                            SetColor(GeneralHelper.ToWPFColor(new FxColor(r / 255.0f, g / 255.0f, b / 255.0f), 1.0f));
                        }
                    }
                    else
                    {
                        if (float.TryParse(components[0], out var r) && float.TryParse(components[1], out var g) && float.TryParse(components[2], out var b))
                        {
                            SetColor(GeneralHelper.ToWPFColor(new FxColor(r, g, b), 1.0f));
                        }
                    }
                }
                else if (!text.Contains("RGB"))
                {
                    if (byte.TryParse(text, out byte gray))
                    {
                        SetColor(GeneralHelper.ToWPFColor(new FxColor(gray / 255.0f, gray / 255.0f, gray / 255.0f), 1.0f));
                    }

                }
                else
                {
                    if (float.TryParse(text, out var val))
                    {
                        SetColor(GeneralHelper.ToWPFColor(new FxColor(val, val, val), 1.0f));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex.GetReport());
            }
        }

        private void SatBrightCanvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            PickColor(e.GetPosition(SatBrightCanvas));
        }

        /// <summary>
        /// Dragging with the left button held keeps picking.
        /// </summary>
        private void SatBrightCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                PickColor(e.GetPosition(SatBrightCanvas));
        }

        private void HueSlider_MouseDown(object sender, MouseButtonEventArgs e)
        {
            UpdateHueFromPosition(e.GetPosition(HueSlider));
        }

        private void HueSlider_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                UpdateHueFromPosition(e.GetPosition(HueSlider));
        }

        /// <summary>
        /// x / width is clamped to 0–1 and then scaled to degrees, so x = 50 on a 200-wide slider
        /// gives 90°. The marker follows the unclamped x.
        /// </summary>
        private void UpdateHueFromPosition(Point p)
        {
            double x = p.X;
            double w = HueSlider.ActualWidth;
            float v = (float)Math.Clamp(x / w, 0.0, 1.0) * 360.0f;

            _hue = v;

            Canvas.SetLeft(HueEllipse, x - HueEllipse.ActualWidth / 2.0);
            Canvas.SetTop(HueEllipse, 0);

            // The currentcolor shape shows the bare hue at full saturation and value.
            currentcolor.Fill = new SolidColorBrush(HSVtoRGB(_hue, 1.0f, 1.0f));

            UpdateColor();
        }

        /// <summary>
        /// CurrentColor is always rebuilt from the three fields, so they must be updated before
        /// this call.
        /// </summary>
        private void UpdateColor(bool invokeEvent = true)
        {
            CurrentColor = HSVtoRGB(_hue, _sat, _val);

            if (invokeEvent)
                OnColorUpdate?.Invoke(CurrentColor);



        }

        /// <summary>
        /// The hue marker sits at hue/360 of the slider width, and the cursor at sat × width, (1 −
        /// val) × height; for example, val 0.25 on a height of 100 puts it at top 75. Alpha is
        /// dropped because HSVtoRGB returns an opaque colour. The byte cast truncates, so a round
        /// trip can come back one step lower.
        /// </summary>
        public void SetColor(Color color, bool invokeEvent = true)
        {
            RGBtoHSV(color, out float hue, out float sat, out float val);

            _hue = hue;
            Canvas.SetLeft(HueEllipse, (_hue / 360.0) * HueSlider.ActualWidth - HueEllipse.ActualWidth / 2.0);
            Canvas.SetTop(HueEllipse, 0);

            double width = SatBrightCanvas.ActualWidth;
            double height = SatBrightCanvas.ActualHeight;
            double left = sat * width;
            double top = (1.0f - val) * height;

            _sat = sat;
            _val = val;

            currentcolor.Fill = new SolidColorBrush(HSVtoRGB(_hue, 1.0f, 1.0f));

            Canvas.SetLeft(CursorEllipse, left - CursorEllipse.ActualWidth / 2.0);
            Canvas.SetTop(CursorEllipse, top - CursorEllipse.ActualHeight / 2.0);

            CursorEllipse.Visibility = Visibility.Visible;

            UpdateColor(invokeEvent);
        }

        /// <summary>
        /// The left edge is zero saturation and the top edge is full value. For example, (30, 20)
        /// on a 120×80 canvas gives sat 0.25 and val 0.75.
        /// </summary>
        private void PickColor(Point p)
        {
            double width = SatBrightCanvas.ActualWidth;
            double height = SatBrightCanvas.ActualHeight;
            _sat = (float)Math.Clamp(p.X / width, 0, 1.0);
            _val = (float)Math.Clamp(1.0 - p.Y / height, 0, 1.0);
            Canvas.SetLeft(CursorEllipse, p.X - CursorEllipse.ActualWidth / 2.0);
            Canvas.SetTop(CursorEllipse, p.Y - CursorEllipse.ActualHeight / 2.0);
            UpdateColor();
        }


        /// <summary>
        /// The largest channel picks the hue sector. In the red sector the remainder can be
        /// negative: r=1, g=0, b=0.5 gives −30, which is lifted to 330. Greys get hue 0, and black
        /// gets saturation 0.
        /// </summary>
        static void RGBtoHSV(Color color, out float h, out float s, out float v)
        {
            float r = color.R / 255.0f;
            float g = color.G / 255.0f;
            float b = color.B / 255.0f;

            float minC = Math.Min(r, Math.Min(g, b));
            float maxC = Math.Max(r, Math.Max(g, b));
            float delta = maxC - minC;

            h = 0;
            if (delta == 0)
                h = 0;
            else if (maxC == r)
                h = 60.0f * (((g - b) / delta) % 6.0f);
            else if (maxC == g)
                h = 60.0f * (((b - r) / delta) + 2.0f);
            else
                h = 60.0f * (((r - g) / delta) + 4.0f);

            if (h < 0)
                h = h + 360.0f;

            s = maxC == 0 ? 0 : delta / maxC;

            v = maxC;
        }


        /// <summary>
        /// c is the chroma, x the middle component and m the lift added to every channel. For
        /// example, h=90, s=1, v=1 gives c=1 and x=0.5, which falls in the second sector and yields
        /// (127, 255, 0) after truncation. A hue of 360, which the slider can produce, lands in the
        /// last branch with x=0, giving pure red.
        /// </summary>
        static Color HSVtoRGB(float h, float s, float v)
        {
            float c = v * s;
            float x = c * (1.0f - Math.Abs(((h / 60.0f) % 2.0f) - 1));
            float m = v - c;
            float r = 0;
            float g = 0;
            float b = 0;

            if (h < 60)
            {
                r = c;
                g = x;
                b = 0;
            }
            else if (h < 120)
            {
                r = x;
                g = c;
                b = 0;
            }
            else if (h < 180)
            {
                r = 0;
                g = c;
                b = x;
            }
            else if (h < 240)
            {
                r = 0;
                g = x;
                b = c;
            }
            else if (h < 300)
            {
                r = x;
                g = 0;
                b = c;
            }
            else
            {
                r = c;
                g = 0;
                b = x;
            }

            return Color.FromRgb((byte)((r + m) * 255), (byte)((g + m) * 255), (byte)((b + m) * 255));
        }
    }
}
