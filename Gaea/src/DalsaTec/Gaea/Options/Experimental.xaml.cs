using DalsaTec.Gaea.Engine;
using System.Windows;
using System.Windows.Controls;

namespace DalsaTec.Gaea.Options;

/// <summary>
/// Interaction logic for Experimental.xaml
/// </summary>
public partial class ExperimentalTab : UserControl, IOptionsTab
{
	#region Constructor
	public ExperimentalTab()
	{
		InitializeComponent();
	}
	#endregion

	/// <summary>
	/// Two of these flags are held in PluginRegistry.Preferences and two in User.Options, so each one has to
	/// be read from and written to the same store.
	/// </summary>
	public void LoadSettings()
	{
		chkNewAutolayout.IsChecked = User.Options.Graph.NewAutolayout;
		chkAllowValuesBeyondRange.IsChecked = PluginRegistry.Preferences.AllowSliderValuesBeyondRange;
		chkAllowHeightfieldValuesBeyondRange.IsChecked = PluginRegistry.Preferences.AllowHeightfieldValuesBeyondRange;
		chkRankedSearch.IsChecked = User.Options.Toolbox.RankedSearch;
	}
	public void SaveSettings()
	{
		User.Options.Graph.NewAutolayout = chkNewAutolayout.IsChecked();
		User.Options.Toolbox.RankedSearch = chkRankedSearch.IsChecked();
		PluginRegistry.Preferences.AllowSliderValuesBeyondRange = chkAllowValuesBeyondRange.IsChecked();
		PluginRegistry.Preferences.AllowHeightfieldValuesBeyondRange = chkAllowHeightfieldValuesBeyondRange.IsChecked();
	}
	public void ResetDefaults()
	{
		var defaults = new Options();
		// The beyond-range defaults come from a new Preferences, not from Options, because that is
		// where they are kept.
		var gfx = new Preferences();

		chkNewAutolayout.IsChecked = defaults.Graph.NewAutolayout;
		chkRankedSearch.IsChecked = defaults.Toolbox.RankedSearch;
		chkAllowValuesBeyondRange.IsChecked = gfx.AllowSliderValuesBeyondRange;
		chkAllowHeightfieldValuesBeyondRange.IsChecked = gfx.AllowHeightfieldValuesBeyondRange;
	}
}
