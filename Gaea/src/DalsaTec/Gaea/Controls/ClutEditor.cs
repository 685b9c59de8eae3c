/*
 * Edits a list of colour stops held in a reflected property of the target node, where each Float4
 * carries RGB in X, Y, Z and the stop position in its fourth component. A thumb canvas shows the
 * stops and an embedded colour picker edits the selected one. Edits from the canvas and the picker
 * go through ScheduleUpdate, so only the last change within 200 ms writes the canvas values back
 * through Property.SetValue and raises Changed. Menu commands copy, paste, load, share, resample,
 * sort, shuffle or thin the stops; the ones that rebuild the canvas space the stops evenly. The
 * controls are built on Loaded, and a pending write is dropped on unload or when RefreshFromTarget
 * reloads from the target.
 */
using DalsaTec.Gaea.Editors.GradientCapture;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Share.Client;
using DalsaTec.Gaea.Share.Contract;
using Serilog;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Color = System.Windows.Media.Color;

namespace DalsaTec.Gaea.Controls
{
	internal sealed class ClutEditor : ContentControl, IEditorControl
    {
        /// <summary>
        /// Quiet period after the last edit before the stops are written; each new edit within it
        /// restarts the wait.
        /// </summary>
        private static readonly TimeSpan DebounceInterval = TimeSpan.FromMilliseconds(200);

        /// <summary>
        /// Token source for the single pending delayed commit; it is swapped atomically so each new
        /// schedule cancels and disposes the previous one.
        /// </summary>
        private CancellationTokenSource _updateCts;

        /// <summary>
        /// Generation counter bumped by every schedule and cancel; CommitUpdate writes only if its
        /// captured version is still current, e.g. edits that get versions 3 and 4 leave only
        /// version 4 able to commit.
        /// </summary>
        private long _updateVersion;

        /// <summary>
        /// True while a thumb selection is pushed into the picker, so Picker_OnColorUpdate ignores
        /// that echo instead of recolouring the thumb and scheduling a commit.
        /// </summary>
        private bool _updatingPicker;

        private ThumbCanvas _thumbCanvas;

        private MinimalColorPicker _picker;


        public IPropable Target { get; set; }

        public EditorBase Editor { get; set; }

        public PropertyInfo Property { get; set; }

        public event IEditorControl.ChangedHandler Changed;


        /// <summary>
        /// Both arguments are required; the property is first read when Loaded builds the controls,
        /// not here.
        /// </summary>
        public ClutEditor(IPropable node, PropertyInfo prop)
        {
			Target = node ?? throw new ArgumentNullException(nameof(node));
			this.Property = prop ?? throw new ArgumentNullException(nameof(prop));
			
			Loaded += ClutEditor_Loaded;
			Unloaded += ClutEditor_Unloaded;
		}


		private void ClutEditor_Loaded(object sender, RoutedEventArgs e)
		{
			GenerateControls();
		}


		public void SetDefault()
        {
        }

        /// <summary>
        /// Must run on the UI thread, since VerifyAccess throws otherwise. The pending commit is
        /// cancelled first so a stale canvas state cannot overwrite the value just read.
        /// </summary>
        public void RefreshFromTarget()
        {
            VerifyAccess();
            CancelPendingUpdate();
            // A null value, or one that is not a Float4 sequence, falls back to two stops: new
            // Float4(0f) and new Float4(1f).
            IEnumerable<Float4> floats = Property.GetValue(Target) as IEnumerable<Float4> ?? [new Float4(0f), new Float4(1f)];
            // Null-conditional because this can run before Loaded has built the canvas.
            _thumbCanvas?.PopulateThumbs(floats);
        }

        public void RaiseChanged()
        {
            Changed?.Invoke(this);
        }



