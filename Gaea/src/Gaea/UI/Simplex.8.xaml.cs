/*
 * Sets up and tears down the main Simplex window. It loads the Telerik diagram cursors from files,
 * applies a dark palette with accent colors taken from window resources, and, after a stack crash,
 * offers to restore preferences from a backup file. Closing runs a fixed shutdown sequence: stop
 * the game process and crash watcher, record state, save, shut down NLog, then kill the process.
 * Each method wraps its body in a try/catch that passes the exception and context to Crash.Log and
 * rethrows, so failures are recorded without being swallowed.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Diagnostics;
using Microsoft.Win32;
using Telerik.Windows.Controls;
using Gaea.Services;
using Gaea.UI.Controls.Ookii;
using TaskDialogIcon = Gaea.UI.Controls.Ookii.TaskDialogIcon;

namespace Gaea.UI
{
    /// <summary>
    /// Interaction logic for Simplex.xaml
    /// </summary>
    public partial class Simplex : Window
    {
        /// <summary>
        /// Static, so it replaces the cursors for all Telerik diagrams, not just this window.
        /// hand.cur serves for both dragging and panning. If any cursor file is missing, the Cursor
        /// constructor throws and the cursors assigned before it stay in place.
        /// </summary>
        private static void LoadCursors()
        {
            try
            {
                Telerik.Windows.Diagrams.Core.DiagramCursors.Pointer = new System.Windows.Input.Cursor(AppDomain.CurrentDomain.BaseDirectory + "\\Images\\cursors\\pointer.cur");
                Telerik.Windows.Diagrams.Core.DiagramCursors.Dragging = new System.Windows.Input.Cursor(AppDomain.CurrentDomain.BaseDirectory + "\\Images\\cursors\\hand.cur");
                Telerik.Windows.Diagrams.Core.DiagramCursors.Connection = new System.Windows.Input.Cursor(AppDomain.CurrentDomain.BaseDirectory + "\\Images\\cursors\\dot.cur");
                Telerik.Windows.Diagrams.Core.DiagramCursors.Panning = new System.Windows.Input.Cursor(AppDomain.CurrentDomain.BaseDirectory + "\\Images\\cursors\\hand.cur");
                Telerik.Windows.Diagrams.Core.DiagramCursors.RectSelection = new System.Windows.Input.Cursor(AppDomain.CurrentDomain.BaseDirectory + "\\Images\\cursors\\cross.cur");
            }
            catch (Exception ex)
            {
                Crash.Log(ex);
                throw;
            }
        }
        private void SetColors()
        {
            try
            {
                // The preset must load first, because loading it afterwards would overwrite the
                // accent colors set below.
                Telerik.Windows.Controls.VisualStudio2013Palette.LoadPreset(Telerik.Windows.Controls.VisualStudio2013Palette.ColorVariation.Dark);
                // FindResource throws if the key is missing, and the cast throws if the resource
                // is not a SolidColorBrush.
                VisualStudio2013Palette.Palette.AccentColor = ((SolidColorBrush)FindResource("Blue_Border")).Color;
                VisualStudio2013Palette.Palette.AccentMainColor = ((SolidColorBrush)FindResource("Blue_Border")).Color;
                VisualStudio2013Palette.Palette.AccentDarkColor = ((SolidColorBrush)FindResource("Cyan_Node_Background_Active")).Color;
            }
            catch (Exception e)
            {
                Crash.Log(e, this);
                throw;
            }
        }
        private void CheckForStackCrash()
        {
            try
            {
                // Does nothing unless Crash.StackCrash flags an earlier stack crash.
                if (Crash.StackCrash == false)
                    return;
                RestoreCorruptedPreferences();
            }
            catch (Exception e)
            {
                Crash.Log(e, this);
                throw;
            }
        }
        internal void RestoreCorruptedPreferences()
        {
            // These locals are declared outside the try so the catch can hand them to Crash.Log,
            // showing how far the restore got.
            OpenFileDialog openFileDialog = null;
            bool? result = null;
            bool flag = false;
            RestoreResult restoreResult = default(RestoreResult);
            int status = 0;
            try
            {
                // The user must acknowledge the warning with OK, or no file dialog is shown.
                if (TaskDialog.Show(this, Gaea.Base.Core.AppName, TextBlocks.backupCorruptedPreferences, MessageBoxButton.OK, TaskDialogIcon.Warning, false, "", "", null, null, false).TaskDialogButton != TaskDialogButton.OK)
                    return;
                openFileDialog = new OpenFileDialog();
                openFileDialog.Title = TextBlocks.loadPreferences;
                openFileDialog.Filter = TextBlocks.simplexFilter;
                openFileDialog.CheckPathExists = true;
                openFileDialog.CheckFileExists = true;
                result = openFileDialog.ShowDialog(this);
                flag = true;
                // This holds only when ShowDialog returned true. A cancel (false) or null result
                // returns without touching preferences.
                if (!(result.GetValueOrDefault() == flag & result.HasValue))
                    return;
                // The whole backup file is read as text and passed to Restore. The outcome is then
                // queried separately through GetRestoreResult.
                PreferencesEx.Restore(File.ReadAllText(openFileDialog.FileName));
                restoreResult = PreferencesEx.GetRestoreResult();
                status = restoreResult.Status;
                // Status 0 means the backup could not be opened. Status 1 means success and adds a
                // help link. Any other value is reported as an invalid backup.
                switch (status)
                {
                    case 0:
                        TaskDialog.Show(this, restoreResult.Title, TextBlocks.backupOpenFailed, MessageBoxButton.OK, TaskDialogIcon.Warning, false, "", Gaea.Base.Core.AppName, null, null, false);
                        return;
                    case 1:
                        TaskDialog.Show(this, restoreResult.Title, TextBlocks.backupOpenSuccess, MessageBoxButton.OK, TaskDialogIcon.Information, false, TextBlocks.backupOpenHelp, TextBlocks.helpForumURL, null, null, false);
                        return;
                    default:
                        TaskDialog.Show(this, restoreResult.Title, TextBlocks.backupOpenInvalid, MessageBoxButton.OK, TaskDialogIcon.Warning, false, "", Gaea.Base.Core.AppName, null, null, false);
                        return;
                }
            }
            catch (Exception e)
            {
                Crash.Log(e, this, openFileDialog, result, flag, restoreResult, status);
                throw;
            }
        }

        private void Simplex_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // Truncates the diagnostics log to zero length on every close attempt, even one
                // that is later cancelled.
                File.WriteAllText(Diagnostics.LogPath, string.Empty);
                Crashes.TrackCrash();
                // When CloseApp returns false the close is cancelled and the window stays open;
                // none of the shutdown steps below run.
                if (CloseApp() == false)
                {
                    e.Cancel = true;
                    return;
                }

                if (Jobs.GameProcessLaunched())
                {
                    Jobs.KillGame();
                }
                CrashWatcher.Close();

                // Stores the location of mw as "X,Y", for example "120,80", unless ViewportConfig
                // is Unchanged.
                if (GlobalUI.Preferences.ViewportConfig != ViewportConfig.Unchanged)
                {
                    GlobalUI.Preferences.FeignViewportSizeHint = String.Format("{0},{1}", mw.Location.X, mw.Location.Y);
                }
                GlobalUI.Preferences.CleanExit = true;

                // A failed save is logged but does not stop the shutdown steps that follow.
                try
                {
                    SaveAll();
                }
                catch (Exception exception)
                {
                    log.Error(exception.ToString);
                }

                // NLog is shut down before the process is killed, because Kill ends the process at
                // once and unwritten log entries would otherwise be lost.
                NLog.LogManager.Shutdown();

                e.Cancel = false;
                // Killing the current process ends it here, so nothing that would normally run
                // after the window closes gets a chance to run.
                Process.GetCurrentProcess().Kill();
            }
            catch (Exception ex)
            {
                Crash.Log(ex, this, sender, e);
                throw;
            }
        }

        internal void SaveAll()
        {
            Exception exception = null;
            try
            {
                try
                {
                    // Unsubscribing before Flush stops Diagnostics_Reported from running on
                    // entries produced while closing.
                    Diagnostics.OverTime("Closing");
                    Diagnostics.Reported -= Diagnostics_Reported;
                    WindowPlacement.Save(this, true);
                    Diagnostics.Flush();
                }
                catch (Exception exception1)
                {
                    // Errors from the save steps are kept and logged here, not rethrown. The outer
                    // catch only sees failures from this logging and passes the saved exception to
                    // Crash.Log.
                    exception = exception1;
                    log.Error(exception.ToString);
                }
            }
            catch (Exception ex)
            {
                Crash.Log(ex, this, exception);
                throw;
            }
        }

        private void ChallengeTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // If ReadSentinal returns false, the timer records "Challenge Ended" and leaves kq
                // running. Only a true result stops kq.
                if (!ReadSentinal(this))
                {
                    Diagnostics.OverTime("Challenge Ended");
                    return;
                }
                kq.Stop();
            }
            catch (Exception ex)
            {
                Crash.Log(ex, this, sender, e);
                throw;
            }
        }

        private void Simplex_Activated(object sender, EventArgs e)
        {
            try
            {
                // Activation and deactivation both go through UpdateWindowState, so the window
                // state is recomputed on every focus change.
                UpdateWindowState();
            }
            catch (Exception ex)
            {
                Crash.Log(ex, this, sender, e);
                throw;
            }
        }

        private void Simplex_Deactivated(object sender, EventArgs e)
        {
            try
            {
                UpdateWindowState();
            }
            catch (Exception ex)
            {
                Crash.Log(ex, this, sender, e);
                throw;
            }
        }
        private void Simplex_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Every mouse-up on the window calls SetCursorPos with mz and three zero
                // arguments.
                SetCursorPos(mz, 0, 0, 0u);
            }
            catch (Exception ex)
            {
                Crash.Log(ex, this, sender, e);
                throw;
            }
        }
    }
}
