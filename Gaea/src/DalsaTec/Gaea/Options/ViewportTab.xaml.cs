/*
 * Edits viewport, toolbar and mask-gradient preferences. LoadSettings fills the controls from
 * User.Options. SaveSettings writes them back and then pushes the results to live objects: the 2D
 * view's mask color, the viewport's FXAA settings, the plugin preference defaults and the 3D gizmo
 * feature flag. The background color is handled differently, because each picker change is applied
 * to the live viewport at once, so Cancel and the reset paths reapply it. The two camera fields
 * show the same value as an angle and as a focal length, and each change handler converts one into
 * the other.
 */
#region Using directives

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing;
using DalsaTec.Gaea.Render;
using DalsaTec.Gaea.Toolbars;
using Color = System.Windows.Media.Color;

#endregion

namespace DalsaTec.Gaea.Options
{
    /// <summary>
    /// Interaction logic for Viewport.xaml
    /// </summary>
    public partial class ViewportTab : UserControl, IOptionsTab
    {

        /// <summary>
        /// Mask gradient index captured at the last LoadSettings.
        /// </summary>
        private int _originalMaskGradient;

        public ViewportTab()
        {
            InitializeComponent();
        }

        public void LoadSettings()
        {
            chkClearViewportOnUnselect.IsChecked = User.Options.Viewport.ClearOnDeselect;
            chkGrid.IsChecked = User.Options.Viewport.ShowGrid;
            chkCompass.IsChecked = User.Options.Viewport.ShowCompass;
            chkPlace.IsChecked = User.Options.Viewport.ShowGround;
            chkRegionReference.IsChecked = User.Options.Viewport.ShowRegionReferenceImage;

            numRegionOpacity.Value = User.Options.Viewport.RegionReferenceImageOpacity;
            numCameraFov.Value = User.Options.Viewport.CameraFOV;
            lstToolbarPlacement.SelectedIndex = (int)User.Options.Viewport.Toolbar.Placement;
            // Horizontal is index 0; any other orientation shows as index 1, and SaveSettings maps
            // index 0 back to horizontal and all others to vertical.
            lstToolbarOrientation.SelectedIndex = User.Options.Viewport.Toolbar.Orientation == Orientation.Horizontal ? 0 : 1;
            chkRuler.IsChecked = User.Options.Viewport.ShowRuler;

            viewportBG.Background = WPF.ToWPFColor(User.Options.Viewport.Background).ToSolidColorBrush();
            // The quality index is stored as the option value itself; SaveSettings derives the
            // FXAA state from it.
            lstViewportQuality.SelectedIndex = User.Options.Viewport.Quality;

            lstMaskGradient.SelectedIndex = User.Options.Nodes.MaskGradient;
            lstGizmo.SelectedIndex = User.Options.Viewport.GizmoType;

            _originalMaskGradient = User.Options.Nodes.MaskGradient;
            lstMaskGradient.SelectedIndex = _originalMaskGradient;
        }

        public void SaveSettings()
        {
            var maskGradientChanged = User.Options.Nodes.MaskGradient != lstMaskGradient.SelectedIndex;

            // Takes the color from the picker, which may already have been applied live by
            // SetViewportBackgroundColor.
            User.Options.Viewport.Background = viewportBG.Background.ToColor();
            User.Options.Nodes.MaskGradient = lstMaskGradient.SelectedIndex;
            User.Options.Viewport.ClearOnDeselect = WPF.IsChecked(chkClearViewportOnUnselect);
            User.Options.Viewport.ShowGrid = WPF.IsChecked(chkGrid);
            User.Options.Viewport.ShowCompass = WPF.IsChecked(chkCompass);
            User.Options.Viewport.ShowGround = WPF.IsChecked(chkPlace);
            User.Options.Viewport.ShowRuler = WPF.IsChecked(chkRuler);
            User.Options.Viewport.Quality = lstViewportQuality.SelectedIndex;
            User.Options.Viewport.GizmoType = lstGizmo.SelectedIndex;
            User.Options.Viewport.ShowRegionReferenceImage = WPF.IsChecked(chkRegionReference);
            User.Options.Viewport.RegionReferenceImageOpacity = (float)numRegionOpacity.Value;
            User.Options.Viewport.CameraFOV = (float)numCameraFov.Value;
            User.Options.Viewport.Toolbar.Placement = (ToolbarPlacement)lstToolbarPlacement.SelectedIndex;
            User.Options.Viewport.Toolbar.Orientation = lstToolbarOrientation.SelectedIndex == 0 ? Orientation.Horizontal : Orientation.Vertical;

            // Re-renders the 2D view only when the gradient actually changed, a 2D view exists and
            // it is not showing the "Out" port.
            if (maskGradientChanged && O.View2D != null && O.View2D.CurrentPort != "Out")
            {
                O.Shell.SetMaskColor(lstMaskGradient.SelectedIndex);
                O.View2D.Rerender();
            }

            // Quality 0 turns FXAA off; higher indices map to FxaaQuality value Quality - 1, so
            // index 2 gives enum value 1.
            O.Viewport.EnableFxaa = User.Options.Viewport.Quality > 0;
            O.Viewport.FxaaQuality = (FxaaQuality)(User.Options.Viewport.Quality - 1);

            PluginRegistry.Preferences.Defaults.ShowRegionReferenceImage = User.Options.Viewport.ShowRegionReferenceImage;
            // Gizmo index 1 selects the 3D gizmo; any other index clears the flag.
            Features.Use3DGizmo = User.Options.Viewport.GizmoType == 1;
        }

