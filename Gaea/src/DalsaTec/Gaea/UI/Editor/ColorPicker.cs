using ActiproSoftware.Windows.Controls.ColorSelection;
using DalsaTec.Gaea.UI.Controls;
using DalsaTec.Gaea.UI.Utilities;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace DalsaTec.Gaea.UI.Editor
{
    /// <summary>
    /// Color picker, containing a mini popup.
    /// </summary>
    public class ColorPicker : Button
    {
        /// <summary>
        /// The popup.
        /// </summary>
        public Popup popup;

        /// <summary>
        /// The mcp.
        /// </summary>
        public MinimalColorPicker mcp;

        /// <summary>
        /// Whether the popup last closed on a mouse press over the button.
        /// </summary>
        private bool closedOnButton;

        /// <summary>
        /// Initializes a new instance of the <see cref="ColorPicker"/> class.
        /// </summary>
        public ColorPicker()
        {
            // StaysOpen is false, so clicking elsewhere closes the popup without a click on the
            // button.
            this.popup = new Popup() { PlacementTarget = this, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true, MinHeight = 155 };
            this.popup.Opened += Popup_Opened;
            this.popup.Closed += Popup_Closed;
            // Width and Height are read before layout here and may be NaN; the Opened handler sets
            // the real size.
            this.mcp = new MinimalColorPicker { Width = this.Width, Height = this.Height };
            this.popup.Child = this.mcp;
            this.mcp.OnColorUpdate += Mcp_OnColorUpdate;
        }

        /// <summary>
        /// Handles the Opened event of the Popup control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void Popup_Opened(object sender, EventArgs e)
        {
            // Scales the popup content by the shell UI scale so it matches the button's on-screen
            // width.
            this.mcp.Width = this.ActualWidth * O.Shell.UIScale;
            this.mcp.Height = this.mcp.ActualHeight;
        }

        /// <summary>
        /// Handles the Closed event of the Popup control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void Popup_Closed(object sender, EventArgs e)
        {
            this.closedOnButton = Mouse.LeftButton == MouseButtonState.Pressed && new Rect(this.RenderSize).Contains(Mouse.GetPosition(this));
        }

        /// <summary>
        /// Handles the OnColorUpdate event of the Mcp control.
        /// </summary>
        /// <param name="color">The color.</param>
        private void Mcp_OnColorUpdate(Color color)
        {
            this.Background = new SolidColorBrush(color);

            // Average brightness inverted, e.g. R=200, G=100, B=0 gives 255 - 100 = 155, so the
            // label stays readable on both dark and light backgrounds.
            float inveseBrightness = 255 - ((color.R + color.G + color.B) / 3f);

            this.Foreground = new SolidColorBrush(new Color() { A = 255, R = (byte)inveseBrightness, G = (byte)inveseBrightness, B = (byte)inveseBrightness });

            OnValueChanged(this, color);
        }

        /// <summary>
        /// Called when button is pressed, toggles the popup.
        /// </summary>
        protected override void OnClick()
        {
            // A second click closes the popup; the popup has already closed itself, so it is not reopened.
            if (this.closedOnButton)
            {
                this.closedOnButton = false;
                return;
            }

            this.popup.IsOpen = !this.popup.IsOpen;
        }

        /// <summary>
        /// Occurs when [value changed].
        /// </summary>
        public event ValueChangedHandler ValueChanged;

        /// <summary>
        /// Delegate that represents the Value Changed event.
        /// </summary>
        /// <param name="sender">The sender</param>
        public delegate void ValueChangedHandler(object sender, Color color);

        /// <summary>
        /// This method is invoked when the ValueChanged event is required.
        /// </summary>
        /// <param name="sender"></param>
        internal virtual void OnValueChanged(object sender, Color color)
        {
            // Always reports this control as the sender, whatever sender was passed in.
            ValueChanged?.Invoke(this, color);
        }
    }
}
