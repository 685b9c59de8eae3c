/*
 * Copies interface options and node shortcode overrides between User.Options or
 * NodeShortcodeManager and this tab's controls. LoadSettings fills the controls and SaveSettings
 * writes them back. ResetDefaults only refills the interface controls from a fresh Options
 * instance, so nothing is stored until a later save.
 */
using System.Windows;
using System.Windows.Controls;
using DalsaTec.Gaea.Controls;

namespace DalsaTec.Gaea.Options;

/// <summary>
/// Interaction logic for Customize.xaml
/// </summary>
public partial class CustomizeTab : UserControl, IOptionsTab
{
	#region Constructor
	public CustomizeTab()
	{
		InitializeComponent();
	}
	#endregion

	public void LoadSettings()
	{
		chkDisableAnimations.IsChecked = User.Options.Interface.DisableAnimations;

		chkCompactUI.IsChecked = User.Options.Interface.CompactUI;
		chkShowOSD.IsChecked = User.Options.Interface.ShowOSD;
		numOSDColumns.Value = User.Options.Interface.OSDColumns;
		chkExpanderSolo.IsChecked = User.Options.Interface.ExpanderSoloMode;
		chkPreferDropdowns.IsChecked = User.Options.Interface.PreferDropdowns;

		// The editor gets its own ordinal-keyed copy of the overrides, so changes made to that
		// dictionary do not reach NodeShortcodeManager.Overrides unless SaveSettings succeeds.
		shortcuts.Load(NodeShortcodeManager.Default, new Dictionary<string, string>(NodeShortcodeManager.Overrides, StringComparer.Ordinal));
	}
	public void SaveSettings()
	{
		User.Options.Interface.DisableAnimations = chkDisableAnimations.IsChecked();

		User.Options.Interface.CompactUI = chkCompactUI.IsChecked();
		User.Options.Interface.ShowOSD = chkShowOSD.IsChecked();
		User.Options.Interface.OSDColumns = (int)numOSDColumns.Value;
		User.Options.Interface.ExpanderSoloMode = chkExpanderSolo.IsChecked();
		User.Options.Interface.PreferDropdowns = chkPreferDropdowns.IsChecked();

		// Shortcode overrides
		shortcuts.TryGetOverrides(out var overrides, out var validationError);
		// When the editor reports a validation error, nothing is saved and the error is shown; the
		// earlier overrides stay in force, while the interface options above are still written.
		if (validationError == null)
		{
			NodeShortcodeManager.Save(overrides);

			// After a successful save, the search index is rebuilt only when the current search
			// manager is a NodeSearchManager; any other manager is left as it is.
			if (O.Graph.SearchX.Manager is NodeSearchManager manager)
			{
				manager.RebuildIndex(); 
			}
		}
		else
		{
			MboxService.MBox(this, validationError, "Gaea");
		}
	}
	/// <summary>
	/// The shortcode editor is not reset here, so only the interface controls return to defaults.
	/// </summary>
	public void ResetDefaults()
	{
		var defaults = new Options();

		chkPreferDropdowns.IsChecked = defaults.Interface.PreferDropdowns;

		chkDisableAnimations.IsChecked = defaults.Interface.DisableAnimations;
		chkCompactUI.IsChecked = defaults.Interface.CompactUI;
		chkShowOSD.IsChecked = defaults.Interface.ShowOSD;
		numOSDColumns.Value = defaults.Interface.OSDColumns;
		chkExpanderSolo.IsChecked = defaults.Interface.ExpanderSoloMode;
	}
}