        /// <summary>
        /// Converts the angle to an equivalent focal length with ViewportControl's conversion so
        /// both fields describe the same camera.
        /// </summary>
        private void QpCamFOV_OnValueChanged(object sender)
        {
            // Update FOV in mm when FOV changes
            numCameraFovmm.Value = ViewportControl.FovToFocalLength(numCameraFov.Value);
        }

        /// <summary>
        /// Reverse of QpCamFOV_OnValueChanged: turns the focal length back into a field-of-view
        /// angle.
        /// </summary>
        private void QpCamFOVmm_OnValueChanged(object sender)
        {
            // Update FOV when FOV in mm changes
            numCameraFov.Value = ViewportControl.FocalLengthToFov(numCameraFovmm.Value);
        }

        /// <summary>
        /// Background edits reach the live viewport as they happen, so cancelling restores the
        /// stored color in both the picker and the viewport. The other settings only reach live
        /// objects in SaveSettings and need no undo here.
        /// </summary>
        public void Cancel()
        {
            viewportBG.Background = WPF.ToWPFColor(User.Options.Viewport.Background).ToSolidColorBrush();
            SetViewportBackgroundColor();
        }

        /// <summary>
        /// Fills the controls from a new Options instance without saving. The background is the
        /// exception: it is built from the same constant color as the reset button rather than read
        /// from opt, and it is applied to the live viewport at once.
        /// </summary>
        public void ResetDefaults()
        {
            // Load defaults
            var opt = new Options();

            chkClearViewportOnUnselect.IsChecked = opt.Viewport.ClearOnDeselect;
            chkGrid.IsChecked = opt.Viewport.ShowGrid;
            chkCompass.IsChecked = opt.Viewport.ShowCompass;
            chkPlace.IsChecked = opt.Viewport.ShowGround;
            chkRuler.IsChecked = opt.Viewport.ShowRuler;
            chkRegionReference.IsChecked = opt.Viewport.ShowRegionReferenceImage;

            numRegionOpacity.Value = opt.Viewport.RegionReferenceImageOpacity;
            numCameraFov.Value = opt.Viewport.CameraFOV;
            lstToolbarPlacement.SelectedIndex = (int)opt.Viewport.Toolbar.Placement;
            lstToolbarOrientation.SelectedIndex = opt.Viewport.Toolbar.Orientation == Orientation.Horizontal ? 0 : 1;

            viewportBG.Background = WPF.ToWPFColor(new Engine.Color(0.01960784f)).ToSolidColorBrush();
            lstViewportQuality.SelectedIndex = opt.Viewport.Quality;

            lstMaskGradient.SelectedIndex = opt.Nodes.MaskGradient;
            lstGizmo.SelectedIndex = opt.Viewport.GizmoType;

            SetViewportBackgroundColor();
        }

        private void btnResetViewportColor_Click(object sender, RoutedEventArgs e)
        {
            viewportBG.Background = WPF.ToWPFColor(new Engine.Color(0.01960784f)).ToSolidColorBrush();
            SetViewportBackgroundColor();
        }

        private void ViewportBG_OnValueChanged(object sender, Color color)
        {
            SetViewportBackgroundColor();
        }

        /// <summary>
        /// Applies the picker color to the live viewport, passing only R, G and B; does nothing
        /// when no viewport exists yet.
        /// </summary>
        private void SetViewportBackgroundColor()
        {
            var newColor = viewportBG.Background.ToColor();
            if (O.Viewport == null) return;
            O.Viewport.bgColor = new Float3(newColor.R, newColor.G, newColor.B);
        }
    }
}
