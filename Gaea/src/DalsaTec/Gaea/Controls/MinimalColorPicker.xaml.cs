/*
 * A compact HSV colour picker. Dragging in a saturation/value canvas or a hue strip turns pointer
 * positions into hue, saturation and value floats, which are converted to RGB, stored in
 * CurrentColor and reported through OnColorUpdate. User picks are written to a recent-colour
 * history in ColorPickerRepository under HistoryKey. While a session runs, begun by a non-popup
 * drag or by a host calling BeginSession, only the last pick is kept and EndSession writes it. Two
 * ten-slot swatch rows show the recent colours and optional presets. SetColor syncs state from
 * code without touching the history.
 */
namespace DalsaTec.Gaea.Controls
{
    using System.Windows.Media.Effects;
    using System.Windows.Controls.Primitives;
    using Color       = System.Windows.Media.Color;
    using Colors      = System.Windows.Media.Colors;
    using UserControl = System.Windows.Controls.UserControl;
    using Button      = System.Windows.Controls.Button;

    public partial class MinimalColorPicker : UserControl
    {
        /// <summary>
        /// Default is white until SetColor or a pick replaces it; the setter is private, so outside
        /// code changes the colour only through SetColor or SelectColor.
        /// </summary>
        private static readonly System.Windows.DependencyProperty CurrentColorProperty =
            System.Windows.DependencyProperty.Register(nameof(CurrentColor),
                typeof(Color), typeof(MinimalColorPicker), new System.Windows.PropertyMetadata(Colors.White));

        public Color CurrentColor
        {
            get => (Color)GetValue(CurrentColorProperty);
            private set => SetValue(CurrentColorProperty, value);
        }

        public delegate void ColorUpdate(Color color);

        public event ColorUpdate OnColorUpdate;

        /// <summary>
        /// Backing field for PresetKey; null until a key is assigned.
        /// </summary>
        string dis;

        /// <summary>
        /// Optional palette-bank key. When set, a fixed preset row is shown and
        /// bound to <see cref="ColorPickerRepository"/>.
        /// </summary>
        public string PresetKey
        {
            get => dis;

            set
            {
                // Assigning the same key again does not rebuild the preset swatches.
                if (dis == value)
                {
                    return;
                }

                dis = value;
                // The row is updated at once; ColorPicker_Loaded repaints it again once the
                // control has loaded.
                RefreshPresetColors();
            }
        }

        /// <summary>Controls the popup-only border/shadow chrome.</summary>
        public bool IsPopup { get; set; }

        /// <summary>
        /// Selects which recent-colour list is read and written; a session keeps the key it started
        /// with even if this changes mid-session.
        /// </summary>
        public string HistoryKey { get; set; } = "Default";

        /// <summary>
        /// Hue in degrees from 0 to 360. It is kept apart from CurrentColor so that grey colours,
        /// which carry no hue, do not lose the strip position.
        /// </summary>
        private float _hue;
        /// <summary>
        /// Saturation and value are fractions from 0 to 1, matching the canvas x and inverted y.
        /// </summary>
        private float _sat;
        private float _val;
        /// <summary>
        /// Each drag flag is true only while the matching element holds mouse capture.
        /// </summary>
        private bool _draggingSv;
        private bool _draggingHue;
        private bool _sessionActive;
        /// <summary>
        /// Captured by BeginSession so EndSession records to the list that was active when the
        /// session began.
        /// </summary>
        private string _sessionHistoryKey;
        /// <summary>
        /// Last user pick made during the session, or null if none happened yet.
        /// </summary>
        private Color? _sessionPick;

        // Single persistent brush whose Color we mutate on hue changes, so no new
        // brush is allocated per pixel of hue drag.
        private readonly System.Windows.Media.SolidColorBrush _hueBrush
            = new System.Windows.Media.SolidColorBrush();

        public MinimalColorPicker()
        {
            InitializeComponent();
            // The hue brush starts at red, matching _hue of 0, and the currentcolor element shows
            // the pure hue behind the saturation/value area.
            _hueBrush.Color = System.Windows.Media.Colors.Red;
            currentcolor.Fill = _hueBrush;
            Loaded += ColorPicker_Loaded;
            SizeChanged += MinimalColorPicker_SizeChanged;
        }