        /// <summary>
        /// Rebuilds the whole UI; old handlers are detached first so a repeated Loaded leaves the
        /// previous picker and canvas unwired from this editor.
        /// </summary>
        private void GenerateControls()
        {
            DetachControlEvents();
            Content = null;

            StackPanel s = new()
            {
                Margin = new Thickness(16, 8, -8, 8)
            };

            _thumbCanvas = new()
            {
            };

            _picker = new()
            {
                Margin = new Thickness(0.0),
                Height = 200,
                IsPopup = false,
            };

            Menu menu = new()
            {
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(2, -2, 0, 0)
            };
           
            menu.Items.Add(CreateCommandsMenu());


            // Using a border for the thumb canvas rounds the edges.
            Border thumbBorder = new()
            {
                BorderBrush = Application.Current.FindResource("Window-Dark") as SolidColorBrush,
                Background = Brushes.Black,
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(2),
                Height = 36,
                Margin = new Thickness(0, 0, 0, 36),
                Child = _thumbCanvas
            };


            // Just how we present the selection widget, nice and simple
            DockPanel dockPanel = new();
            DockPanel.SetDock(thumbBorder, Dock.Top);
            DockPanel.SetDock(menu, Dock.Bottom);
            dockPanel.Children.Add(menu);
            dockPanel.Children.Add(thumbBorder);

            IEnumerable<Float4> floats = Property.GetValue(Target) as IEnumerable<Float4> ?? [new Float4(0f), new Float4(1f)];
            _thumbCanvas.PopulateThumbs(floats);


            s.Children.Add(dockPanel);
            s.Children.Add(_picker);

            // Handlers are attached after PopulateThumbs, so anything the canvas raises during the
            // initial fill reaches no handler here and schedules no commit.
            _picker.OnColorUpdate += Picker_OnColorUpdate;
            _thumbCanvas.Updated += ThumbCanvas_Updated;
            _thumbCanvas.SelectionChanged += ThumbCanvas_SelectionChanged;

            Content = s;
        }


		/// <summary>
		/// Entries tagged "HEADER" get no click handler; every action entry is wired through
		/// CreateMenuItem.
		/// </summary>
		private MenuItem CreateCommandsMenu()
		{
			MenuItem actions = new() { MinWidth = 32, Margin = new Thickness(4, 4, 4, 4), Tag = "Icon" };

			actions.Header = new QIcon { Icon = "menu" };
			actions.Items.Add(new Separator());

			actions.Items.Add(new MenuItem { Header = "Values", Tag = "HEADER" });
			actions.Items.Add(CreateMenuItem("Copy", _copyMenu_Click));
			actions.Items.Add(CreateMenuItem("Paste", _pasteMenu_Click));
			actions.Items.Add(CreateMenuItem("Load", _loadMenu_Click));
            actions.Items.Add(CreateMenuItem("Share", _shareMenu_Click));
			actions.Items.Add(CreateMenuItem("Save as SatMap", _saveMenu_Click));

			actions.Items.Add(new MenuItem { Header = "Modify Gradient", Tag = "HEADER" });
			actions.Items.Add(CreateMenuItem("Reduce Stops", ReduceStops_Click));
			actions.Items.Add(CreateMenuItem("Reduce 10 Random Stops", ReduceRandomStops_Click));
			actions.Items.Add(new Separator());

			actions.Items.Add(new MenuItem { Header = "Sort", Tag = "HEADER" });
			actions.Items.Add(CreateMenuItem("By Hue", SortByHue_Click));
			actions.Items.Add(CreateMenuItem("By Saturation", SortBySaturation_Click));
			actions.Items.Add(CreateMenuItem("By Lightness", SortByLightness_Click));
			actions.Items.Add(CreateMenuItem("By Luminance", SortByLuminance_Click));
			actions.Items.Add(CreateMenuItem("By RGB", SortByRgb_Click));
			actions.Items.Add(CreateMenuItem("Randomize", Randomize_Click, "seed-randomize"));

			return actions;
		}


		private void _loadMenu_Click(object sender, RoutedEventArgs e)
		{
			FileDialogs.Load("JSON Files (.json)|*.json", filename =>
			{
				try
				{
					// A read-only property is skipped because LoadJson would call SetValue.
					if (Target == null || Property == null || !Property.CanWrite)
					{
						return;
					}


					var json = File.ReadAllText(filename);
					LoadJson(json);
				}
				catch (Exception ex)
				{
					Log.Error(ex, "Failed to paste property value");
				}
			});
		}



