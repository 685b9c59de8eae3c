/*
 * Builds a color editing panel with a spectrum picker, three channel rows for blue, green and red,
 * and a hex text box, all bound two-way to the spectrum picker so an edit in any one of them shows
 * in the others. The constructor assembles the outer panel, and GetSlider builds each channel row
 * from a component slider and a per-channel text box.
 */
using ActiproSoftware.Windows.Controls.ColorSelection;
using DalsaTec.Gaea.UI.Controls;
using DalsaTec.Gaea.UI.Utilities;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace DalsaTec.Gaea.UI.Editor
{
    /// <summary>
    /// Color editor, allows you to choose an RGB value from a UI picker.
    /// </summary>
    internal class ColorEditor : ContentControl
    {
        /// <summary>
        /// The spectrum color picker control.
        /// </summary>
        internal SpectrumColorPicker spectrum;

        /// <summary>
        /// Initializes a new instance of the <see cref="ColorEditor"/> class.
        /// </summary>
        public ColorEditor()
        {
            DockPanel dp;
            TextBox t;

            this.spectrum = new() { Margin = new Thickness(3, 3, 3, 16) };

            dp = new() { Margin = new Thickness(16) };

            t = new()
            {
                Margin = new Thickness(16),
                FontSize = 73,
                FontFamily = this.FindResource("TonyOnWindows") as FontFamily,
                Foreground = this.FindResource("BorderForeground") as Brush
            };
            // With the PropertyChanged trigger and a Delay of 500, typed text reaches the picker
            // 500 ms after the last keystroke rather than only when focus leaves the box.
            t.SetBinding(TextBox.TextProperty, new Binding("SelectedRGBHex")
            {
                Source = this.spectrum,
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                Delay = 500
            });

            TextBoxFocusHelper.RegisterFocus(t);

            dp.Children.Add(t);
            // The text box and each row dock to Bottom, and Bottom-docked children stack upward in
            // the order they are added, so the hex box sits lowest with blue, green and red above
            // it.
            dp.Children.Add(GetSlider(ColorComponent.Blue, "SelectedRGBHexBlue", "BlueBrush"));
            dp.Children.Add(GetSlider(ColorComponent.Green, "SelectedRGBHexGreen", "GreenBrush"));
            dp.Children.Add(GetSlider(ColorComponent.Red, "SelectedRGBHexRed", "RedBrush"));
            // The spectrum is added last, and a DockPanel's last child fills the remaining space
            // by default.
            dp.Children.Add(this.spectrum);

            DockPanel.SetDock(this.spectrum, Dock.Top);
            DockPanel.SetDock(t, Dock.Bottom);

            this.Content = dp;
        }

        /// <summary>
        /// Gets the slider.
        /// </summary>
        /// <param name="component">The component.</param>
        /// <param name="channel">The channel.</param>
        /// <param name="brush">The brush.</param>
        /// <returns>the dock panel which was created.</returns>
        private DockPanel GetSlider(ColorComponent component, string channel, string brush)
        {
            DockPanel d = new() { Margin = new Thickness(10) };

            ColorComponentSlider c = new()
            {
                Margin = new Thickness(3, 42, 1, 3),
                VerticalAlignment = VerticalAlignment.Center,
                ColorComponent = component
            };
            // Every slider binds to the whole Color, and ColorComponent picks the channel it
            // edits, so moving one slider writes a full color back to the picker.
            c.SetBinding(ColorComponentSlider.SelectedColorProperty, new Binding("Color") { Source = this.spectrum, Mode = BindingMode.TwoWay });

            TextBox t = new()
            {
                Margin = new Thickness(10),
                FontSize = 74,
                FontFamily = this.FindResource("TonyOnWindows") as FontFamily,
                Foreground = this.FindResource(brush) as Brush,
                Width = 34,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(42, 10, 42, 10)
            };
            t.SetBinding(TextBox.TextProperty, new Binding(channel)
            {
                Source = this.spectrum,
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                Delay = 500
            });
            TextBoxFocusHelper.RegisterFocus(t);

            d.Children.Add(t);
            d.Children.Add(c);

            // The text box is added first and docked right; the slider is the last child, so it
            // fills the width that remains.
            DockPanel.SetDock(t, Dock.Right);
            DockPanel.SetDock(c, Dock.Left);
            // This dock setting takes effect when the constructor adds the row to its outer panel.
            DockPanel.SetDock(d, Dock.Bottom);

            return d;
        }
    }
}
