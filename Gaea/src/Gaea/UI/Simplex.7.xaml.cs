/*
 * Part of the main window that watches memory, queues work on the UI dispatcher, reports and
 * cleans a file cache, and hosts an external viewport process whose top-level window it takes over
 * and places. The flag A.PCZ.E decides between that external window and the built-in viewer, and
 * StartViewport must run first, since it sets mw and saves the original styles in my and mu that
 * ApplyViewportConfig and FloatViewport reuse. Timer and file-watcher handlers may fire off the UI
 * thread, so they hand their work to the dispatcher with BeginInvoke. Notes are written per layer
 * with the changed parameters, then serialized to and read from a file named after the current
 * project.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Gaea.Core;
using Gaea.Core.Enums;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Parameters;
using Gaea.Engine.Core.World;
using Gaea.Internals;
using Gaea.UI.Controls.Ookii;
using ManagedWinapi.Windows;

namespace Gaea.UI
{
	public partial class Simplex : Window
	{
		/// <summary>
		/// Runs at most once per interval counted from jt, and forces a full collection of every
		/// generation when the managed heap exceeds a fraction of the process working set; that
		/// fraction is GlobalUI.adr divided by a constant.
		/// </summary>
		private void CheckMemory()
		{
			// TotalSeconds is compared, not the Seconds component, so an interval of one
			// minute and two seconds reads as sixty-two.
			TimeSpan elapsed = DateTime.Now.Subtract(jt);
			if (elapsed.TotalSeconds < A.ZV.N(10296))
			{
				return;
			}
			// Environment.WorkingSet counts all physical memory mapped to the process, native
			// memory included, so the managed heap is compared against a share of that total.
			if (GC.GetTotalMemory(A.ZV.N(10300) != 0) > Environment.WorkingSet * (GlobalUI.adr / A.ZV.ffw(10304)))
			{
				GC.Collect(GC.MaxGeneration, (GCCollectionMode)A.ZV.N(10312));
			}
			// jt is reset whenever the interval has passed, whether or not a collection ran, so
			// the next check waits a full interval again.
			jt = DateTime.Now;
		}

		private static void Noop()
		{
		}

		/// <summary>
		/// BeginInvoke returns at once, so callers do not block. FR is posted only when A.IJY.N
		/// accepts this window, an external window wrapper exists and the external-viewer flag is
		/// set; otherwise nothing is queued.
		/// </summary>
		internal void QueueViewportUpdate()
		{
			if (!A.IJY.N(this) || mw == null || !A.PCZ.E)
			{
				return;
			}
			Dispatcher.BeginInvoke((DispatcherPriority)A.ZV.N(10316), new Action(FR));
		}

		internal void QueueRefresh()
		{
			Dispatcher.BeginInvoke((DispatcherPriority)A.ZV.N(10320), new Action(LR));
		}

		private void UpdateToolbarVisibility()
		{
			// The preference picks one of two visibility values for the sn element.
			sn.Visibility = A.LC.N(GlobalUI.Preferences) ? (Visibility)A.ZV.N(10328) : (Visibility)A.ZV.N(10324);
		}

		private static void RunStartupTask()
		{
			if (!A.PQY.N(GlobalUI.Preferences))
			{
				// The work runs on the thread pool, so window startup does not wait for it, and it
				// is skipped entirely when the preference check returns true.
				Task.Run(new Action(f.bnj.O));
			}
		}

		private void UpdateCacheSize()
		{
			string cacheFolder = A.MT.N(GlobalUI.Preferences) + A.YV.N(1611);
			// CreateDirectory does nothing if the folder exists, and calling it first keeps
			// GetFiles from throwing when the cache folder is absent.
			Directory.CreateDirectory(cacheFolder);
			// File lengths are summed across the search, and the total is shown in qc and also
			// scaled by three divisors to test the warning thresholds.
			long size = Directory.GetFiles(cacheFolder, A.YV.N(27792), (SearchOption)A.ZV.N(10332)).Sum(new Func<string, long>(f.bnj.N));
			qc.Content = FormatSize(size);
			double scaledSize = size / A.ZV.ffw(10336) / A.ZV.ffw(10344) / A.ZV.ffw(10352);
			// The foreground is cleared back to its inherited or styled value before the
			// thresholds are checked, so a size that has shrunk loses its earlier warning color.
			qc.ClearValue(Control.ForegroundProperty);
			if (scaledSize > A.ZV.ffw(10360))
			{
				qc.Foreground = (Brush)FindResource(A.YV.N(4992));
			}
			// The checks run in sequence, so when the size passes both thresholds the second brush
			// overwrites the first.
			if (scaledSize > A.ZV.ffw(10368))
			{
				qc.Foreground = (Brush)FindResource(A.YV.N(27799));
			}
		}

		private static string FormatSize(long bytes)
		{
			// The byte count is divided twice into a float; at or below the threshold it is
			// truncated to a whole number for the first template, otherwise it is divided once
			// more for the second.
			float megabytes = bytes / A.ZV.ffv(10376) / A.ZV.ffv(10380);
			if (!(megabytes > A.ZV.ffv(10384)))
			{
				return string.Format(A.YV.N(27820), (int)megabytes);
			}
			return string.Format(A.YV.N(27837), megabytes / A.ZV.ffw(10388));
		}

		private void RefreshViewer()
		{
			if (GlobalUI.viewer != null)
			{
				// SQ is called only while a viewer object exists.
				SQ();
			}
		}

		private void StartViewport()
		{
			// If the viewer executable is missing, the flag is set from a constant and a message
			// is shown, and the flag test below then decides whether to fall back.
			if (!File.Exists(A.YV.N(27858)))
			{
				A.PCZ.E = A.ZV.N(10396) != 0;
				MboxService.N(this, A.YV.N(27879), A.YV.N(27976), (MessageBoxButton)A.ZV.N(10400), (TaskDialogIcon)A.ZV.N(10404), "", (TaskDialogIcon)A.ZV.N(10408));
			}
			// The wait cursor stays in place until a path clears it; each fallback path resets it
			// to null before returning.
			Mouse.OverrideCursor = Cursors.Wait;
			if (!A.PCZ.E)
			{
				UseInternalViewer();
				Mouse.OverrideCursor = null;
				return;
			}
			uk.Visibility = (Visibility)A.ZV.N(10412);
			uu.Visibility = (Visibility)A.ZV.N(10416);
			// na keeps this window's native handle for later native window calls.
			na = new WindowInteropHelper(this).Handle;

			var formatArgs = new object[A.ZV.N(10420)];
			formatArgs[A.ZV.N(10424)] = A.GXZ.E;
			formatArgs[A.ZV.N(10428)] = A.KQY.N();
			formatArgs[A.ZV.N(10432)] = A.VQY.N(GlobalUI.Preferences);
			formatArgs[A.ZV.N(10436)] = Environment.CommandLine.Contains(A.YV.N(1598)) ? A.YV.N(28106) : string.Empty;
			// Four values fill the argument template; the last one is a fixed string only when
			// this process's own command line contains the given switch, and is empty otherwise.
			string arguments = string.Format(A.YV.N(28021), formatArgs);

			A.OQY.N(new Process
			{
				StartInfo =
				{
					FileName = A.YV.N(27858),
					Arguments = arguments,
					UseShellExecute = A.ZV.N(10440) != 0,
					CreateNoWindow = A.ZV.N(10444) != 0
				}
			});
			log.Info(A.YV.N(28121));
			je = A.ZV.N(10448) != 0;
			A.YJY.N().Start();
			// WaitForInputIdle can return before the process has a main window, so the loop below
			// polls MainWindowHandle until it is non-zero.
			A.YJY.N().WaitForInputIdle();

			// Each pass sleeps once and adds a fixed step to waited, so the total wait is bounded
			// at about the limit divided by the step, in sleeps; past it, the external viewer is
			// abandoned for the built-in one.
			int waited = A.ZV.N(10452);
			while (A.YJY.N().MainWindowHandle == IntPtr.Zero)
			{
				Thread.Sleep(A.ZV.N(10456));
				waited += A.ZV.N(10460);
				if (waited > A.ZV.N(10464))
				{
					A.PCZ.E = A.ZV.N(10468) != 0;
					A.HT.N(this, A.YV.N(28152), A.YV.N(28318), (MessageBoxButton)A.ZV.N(10472), (TaskDialogIcon)A.ZV.N(10476), A.ZV.N(10480) != 0, A.YV.N(28377), A.YV.N(2655), null, null, A.ZV.N(10484) != 0);
					UseInternalViewer();
					Mouse.OverrideCursor = null;
					return;
				}
			}
			log.Debug(A.YV.N(28661) + waited);

			mw = new SystemWindow(A.YJY.N().MainWindowHandle) { Title = A.YV.N(28698) };
			// The original style and extended style are saved so ApplyViewportConfig can restore
			// them before applying a mode.
			my = mw.Style;
			mu = mw.ExtendedStyle;
			mw.Location = new System.Drawing.Point(A.ZV.N(10488), A.ZV.N(10492));
			mw.Size = new System.Drawing.Size(A.ZV.N(10496), A.ZV.N(10500));
			mw.VisibilityFlag = A.ZV.N(10504) != 0;
			mw.Refresh();
			A.YB.N(this, (int)A.QB.N(GlobalUI.Preferences) == A.ZV.N(10508));
			mz = mw.HWnd;
		}

		private void UseInternalViewer()
		{
			log.Info(A.YV.N(28725));
			A.YB.N(this, A.ZV.N(10512) != 0);
			uk.bcl = A.ZV.N(10516) != 0;
			A.PCZ.E = A.ZV.N(10520) != 0;
			uk.Visibility = (Visibility)A.ZV.N(10524);
			uu.IsEnabled = A.ZV.N(10528) != 0;
			HQ();
		}

		/// <summary>
		/// Returns when the external viewer is not in use. Otherwise the saved styles are restored
		/// first, because the Docked and Floating paths subtract a value from the current Style;
		/// without that restore, repeated calls would subtract again from an already altered style.
		/// </summary>
		private void ApplyViewportConfig()
		{
			if (!A.PCZ.E)
			{
				return;
			}
			mw.Style = my;
			mw.ExtendedStyle = mu;
			switch (A.QB.N(GlobalUI.Preferences))
			{
				case ViewportConfig.Docked:
					// BR runs on the thread pool while the style changes below continue on this
					// thread.
					Task.Run(new Action(BR));
					mw.ExtendedStyle = (WindowExStyleFlags)A.ZV.N(10532);
					mw.Style = (WindowStyleFlags)A.ZV.N(10536);
					mw.Style = (WindowStyleFlags)((int)mw.Style - A.ZV.N(10540));
					qq.MinHeight = A.ZV.ffw(10544);
					break;
				case ViewportConfig.Floating:
					FloatViewport(A.ZV.N(10552) != 0);
					break;
				case ViewportConfig.FloatingOnTop:
					FloatViewport(A.ZV.N(10556) != 0);
					break;
			}
			WindowState = (System.Windows.WindowState)A.ZV.N(10560);
			Height *= A.ZV.ffw(10564);
			WindowState = (System.Windows.WindowState)A.ZV.N(10572);
		}

		/// <summary>
		/// Detaches the external window through A.TQY.N, then sets its styles, sizes it to
		/// fractions of the primary screen and applies the topmost choice. Its position comes from
		/// a preference string split on a single separator character.
		/// </summary>
		private void FloatViewport(bool topMost = false)
		{
			A.TQY.N(A.YJY.N().MainWindowHandle, IntPtr.Zero);
			mw.ExtendedStyle = (WindowExStyleFlags)A.ZV.N(10576);
			mw.Style = (WindowStyleFlags)((int)mw.Style - A.ZV.N(10580));
			mw.Size = new System.Drawing.Size((int)(SystemParameters.FullPrimaryScreenWidth * A.ZV.ffw(10584)), (int)(SystemParameters.FullPrimaryScreenHeight * A.ZV.ffw(10592)));
			qq.MinHeight = A.ZV.ffw(10600);
			mw.TopMost = topMost;
			try
			{
				var separators = new char[A.ZV.N(10608)];
				separators[A.ZV.N(10612)] = (char)A.ZV.N(10616);
				string[] position = A.AQY.N(GlobalUI.Preferences).Split(separators);
				// Convert.ToInt16 throws on non-numeric text or values outside -32768..32767, and
				// a missing element throws on indexing; each of these lands in the catch, which
				// places the window at fixed fractions of the screen.
				mw.Location = new System.Drawing.Point(Convert.ToInt16(position[A.ZV.N(10620)]), Convert.ToInt16(position[A.ZV.N(10624)]));
			}
			catch (Exception)
			{
				mw.Location = new System.Drawing.Point((int)(SystemParameters.FullPrimaryScreenWidth * A.ZV.ffw(10628)), (int)(SystemParameters.FullPrimaryScreenHeight * A.ZV.ffw(10636)));
			}
		}

		/// <summary>
		/// Fills a bj placement with the host area's top offset J, left offset bxm, width W and
		/// height O, then posts placement.N to the dispatcher. It stops early when A.IJY.N rejects
		/// this window or je is set, and again after computing when no external window exists.
		/// </summary>
		internal void UpdateViewportBounds()
		{
			var placement = new bj();
			placement.bxl = this;
			if (!A.IJY.N(this) || je)
			{
				return;
			}
			placement.J = no.ActualHeight + qo.RowDefinitions[A.ZV.N(10652)].ActualHeight;
			// The left offset adds the width of one grid column only when the toolbox preference
			// is Left or matches a second numeric enum value; otherwise a constant offset is used.
			placement.bxm = A.UJY.N(GlobalUI.Preferences) == ToolboxPosition.Left || (int)A.UJY.N(GlobalUI.Preferences) == A.ZV.N(10672)
				? A.ZV.ffw(10684) + qo.ColumnDefinitions[A.ZV.N(10692)].ActualWidth
				: A.ZV.ffw(10676);

			double width = A.ZV.ffw(10696);
			if (A.PCZ.E)
			{
				// When uu's checked state equals the constant, only uh's width counts; otherwise
				// ui's width is added.
				width = uu.IsChecked == (A.ZV.N(10704) != 0) ? uh.ActualWidth : uh.ActualWidth + ui.ActualWidth;
			}
			placement.W = width - placement.bxm;
			placement.O = qo.RowDefinitions[A.ZV.N(10708)].ActualHeight - A.ZV.ffw(10712);
			if (mw == null || !A.PCZ.E)
			{
				return;
			}
			Dispatcher.BeginInvoke((DispatcherPriority)A.ZV.N(10720), new Action(placement.N));
		}

		/// <summary>
		/// Asks through a four-button task dialog how much of the cache to clean. One button type
		/// cancels; any other choice sets cleanup.bxn from text found in the button label. Matching
		/// files are then processed in parallel, and the counters collected in cleanup are
		/// reported.
		/// </summary>
		private void CleanCache()
		{
			var cleanup = new bk();
			var dialog = A.QF.N();
			A.JF.N(dialog, A.YV.N(28760));
			A.YF.N(dialog, A.YV.N(28809));
			A.ZF.N(dialog, A.YV.N(28890));
			A.NF.N(dialog, (TaskDialogIcon)A.ZV.N(10724));
			A.QE.N(dialog, A.ZV.N(10728) != 0);
			A.RI.N(dialog, A.YV.N(29508));
			A.JE.N(dialog, (TaskDialogIcon)A.ZV.N(10732));
			A.VL.N(dialog, (TaskDialogButtonStyle)A.ZV.N(10736));
			A.KL.N(dialog, A.ZV.N(10740) != 0);

			TaskDialogButton first = A.ET.N((ButtonType)A.ZV.N(10744));
			A.CT.N(first, A.YV.N(29890));
			A.AA.J(dialog).Add(first);

			TaskDialogButton second = A.ET.N((ButtonType)A.ZV.N(10748));
			A.CT.N(second, A.YV.N(29913));
			A.AA.J(dialog).Add(second);

			TaskDialogButton third = A.ET.N((ButtonType)A.ZV.N(10752));
			A.CT.N(third, A.YV.N(29938));
			A.AA.J(dialog).Add(third);

			TaskDialogButton fourth = A.ET.N((ButtonType)A.ZV.N(10756));
			A.CT.N(fourth, A.YV.N(29963));
			A.AA.J(dialog).Add(fourth);

			TaskDialogButton choice = A.DK.J(dialog, this);
			if ((int)A.VA.N(choice) == A.ZV.N(10760))
			{
				return;
			}

			// The default is set first and the label tests run in order, so a label containing
			// several markers takes the first branch that matches.
			cleanup.bxn = A.ZV.N(10764);
			if (A.OA.N(choice).Contains(A.YV.N(29982)))
			{
				cleanup.bxn = A.ZV.N(10768);
			}
			else if (A.OA.N(choice).Contains(A.YV.N(29985)))
			{
				cleanup.bxn = A.ZV.N(10772);
			}
			else if (A.OA.N(choice).Contains(A.YV.N(26507)))
			{
				cleanup.bxn = A.ZV.N(10776);
			}

			string[] files = Directory.GetFiles(A.WF.N(GlobalUI.Preferences), A.YV.N(29990), (SearchOption)A.ZV.N(10780));
			cleanup.O = A.ZV.N(10784);
			cleanup.J = A.ZV.N(10788);
			cleanup.W = A.ZV.N(10792);
			List<string> matches = files.Where(new Func<string, bool>(cleanup.N)).ToList();

			var progress = new Window
			{
				WindowStyle = (WindowStyle)A.ZV.N(10796),
				Topmost = A.ZV.N(10800) != 0,
				Height = A.ZV.ffw(10804),
				Width = A.ZV.ffw(10812),
				Title = string.Format(A.YV.N(30001), matches.Count),
				WindowStartupLocation = (WindowStartupLocation)A.ZV.N(10820)
			};
			progress.Show();
			// Parallel.ForEach returns only after every match is handled, with cleanup.fiw running
			// on several threads at once, so the progress window stays open for exactly that span.
			Parallel.ForEach(matches, new Action<string>(cleanup.fiw));
			progress.Close();

			A.PCZ.D = A.ZV.N(10824) != 0;
			A.TXZ.U();
			MboxService.N(this, string.Format(A.YV.N(30096), cleanup.J, cleanup.W, cleanup.O), string.Format(A.YV.N(21000), (cleanup.J + cleanup.W) / A.ZV.N(10828)), (MessageBoxButton)A.ZV.N(10832), (TaskDialogIcon)A.ZV.N(10836), "", (TaskDialogIcon)A.ZV.N(10840));
		}

		/// <summary>
		/// Skips when je or md is set. Otherwise it stamps the current time into bl so its
		/// predicate can judge each layer, applies A.FQY.N to the selected layers, and then forces
		/// a full blocking collection.
		/// </summary>
		private void CleanupTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			var cleanup = new bl();
			if (je || md)
			{
				return;
			}
			cleanup.bxo = DateTime.Now;
			LayerManager layers = A.MF.N(A.SF.N());
			foreach (LayerBase layer in layers.Where(new Func<LayerBase, bool>(cleanup.N)))
			{
				A.FQY.N(layer);
			}
			// This compaction mode applies only to the next blocking full collection and then
			// reverts to the default, so it is set just before the GC.Collect below.
			GCSettings.LargeObjectHeapCompactionMode = (GCLargeObjectHeapCompactionMode)A.ZV.N(10844);
			GC.Collect(GC.MaxGeneration, (GCCollectionMode)A.ZV.N(10848), A.ZV.N(10852) != 0, A.ZV.N(10856) != 0);
			SG();
		}

		private void BtnApplyEdit_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// The pattern match also filters out a NewValue that is null or not a bool.
			if (!(e.NewValue is bool isEnabled))
			{
				return;
			}
			if (isEnabled)
			{
				var pulse = new ColorAnimation(Colors.White, Colors.Orange, new Duration(new TimeSpan(A.ZV.N(10860), A.ZV.N(10864), A.ZV.N(10868), A.ZV.N(10872), A.ZV.N(10876))))
				{
					RepeatBehavior = RepeatBehavior.Forever,
					AutoReverse = A.ZV.N(10880) != 0
				};
				// A fresh brush is assigned before animating, because a brush from resources can
				// be frozen and would reject an animation.
				rv.Foreground = new SolidColorBrush(Colors.White);
				rv.Foreground.BeginAnimation(SolidColorBrush.ColorProperty, pulse, (HandoffBehavior)A.ZV.N(10884));
				return;
			}
			// The pulse ran on the brush's Color, not on rv's property, so replacing Foreground
			// with the resource brush is what actually drops it.
			rv.BeginAnimation(Control.ForegroundProperty, null);
			rv.Foreground = (Brush)FindResource(A.YV.N(4992));
		}

		private void SaveTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			TimeSpan sinceSave = DateTime.Now.Subtract(ju);
			// ju is not updated here, so SR is posted at every tick until something else moves ju
			// forward.
			if (sinceSave.TotalMinutes > nb)
			{
				Dispatcher.BeginInvoke((DispatcherPriority)A.ZV.N(10888), new Action(SR));
			}
		}

		private void QueueUpdate()
		{
			Dispatcher.BeginInvoke((DispatcherPriority)A.ZV.N(10892), new Action(IR));
		}

		/// <summary>
		/// For each layer with non-empty note text, builds a Note whose body lists the parameters
		/// whose two compared values differ, using one line format per parameter type; types other
		/// than these four are ignored. The list is then serialized to path with Note and
		/// List&lt;Note&gt; declared as known types.
		/// </summary>
		internal void SaveNotes(string path, Terrain terrain = null)
		{
			if (terrain == null)
			{
				terrain = A.XCZ.KY;
			}
			var notes = new List<Note>();
			foreach (LayerBase layer in (Collection<LayerBase>)A.MF.N(terrain))
			{
				if (string.IsNullOrEmpty(A.HD.N(layer)))
				{
					continue;
				}
				Note note = A.DQY.N(A.CF.N(layer), A.OU.N(layer), A.HD.N(layer));
				var changes = new StringBuilder();
				foreach (Parameter parameter in (Collection<Parameter>)A.RU.N(layer))
				{
					switch (A.CYY.N(parameter))
					{
						case ParamaterType.Double:
						{
							var number = parameter as PDouble;
							// Doubles are compared exactly, so even a tiny difference counts as a
							// change.
							if (A.VS.N(number) != A.EYY.N(number))
							{
								if ((int)A.HQY.N(number) == A.ZV.N(10896) || A.MQY.N(number) == A.ZV.ffw(10900) && A.UQY.N(number) == A.ZV.ffw(10908))
								{
									changes.AppendLine(string.Format(A.YV.N(30219), A.BQY.N(number), A.VS.N(number)));
								}
								else
								{
									changes.AppendLine(string.Format(A.YV.N(30242), A.BQY.N(number), A.VS.N(number)));
								}
							}
							break;
						}
						case ParamaterType.Int:
						{
							if (A.IQY.N(parameter) != A.YV.N(16339))
							{
								var integer = parameter as PInt;
								if (A.CD.N(integer) != A.DYY.N(integer))
								{
									changes.AppendLine(string.Format(A.YV.N(30267), A.BQY.N(integer), A.CD.N(integer)));
								}
							}
							break;
						}
						case ParamaterType.Choice:
						{
							var choice = parameter as PChoice;
							if (A.HYY.N(choice) != A.MYY.N(choice))
							{
								// The choice's index is used directly into its list of entries, so
								// it must be within that list's range.
								changes.AppendLine(A.BQY.N(choice) + A.YV.N(30286) + A.SQY.N(choice)[A.HYY.N(choice)]);
							}
							break;
						}
						case ParamaterType.Boolean:
						{
							var flag = parameter as PBoolean;
							if (A.MB.N(flag) != A.UYY.N(flag))
							{
								changes.AppendLine(string.Format(A.YV.N(30267), A.BQY.N(flag), A.MB.N(flag)));
							}
							break;
						}
					}
				}
				// Newlines are swapped for the separator string, whitespace is trimmed, and then
				// the given character is trimmed from both ends, which removes a leftover
				// separator character.
				string text = changes.ToString().Replace(Environment.NewLine, A.YV.N(30293)).Trim();
				var trimChars = new char[A.ZV.N(10916)];
				trimChars[A.ZV.N(10920)] = (char)A.ZV.N(10924);
				A.LQY.N(note, text.Trim(trimChars));
				notes.Add(note);
			}
			var knownTypes = new Type[A.ZV.N(10928)];
			knownTypes[A.ZV.N(10932)] = typeof(Note);
			knownTypes[A.ZV.N(10936)] = typeof(List<Note>);
			A.LNJ.JY(notes, path, knownTypes);
		}

		internal void LoadNotes(string path)
		{
			var knownTypes = new Type[A.ZV.N(11004)];
			knownTypes[A.ZV.N(11008)] = typeof(Note);
			knownTypes[A.ZV.N(11012)] = typeof(List<Note>);
			// Reads the same file layout that SaveNotes writes and assigns each note's text to the
			// layer that A.XCZ.AY finds for it.
			var notes = A.LNJ.WY(typeof(List<Note>), path, knownTypes, A.ZV.N(11016) != 0) as List<Note>;
			foreach (Note note in notes)
			{
				A.SI.N(A.XCZ.AY(A.CQY.N(note)), A.EQY.N(note));
			}
		}

		private void MnuLoadNotes_OnClick(object sender, RoutedEventArgs e)
		{
			// Load and save build the same path from GlobalUI.adl and the current file's name
			// without extension, used once as a folder and once as the file name.
			string folder = GlobalUI.adl + A.YV.N(2708) + Path.GetFileNameWithoutExtension(A.JAJ.VZ) + A.YV.N(2708);
			LoadNotes(folder + Path.GetFileNameWithoutExtension(A.JAJ.VZ) + A.YV.N(30298));
		}

		private void MnuSaveNotes_OnClick(object sender, RoutedEventArgs e)
		{
			string folder = GlobalUI.adl + A.YV.N(2708) + Path.GetFileNameWithoutExtension(A.JAJ.VZ) + A.YV.N(2708);
			// Only saving creates the folder; loading expects the file to exist already.
			Directory.CreateDirectory(folder);
			SaveNotes(folder + Path.GetFileNameWithoutExtension(A.JAJ.VZ) + A.YV.N(30298));
		}

		private void MnuSaveScreenShots_Click(object sender, RoutedEventArgs e)
		{
		}

		private void Fsw_Created(object sender, FileSystemEventArgs e)
		{
			try
			{
				// jy changes here only when it is reset. Once it reaches the layer count, the
				// watcher is unsubscribed before Dispose so no later Created event re-enters this
				// handler.
				if (jy >= ((Collection<LayerBase>)A.MF.N(A.XCZ.KY)).Count)
				{
					jx.Created -= Fsw_Created;
					jx.Dispose();
					jx = null;
					jy = A.ZV.N(11020);
					return;
				}
				// Otherwise UR is queued on the dispatcher for the next step, and any exception is
				// logged instead of propagating out of the watcher callback.
				QueueNext();
			}
			catch (Exception ex)
			{
				log.Error<Exception>(ex);
			}
		}

		private void QueueNext()
		{
			Dispatcher.BeginInvoke((DispatcherPriority)A.ZV.N(11024), new Action(UR));
		}
	}
}