		/// <summary>
		/// Resamples the current stops into a 512-entry RGB table and adds it to the SatMap
		/// library. Stops are treated as evenly spaced in canvas order, and their positions are not
		/// used.
		/// </summary>
		private async void _saveMenu_Click(object sender, RoutedEventArgs e)
		{
			var colors = Float4ToColor(_thumbCanvas.GetColors());
			if (colors.Count == 0)
			{
				return;
			}

			var rgb = new Byte3[512];
			// A single stop fills the whole table with its colour.
			if (colors.Count == 1)
			{
				var c = colors[0];
				var v = new Byte3(c.R, c.G, c.B);
				Array.Fill(rgb,v);
			}
			else
			{
				double scale = colors.Count - 1;
				for (int i = 0; i < 512; i++)
				{
					// Maps entry i onto the stop index range, e.g. with 3 stops entry 300 gives
					// 300/511*2 ≈ 1.174: lower index 1, upper index 2, fraction ≈ 0.174.
					double sourcePosition = (i / 511.0) * scale;
					int lowerIndex = (int)Math.Floor(sourcePosition);
					// Clamped so that entry 511, which lands exactly on the last index, reads the
					// last stop for both ends instead of indexing past the list.
					int upperIndex = Math.Min(lowerIndex + 1, colors.Count - 1);
					double fraction = sourcePosition - lowerIndex;

					var lower = colors[lowerIndex];
					var upper = colors[upperIndex];

					rgb[i] = new Byte3(
						LerpByte(lower.R, upper.R, fraction),
						LerpByte(lower.G, upper.G, fraction),
						LerpByte(lower.B, upper.B, fraction));
				}
			}

			SatMapListBox.Library.Add("", rgb);
		}

		private static byte LerpByte(byte a, byte b, double amount)
		{
			// Rounded, then clamped to 0–255; e.g. a=10, b=20, amount 0.25 gives 12.5, which
			// Math.Round's default to-even rounding makes 12.
			return (byte)Math.Clamp(Math.Round(a + ((b - a) * amount)), 0, 255);
		}