        /// <summary>
        /// Freezes the recent-color history for one continuous interaction, such
        /// as a drag.
        /// </summary>
        public void BeginSession()
        {
            _sessionHistoryKey = HistoryKey;
            _sessionPick = null;
            _sessionActive = true;
            // The palettes are refreshed at the start so they show the history as it stood when
            // the session began.
            RefreshPalettes();
        }

        /// <summary>
        /// Prepends the session's final colour once and refreshes recent swatches.
        /// </summary>
        public void EndSession()
        {
            if (!_sessionActive)
            {
                return;
            }

            _sessionActive = false;
            // A session with no pick adds nothing to the history.
            if (_sessionPick is { } c)
            {
                ColorPickerRepository.AddRecent(_sessionHistoryKey, c);
            }

            _sessionPick       = null;
            _sessionHistoryKey = null;
            // Any open hex editor is closed when the interaction ends.
            ColorTextEditor.Visibility = System.Windows.Visibility.Hidden;
            RefreshRecentColors();
        }

        /// <summary>Refreshes both bound palette banks from the repository.</summary>
        public void RefreshPalettes()
        {
            RefreshRecentColors();
            RefreshPresetColors();
        }

        private void RefreshRecentColors()
        {
            // Reads the current HistoryKey, not the session key.
            PopulateSwatches(RecentColors, ColorPickerRepository.GetRecent(HistoryKey));
        }

        private void RefreshPresetColors()
        {
            // An empty or whitespace key hides presets, collapsing the 22 px row and 3 px spacer
            // to zero height.
            bool show = !string.IsNullOrWhiteSpace(PresetKey);

            PresetColors.Visibility        = show ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            PresetRow.Height               = show ? new System.Windows.GridLength(22) : new System.Windows.GridLength(0);
            PresetSpacerRow.Height         = show ? new System.Windows.GridLength(3)  : new System.Windows.GridLength(0);

            if (!show)
            {
                // Old preset buttons are removed so none remain clickable while the row is hidden.
                PresetColors.Children.Clear();

                return;
            }

            PopulateSwatches(PresetColors, ColorPickerRepository.GetPresets(PresetKey));
        }

