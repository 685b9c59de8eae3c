/*
 * Moves the viewport navigation settings between User.Options.Navigation and the tab's controls.
 * LoadSettings fills the controls from the stored options, ResetDefaults fills them from a newly
 * constructed Options, and SaveSettings writes the controls back. Neither load nor reset changes
 * the stored options, so nothing takes effect until SaveSettings runs. Mouse-button settings pass
 * through two static helpers because the rows of the button lists are not in the same order as the
 * stored button ids.
 */
using System.Windows.Controls;
using DalsaTec.Gaea.Options;

namespace DalsaTec.Gaea.Options;

public partial class NavigationTab : UserControl, IOptionsTab
{
    public NavigationTab()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Each stored button id becomes a list row through GetIndexByButton, which swaps ids 1 and 2:
    /// a RotateButton of 1 selects row 2, 2 selects row 1, and 0 or any other id, such as 5,
    /// selects row 0.
    /// </summary>
    public void LoadSettings()
    {
        // Rotation.
        lstRotate.SelectedIndex = GetIndexByButton(User.Options.Navigation.RotateButton);
        // The Alt options are read from the control's Value rather than IsChecked, and are copied
        // across without any translation.
        chkAltRotate.Value = User.Options.Navigation.AltRotate;

        // Panning.
        lstPan.SelectedIndex = GetIndexByButton(User.Options.Navigation.PanButton);
        chkAltPan.Value = User.Options.Navigation.AltPan;

        // Zoom.
        lstZoom.SelectedIndex = GetIndexByButton(User.Options.Navigation.ZoomButton);
        chkAltZoom.Value = User.Options.Navigation.AltZoom;

        // Sensitivity.
        sliRotateSensitivity.Value = User.Options.Navigation.RotateSensitivity;
        sliPanSensitivity.Value = User.Options.Navigation.PanSensitivity;
        sliZoomSensitivity.Value = User.Options.Navigation.ZoomSensitivity;
        numMoveSensitivity.Value = User.Options.Navigation.MoveSensitivity;

        // Toggles.
        chkInvertYAxis.IsChecked = User.Options.Navigation.InvertY;
        chkFlipQE.IsChecked = User.Options.Navigation.FlipQE;
        chkInvertZoom.IsChecked = User.Options.Navigation.InvertZoom;
        chkShowNavigationHint.IsChecked = User.Options.Navigation.ShowNavigationHint;
    }

    /// <summary>
    /// GetButtonByIndex undoes the swap, so row 2 saves as id 1 and row 1 as id 2. A row of -1 (no
    /// selection) or any other row saves as 0, so an unrecognized stored id that loaded as row 0 is
    /// written back as 0.
    /// </summary>
    public void SaveSettings()
    {
        // Rotation.
        User.Options.Navigation.RotateButton = GetButtonByIndex(lstRotate.SelectedIndex);
        User.Options.Navigation.AltRotate = chkAltRotate.Value;

        // Panning.
        User.Options.Navigation.PanButton = GetButtonByIndex(lstPan.SelectedIndex);
        User.Options.Navigation.AltPan = chkAltPan.Value;

        // Zoom.
        User.Options.Navigation.ZoomButton = GetButtonByIndex(lstZoom.SelectedIndex);
        User.Options.Navigation.AltZoom = chkAltZoom.Value;

        // Sensitivity.
        User.Options.Navigation.RotateSensitivity = (float) sliRotateSensitivity.Value;
        // Slider values are doubles and the cast narrows them to float for storage.
        User.Options.Navigation.PanSensitivity = (float) sliPanSensitivity.Value;
        User.Options.Navigation.ZoomSensitivity = (float) sliZoomSensitivity.Value;
        User.Options.Navigation.MoveSensitivity = (float) numMoveSensitivity.Value;

        // Toggles.
        User.Options.Navigation.InvertY = WPF.IsChecked(chkInvertYAxis);
        User.Options.Navigation.FlipQE = WPF.IsChecked(chkFlipQE);
        User.Options.Navigation.InvertZoom = WPF.IsChecked(chkInvertZoom);
        User.Options.Navigation.ShowNavigationHint = WPF.IsChecked(chkShowNavigationHint);
    }

    public void ResetDefaults()
    {
        // Defaults come from a new Options instance rather than from User.Options. Only the
        // controls change here, so the reset is kept only if SaveSettings runs afterwards.
        Options defaultOptions = new();

        // Rotation.
        lstRotate.SelectedIndex = GetIndexByButton(defaultOptions.Navigation.RotateButton);
        chkAltRotate.Value = defaultOptions.Navigation.AltRotate;

        // Panning.
        lstPan.SelectedIndex = GetIndexByButton(defaultOptions.Navigation.PanButton);
        chkAltPan.Value = defaultOptions.Navigation.AltPan;

        // Zoom.
        lstZoom.SelectedIndex = GetIndexByButton(defaultOptions.Navigation.ZoomButton);
        chkAltZoom.Value = defaultOptions.Navigation.AltZoom;

        // Sensitivity.
        sliRotateSensitivity.Value = defaultOptions.Navigation.RotateSensitivity;
        sliPanSensitivity.Value = defaultOptions.Navigation.PanSensitivity;
        sliZoomSensitivity.Value = defaultOptions.Navigation.ZoomSensitivity;
        numMoveSensitivity.Value = defaultOptions.Navigation.MoveSensitivity;

        // Toggles.
        chkInvertYAxis.IsChecked = defaultOptions.Navigation.InvertY;
        chkFlipQE.IsChecked = defaultOptions.Navigation.FlipQE;
        chkInvertZoom.IsChecked = defaultOptions.Navigation.InvertZoom;
        chkShowNavigationHint.IsChecked = defaultOptions.Navigation.ShowNavigationHint;
    }

    /// <summary>
    /// Returns a list index by button id provided in user options.
    /// </summary>
    static int GetIndexByButton(int button) => button switch
    {
        0 => 0,
        1 => 2,
        2 => 1,
        _ => 0
    };

    /// <summary>
    /// Returns a button id provided in user options by list index.
    /// </summary>
    static int GetButtonByIndex(int button) => button switch
    {
        0 => 0,
        2 => 1,
        1 => 2,
        _ => 0
    };
}
