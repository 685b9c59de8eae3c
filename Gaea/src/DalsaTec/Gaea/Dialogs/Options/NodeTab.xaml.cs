/*
 * Maps the node editor checkboxes and the node style list to User.Options. LoadSettings copies the
 * options into the controls, and SaveSettings copies them back. A change of node style also
 * rebuilds the graph. ResetDefaults only fills the controls from a freshly constructed Options
 * instance, so nothing is stored until SaveSettings runs.
 */
using System.Windows;
using DalsaTec.Gaea.UI;

// ReSharper disable AccessToDisposedClosure

namespace DalsaTec.Gaea.Dialogs.Options;

/// <summary>
/// Interaction logic for NodeTab.xaml
/// </summary>
public partial class NodeTab : IOptionsTab
{
    public NodeTab() => this.InitializeComponent();

    #region IOptionsTab Members

    public void LoadSettings()
    {
        this.chkBuildShine.IsChecked = User.Options.BuildShine;
        // Index 1 means classic style and 0 means the other style; SaveSettings and ResetDefaults
        // use the same mapping.
        this.lstNodeStyle.SelectedIndex = User.Options.ClassicNodeStyle ? 1 : 0;
        this.chkShowBuildTime.IsChecked = User.Options.ShowBuildTime;
        this.chkPreciseValue.IsChecked = User.Options.PreciseValue;
        this.chkAcceptOnLostFocus.IsChecked = User.Options.AcceptOnLostFocus;
        this.chkSliderSeed.IsChecked = User.Options.SliderSeed;
        this.chkSnapPort.IsChecked = User.Options.SnapToPorts;
        this.chkDoubleClickConnect.IsChecked = User.Options.DoubleClickConnect;
        this.chkShowMaskPort.IsChecked = User.Options.AlwaysShowMaskPort;
        // The handler is attached after the stored value is set, so loading a checked option shows
        // no message. It also fires when ResetDefaults checks the box.
        this.chkShowMaskPort.Checked += this.ChkShowMaskPort_Checked;
    }

    private void ChkShowMaskPort_Checked(object sender, RoutedEventArgs e) => this.MBox("This will only be visible on Nodes added afterwards.");

    public void SaveSettings()
    {
        User.Options.PreciseValue = this.chkPreciseValue.IsChecked();
        bool isClassicStyle = this.lstNodeStyle.SelectedIndex == 1;
        User.Options.ShowBuildTime = this.chkShowBuildTime.IsChecked();
        User.Options.AlwaysShowMaskPort = this.chkShowMaskPort.IsChecked();
        User.Options.BuildShine = this.chkBuildShine.IsChecked();
        // Rebuilds the graph only when the style actually changes, which avoids a rebuild on every
        // save. The return value of Reconstruct is discarded.
        if (User.Options.ClassicNodeStyle != isClassicStyle)
        {
            User.Options.ClassicNodeStyle = isClassicStyle;
            _ = O.Graph.Reconstruct();
        }

        User.Options.SliderSeed = this.chkSliderSeed.IsChecked();
        User.Options.DoubleClickConnect = this.chkDoubleClickConnect.IsChecked();
        User.Options.SnapToPorts = this.chkSnapPort.IsChecked();
        User.Options.AcceptOnLostFocus = this.chkAcceptOnLostFocus.IsChecked();
    }

    public void ResetDefaults()
    {
        // A new Options instance carries the default values and leaves User.Options unchanged.
        UI.Options.Options tempOptions = new();
        this.chkSnapPort.IsChecked = tempOptions.SnapToPorts;
        this.chkBuildShine.IsChecked = tempOptions.BuildShine;
        this.chkShowMaskPort.IsChecked = tempOptions.AlwaysShowMaskPort;
        this.chkDoubleClickConnect.IsChecked = tempOptions.DoubleClickConnect;
        this.chkAcceptOnLostFocus.IsChecked = tempOptions.AcceptOnLostFocus;
        this.lstNodeStyle.SelectedIndex = tempOptions.ClassicNodeStyle ? 1 : 0;
        this.chkSliderSeed.IsChecked = tempOptions.SliderSeed;
        this.chkPreciseValue.IsChecked = tempOptions.PreciseValue;
        this.chkShowBuildTime.IsChecked = tempOptions.ShowBuildTime;
    }

    #endregion
}
