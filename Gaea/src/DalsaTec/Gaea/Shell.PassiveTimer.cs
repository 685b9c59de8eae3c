// Shell pieces that the open, save and passive-timer code calls and no other piece holds.
using System.Threading.Tasks;
using DalsaTec.Gaea.Engine;
using Serilog;

namespace DalsaTec.Gaea;

public partial class Shell
{
    /// <summary>
    /// The passive timer's pulse (every 5 seconds, off the UI thread): the timed autosave, the recovery file, the
    /// memory figures and the safe cache; the status text is cleared every <see cref="hideTextThreshold"/> pulses,
    /// and once the editor has been left alone for <see cref="passiveThreshold"/> pulses the gates are baked when
    /// passive baking is on.
    /// </summary>
    private void PassiveTimer_Pulsed(object state)
    {
        if (O.IsLoading) return;
        // A timer callback that throws would end the process, so a failed pulse is only logged.
        try
        {
            TryAutosave();
            AutoSave();
            UpdateMemoryUsage();
            AutoSafeCache();
            if (++hideText >= hideTextThreshold)
            {
                hideText = 0;
                O.UpdateStatus();
            }

            if (++passiveCount == passiveThreshold)
                Dispatcher.BeginInvoke(() =>
                {
                    if (miPassiveBakingWhenIdle.IsChecked && State.Engine != EngineState.Working)
                        Task.Run(() => NodeCacheBaker.RunBake());
                });
        }
        catch (Exception e)
        {
            Log.Error(e, "Passive timer pulse failed.");
        }
    }

    /// <summary>The top row of the layout (the 3D viewport) is shown and selected, whatever the loaded layout hid.</summary>
    private void ShowRelevantTopPanels() => ShowPanel(Viewport);

    /// <summary>
    /// Reads back the node caches the project keeps on disk (frozen by CloseFile when caching is kept);
    /// <paramref name="force"/> reads them even when neither the preference nor the project keeps them.
    /// </summary>
    private static void LoadBakedCache(bool force)
    {
        if (force || PluginRegistry.Preferences.Cache.AlwaysSaveCache || ProjectSession.CurrentBuildDefinition.Runtime.PersistOnSave)
            NodeCacheManager.RefreshAllNodes();
    }
}