        /// <summary>
        /// Rebuilds a ten-slot palette row. Missing entries render as empty slots
        /// so palette positions remain stable.
        /// </summary>
        private void PopulateSwatches(System.Windows.Controls.Panel panel,
            System.Collections.Generic.IReadOnlyList<Color> colors)
        {
            panel.Children.Clear();

            // Always adds exactly ten children. For example, three colours give three buttons and
            // seven placeholders, and colours past the tenth are not shown.
            for (int i = 0; i < 10; i++)
            {
                if (i < colors.Count)
                {
                    var c     = colors[i];
                    var brush = new System.Windows.Media.SolidColorBrush(c);
                    // Frozen, so the brush is read-only once the swatch is built.
                    brush.Freeze();

                    var swatch = new Button
                    {
                        Background = brush,
                        Tag        = c,
                        ToolTip    = c.ToString(),
                        Style      = (System.Windows.Style)FindResource("ColorSwatchButton"),
                    };

                    swatch.Click += Swatch_Click;
                    panel.Children.Add(swatch);
                }
                else
                {
                    // Placeholders are faint white outlines that ignore hit testing, so clicks on
                    // empty slots do nothing.
                    panel.Children.Add(new System.Windows.Controls.Border
                    {
                        Margin          = new System.Windows.Thickness(2, 1, 2, 1),
                        CornerRadius    = new System.Windows.CornerRadius(2),
                        BorderThickness = new System.Windows.Thickness(1),
                        BorderBrush     = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromArgb(24, 255, 255, 255)),
                        Background      = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromArgb(12, 255, 255, 255)),
                        IsHitTestVisible = false,
                    });
                }
            }
        }

        /// <summary>
        /// Click an existing swatch to load its colour as the current pick. Goes
        /// through <see cref="SelectColor"/> so the pick is also promoted to
        /// recent.
        /// </summary>
        private void Swatch_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Clicks from anything other than a button carrying a Color tag are ignored.
            if (sender is Button b && b.Tag is Color c)
            {
                SelectColor(c);
            }
        }

        private void ColorPicker_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Outside popup mode the margin and drop effect are removed.
            if (!IsPopup)
            {
                border.Margin = new System.Windows.Thickness(0);
                border.Effect = null;
            }

            // SetColor initialises internal H/S/V from the current colour without
            // firing OnColorUpdate. RefreshPalettes is also the first-paint
            // completion step for a pre-bound PresetKey.
            SetColor(CurrentColor, invokeEvent: false);
            RefreshPalettes();
        }

        private void MinimalColorPicker_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            PositionIndicators();
        }

        // ====== Hex text editor shortcut =======================================

        private void SatBrightCanvas_MouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A right click is ignored while a drag is under way.
            if (_draggingSv || _draggingHue)

                return;

            e.Handled = true;

            // The editor is pre-filled with the engine colour's text form, with each space
            // replaced by a comma and a space.
            ColorTextEditor.Text = WPF.ToColor(CurrentColor).ToString().Replace(" ", ", ");
            ColorTextEditor.Visibility = System.Windows.Visibility.Visible;
            ColorTextEditor.Focus();
            ColorTextEditor.SelectAll();
        }

        private void ColorTextEditor_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            switch (e.Key)
            {
                case System.Windows.Input.Key.Enter:
                {
                    e.Handled = true;

                    // If the trimmed text fails to parse, the editor stays open with its text
                    // selected for retyping.
                    if (ColorParser.TryParseColor(ColorTextEditor.Text.Trim(), out DalsaTec.Gaea.Engine.Color gaeaColor))
                    {
                        ColorTextEditor.Visibility = System.Windows.Visibility.Hidden;
                        // Goes through SelectColor, so an accepted entry is also added to the
                        // recent history.
                        SelectColor(WPF.ToWPFColor(gaeaColor));
                    }
                    else
                    {
                        ColorTextEditor.SelectAll();
                    }

                    break;
                }

                case System.Windows.Input.Key.Escape:
                {
                    e.Handled = true;
                    ColorTextEditor.Visibility = System.Windows.Visibility.Hidden;

                    break;
                }
            }
        }

        private void ColorTextEditor_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            // Losing focus closes the editor without applying its text.
            ColorTextEditor.Visibility = System.Windows.Visibility.Hidden;
        }

        private void SatBrightCanvas_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A drag starts only if capture succeeds; otherwise the flag stays false and moves are
            // ignored.
            _draggingSv = SatBrightCanvas.CaptureMouse();

            if (!_draggingSv)

                return;

            // In popup mode no session starts here, so each pick is added to the history directly
            // unless the host has called BeginSession.
            if (!IsPopup)
            {
                BeginSession();
            }

            PickColor(e.GetPosition(SatBrightCanvas));
            e.Handled = true;
        }

        private void SatBrightCanvas_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!_draggingSv)

                return;

            // The final position is picked before capture is released, because the release raises
            // LostMouseCapture, which ends the session; reversing the order would leave the last
            // pick out of the session.
            PickColor(e.GetPosition(SatBrightCanvas));
            SatBrightCanvas.ReleaseMouseCapture();
            e.Handled = true;
        }

        private void SatBrightCanvas_LostMouseCapture(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Runs on every capture loss, including one not caused by the button release, so the
            // session is always closed.
            _draggingSv = false;

            if (!IsPopup)
            {
                EndSession();
            }
        }

        private void SatBrightCanvas_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!_draggingSv)

                return;

            PickColor(e.GetPosition(SatBrightCanvas));
        }

        private void HueSlider_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Works the same way as the canvas drag, but updates only the hue.
            _draggingHue = HueSlider.CaptureMouse();

            if (!_draggingHue)

                return;

            if (!IsPopup)
            {
                BeginSession();
            }

            UpdateHueFromPosition(e.GetPosition(HueSlider));
            e.Handled = true;
        }

        private void HueSlider_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!_draggingHue)

                return;

            UpdateHueFromPosition(e.GetPosition(HueSlider));
            HueSlider.ReleaseMouseCapture();
            e.Handled = true;
        }

        private void HueSlider_LostMouseCapture(object sender, System.Windows.Input.MouseEventArgs e)
        {
            _draggingHue = false;

            if (!IsPopup)
            {
                EndSession();
            }
        }

        private void HueSlider_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!_draggingHue)

                return;

            UpdateHueFromPosition(e.GetPosition(HueSlider));
        }

        private void UpdateHueFromPosition(System.Windows.Point p)
        {
            double w = HueSlider.ActualWidth;

            // Before layout the width is zero, and the pick is skipped rather than dividing by
            // zero.
            if (w <= 0)

                return;

            double cx = System.Math.Clamp(p.X, 0, w);

            // For example, with a 200 px strip and x of 50 the hue is 90 degrees; at x = w it is
            // 360, which HSVtoRGB wraps back to red.
            _hue = (float)(cx / w) * 360f;
            _hueBrush.Color = HSVtoRGB(_hue, 1f, 1f);
            PositionHueIndicator();
            // The new hue is combined with the existing saturation and value.
            ApplyColor(HSVtoRGB(_hue, _sat, _val), invokeEvent: true, userPick: true);
        }

        private void PickColor(System.Windows.Point p)
        {
            double w = SatBrightCanvas.ActualWidth;
            double h = SatBrightCanvas.ActualHeight;

            // Zero width or height before layout skips the pick.
            if (w <= 0 || h <= 0)

                return;

            double cx = System.Math.Clamp(p.X, 0, w);
            double cy = System.Math.Clamp(p.Y, 0, h);

            // Saturation grows left to right and value grows bottom to top. For example, on a
            // 100×100 canvas the point (25, 75) gives s 0.25 and v 0.25.
            _sat = (float)(cx / w);
            _val = (float)(1 - cy / h);
            PositionSvIndicator();
            ApplyColor(HSVtoRGB(_hue, _sat, _val), invokeEvent: true, userPick: true);
        }

        private void ApplyColor(Color color, bool invokeEvent, bool userPick)
        {
            // The comparison must happen before the assignment below.
            bool colorChanged = CurrentColor != color;
            CurrentColor = color;

            // User picks go to the pending session slot while a session runs; otherwise they are
            // added to the history and the recent row is redrawn at once.
            if (userPick)
            {
                if (_sessionActive)
                {
                    _sessionPick = color;
                }
                else
                {
                    ColorPickerRepository.AddRecent(HistoryKey, color);
                    RefreshRecentColors();
                }
            }

            // A programmatic call with invokeEvent fires even if the colour did not change. A user
            // pick fires only on a real change, so mouse moves that produce the same RGB raise
            // nothing.
            if (invokeEvent && (colorChanged || !userPick))
            {
                OnColorUpdate?.Invoke(color);
            }
        }

        /// <summary>
        /// Centralised "swatch / tool chose a colour" entry point that promotes
        /// the pick to recent history and fires OnColorUpdate. Used by the
        /// non-drag pick paths (swatch click, hex entry); drag paths use
        /// <see cref="PickColor"/> / <see cref="UpdateHueFromPosition"/>, whose
        /// picks are recorded once per session while one is active.
        /// </summary>
        internal void SelectColor(Color color)
        {
            SetColorCore(color, invokeEvent: true, userPick: true);
        }

        /// <summary>
        /// Syncs the internal H/S/V state to the given colour, repositions the
        /// indicators, and refreshes <see cref="CurrentColor"/>. Does NOT promote
        /// to recent — this is a programmatic operation, not a user pick.
        /// </summary>
        public void SetColor(Color color, bool invokeEvent = true)
        {
            SetColorCore(color, invokeEvent, userPick: false);
        }

        /// <summary>
        /// Shared implementation of <see cref="SetColor"/> and
        /// <see cref="SelectColor"/>. Splitting the gesture types keeps the
        /// "is this promotion to recent?" decision explicit at every call site.
        /// </summary>
        private void SetColorCore(Color color, bool invokeEvent, bool userPick)
        {
            RGBtoHSV(color, out float h, out float s, out float v);

            // Preserve hue when the target is essentially achromatic (R==G==B):
            // RGBtoHSV reports hue=0 for those inputs, which would otherwise
            // snap the current hue back to red.
            if (s > 0.0001f)

                _hue = h;

            _sat = s;
            _val = v;
            _hueBrush.Color = HSVtoRGB(_hue, 1f, 1f);
            PositionIndicators();
            // FromRgb rebuilds the colour with full alpha, so CurrentColor is always opaque.
            ApplyColor(Color.FromRgb(color.R, color.G, color.B),
                invokeEvent: invokeEvent, userPick: userPick);
        }

        // ====== Position the cursors ===========================================

        private void PositionIndicators()
        {
            PositionHueIndicator();
            PositionSvIndicator();
        }

        private void PositionHueIndicator()
        {
            double w = HueSlider.ActualWidth;

            if (w <= 0)

                return;

            // This is the inverse of UpdateHueFromPosition: hue 180 on a 200 px strip puts the
            // marker centre at 100.
            double x  = _hue / 360f * w;

            System.Windows.Controls.Canvas.SetLeft(HueMarkerOuter, x - HueMarkerOuter.Width / 2);
            System.Windows.Controls.Canvas.SetLeft(HueEllipse,    x - HueEllipse.Width    / 2);
        }

        private void PositionSvIndicator()
        {
            double w = SatBrightCanvas.ActualWidth;
            double h = SatBrightCanvas.ActualHeight;

            if (w <= 0 || h <= 0)

                return;

            // This is the inverse of PickColor: value 1 maps to the top edge.
            double x = _sat * w;
            double y = (1f - _val) * h;

            PositionSelector(CursorOuter,   x, y);
            PositionSelector(CursorEllipse, x, y);

            // The cursors are made visible only once the canvas has a size, since this line is
            // reached only then.
            CursorOuter.Visibility   = System.Windows.Visibility.Visible;
            CursorEllipse.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>Centre an element on (x, y) by aligning its top-left to (x - w/2, y - h/2).</summary>
        private static void PositionSelector(System.Windows.FrameworkElement element, double x, double y)
        {
            System.Windows.Controls.Canvas.SetLeft(element, x - element.Width  / 2);
            System.Windows.Controls.Canvas.SetTop(element,  y - element.Height / 2);
        }

        // ====== HSV <-> RGB ======================================================

        private static void RGBtoHSV(Color color, out float h, out float s, out float v)
        {
            float r = color.R / 255f;
            float g = color.G / 255f;
            float b = color.B / 255f;
            float max = System.Math.Max(r, System.Math.Max(g, b));
            float min = System.Math.Min(r, System.Math.Min(g, b));
            float delta = max - min;

            h = 0;

            // When delta is zero, as for black, white and greys, hue stays 0 and saturation below
            // comes out 0.
            if (delta != 0)
            {
                // The red branch can give a negative result. For example, magenta (255, 0, 255)
                // gives 60 × −1 = −60, which the check below turns into 300.
                if (max == r)       h = 60f * (((g - b) / delta) % 6f);
                else if (max == g)  h = 60f * (((b - r) / delta) + 2f);
                else                h = 60f * (((r - g) / delta) + 4f);
            }

            if (h < 0)

                h += 360f;

            s = max == 0 ? 0 : delta / max;
            v = max;
        }

        private static Color HSVtoRGB(float h, float s, float v)
        {
            // Hue is wrapped into 0 to 360 and saturation and value are clamped, so out-of-range
            // input cannot index past the six sectors.
            h %= 360f; if (h < 0) h += 360f;
            s = System.Math.Clamp(s, 0f, 1f);
            v = System.Math.Clamp(v, 0f, 1f);

            // c is the chroma, x the second-largest component and m the offset added to all three.
            // For example, h 90 with s and v of 1 gives c 1, x 0.5 and m 0, which yields (128,
            // 255, 0).
            float c  = v * s;
            float x  = c * (1 - System.Math.Abs(((h / 60f) % 2) - 1));
            float m  = v - c;

            float r, g, b;

            if      (h < 60)  { r = c; g = x; b = 0; }
            else if (h < 120) { r = x; g = c; b = 0; }
            else if (h < 180) { r = 0; g = c; b = x; }
            else if (h < 240) { r = 0; g = x; b = c; }
            else if (h < 300) { r = x; g = 0; b = c; }
            else              { r = c; g = 0; b = x; }

            return Color.FromRgb(ToByte(r + m), ToByte(g + m), ToByte(b + m));
        }

        private static byte ToByte(float value)
        {
            // Rounds to the nearest byte and clamps. MathF.Round sends ties to the even value, so
            // 127.5 becomes 128.
            return (byte)System.Math.Clamp((int)System.MathF.Round(value * 255f), 0, 255);
        }
    }
}
