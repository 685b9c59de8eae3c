/*
 * Menu, status-bar and background-timer behaviour for the main window. The restore menu is filled
 * from the autosave list, and each slot's Tag carries the value the restore handler needs. Build
 * and bake handlers queue the save and the alert at ApplicationIdle, and a save happens only if
 * the build or bake did not throw. AutoSave and AutoSafeCache keep state between calls in lastUndo
 * and in touch, so a new undo entry is written once and the cache scan runs on a fixed cycle.
 * Resolution, memory and license readouts are derived from current state each time their update
 * method is called.
 */
#region Using Directives

using System.Windows.Interop;
using Humanizer;
using MdXaml;
using Microsoft.Win32;
using DalsaTec.Gaea.Areas;
using DalsaTec.Gaea.Commands;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Dialogs;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;
using System.Management;

using Color = System.Windows.Media.Color;
using Hardware.Info;
using System.Windows.Forms;
using File = System.IO.File;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;
using MenuItem = System.Windows.Controls.MenuItem;

#endregion

namespace DalsaTec.Gaea
{
	/// <summary>
	/// Interaction logic for Shell.xaml
	/// </summary>
	public partial class Shell : Window
	{
		#region Declarations

		/// <summary>
		/// Maps panel keys, mostly constants plus the literal "Viewport.2D", to their display
		/// titles. The initializer calls Add, so two constants with equal values would throw when
		/// the type is first used.
		/// </summary>
		public static Dictionary<string, string> WindowTitles = new()
		{
			{Properties, "Properties"},
			{Build, "Build"},
            {Assets, "Assets"},
			{Viewport, "Viewport"},
			{"Viewport.2D", "2D View"},
			{Graph, "Graph"},
			{Toolbox, "Toolbox"},
			{Explorer, "Explorer"},
			{Variables, "Variables"},
			{Terminal, "Terminal"},
            {Readouts, "Readouts"},
            {Connections, "Connections"}
        };

		#endregion
		#region Implementation
		#region Event Handlers

		private void Terminal_GotFocus(object sender, RoutedEventArgs e)
		{
			// Focus-in uses the default argument and focus-out passes false, so the filename color
			// follows terminal focus.
			ChangeFilenameColor();
		}

		private void Terminal_LostFocus(object sender, RoutedEventArgs e)
		{
			ChangeFilenameColor(false);
		}

		private void btnBatchExport_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				var orphans = U.GetOrphans();

				// Iterate over all nodes in the graph and execute
				var nodes = S.Nodes.Values.Where(x => x.StateOverride == StateOverride.None).ToArray();
				// The ToArray snapshot means the loop walks a fixed list, not the live dictionary
				// values, while nodes build.
				foreach (var node in nodes)
				{
					BuildOrchestrator.BuildNode(node);
				}

