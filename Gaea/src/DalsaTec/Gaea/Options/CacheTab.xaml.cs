/*
 * Binds the Cache options tab. LoadSettings copies cache, cache-location and file-cleanup values
 * from Preferences and User.Options into the controls, and SaveSettings writes them back.
 * ResetDefaults fills the controls from newly built Options and Engine.Preferences objects without
 * saving anything.
 */
using static PluginRegistry;
using System.Windows;
using System.Windows.Controls;
using DalsaTec.Gaea.Controls;

namespace DalsaTec.Gaea.Options;

public partial class CacheTab : IOptionsTab
{
    public CacheTab()
    {
        this.InitializeComponent();
    }

    public void LoadSettings()
    {
        this.chkSmartCache.IsChecked = Preferences.Cache.SmartCache;
        this.chkCacheToDisk.IsChecked = Preferences.Cache.AlwaysSaveCache;
        this.numIdleThreshold.Value = Preferences.Cache.NodeIdleThreshold;
        // ClearOldFiles lives in User.Options.Application rather than in Preferences, so this one
        // checkbox is loaded from and saved to the user options while the rest go to Preferences.
        this.chkCleanupOldFiles.IsChecked = User.Options.Application.ClearOldFiles;
        this.fbcCache.SelectedItem = Preferences.Locations.Cache;
        this.chkCentralizeBake.IsChecked = Preferences.Locations.CentralizeCacheBake;
        this.chkCentralizeFreeze.IsChecked = Preferences.Locations.CentralizeCacheFreeze;
    }

    public void SaveSettings()
    {
        Preferences.Cache.SmartCache = WPF.IsChecked(this.chkSmartCache);
        Preferences.Cache.AlwaysSaveCache = WPF.IsChecked(this.chkCacheToDisk);
        Preferences.Cache.NodeIdleThreshold = this.numIdleThreshold.Value;
        User.Options.Application.ClearOldFiles = WPF.IsChecked(this.chkCleanupOldFiles);
        Preferences.Locations.Cache = this.fbcCache.SelectedItem;
        Preferences.Locations.CentralizeCacheBake = WPF.IsChecked(this.chkCentralizeBake);
        Preferences.Locations.CentralizeCacheFreeze = WPF.IsChecked(this.chkCentralizeFreeze);
    }

    public void ResetDefaults()
    {
        // Only the defaults of these temporary objects are read, and then the objects are dropped.
        // The stored settings change only if SaveSettings follows.
        var options = new Options();
        var preferences = new Engine.Preferences();
        this.chkSmartCache.IsChecked = preferences.Cache.SmartCache;
        this.chkCacheToDisk.IsChecked = preferences.Cache.AlwaysSaveCache;
        this.numIdleThreshold.Value = preferences.Cache.NodeIdleThreshold;
        this.chkCleanupOldFiles.IsChecked = options.Application.ClearOldFiles;
        this.fbcCache.SelectedItem = preferences.Locations.Cache;
        this.chkCentralizeBake.IsChecked = preferences.Locations.CentralizeCacheBake;
        this.chkCentralizeFreeze.IsChecked = preferences.Locations.CentralizeCacheFreeze;
    }
}
