/*
 * Keeps one selected color in a dependency property and keeps a visual surface, per-component text
 * fields and tracks, swatches and text readouts in step with it. Every edit path (surface drag,
 * track, scrub, wheel, typed text, paste, swatch or previous-swatch click) runs through Begin, a
 * change to SelectedColor, then Commit or Cancel. Begin records startColor, Cancel restores it,
 * and Commit moves it into previousColor and records the new color as recent through the host
 * callback or the settings object. The updating flag marks redraws made by the control itself so
 * they are not fed back as edits. Mode, format, layout flags, pinned and recent colors come from
 * Preferences or a shared fallback, watched through a weak property-changed subscription.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace DalsaTec.Gaea.Controls.ExpandedPicker
{
    /// <summary>
    /// An RGB color picker with synchronized visual modes, editable component
    /// fields, preview/current swatches, manual editing, and full undo support.
    /// </summary>
    public sealed class ColorPicker : UserControl
    {
        /// <summary>
        /// Main picking area; its SelectedColor is bound two-way to this control's, and its start,
        /// complete and cancel events drive Begin, Commit and Cancel.
        /// </summary>
        private readonly PickerSurface surface;
        private readonly StackPanel toolbar;
        private readonly StackPanel components;
        private readonly StackPanel extras;
        private readonly WrapPanel history;
        private readonly WrapPanel pinned;
        private readonly WrapPanel presets;
        private readonly TextBlock presetLabel;
        private readonly TextBlock details;
        private readonly Border current;
        private readonly Border previous;
        private readonly TextBlock formatLabel;
        private readonly TextBlock hexLabel;
        /// <summary>
        /// Parallel per-component lists indexed like ColorFormats.Labels; tracks stays empty in HEX
        /// format while editors still holds one box per label, which is why Refresh checks i
        /// against tracks.Count.
        /// </summary>
        private readonly List<TextBox> editors = [];
        private readonly List<ComponentTrack> tracks = [];
        private readonly List<Button> modeButtons = [];
        /// <summary>
        /// The settings instance that currently carries the PreferenceChanged handler, kept so that
        /// same instance is unsubscribed even after Preferences has changed.
        /// </summary>
        private PickerPreferences? subscribed;
        /// <summary>
        /// updating is set while the control writes its own fields, tracks and buttons;
        /// SetComponent, ApplyText and Refresh return at once while it is set. interacting is true
        /// from Begin until Commit or Cancel.
        /// </summary>
        private bool updating, interacting;
        /// <summary>
        /// previousColor fills the right-hand swatch; startColor is the color captured by the first
        /// Begin of an interaction and is what Cancel restores.
        /// </summary>
        private Color previousColor, startColor;

        /// <summary>The color selected by this control.</summary>
        public Color SelectedColor { get => (Color)GetValue(SelectedColorProperty); set => SetValue(SelectedColorProperty, value); }

        /// <summary>Persistent UI settings shared with Gaea or another host.</summary>
        public PickerPreferences? Preferences { get => (PickerPreferences?)GetValue(PreferencesProperty); set => SetValue(PreferencesProperty, value); }

        /// <summary>Falls back to previewable shared state outside the host.</summary>
        private PickerPreferences Settings => Preferences ?? PickerPreferences.Shared;

        /// <summary>Gets or sets the active visual mode.</summary>
        public PickerMode Mode { get => Settings.Mode; set => Settings.Mode = value; }

        /// <summary>Gets or sets the numeric display and editing format.</summary>
        public ColorFormat Format { get => Settings.Format; set => Settings.Format = value; }

        /// <summary>Raised after one complete picking interaction.</summary>
        public event EventHandler? InteractionCompleted;

        /// <summary>Raised when the selected color changes.</summary>
        public event Action<Color>? ColorChanged;

        /// <summary>Unsaved swatches supplied by the host.</summary>
        public Func<IReadOnlyList<Color>>? RecentProvider { get; set; }

        /// <summary>Named swatches supplied by the host.</summary>
        public Func<IReadOnlyList<Color>>? PresetProvider { get; set; }

        /// <summary>Lets the host commit a completed recent color.</summary>
        public Action<Color>? RememberColor { get; set; }

        /// <summary>Lets the host remove a recent color.</summary>
        public Action<Color>? RemoveRecentColor { get; set; }

        /// <summary>
        /// Refreshes settings-backed swatches.
        /// </summary>
        public void RefreshPalettes() => RefreshHistory();

        /// <summary>Clears preview/undo state after a host session cancel or apply.</summary>
        public void ResetSession(Color color)
        {
            interacting = false;
            previousColor = color;
            SetCurrentValue(SelectedColorProperty, color);
            Refresh(true);
        }

        private static SolidColorBrush ParseBrush(string hex) => new((Color)ColorConverter.ConvertFromString(hex));

        /// <summary>Looks up a themed brush, falling back to a fixed color.</summary>
        private Brush Theme(string key, string fallback) => TryFindResource(key) as Brush ?? ParseBrush(fallback);

        /// <summary>
        /// These themed brushes are resolved each time they are read, so only elements built
        /// afterwards see a later theme change; elements already built keep the brush they were
        /// given.
        /// </summary>
        private Brush Ink => Theme("Picker.Foreground", "#DEDEDE");

        private Brush Muted => Theme("Picker.Muted", "#999999");

        private Brush Panel => Theme("Picker.Field", "#292929");

        private Brush Edge => Theme("Picker.Border", "#414141");

        private Brush Active => Theme("Picker.Active", "#414141");

        /// <summary>
        /// Creates the control and wires up preferences, surface,
        /// history, and keyboard shortcuts.
        /// </summary>
        public ColorPicker()
        {
            surface = new() { MinHeight = 125, Margin = new(0, 6, 0, 6) };
            toolbar = new() { Orientation = Orientation.Horizontal };
            components = new();
            extras = new();
            history = new();
            pinned = new();
            presets = new();
            presetLabel = new() { Text = "Presets", FontSize = 11, Opacity = 0.65 };
            presetLabel.Margin = new(0, 2, 0, 3);
            details = new() { FontSize = 11, TextWrapping = TextWrapping.Wrap, Opacity = 0.65 };
            // Application.FindResource throws when the key is absent, so the host application must
            // define a Font-Monospace resource before this control is created.
            details.FontFamily = (FontFamily)Application.Current.FindResource("Font-Monospace");
            current = new() { Height = 28, CornerRadius = new(2) };
            previous = new() { Height = 28, CornerRadius = new(2) };
            formatLabel = new();
            hexLabel = new() { FontFamily = (FontFamily)Application.Current.FindResource("Font-Monospace") };
            FontSize = 12; Foreground = Ink; UseLayoutRounding = true; SnapsToDevicePixels = true;
            // At this point SelectedColor still holds the metadata default, so both swatches start
            // with that color.
            previousColor = SelectedColor;

            DockPanel root = new() { Margin = new(8) };
            // Right-docked children are added first, putting the options button at the far right
            // and the mode toolbar left of it; the last child, the label, fills the remaining
            // space.
            DockPanel header = new() { LastChildFill = true };
            Button menu = MakeButton("⋯", "Picker options");
            menu.Click += (_, _) => OpenMenu(menu, Menu());
            DockPanel.SetDock(menu, Dock.Right);
            header.Children.Add(menu);
            DockPanel.SetDock(toolbar, Dock.Right);
            header.Children.Add(toolbar);
            header.Children.Add(Label("Color"));
            // PickerMode values are used directly as indices here and in ApplyPreferences, so they
            // must run from 0 to 3 to match these four icons.
            string[] icons = ["□", "△", "⊡", "◬"];
            foreach (PickerMode mode in Enum.GetValues<PickerMode>())
            {
                Button button = MakeButton(icons[(int)mode], mode.ToString());
                button.FontSize = 18; button.Width = 30;
                button.Click += (_, _) => Mode = mode;
                toolbar.Children.Add(button);
                modeButtons.Add(button);
            }
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);
            // The body is docked to the bottom and the surface is added last, so the surface takes
            // whatever height the header and body leave, but at least its MinHeight.
            StackPanel body = new();
            DockPanel.SetDock(body, Dock.Bottom);
            root.Children.Add(body);
            UniformGrid swatches = new() { Columns = 2, Margin = new(0, 0, 0, 8) };
            current.Margin = new(0, 0, 2, 0); previous.Margin = new(2, 0, 0, 0);
            current.ToolTip = "Current color"; previous.ToolTip = "Previous color - click to restore"; previous.Cursor = Cursors.Hand;
            // Choose makes the color before the click the new previous color, so clicking swaps
            // the two swatches: with current A and previous B, a click selects B and shows A as
            // previous.
            previous.MouseLeftButtonUp += (_, _) => Choose(previousColor);
            // Menu builds a context menu whose items are recreated on every open, so check marks
            // always reflect the current settings.
            current.ContextMenu = Menu();
            swatches.Children.Add(current); swatches.Children.Add(previous); body.Children.Add(swatches);
            DockPanel codes = new() { Margin = new(0, 0, 0, 3) };
            Button copy = MakeButton("⧉", "Copy current format");
            copy.Click += (_, _) => Copy(SelectedColor, Format);
            DockPanel.SetDock(copy, Dock.Right); codes.Children.Add(copy);
            hexLabel.VerticalAlignment = VerticalAlignment.Center; hexLabel.Foreground = Muted; DockPanel.SetDock(hexLabel, Dock.Right); codes.Children.Add(hexLabel);
            formatLabel.VerticalAlignment = VerticalAlignment.Center; formatLabel.Cursor = Cursors.Hand;
            // Left-click opens only the format list; right-click opens the full options menu.
            formatLabel.MouseLeftButtonUp += (_, _) => OpenMenu(formatLabel, FormatMenu());
            formatLabel.ContextMenu = Menu(); codes.Children.Add(formatLabel); body.Children.Add(codes);
            extras.Children.Add(components);
            extras.Children.Add(new Border { Height = 1, Background = Edge, Margin = new(0, 8, 0, 6) });
            extras.Children.Add(Label("Pinned colors"));
            extras.Children.Add(pinned);
            extras.Children.Add(presetLabel);
            extras.Children.Add(presets);
            extras.Children.Add(Label("Recent colors"));
            extras.Children.Add(history);
            extras.Children.Add(details);
            body.Children.Add(extras);
            root.Children.Add(surface);
            Content = root;
            // The PropertyChanged trigger pushes every surface move straight into SelectedColor,
            // whose callback refreshes the fields and raises ColorChanged for each intermediate
            // color.
            surface.SetBinding(PickerSurface.SelectedColorProperty, new Binding(nameof(SelectedColor)) { Source = this, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            surface.InteractionStarted += (_, _) => Begin();
            surface.InteractionCompleted += (_, _) => Commit();
            surface.InteractionCancelled += (_, _) => Cancel();
            // AttachPreferences always detaches first, so calling it from the constructor and
            // again on every Loaded never leaves two subscriptions; Unloaded drops the
            // subscription to the shared settings.
            Loaded += (_, _) => AttachPreferences();
            Unloaded += (_, _) => DetachPreferences();
            AttachPreferences();
            // Control+V pastes only when no text editor owns the keyboard.
            PreviewKeyDown += (_, e) =>
            {
                // The exact modifier test means Control+Shift+V is not handled here, and a focused
                // TextBox keeps its own text paste.
                if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control && Keyboard.FocusedElement is not TextBox)
                {
                    Paste(); e.Handled = true;
                }
            };
        }

        private TextBlock Label(string text) => new() { Text = text, Foreground = Muted, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 2, 0, 3) };

        /// <summary>
        /// Creates a flat, theme-matching button with a custom template
        /// that paints the active brush behind the content on hover.
        /// </summary>
        private Button MakeButton(string text, string tip)
        {
            // The replacement template draws a rounded border bound to the button's Background,
            // with the content centered inside and the button's Padding used as the content
            // margin.
            Button button = new()
            {
                Content = text, ToolTip = tip, Foreground = Ink, Background = Brushes.Transparent,
                BorderThickness = new(0), Padding = new(6, 3, 6, 3), Cursor = Cursors.Hand
            };
            ControlTemplate template = new(typeof(Button));
            FrameworkElementFactory border = new(typeof(Border));
            border.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
            FrameworkElementFactory content = new(typeof(ContentPresenter));
            content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetBinding(MarginProperty, new Binding("Padding") { RelativeSource = RelativeSource.TemplatedParent });
            border.AppendChild(content);
            template.VisualTree = border;
            Trigger trigger = new() { Property = IsMouseOverProperty, Value = true };
            trigger.Setters.Add(new Setter(BackgroundProperty, Active));
            template.Triggers.Add(trigger);
            button.Template = template;
            return button;
        }

        private void DetachPreferences()
        {
            if (subscribed is not null)
            {
                // With PropertyChangedEventManager an empty property name stands for all
                // properties, matching the registration in AttachPreferences.
                PropertyChangedEventManager.RemoveHandler(subscribed, PreferenceChanged, string.Empty);
            }

            subscribed = null;
        }

        private void AttachPreferences()
        {
            DetachPreferences();
            // The fallback is resolved at attach time; when Preferences is set later, its property
            // callback runs AttachPreferences again and moves the subscription.
            subscribed = Settings;
            PropertyChangedEventManager.AddHandler(subscribed, PreferenceChanged, string.Empty);
            ApplyPreferences();
        }

        private void PreferenceChanged(object? sender, PropertyChangedEventArgs e)
        {
            // A Recent change only rebuilds the swatch panels; any other setting rebuilds the
            // editors too, which would discard a field the user is typing in.
            if (e.PropertyName == nameof(PickerPreferences.Recent)) { RefreshHistory(); }
            else { ApplyPreferences(); }
        }

        private void ApplyPreferences()
        {
            // While the layout is rebuilt, any SelectedColor callback or field event raised
            // meanwhile is ignored; the single Refresh after the finally then fills the new
            // editors and tracks.
            updating = true;
            try
            {
                foreach (PickerMode mode in Enum.GetValues<PickerMode>()) { modeButtons[(int)mode].Background = mode == Mode ? Active : Brushes.Transparent; }
                surface.Mode = Mode;
                extras.Visibility = Settings.Compact ? Visibility.Collapsed : Visibility.Visible;
                details.Visibility = Settings.ShowDetails ? Visibility.Visible : Visibility.Collapsed;
                formatLabel.Text = Name(Format) + " ▾";
                BuildEditors();
                RefreshHistory();
            }
            finally { updating = false; }
            Refresh();
        }

        /// <summary>
        /// Formats without a display name here are shown by their enum name.
        /// </summary>
        private static string Name(ColorFormat f) => f switch { ColorFormat.RGB8 => "RGB 8-bit", ColorFormat.RGBFloat => "RGB Float", ColorFormat.LAB => "CIELAB", _ => f.ToString() };

        private static void OpenMenu(FrameworkElement owner, ContextMenu menu)
        {
            menu.PlacementTarget = owner;
            menu.IsOpen = true;
        }

        private ContextMenu NewMenu() => new() { Background = Panel, Foreground = Ink, BorderBrush = Edge };

        private ContextMenu FormatMenu()
        {
            ContextMenu menu = NewMenu();
            AddFormats(menu.Items);
            return menu;
        }

        private void AddFormats(ItemCollection items)
        {
            foreach (ColorFormat f in Enum.GetValues<ColorFormat>())
            {
                MenuItem item = new() { Header = Name(f), IsCheckable = true, IsChecked = f == Format };

                item.Click += (_, _) => Format = f;
                items.Add(item);
            }
        }

        /// <summary>
        /// With no color given the clicked item copies SelectedColor as it is at click time; swatch
        /// menus pass their own color instead.
        /// </summary>
        private MenuItem CopyMenu(Color? color = null)
        {
            MenuItem copy = new() { Header = "Copy as" };
            foreach (ColorFormat f in Enum.GetValues<ColorFormat>())
            {
                MenuItem item = new() { Header = Name(f) };
                item.Click += (_, _) => Copy(color ?? SelectedColor, f);
                copy.Items.Add(item);
            }

            return copy;
        }

        private ContextMenu Menu()
        {
            ContextMenu menu = NewMenu();
            menu.Opened += (_, _) =>
            {
                menu.Items.Clear();
                MenuItem formatMenu = new() { Header = "Color format" };

                AddFormats(formatMenu.Items);
                menu.Items.Add(formatMenu);
                menu.Items.Add(CopyMenu());
                MenuItem paste = new() { Header = "Paste color" };
                paste.Click += (_, _) => Paste();
                menu.Items.Add(paste);

                MenuItem detail = new() { Header = "Color details", IsCheckable = true, IsChecked = Settings.ShowDetails };
                // A checkable MenuItem toggles IsChecked before Click runs, so the new state is
                // written straight to the setting.
                detail.Click += (_, _) => Settings.ShowDetails = detail.IsChecked;
                menu.Items.Add(detail);
                MenuItem compact = new() { Header = "Compact mode", IsCheckable = true, IsChecked = Settings.Compact };
                compact.Click += (_, _) => Settings.Compact = compact.IsChecked;
                menu.Items.Add(compact);
            };
            return menu;
        }

        private static void Copy(Color c, ColorFormat f)
        {
            // The clipboard can be held open by another process, which surfaces as
            // ExternalException; the copy is then skipped without notice.
            try { Clipboard.SetText(ColorFormats.Format(c, f)); }
            catch (ExternalException) { }
        }

        private void Paste()
        {
            try
            {
                // Text starting with # goes through ColorConverter; anything else must be exactly
                // three comma-separated numbers, otherwise nothing happens.
                string text = Clipboard.GetText().Trim();
                if (text.StartsWith('#') && ColorConverter.ConvertFromString(text) is Color hex)
                {
                    Choose(hex);
                    return;
                }

                string[] parts = text.Split(',');
                if (parts.Length != 3) { return; }

                // double.Parse allows surrounding spaces, so "0.5, 0.2, 1" parses; an unparseable
                // part throws FormatException, caught below, and the paste is dropped.
                double[] values = parts.Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                // In HEX format, numbers decide the reading: "1,1,1" lies within 0..1 and becomes
                // float white, while "2,1,1" has a value above 1 and is read as 8-bit values,
                // almost black. Other formats read the numbers in the current format.
                ColorFormat paste = Format == ColorFormat.HEX ? (values.All(x => x is >= 0 and <= 1) ? ColorFormat.RGBFloat : ColorFormat.RGB8) : Format;

                // Every value must be finite and inside its component range; an out-of-range value
                // rejects the whole paste rather than being clamped. The current alpha is kept.
                if (values.Select((x, i) => double.IsFinite(x) && x >= ColorFormats.Range(paste, i).Item1 && x <= ColorFormats.Range(paste, i).Item2).All(x => x))
                {
                    Choose(ColorFormats.FromValues(paste, values, SelectedColor.ScA));
                }
            }
            catch (FormatException) { }
            catch (ExternalException) { }
        }

        /// <summary>
        /// One row per format label. In HEX format a row gets a wider box, no track and no
        /// drag-to-adjust, with an empty Border in the track slot.
        /// </summary>
        private void BuildEditors()
        {
            components.Children.Clear(); editors.Clear(); tracks.Clear();
            string[] labels = ColorFormats.Labels(Format);
            for (int i = 0; i < labels.Length; i++)
            {
                // The for loop's i is shared by all iterations, so each row's handlers capture
                // their own copy to address the right component.
                int index = i; DockPanel row = new() { Margin = new(0, 1, 0, 1) };
                TextBlock label = Label(labels[i]); label.Width = 26; label.ContextMenu = Menu(); DockPanel.SetDock(label, Dock.Left); row.Children.Add(label);
                // The editor's context menu replaces the TextBox's built-in cut/copy/paste menu
                // with the picker menu.
                TextBox box = new() { Width = Format == ColorFormat.HEX ? 100 : 68, Height = 24, Background = Panel, Foreground = Ink, BorderBrush = Edge, BorderThickness = new(1), Padding = new(3, 0, 3, 0), FontFamily = (FontFamily)Application.Current.FindResource("Font-Monospace"), TextAlignment = TextAlignment.Right, VerticalContentAlignment = VerticalAlignment.Center, ContextMenu = Menu() };
                editors.Add(box); DockPanel.SetDock(box, Dock.Right); row.Children.Add(box);
                box.KeyDown += (_, e) =>
                {
                    if (e.Key == Key.Enter)
                    {
                        ApplyText(index);
                        e.Handled = true;
                    }
                    else if (e.Key == Key.Escape)
                    {
                        // Escape discards the typed text by rewriting the field from
                        // SelectedColor.
                        Refresh(true);
                        e.Handled = true;
                    }
                };
                // BuildEditors clears the list before the old boxes go away, so a removed box
                // losing focus does not apply its text to a component index of the new layout.
                box.LostKeyboardFocus += (_, _) => { if (editors.Contains(box)) { ApplyText(index); } };
                if (Format != ColorFormat.HEX)
                {
                    (double min, double max) = ColorFormats.Range(Format, i); ComponentTrack track = new() { Minimum = min, Maximum = max, Margin = new(0, 0, 5, 0) }; tracks.Add(track); row.Children.Add(track);
                    track.Started += Begin; track.Changed += v => SetComponent(index, v); track.Completed += Commit; track.Cancelled += Cancel; AttachScrub(label, index); AttachScrub(box, index);
                }
                else { row.Children.Add(new Border()); }
                components.Children.Add(row);
            }
        }

        /// <summary>
        /// Each element gets its own closure state: the press position, the component value at
        /// press time, and whether a press is armed or a drag is under way.
        /// </summary>
        private void AttachScrub(FrameworkElement element, int index)
        {
            Point origin = new();
            double value = 0;
            bool dragging = false, armed = false;
            element.Cursor = Cursors.SizeWE;
            element.PreviewMouseLeftButtonDown += (_, e) =>
            {
                // Double-click returns a field to keyboard entry.
                if (e.ClickCount > 1)
                {
                    armed = false;
                    if (element is TextBox box)
                    {
                        box.Focus(); box.SelectAll();
                    }

                    return;
                }

                // A press only arms the drag; the drag starts after 4 pixels of horizontal
                // movement, so a plain click still reaches the text box.
                origin = e.GetPosition(this);
                value = ColorFormats.Values(SelectedColor, Format)[index];
                armed = true;
            };
            element.PreviewMouseMove += (_, e) =>
            {
                if (!armed || e.LeftButton != MouseButtonState.Pressed) { return; }

                double dx = e.GetPosition(this).X - origin.X;
                if (!dragging && Math.Abs(dx) < 4) { return; }

                if (!dragging)
                {
                    // If the capture is refused no drag starts; the next move tries again while
                    // the button is held.
                    dragging = element.CaptureMouse();
                    if (!dragging) { return; }

                    Begin();
                }

                (double min, double max) = ColorFormats.Range(Format, index);
                // The offset is measured from the press point and value, not from the last move,
                // so changing a modifier mid-drag rescales the whole offset. For a component
                // ranging 0 to 1, moving 50 pixels adds 0.25, 0.025 with Control, and 2.5 with
                // Shift, clamped to 1.
                double multiplier = Keyboard.Modifiers.HasFlag(ModifierKeys.Control) ? .1 : Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1;
                SetComponent(index, Math.Clamp(value + dx / 200 * (max - min) * multiplier, min, max));
                // The forced refresh is needed because the dragged field may hold keyboard focus,
                // which the unforced refresh from the property callback would leave untouched.
                Refresh(true);
                e.Handled = true;
            };
            // dragging is cleared before ReleaseMouseCapture, so the LostMouseCapture handler it
            // triggers does not commit a second time.
            element.PreviewMouseLeftButtonUp += (_, e) => { armed = false; if (dragging) { dragging = false; element.ReleaseMouseCapture(); Commit(); e.Handled = true; } };
            // Capture lost in any other way, such as the window losing activation, commits the
            // drag as it stands.
            element.LostMouseCapture += (_, _) => { armed = false; if (dragging) { dragging = false; Commit(); } };
            element.PreviewKeyDown += (_, e) =>
            {
                // Clearing dragging before releasing capture keeps LostMouseCapture from
                // committing the cancelled edit.
                if (dragging && e.Key == Key.Escape) { dragging = false; armed = false; Cancel(); element.ReleaseMouseCapture(); e.Handled = true; }
            };
            // Outside an open interaction each wheel event is its own complete interaction moving
            // one hundredth of the range up or down, whatever the size of Delta, so every such
            // notch commits and records a recent color.
            element.PreviewMouseWheel += (_, e) =>
            {
                (double min, double max) = ColorFormats.Range(Format, index); bool nested = interacting; Begin(); SetComponent(index, Math.Clamp(ColorFormats.Values(SelectedColor, Format)[index] + Math.Sign(e.Delta) * (max - min) / 100, min, max)); Refresh(true); if (!nested) { Commit(); } e.Handled = true;
            };
        }

        /// <summary>
        /// Rebuilds the color from all components of the current format with one replaced, keeping
        /// alpha; RGB8 values are rounded to whole numbers. Ignored while updating, so a track
        /// Changed raised during a redraw is not treated as an edit.
        /// </summary>
        private void SetComponent(int i, double v)
        {
            if (updating) { return; }
            double[] values = ColorFormats.Values(SelectedColor, Format);
            values[i] = Format == ColorFormat.RGB8 ? Math.Round(v) : v;
            SetCurrentValue(SelectedColorProperty, ColorFormats.FromValues(Format, values, SelectedColor.ScA));
        }

        /// <summary>
        /// HEX text is parsed whole, and an invalid string throws FormatException, caught below.
        /// For numeric formats unparseable text restores the field, and a value outside the range
        /// is clamped to it, unlike paste, which rejects it. Only a differing color goes through
        /// Choose, so re-applying unchanged text on every focus loss records nothing.
        /// </summary>
        private void ApplyText(int i)
        {
            if (updating || i >= editors.Count) { return; }
            try
            {
                string text = editors[i].Text;
                Color color;
                if (Format == ColorFormat.HEX)
                {
                    if (ColorConverter.ConvertFromString(text) is Color hex) { color = hex; }
                    else return;
                }
                else
                {
                    if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) || !double.IsFinite(value)) { Refresh(true); return; }
                    double[] values = ColorFormats.Values(SelectedColor, Format);
                    (double min, double max) = ColorFormats.Range(Format, i);
                    values[i] = Math.Clamp(value, min, max);
                    color = ColorFormats.FromValues(Format, values, SelectedColor.ScA);
                }
                if (color != SelectedColor) { Choose(color); }
            }
            catch (FormatException) { }
            Refresh(true);
        }

        /// <summary>
        /// Without force, a field with keyboard focus keeps the user's partial text; force rewrites
        /// every field. The updating flag also stops nested refreshes from writes made here.
        /// </summary>
        private void Refresh(bool force = false)
        {
            if (updating) { return; }
            updating = true;
            try
            {
                Color c = SelectedColor; current.Background = new SolidColorBrush(c); previous.Background = new SolidColorBrush(previousColor);
                hexLabel.Text = ColorFormats.Hex(c); double[] values = ColorFormats.Values(c, Format);
                for (int i = 0; i < editors.Count; i++)
                {
                    if (force || !editors[i].IsKeyboardFocusWithin) { editors[i].Text = Format == ColorFormat.HEX ? ColorFormats.Hex(c) : ColorFormats.Number(values[i], Format); }
                    if (i < tracks.Count)
                    {
                        ComponentTrack track = tracks[i]; track.Value = values[i];
                        LinearGradientBrush gradient = new() { StartPoint = new(0, .5), EndPoint = new(1, .5) };
                        double[] probe = (double[])values.Clone();
                        // Nine stops at 0, 1/8 … 1 vary only this component across its range with
                        // the others held, at full alpha, so each track shows the colors it would
                        // reach.
                        for (int step = 0; step <= 8; step++) { probe[i] = track.Minimum + (track.Maximum - track.Minimum) * step / 8; gradient.GradientStops.Add(new(ColorFormats.FromValues(Format, probe, 1), step / 8d)); }
                        gradient.Freeze(); track.Gradient = gradient; track.InvalidateVisual();
                    }
                }
                details.Text = "HSV  " + ColorFormats.Format(c, ColorFormat.HSV) + "\nLAB  " + ColorFormats.Format(c, ColorFormat.LAB);
            }
            finally { updating = false; }
        }

        private void RefreshHistory()
        {
            Fill(pinned, Settings.Pinned, true);
            // Recent colors come from the host provider when one is set, converted to hex strings;
            // otherwise from the settings list. Presets exist only through the provider, and an
            // empty preset list hides the preset section and its label.
            Fill(history, RecentProvider?.Invoke().Select(ColorFormats.Hex).ToList() ?? Settings.Recent, false);
            Fill(presets, (PresetProvider?.Invoke().Select(ColorFormats.Hex).ToList()) ?? new(), true);
            presetLabel.Visibility = presets.Visibility = presets.Children.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        private void Fill(WrapPanel panel, List<string> colors, bool isPinned)
        {
            panel.Children.Clear();
            foreach (string hex in colors.ToArray())
            {
                try
                {
                    // Stored strings that do not parse as colors are skipped, whether
                    // ColorConverter returns another type or throws.
                    if (ColorConverter.ConvertFromString(hex) is not Color c) { continue; }
                    Border swatch = new()
                    {
                        Width = 22, Height = 22, Margin = new(0, 2, 4, 2), CornerRadius = new(2), Background = new SolidColorBrush(c),
                        BorderBrush = Edge, BorderThickness = new(1), ToolTip = hex, Cursor = Cursors.Hand
                    };
                    swatch.MouseLeftButtonUp += (_, _) => Choose(c);
                    ContextMenu menu = NewMenu();
                    menu.Items.Add(CopyMenu(c));
                    // The Pin or Unpin header is fixed when the swatch is built, from the
                    // settings' pinned list at that moment.
                    MenuItem pin = new() { Header = Settings.Pinned.Contains(hex) ? "Unpin" : "Pin" };
                    pin.Click += (_, _) => Settings.TogglePin(hex);
                    menu.Items.Add(pin);
                    if (!isPinned)
                    {
                        MenuItem remove = new() { Header = "Remove from history" };
                        remove.Click += (_, _) =>
                        {
                            // A host-owned recent list is not watched here, so the panels are
                            // rebuilt after the callback; in the settings branch the rebuild comes
                            // from PreferenceChanged when Recent is reported changed.
                            if (RemoveRecentColor is not null)
                            {
                                RemoveRecentColor(c);
                                RefreshHistory();
                            }
                            else { Settings.RemoveRecent(hex); }
                        };
                        menu.Items.Add(remove);
                    }
                    swatch.ContextMenu = menu;
                    panel.Children.Add(swatch);
                }
                catch (FormatException) { }
            }
        }

        private void Begin()
        {
            // A nested Begin, such as a wheel step or Choose during a drag, keeps the earliest
            // start color, so Cancel returns to the color before the whole interaction.
            if (interacting) { return; }
            startColor = SelectedColor;
            interacting = true;
        }

        private void Cancel()
        {
            // Without an open interaction there is nothing to restore; previousColor is left
            // unchanged and nothing is recorded.
            if (!interacting) { return; }
            SetCurrentValue(SelectedColorProperty, startColor);
            interacting = false;
            Refresh(true);
        }

        /// <summary>
        /// A one-step interaction: the start color becomes previousColor and the new color is
        /// recorded as recent.
        /// </summary>
        private void Choose(Color c)
        {
            bool nested = interacting;
            Begin();
            SetCurrentValue(SelectedColorProperty, c);
            if (!nested) { Commit(); }
        }

        private void Commit()
        {
            if (interacting)
            {
                // previousColor is updated even when the color did not change, so a click on the
                // surface that leaves the color as it was makes both swatches match.
                previousColor = startColor;
                interacting = false;
                // An unchanged color records no recent entry and raises no event. A Commit with no
                // open interaction skips this block and always records and raises.
                if (startColor == SelectedColor) { Refresh(); return; }
            }
            // Host-owned recent colors are not observed, hence the explicit rebuild; the settings
            // branch relies on the Recent notification.
            if (RememberColor is not null) { RememberColor(SelectedColor); RefreshHistory(); }
            else { Settings.Remember(SelectedColor); }
            Refresh();
            InteractionCompleted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Identifies the <see cref="SelectedColor"/> dependency property.</summary>
        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(nameof(SelectedColor), typeof(Color), typeof(ColorPicker),
            new FrameworkPropertyMetadata(Color.FromRgb(120, 50, 230), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, e) => { var control = (ColorPicker)d; control.Refresh(); control.ColorChanged?.Invoke((Color)e.NewValue); }));

        /// <summary>Identifies the preferences object injected by the host.</summary>
        public static readonly DependencyProperty PreferencesProperty = DependencyProperty.Register(nameof(Preferences), typeof(PickerPreferences), typeof(ColorPicker),
            new PropertyMetadata(null, (d, _) => ((ColorPicker)d).AttachPreferences()));
    }
}