				// This is reached only if every BuildNode call returned without throwing. The save
				// is queued behind pending UI work rather than run inline.
				Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(SaveFile));
			}
			catch (Exception ex)
			{
				// The alert is queued at idle priority like the save, so an error never triggers a
				// save.
				Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => ShowAlert("Error!", ex.Message, AlertType.Error)));
			}
		}

		internal static void ShowMigrationReport(MigrationReportWindow window)
		{
			// Owner is set before the modeless Show so the report window stays tied to the shell.
			window.Owner = O.Shell;
			window.Show();
		}

		#endregion
		#region Restore Entries

		/// <summary>
		/// Resets all five restore slots to a disabled placeholder, then fills one slot per recent
		/// entry, newest first. With three autosaves, slots 1–3 are enabled and slots 4–5 stay
		/// disabled as "Autosave Entry".
		/// </summary>
		private void UpdateRestoreEntries()
		{

			// The autosave list is reversed so the newest entries land in the first slot; Take never yields
			// more than five, which matches the five menu items below.
			var recentEntries = ProjectSession.MruAutosaves.Reverse().Take(Math.Min(ProjectSession.MruAutosaves.Count, 5));
			// The reset matters when the list shrinks; otherwise slots filled by an earlier call
			// would keep stale headers and tags.
			mnuAutosaveEntry1.Header = mnuAutosaveEntry2.Header = mnuAutosaveEntry3.Header = mnuAutosaveEntry4.Header = mnuAutosaveEntry5.Header = "Autosave Entry";

			mnuAutosaveEntry1.Tag = mnuAutosaveEntry2.Tag = mnuAutosaveEntry3.Tag = mnuAutosaveEntry4.Tag = mnuAutosaveEntry5.Tag = null;

			mnuAutosaveEntry1.IsEnabled = mnuAutosaveEntry2.IsEnabled = mnuAutosaveEntry3.IsEnabled = mnuAutosaveEntry4.IsEnabled = mnuAutosaveEntry5.IsEnabled = false;

			var count = 0;
			foreach (var entry in recentEntries)
			{
				MenuItem slot;

				switch (count)
				{
					case 0:
						slot = mnuAutosaveEntry1;
						break;

					case 1:
						slot = mnuAutosaveEntry2;
						break;

					case 2:
						slot = mnuAutosaveEntry3;
						break;

					case 3:
						slot = mnuAutosaveEntry4;
						break;

					case 4:
						slot = mnuAutosaveEntry5;
						break;

					// Never reached, because Take yields at most five entries and count therefore
					// stays between 0 and 4.
					default:
						slot = null;
						break;
				}

				if (slot != null)
				{
					// The Key becomes the visible label, and the Value goes into Tag, which
					// btnRestore_Click casts to Guid.
					slot.Header = entry.Key;
					slot.Tag = entry.Value;
					slot.IsEnabled = true;
				}

				count++;
			}

		}

		internal static void btnRestore_Click(object sender, RoutedEventArgs e)
		{

			U.GraphModified("Restore point").Add();

			// The cast requires Tag to hold a Guid. Only slots that UpdateRestoreEntries has
			// enabled carry one.
			U.Undo((Guid)((sender as FrameworkElement).Tag));

			O.Graph.RedrawConnections();
		}



		#endregion
		#region Resolution Controls

		private void UpdateResolutions()
		{
			// Checks the item for the current preview resolution in both the main and the
			// V-prefixed menu groups. Each Check call passes the matching item first, followed by
			// the whole group. A value outside the five cases leaves the icon and the checks
			// unchanged.
			switch (S.CurrentTerrain.State.PreviewResolution)
			{
				case 512:
					// 512 maps to the items named 0K.
					iconResolution1.Icon = "viewport-resolution-512";
					WPF.Check(miResolution0K, miResolution0K, miResolution1K, miResolution2K, miResolution4K, miResolution8K);
					WPF.Check(miVResolution0K1, miVResolution0K1, miVResolution1K1, miVResolution2K1, miVResolution4K1, miVResolution8K1);
					break;

				case 1024:
					iconResolution1.Icon = "viewport-resolution-1K";
					WPF.Check(miResolution1K, miResolution0K, miResolution1K, miResolution2K, miResolution4K, miResolution8K);
					WPF.Check(miVResolution1K1, miVResolution0K1, miVResolution1K1, miVResolution2K1, miVResolution4K1, miVResolution8K1);
					break;

				case 2048:
					iconResolution1.Icon = "viewport-resolution-2K";
					WPF.Check(miResolution2K, miResolution0K, miResolution1K, miResolution2K, miResolution4K, miResolution8K);
					WPF.Check(miVResolution2K1, miVResolution0K1, miVResolution1K1, miVResolution2K1, miVResolution4K1, miVResolution8K1);
					break;

				case 4096:
					iconResolution1.Icon = "viewport-resolution-4K";
					WPF.Check(miResolution4K, miResolution0K, miResolution1K, miResolution2K, miResolution4K, miResolution8K);
					WPF.Check(miVResolution4K1, miVResolution0K1, miVResolution1K1, miVResolution2K1, miVResolution4K1, miVResolution8K1);
					break;

				case 8192:
					iconResolution1.Icon = "viewport-resolution-8K";
					WPF.Check(miResolution8K, miResolution0K, miResolution1K, miResolution2K, miResolution4K, miResolution8K);
					WPF.Check(miVResolution8K1, miVResolution0K1, miVResolution1K1, miVResolution2K1, miVResolution4K1, miVResolution8K1);
					break;
			}
		}

		#endregion
		#region Memory

		private void UpdateMemory()
		{
			// Humanize with "0.0 GB" fixes the unit and one decimal. For example, 1610612736 bytes
			// gives 1073741824 × 1.5, so "1.5 GB".
			var totalCacheStr = (rented).Bytes().Humanize("0.0 GB");
			var inflightCacheStr = (pooled).Bytes().Humanize("0.0 GB");
			var deadCacheStr = (dead).Bytes().Humanize("0.0 GB");
			var unmanagedStr = (remains).Bytes().Humanize("0.0 GB");
			var totalMeasure = (memset).Bytes().Humanize("0.0 GB");

			// The button shows cache against total, and the tooltip carries the full breakdown.
			btnMemory.Content = $"{totalCacheStr} / {totalMeasure}";

			btnMemory.ToolTip = $"Memory Statistics\n\nTotal Cache: {totalCacheStr}\nHot Memory: {inflightCacheStr}\nWarm Memory: {deadCacheStr}\nOther Uses: {unmanagedStr}\nTotal Memory: {totalMeasure}";
		}

		#endregion
		#region Auto-Save

		private void AutoSave()
		{
			try
			{
				// Nothing is written unless the undo list is non-empty and its newest Id differs
				// from the one last saved, so repeated ticks without edits do nothing.
				if (U.UndoList.Any() && lastUndo != U.UndoList.Last().Id)
				{
					Task.Run(() =>
					{
						
						var undo = U.UndoList.Last();

						try
						{
							// Every autosave overwrites the same Recovery.terrain file in the
							// autosave folder with the newest entry's full record.
							File.WriteAllText(Paths.Autosaves + @"\" + "Recovery.terrain", undo.FullRecord);
						}
						catch (Exception e)
						{
							Log.Error("Unable to save recovery autosave.");
						}

						// lastUndo is updated even when the write failed, so the same entry is not
						// attempted again until a newer undo entry appears.
						lastUndo = undo.Id;
					});

				}
			}
			catch (Exception ex)
			{
				Log.Error(ex.Message);
			}
		}

		#endregion
		#region Safe Cache

		private void AutoSafeCache()
		{
			// Offloading requires all three: smart cache enabled, a preview width above 1024 (2048
			// qualifies, 1024 does not), and a project file that exists on disk.
			if (User.Current.Cache.SmartCache && S.PreviewResolution.X > 1024 && File.Exists(S.ProjectPath))
			{
				NodeCacheManager.OffloadOutdatedNodes();
			}

            // touch counts calls and resets after the call on which it equals touchThreshold (5),
            // so the cache scan runs on every sixth call.
            if (touch == touchThreshold)
            {
                var caches = S.GetAllCaches();

                foreach (var cache in caches)
                {
                    if (cache.State == CacheState.Dirty)
                    {
                        touch = 0;
                    }
                }

                touch = 0;
            }
            else
            {
                touch++;
            }
		}

		#endregion
		#region Bake Resolutions

		private void UpdateBakeResolution()
		{
            // Mirrors the bake resolution into the shell menu and the node toolbar. Items 1–5
            // stand for 1024, 2048, 4096, 8192 and 16384, and the matching item is passed first.
            // Any other value leaves both groups untouched.
            switch (S.CurrentTerrain.State.BakeResolution)
            {
                case 1024:
                    WPF.Check(miBakeResolution1, miBakeResolution2, miBakeResolution3, miBakeResolution4, miBakeResolution5);

					WPF.Check(O.GraphArea.NodeToolbar.miBakeResolution1, O.GraphArea.NodeToolbar.miBakeResolution2, O.GraphArea.NodeToolbar.miBakeResolution3, O.GraphArea.NodeToolbar.miBakeResolution4, O.GraphArea.NodeToolbar.miBakeResolution5);
					break;

				case 2048:
					WPF.Check(miBakeResolution2, miBakeResolution1, miBakeResolution3, miBakeResolution4, miBakeResolution5);

					WPF.Check(O.GraphArea.NodeToolbar.miBakeResolution2, O.GraphArea.NodeToolbar.miBakeResolution1, O.GraphArea.NodeToolbar.miBakeResolution3, O.GraphArea.NodeToolbar.miBakeResolution4, O.GraphArea.NodeToolbar.miBakeResolution5);
					break;

				case 4096:
					WPF.Check(miBakeResolution3, miBakeResolution1, miBakeResolution2, miBakeResolution4, miBakeResolution5);

					WPF.Check(O.GraphArea.NodeToolbar.miBakeResolution3, O.GraphArea.NodeToolbar.miBakeResolution1, O.GraphArea.NodeToolbar.miBakeResolution2, O.GraphArea.NodeToolbar.miBakeResolution4, O.GraphArea.NodeToolbar.miBakeResolution5);
					break;

				case 8192:
					WPF.Check(miBakeResolution4, miBakeResolution1, miBakeResolution2, miBakeResolution3, miBakeResolution5);

					WPF.Check(O.GraphArea.NodeToolbar.miBakeResolution4, O.GraphArea.NodeToolbar.miBakeResolution1, O.GraphArea.NodeToolbar.miBakeResolution2, O.GraphArea.NodeToolbar.miBakeResolution3, O.GraphArea.NodeToolbar.miBakeResolution5);
					break;

				case 16384:
					WPF.Check(miBakeResolution5, miBakeResolution1, miBakeResolution2, miBakeResolution3, miBakeResolution4);

					WPF.Check(O.GraphArea.NodeToolbar.miBakeResolution5, O.GraphArea.NodeToolbar.miBakeResolution1, O.GraphArea.NodeToolbar.miBakeResolution2, O.GraphArea.NodeToolbar.miBakeResolution3, O.GraphArea.NodeToolbar.miBakeResolution4);
					break;
            }
		}
		#endregion
		#region Build

		private void miBuildAll_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// RunBake runs synchronously in the click handler. If it throws, the handler logs,
				// alerts and returns without saving.
				NodeCacheBaker.RunBake();
			}
			catch (Exception ex)
			{

				Log.Verbose($"action-A09A46: {ex}");
				
				Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => ShowAlert("Error!", ex.Message, AlertType.Error)));

				return;
			}

			// On success, the save, the success alert and the baked flag run in that order as one
			// idle-priority action.
			Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
			{
				SaveFile();

				ShowAlert("Success!", "Baking finished successfully", AlertType.Success);
							
				S.BakedAtLeastOnce();
			}));
		}

		private void miBuildAll2_Click(object sender, RoutedEventArgs e)
		{
			// Same success sequence as miBuildAll_Click, but run immediately, without a bake and
			// without idle queuing.
			SaveFile();

            ShowAlert("Success!", "Baking finished successfully", AlertType.Success);

			S.BakedAtLeastOnce();
        }

        #endregion
        #region Bookmarks

        private void Bookmark_Click(object sender, RoutedEventArgs a)
        {
            // Tag must hold a boxed int; any other type makes the cast throw.
            var bookmark = (int)(((FrameworkElement)(sender)).Tag);
            BookmarkClicked(bookmark);
        }

		private void BookmarkMenu_Opened(MenuItem menu)
		{
			Log.Verbose("action-BCACF2");
			// Removing before adding keeps exactly one handler attached however often the menu
			// opens. Removing a handler that was never attached does nothing.
			menu.SubmenuClosed -= BookmarkMenu_SubmenuClosed;
			menu.SubmenuClosed += BookmarkMenu_SubmenuClosed;

            // The menu is rebuilt from scratch on each open, so it reflects bookmarks added or
            // removed since the last open.
            menu.Items.Clear();

			var addBookmark = new MenuItem
			{
				Header = "Add bookmark",
				Icon = "bookmark-plus"
			};

			addBookmark.Click += AddBookmark_Click;

			menu.Items.Add(addBookmark);

			var bookmarks = S.CurrentTerrainState.NodeBookmarks;

			if (bookmarks.Any())
			{
                // The separator is added only when at least one bookmark exists.
                menu.Items.Add(new Separator());

                foreach (var bookmark in bookmarks)
				{
					try
					{

						// The indexer throws for a bookmark whose node is gone. The catch below
						// logs it and skips that entry, so the rest still appear.
						var node = S.Nodes[bookmark];

						// The item gets two callbacks: the first calls BookmarkClicked(bookmark),
						// the second calls it with true.
						var item = new RemovableMenuItem(() => { BookmarkClicked(bookmark); }, () => { BookmarkClicked(bookmark, true); })
						{
							Header = node.Name,
							Tag = bookmark,
							Icon = node.Metadata.FamilyIcon,
							BorderBrush = WPF.GetToolboxBrush(node.Metadata.Toolbox)
						};

						menu.Items.Add(item);

					}
					catch (Exception ex)
					{
						Log.Verbose($"action-7803A5: {ex}");
						Log.Error("Bookmark item could not be created.");
						Log.Error(ex.ToString().ToOneLine());
					}
				}
			}
		}

		#endregion
		#region Window Abstraction

		private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			try
			{
				// WPF's DragMove throws InvalidOperationException when the left button is no
				// longer down. That case is only logged.
				DragMove();
			}
			catch (InvalidOperationException)
			{
				Log.Verbose("action-18F9EE");
			}
        }

        #endregion

        async Task Check()
        {
            // Waits ten seconds before awaiting IsFastestDeviceActive.
            await Task.Delay(10000);

            await IsFastestDeviceActive();
        }

		void InitializeFidelityMenu()
		{
			// Both initializers hide btnCPU.
			WPF.Collapse(btnCPU);
		}

		void InitializeCPU()
		{
			WPF.Collapse(btnCPU);
		}

		private void btnCPU_Click(object sender, RoutedEventArgs e)
		{
			// .Result blocks until the dialog returns. Only Yes starts Diagnostics.exe with
			// --crash; any other answer does nothing.
			var result = MboxService.MBox(this, "Gaea could not initialize the optimized JIT CPU backend and is using the slower AOT fallback instead. This may reduce CPU computation performance, but does not affect GPU acceleration.\n\nWould you like to generate a diagnostics log to help us investigate the issue?", "CPU Performance Warning", MessageBoxButton.YesNo, QTaskDialogIcon.Information, "", QTaskDialogIcon.Information).Result;
			
			switch (result)
			{
				case QTaskDialogButtonResult.Yes:
					Process.Start("Diagnostics.exe", "--crash");
					break;
			}
		}

        void UpdateLicense()
        {
			// Only FloatingLicense.Local shows "Local"; every other state is shown as "Cloud".
			LicenseText.Text = S.FloatingLicenseState == FloatingLicense.Local ? $"License Acquired (Local)" : $"License Acquired (Cloud)";
        }
        #endregion
    }
}
