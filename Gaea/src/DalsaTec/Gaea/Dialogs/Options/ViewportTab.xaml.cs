/*
 * Moves viewport display preferences between UI.User.Options and this tab's controls, and pushes
 * some settings to the running viewport. Background color edits are sent right away through
 * SendColorToUnity on every value change. Cancel therefore restores the stored color and sends it
 * again to undo the live preview. SaveSettings also applies the mask gradient to the sky and
 * toggles the gizmo, while the other settings are only stored.
 */
using DarkNet;
using Newtonsoft.Json;
using DalsaTec.Gaea.Dialogs.Pro.Options;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.UI.Options;
using DalsaTec.Gaea.UI.Utilities;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace DalsaTec.Gaea.Dialogs.Options
{
    /// <summary>
    /// Interaction logic for ViewportTab.xaml
    /// </summary>
    public partial class ViewportTab : UserControl, IOptionsTab
    {
        public ViewportTab()
        {
            InitializeComponent();
        }

        public void LoadSettings()
        {
            chkDontClearViewport.IsChecked = UI.User.Options.DontClearViewport;
            viewportBG.Value = UI.User.Options.ViewportBackground.ToWPFColor().ToSolidColorBrush();
            lstViewportQuality.SelectedIndex = UI.User.Options.ViewportQuality;
            lstMaskGradient.SelectedIndex = UI.User.Options.MaskGradient;
            chkCompass.IsChecked = UI.User.Options.ShowCompass;
            chkGrid.IsChecked = UI.User.Options.ShowGrid;
            chkPlace.IsChecked = UI.User.Options.ShowPlace;
            chkConserveMemory.IsChecked = UI.User.Options.PreventHiRes;
            lstGizmo.SelectedIndex = UI.User.Options.GizmoType;

        }

        public void SaveSettings()
        {
            UI.User.Options.ViewportBackground = viewportBG.Value.ToColor();
            UI.User.Options.ViewportQuality = lstViewportQuality.SelectedIndex;
            UI.User.Options.DontClearViewport = WPF.IsChecked(chkDontClearViewport);
            UI.User.Options.ShowGrid = WPF.IsChecked(chkGrid);
            UI.User.Options.ShowCompass = WPF.IsChecked(chkCompass);
            UI.User.Options.ShowPlace = WPF.IsChecked(chkPlace);
            UI.User.Options.PreventHiRes = WPF.IsChecked(chkConserveMemory);
            UI.User.Options.MaskGradient = lstMaskGradient.SelectedIndex;
            // Stores the index first, then casts it to the MaskGradient enum for the sky. The list
            // order must therefore match the enum order.
            O.ViewportArea.sky.MaskGradient = (MaskGradient)UI.User.Options.MaskGradient;
            UI.User.Options.GizmoType = lstGizmo.SelectedIndex;
            // The gizmo is shown only when the second list entry (index 1) is selected.
            Unity.ShowGizmo(UI.User.Options.GizmoType == 1);
        }

        public void Cancel()
        {
            // Undoes any live preview sent while the user was picking a color, because the stored
            // background was never changed.
            viewportBG.Value = UI.User.Options.ViewportBackground.ToWPFColor().ToSolidColorBrush();
            SendColorToUnity();
        }

        /// <summary>
        /// Fills the controls from a new Options instance without writing to UI.User.Options.
        /// Nothing is stored until SaveSettings runs.
        /// </summary>
        public void ResetDefaults()
        {
            UI.Options.Options options = new UI.Options.Options();

            viewportBG.Value = options.ViewportBackground.ToWPFColor().ToSolidColorBrush();
            lstViewportQuality.SelectedIndex = options.ViewportQuality;
            chkDontClearViewport.IsChecked = options.DontClearViewport;
            chkGrid.IsChecked = options.ShowGrid;
            chkCompass.IsChecked = options.ShowCompass;
            chkPlace.IsChecked = options.ShowPlace;
            chkConserveMemory.IsChecked = options.PreventHiRes;
            lstMaskGradient.SelectedIndex = options.MaskGradient;
            lstGizmo.SelectedIndex = options.GizmoType;


        }

        private void btnResetViewportColor_Click(object sender, RoutedEventArgs e)
        {
            // Builds the reset color from the fixed value 25 and sends it right away, so the
            // viewport updates before saving.
            viewportBG.Value = new Gaea.Engine.Fx.Color(25).ToWPFColor().ToSolidColorBrush();
            SendColorToUnity();
        }

        private void ViewportBG_OnValueChanged(object sender, Color color)
        {
            SendColorToUnity();
        }


        private void SendColorToUnity()
        {
            // Converts each 0–255 channel to a 0–1 float in R, G, B order; for example, R = 255
            // becomes 1.0 and R = 25 becomes about 0.098.
            System.Collections.Generic.List<byte> bytes = new List<byte>();

            DalsaTec.Gaea.Engine.Fx.Color color = viewportBG.Value.ToColor();
            bytes.AddFloatToBytes(color.R / 255f);
            bytes.AddFloatToBytes(color.G / 255f);
            bytes.AddFloatToBytes(color.B / 255f);

            // Sends the packed floats with message id 65. Alpha is not included.
            Comms.Send(65, bytes.ToArray());
        }
    }
}
