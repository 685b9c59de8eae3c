/*
 * Connects the cache controls of the options dialog to stored settings. Most come from engine
 * Options, but the old-file cleanup flag comes from UI.User.Options. LoadSettings fills the
 * controls and SaveSettings writes them back. ResetDefaults only shows default values, taken from
 * new Preferences and UI.Options.Options instances, and the settings change only when SaveSettings
 * runs.
 */
namespace DalsaTec.Gaea.Dialogs.Options
{
    using System.Windows.Controls;
    using Engine;

    public partial class CacheTab : UserControl, IOptionsTab
    {
        public CacheTab()
        {
            this.InitializeComponent();
        }

        public void LoadSettings()
        {
            this.chkSmartCache.IsChecked = Options.UseSmartCache;
            this.fbcCache.SelectedItem = Options.CachePath;
            this.chkCentralizeBake.IsChecked = Options.CentralizedBakeCache;
            this.chkCacheToDisk.IsChecked = Options.CacheToDisk;
            this.chkCentralizeFreeze.IsChecked = Options.CentralizedFreezeCache;
            // This flag is read from user-level UI options, not from Options, and SaveSettings
            // writes it back to the same place.
            this.chkCleanupOldFiles.IsChecked = UI.User.Options.ClearOldFiles;
            this.numIdleThreshold.Value = Options.CacheIdleDays;
        }

        public void SaveSettings()
        {
            Options.UseSmartCache = WPF.IsChecked(this.chkSmartCache);
            Options.CentralizedBakeCache = WPF.IsChecked(this.chkCentralizeBake);
            Options.CachePath = this.fbcCache.SelectedItem as string;
            UI.User.Options.ClearOldFiles = WPF.IsChecked(this.chkCleanupOldFiles);
            Options.CentralizedFreezeCache = WPF.IsChecked(this.chkCentralizeFreeze);
            Options.CacheIdleDays = (int) this.numIdleThreshold.Value;
            Options.CacheToDisk = WPF.IsChecked(this.chkCacheToDisk);
        }

        /// <summary>
        /// Two default sources are needed because the cleanup flag lives in a different settings
        /// object from the rest of this tab.
        /// </summary>
        public void ResetDefaults()
        {
            var p = new Preferences();
            var o = new UI.Options.Options();

            this.chkSmartCache.IsChecked = p.UseSmartCache;
            this.fbcCache.SelectedItem = p.CachePath;
            this.chkCentralizeBake.IsChecked = p.CentralizedBakeCache;
            this.chkCacheToDisk.IsChecked = p.CacheToDisk;
            this.chkCentralizeFreeze.IsChecked = p.CentralizedFreezeCache;
            this.chkCleanupOldFiles.IsChecked = o.ClearOldFiles;
            this.numIdleThreshold.Value = p.CacheIdleDays;
        }
    }
}