		/// <summary>
		/// Serializes the current property value with Newtonsoft and publishes it as a Gradient
		/// resource; the outcome or the exception message is shown in a message box posted to the
		/// dispatcher.
		/// </summary>
		private async void _shareMenu_Click(object sender, RoutedEventArgs e)
		{
            var serverUrl = "http://localhost:7071/";

			var client = new GaeaShareClient(serverUrl);
			var json = Newtonsoft.Json.JsonConvert.SerializeObject(Property.GetValue(Target));

			PublishResourceRequest request = new ()
			{
				Content = json,
                Name = "DalsaTec.Gradient.Test",
                DisplayName = "Gradient.Test",
                Description = "Gradient Test",
				License = "MIT",
				MinimumGaeaVersion = App.GaeaVersion.ToString(),
				Type = "Gradient"
			};

			try
			{
				var resource = await client.PublishAsync(request);
                Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
                {
                    // A null resource from PublishAsync is reported as a failed publish.
                    if (resource == null)
                        MboxService.MBox(O.Shell, $"Resource publish failed.", "Gaea", MessageBoxButton.OK, QTaskDialogIcon.Information);
                    else
                        MboxService.MBox(O.Shell, $"Published!\n\n{resource.Name}\n{resource.ContentHash}",
                            "Gaea", MessageBoxButton.OK, QTaskDialogIcon.Information);
				});
			}
			catch (Exception ex)
			{
				Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
				{
                    MboxService.MBox(O.Shell, $"{ex.Message}", "Gaea", MessageBoxButton.OK, QTaskDialogIcon.Information);
                });
			}
		}

		/// <summary>
		/// Copies the property value, not the canvas, so an edit still inside the debounce window
		/// is left out.
		/// </summary>
		private void _copyMenu_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (Target == null || Property == null || !Property.CanRead)
				{
					return;
				}

				var value = Property.GetValue(Target);
				var json = Newtonsoft.Json.JsonConvert.SerializeObject(value);

				Clipboard.SetText(json);
			}
			catch (Exception ex)
			{
				Log.Error(ex, "Failed to copy property value");
			}
		}

		/// <summary>
		/// Only text content is considered; malformed JSON throws from LoadJson and is logged.
		/// </summary>
		private void _pasteMenu_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (Target == null || Property == null || !Property.CanWrite)
				{
					return;
				}

				if (!Clipboard.ContainsText())
				{
					return;
				}

				var json = Clipboard.GetText();
				LoadJson(json);
			}
			catch (Exception ex)
			{
				Log.Error(ex, "Failed to paste property value");
			}
		}

		/// <summary>
		/// Deserializes into the property's own type, then writes it, reloads the canvas and raises
		/// Changed. Returns true when it stops early, on blank text or on null for a non-nullable
		/// value type, and false after writing.
		/// </summary>
		private bool LoadJson(string json)
		{
			if (string.IsNullOrWhiteSpace(json))
			{
				return true;
			}

			var targetType = Property.PropertyType;
			var value = Newtonsoft.Json.JsonConvert.DeserializeObject(json, targetType);
			if (value == null && targetType.IsValueType && Nullable.GetUnderlyingType(targetType) == null)
			{
				return true;
			}

			Property.SetValue(Target, value);
			// This also cancels any pending debounced commit, so a queued canvas edit cannot
			// overwrite the loaded value.
			RefreshFromTarget();
			RaiseChanged();
			return false;
		}



		/// <summary>
		/// Keeps the stops at even indices, e.g. 5 stops keep indices 0, 2 and 4, which are then
		/// respaced evenly.
		/// </summary>
		private void ReduceStops_Click(object sender, RoutedEventArgs e)
		{
			var c = Float4ToColor(_thumbCanvas.GetColors());
			var list = new List<Color>();
			for (int i = 0; i < c.Count; i += 2)
			{
				list.Add(c[i]);
			}
			c = list;

			_thumbCanvas.PopulateThumbs(ColorToFloat4(c));
			RaiseChanged();
		}

		private void ReduceRandomStops_Click(object sender, RoutedEventArgs e)
		{
			var c = Float4ToColor(_thumbCanvas.GetColors());
			// Needs at least 15 stops, so at least 5 remain after 10 removals.
			if (c.Count < 15)
			{
				return;
			}
			var r = new XorShift64Star(Environment.TickCount);

			for (int i = 0; i < 10; i++)
			{
				c.RemoveAt(r.NextInt(0, c.Count - 1));
			}

			_thumbCanvas.PopulateThumbs(ColorToFloat4(c));
			RaiseChanged();
		}

		private void Randomize_Click(object sender, RoutedEventArgs e)
		{
			var c = Float4ToColor(_thumbCanvas.GetColors());
            var shuffled = c.ToArray();
            // Shuffles a copy in place with the shared Random; the stops are respaced evenly
            // afterwards.
            Random.Shared.Shuffle(shuffled);
            c = shuffled.ToList();
			_thumbCanvas.PopulateThumbs(ColorToFloat4(c));
			RaiseChanged();
		}

		/// <summary>
		/// The sort handlers share one pattern: read the canvas colours, sort the list in place
		/// with ColorSorting, rebuild evenly spaced stops, then raise Changed.
		/// </summary>
		private void SortByHue_Click(object sender, RoutedEventArgs e)
		{
			var c = Float4ToColor(_thumbCanvas.GetColors());
			ColorSorting.SortByHue(c);
			_thumbCanvas.PopulateThumbs(ColorToFloat4(c));
			RaiseChanged();
		}

		private void SortBySaturation_Click(object sender, RoutedEventArgs e)
		{
			var c = Float4ToColor(_thumbCanvas.GetColors());
			ColorSorting.SortBySaturation(c);
			_thumbCanvas.PopulateThumbs(ColorToFloat4(c));
			RaiseChanged();
		}

		private void SortByLightness_Click(object sender, RoutedEventArgs e)
		{
			var c = Float4ToColor(_thumbCanvas.GetColors());
			ColorSorting.SortByLightness(c);
			_thumbCanvas.PopulateThumbs(ColorToFloat4(c));
			RaiseChanged();
		}

		private void SortByLuminance_Click(object sender, RoutedEventArgs e)
		{
			var c = Float4ToColor(_thumbCanvas.GetColors());
			ColorSorting.SortByLuminance(c);
			_thumbCanvas.PopulateThumbs(ColorToFloat4(c));
			RaiseChanged();
		}

		/// <summary>
		/// Scales X, Y and Z by 255 and truncates to bytes, e.g. 0.5 becomes 127; the fourth
		/// component, the position, is dropped.
		/// </summary>
		private static List<Color> Float4ToColor(IEnumerable<Float4> f)
		{
			return f.Select(x => Color.FromRgb((byte)(255f * x.X), (byte)(255f * x.Y), (byte)(255f * x.Z))).ToList();
		}

		private static Float4[] ColorToFloat4(List<Color> c)
		{
			var size = c.Count;
			// At least 1, so a single stop gets position 0 instead of the 0/0 that would give NaN.
			var fSize = (float)Math.Max(size - 1, 1);

			var stops = new Float4[size];
			for (int i = 0; i < size; i++)
			{
				var cc = c[i];
                // Positions are rebuilt evenly from i / (Count - 1), so the last of 4 stops sits
                // at 1. Any earlier positions are discarded.
                stops[i] = new Float4(cc.R / 255f, cc.G / 255f, cc.B / 255f, (float)i / fSize);
			}

			return stops;
		}

		private void SortByRgb_Click(object sender, RoutedEventArgs e)
		{
			var c = Float4ToColor(_thumbCanvas.GetColors());
			ColorSorting.SortByRgb(c);
			_thumbCanvas.PopulateThumbs(ColorToFloat4(c));
			RaiseChanged();
		}

		private static MenuItem CreateMenuItem(string header, RoutedEventHandler handler, string? icon = null)
		{
			var item = new MenuItem { Header = header, Icon = icon };
			item.Click += handler;
			return item;
		}


		// When we select a color, update the reusable picker widget.
		private void ThumbCanvas_SelectionChanged(object sender, ColorThumb thumb)
		{
			if (_picker == null)
			{
				return;
			}

			try
			{
				// The flag makes Picker_OnColorUpdate ignore the change that SetColor triggers;
				// finally clears it even if SetColor throws.
				_updatingPicker = true;
				_picker.SetColor(thumb.ColorFx.ToWPFColor(), true);
			}
			finally
			{
				_updatingPicker = false;
			}
		}


		// When ever there are any changes, debounce commit the update.
		private void ThumbCanvas_Updated(object sender)
		{
			ScheduleUpdate();
		}



		private void Picker_OnColorUpdate(Color color)
        {
            // Ignored while a selection is being pushed into the picker, or before the canvas
            // exists.
            if (_updatingPicker || _thumbCanvas == null)
			{
				return;
			}

			// The selected thumb is recoloured at once, while the property write waits for the
			// debounce.
			_thumbCanvas.UpdateSelectedColor(color);
            ScheduleUpdate();
        }



        /// <summary>
        /// Swaps in a fresh token source, cancels and disposes the old one, bumps the version and
        /// starts the delayed commit without awaiting it. E.g. three edits 50 ms apart start three
        /// delays, but only the third reaches CommitUpdate, 200 ms after the last edit.
        /// </summary>
        private void ScheduleUpdate()
        {
            var nextCts = new CancellationTokenSource();
            var previousCts = Interlocked.Exchange(ref _updateCts, nextCts);
            previousCts?.Cancel();
            previousCts?.Dispose();

            var version = Interlocked.Increment(ref _updateVersion);
            _ = CommitAfterDelayAsync(version, nextCts.Token);
        }

        /// <summary>
        /// Waits out the interval, then commits on the dispatcher thread, marshalling there if the
        /// continuation runs elsewhere; a cancellation during the wait or the dispatch is swallowed
        /// because a newer request has taken over.
        /// </summary>
        private async Task CommitAfterDelayAsync(long version, CancellationToken cancellationToken)
        {
            try
            {
                await Task.Delay(DebounceInterval, cancellationToken);

                if (!Dispatcher.CheckAccess())
                {
                    await Dispatcher.InvokeAsync(() => CommitUpdate(version, cancellationToken), DispatcherPriority.Render, cancellationToken);
                    return;
                }

                CommitUpdate(version, cancellationToken);
            }
            catch (OperationCanceledException)
            {
            }
        }

		private void CommitUpdate(long version, CancellationToken cancellationToken)
        {
            // A superseded request does nothing: either its token was cancelled or a later
            // schedule or cancel has advanced the version.
            if (cancellationToken.IsCancellationRequested || version != Volatile.Read(ref _updateVersion))
            {
                return;
            }

			if (_thumbCanvas == null)
			{
				return;
			}

			var floats = _thumbCanvas.GetColors();
			// Writes the Float4 values returned by GetColors back to the target property.
			Property.SetValue(Target, floats);
			RaiseChanged();
        }


        /// <summary>
        /// Advances the version, then cancels and disposes the current token source, leaving no
        /// pending request; a later ScheduleUpdate starts fresh.
        /// </summary>
        private void CancelPendingUpdate()
        {
            Interlocked.Increment(ref _updateVersion);
            var cts = Interlocked.Exchange(ref _updateCts, null);
            cts?.Cancel();
            cts?.Dispose();
        }


        /// <summary>
        /// A pending edit is dropped, not committed, e.g. an edit made within 200 ms of unloading
        /// is never written.
        /// </summary>
        private void ClutEditor_Unloaded(object sender, RoutedEventArgs e)
        {
            CancelPendingUpdate();
		}


        private void DetachControlEvents()
        {
            if (_picker != null)
            {
                _picker.OnColorUpdate -= Picker_OnColorUpdate;
            }

            if (_thumbCanvas != null)
            {
                _thumbCanvas.Updated -= ThumbCanvas_Updated;
                _thumbCanvas.SelectionChanged -= ThumbCanvas_SelectionChanged;
			}
		}
	}
}
