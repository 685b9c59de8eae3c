/*
 * Binds the Build options tab to the stored settings. LoadSettings copies values from Preferences
 * and User.Options into the checkboxes, folder picker, number box, text box and enum dropdowns,
 * and SaveSettings writes the control values back. ResetDefaults only refills the controls from
 * newly built Options and Engine.Preferences objects, so nothing stored changes until SaveSettings
 * runs. LoadEnum fills the enum dropdowns and tags each item with its value, and SelectedEnum
 * reads that tag back out.
 */
using static PluginRegistry;
using System.Windows;
using System.Windows.Controls;
using DalsaTec.Gaea.Controls;

namespace DalsaTec.Gaea.Options;

public partial class BuildTab : IOptionsTab
{
    public BuildTab()
    {
        this.InitializeComponent();
    }

    public void LoadSettings()
    {
        this.chkRemovePrimaryPortName.IsChecked = Preferences.Defaults.RemovePrimaryPortName;
        this.chkPurgeCache.IsChecked = Preferences.Cache.OffloadBuildCache;
        this.chkPreventHiRes.IsChecked = User.Options.Build.PreventHiRes;
        this.fbcBuilds.SelectedItem = Preferences.Locations.Builds;
        this.numTCPTimeout.Value = Preferences.HoudiniTimeout;
        this.txtFilenameDelimiter.Text = Preferences.Defaults.FilenameDelimiter;

        LoadEnum(this.cboDefaultResolution, User.Options.Build.DefaultResolution);
        LoadEnum(this.cboPreviewResolution, User.Options.Build.DefaultPreviewResolution);
        LoadEnum(this.cboRenderResolution, User.Options.Build.DefaultRenderResolution);
        LoadEnum(this.cboFormatHeightfield, Preferences.Defaults.HeightfieldFormat);
        LoadEnum(this.cboFormatColor, Preferences.Defaults.ColorFormat);
        LoadEnum(this.cboFormatMasks, Preferences.Defaults.MaskFormat);
    }

    /// <summary>
    /// Clearing first keeps the list from doubling when LoadSettings and ResetDefaults both run on
    /// the same dropdown. Every defined value of T becomes one item, with the value as both Content
    /// and Tag, and the item equal to target is selected. A target that is not a defined member
    /// leaves nothing selected.
    /// </summary>
    private static void LoadEnum<T>(DropdownX dropdown, T target) where T : struct, Enum
    {
        dropdown.Items.Clear();
        foreach (var value in Enum.GetValues<T>())
        {
            var item = new ComboBoxItem { Content = value, Tag = value };
            dropdown.Items.Add(item);
            if (EqualityComparer<T>.Default.Equals(value, target)) item.IsSelected = true;
        }
    }

    /// <summary>
    /// Reads back the Tag that LoadEnum set. With no selection, or a tag of another type, it
    /// returns the fallback. Callers pass the current stored value, so in that case the setting
    /// stays as it was.
    /// </summary>
    private static T SelectedEnum<T>(DropdownX dropdown, T fallback) where T : struct, Enum
    {
        return dropdown.SelectedItem is ComboBoxItem { Tag: T value } ? value : fallback;
    }

    public void SaveSettings()
    {
        Preferences.Defaults.RemovePrimaryPortName = WPF.IsChecked(this.chkRemovePrimaryPortName);
        Preferences.HoudiniTimeout = (int)this.numTCPTimeout.Value;
        Preferences.Cache.OffloadBuildCache = WPF.IsChecked(this.chkPurgeCache);
        // An empty or null delimiter is replaced by an underscore, so clearing the text box never
        // saves an empty delimiter.
        Preferences.Defaults.FilenameDelimiter = string.IsNullOrEmpty(this.txtFilenameDelimiter.Text) ? "_" : this.txtFilenameDelimiter.Text;
        Preferences.Defaults.HeightfieldFormat = SelectedEnum(this.cboFormatHeightfield, Preferences.Defaults.HeightfieldFormat);
        Preferences.Defaults.ColorFormat = SelectedEnum(this.cboFormatColor, Preferences.Defaults.ColorFormat);
        Preferences.Defaults.MaskFormat = SelectedEnum(this.cboFormatMasks, Preferences.Defaults.MaskFormat);
        Preferences.Locations.Builds = this.fbcBuilds.SelectedItem;

        User.Options.Build.DefaultResolution = SelectedEnum(this.cboDefaultResolution, User.Options.Build.DefaultResolution);
        User.Options.Build.DefaultPreviewResolution = SelectedEnum(this.cboPreviewResolution, User.Options.Build.DefaultPreviewResolution);
        User.Options.Build.DefaultRenderResolution = SelectedEnum(this.cboRenderResolution, User.Options.Build.DefaultRenderResolution);
        User.Options.Build.PreventHiRes = WPF.IsChecked(this.chkPreventHiRes);
    }

    public void ResetDefaults()
    {
        // Fresh instances carry the initializer defaults: DefaultResolution becomes x4096 and
        // DefaultPreviewResolution becomes x1024, as set in BuildOptions. The shared settings are
        // left alone until SaveSettings.
        var options = new Options();
        var preferences = new Engine.Preferences();
        this.chkRemovePrimaryPortName.IsChecked = preferences.Defaults.RemovePrimaryPortName;
        this.chkPurgeCache.IsChecked = preferences.Cache.OffloadBuildCache;
        this.chkPreventHiRes.IsChecked = options.Build.PreventHiRes;
        this.fbcBuilds.SelectedItem = preferences.Locations.Builds;
        this.numTCPTimeout.Value = preferences.HoudiniTimeout;
        this.txtFilenameDelimiter.Text = preferences.Defaults.FilenameDelimiter;
        LoadEnum(this.cboDefaultResolution, options.Build.DefaultResolution);
        LoadEnum(this.cboPreviewResolution, options.Build.DefaultPreviewResolution);
        LoadEnum(this.cboRenderResolution, options.Build.DefaultRenderResolution);
        LoadEnum(this.cboFormatHeightfield, preferences.Defaults.HeightfieldFormat);
        LoadEnum(this.cboFormatColor, preferences.Defaults.ColorFormat);
        LoadEnum(this.cboFormatMasks, preferences.Defaults.MaskFormat);
    }
}
