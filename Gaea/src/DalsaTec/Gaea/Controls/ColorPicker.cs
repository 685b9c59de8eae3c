/*
 * Shows a colour as a button whose background is that colour, with text in black or white for
 * contrast. A click opens a popup holding either a minimal or an expanded picker, chosen by a
 * feature flag and swapped when that flag changes. The popup's open and close mark a session;
 * picker changes are applied only during a session, and `_syncingPicker` keeps colours pushed into
 * a picker from coming back as user changes. Recent colours are stored under `HistoryKey`: by the
 * minimal picker's session, at close for the expanded picker, or straight away for a screen sample
 * taken outside a session.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using DalsaTec.Gaea.Controls.ExpandedPicker;
using AppGlobals = DalsaTec.Gaea.O;

namespace DalsaTec.Gaea.Controls
{
	public class ColorPicker : Button
	{
		public delegate void ValueChangedHandler(object sender, Color color);

		public readonly Popup popup;
		public static readonly DependencyProperty HistoryKeyProperty = DependencyProperty.Register("HistoryKey", typeof(string),
			typeof(ColorPicker), new PropertyMetadata("Default", OnPaletteKeyChanged));
		public static readonly DependencyProperty PresetKeyProperty = DependencyProperty.Register("PresetKey", typeof(string),
			typeof(ColorPicker), new PropertyMetadata(null, OnPaletteKeyChanged));
		private QButton _btnPicker;
		private MinimalColorPicker _minimal;
		private ExpandedPicker.ColorPicker _expanded;
		private bool _syncingPicker;
		private bool _sessionActive;
		/// <summary>
		/// The history key as it was when the expanded popup opened; a pick is recorded under this
		/// key at close.
		/// </summary>
		private string _expandedHistoryKey;
		private Color _expandedInitialColor;
		/// <summary>
		/// The last colour the user chose in the expanded picker during the current session, or
		/// null when none was chosen.
		/// </summary>
		private Color? _expandedUserPick;
		
		public string HistoryKey
		{
			get => (string)GetValue(HistoryKeyProperty);
			set => SetValue(HistoryKeyProperty, value);
		}
		
		public string PresetKey
		{
			get => (string)GetValue(PresetKeyProperty);
			set => SetValue(PresetKeyProperty, value);
		}

		public Color CurrentColor
		{
			get;
			private set;
		} = Colors.White;

		public event ValueChangedHandler ValueChanged;

		public ColorPicker()
		{
			popup = new Popup
			        {
				        PlacementTarget = this,
				        Placement = PlacementMode.Bottom,
				        StaysOpen = false,
				        VerticalOffset = -10,
				        AllowsTransparency = true
			        };
			popup.Opened += Popup_Opened;
			popup.Closed += Popup_Closed;
			Unloaded += (_, _) => popup.IsOpen = false;
		}

		public void SetColor(Color color, bool invokeEvent = true)
		{
			// Alpha is dropped: `FromRgb` gives a fully opaque colour, so colours differing only
			// in alpha compare equal.
			color = Normalize(color);
			var changed = color != CurrentColor;
			CurrentColor = color;
			UpdateAppearance();
			// The colour is pushed into the pickers without their own events firing back into this
			// control.
			if (!_syncingPicker)
			{
				_syncingPicker = true;
				try
				{
					if (_minimal != null && _minimal.CurrentColor != color)
						_minimal.SetColor(color, false);
					if (_expanded != null && _expanded.SelectedColor != color)
						_expanded.SelectedColor = color;
				}
				finally
				{
					_syncingPicker = false;
				}
			}
			// `ValueChanged` is raised only when the colour really changed and the caller asked
			// for the event.
			if (invokeEvent && changed)
				OnValueChanged(color);
		}

		private static Color Normalize(Color color) => Color.FromRgb(color.R, color.G, color.B);

		private void UpdateAppearance()
		{
			var brush = new SolidColorBrush(CurrentColor);
			brush.Freeze();
			Background = brush;
			// 765 is 3 × 255. For example, (200, 40, 40) gives 280 / 765 ≈ 0.37, so the text is
			// white.
			var avg = (CurrentColor.R + CurrentColor.G + CurrentColor.B) / 765f;
			Foreground = avg < 0.5f ? Brushes.White : Brushes.Black;
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			// Unhooked first so a template applied again doesn't leave the old button attached.
			if (_btnPicker != null)
				_btnPicker.Click -= BtnPicker_Click;
			_btnPicker = Template?.FindName("PART_Picker", this) as QButton;
			if (_btnPicker != null)
				_btnPicker.Click += BtnPicker_Click;

			UpdateAppearance();
		}

		private async void BtnPicker_Click(object sender, RoutedEventArgs e)
		{
			e.Handled = true;
			// A null result from the screen sampler ends the handler without any change.
			if (await new ScreenColorPickerWindow(Window.GetWindow(this)).ShowPickerAsync(default) is not { } sampled)
				return;

			sampled = Normalize(sampled);
			if (_sessionActive && _minimal != null)
			{
				// While a minimal session is open, the sample is handed to the minimal picker
				// instead of being applied here.
				_minimal.SelectColor(sampled);
			}
			else if (_sessionActive && _expanded != null)
			{
				// While an expanded session is open, the sample counts as the user's pick, so it
				// is recorded when the popup closes.
				_expandedUserPick = sampled;
				SetColor(sampled);
			}
			else
			{
				SetColor(sampled);
				ColorPickerRepository.AddRecent(HistoryKey, sampled);
			}
		}

		protected override void OnClick()
		{
			base.OnClick();
			if (popup.IsOpen)
				return;
			EnsurePicker();
			// Example: a 200-pixel button at UI scale 1.25 gives 250, which the expanded picker
			// clamps to 290, making it 290 × 500.
			var width = ActualWidth * AppGlobals.Shell.UIScale;
			if (_expanded != null)
			{
				width = Math.Clamp(width, 290, 420);
				_expanded.Width = width;
				_expanded.Height = width + 210;
			}
			else
			{
				_minimal.Width = width;
				_minimal.Height = width + 48;
			}
			popup.IsOpen = true;
		}

		private void EnsurePicker()
		{
			var expanded = Features.ExpandedColorPicker;
			// Returns when the picker that the current flag asks for already exists; otherwise the
			// old picker is unhooked and replaced.
			if (expanded ? _expanded != null : _minimal != null)
				return;

			if (_minimal != null)
				_minimal.OnColorUpdate -= MinimalColorChanged;

			if (_expanded != null)
				_expanded.ColorChanged -= ExpandedColorChanged;

			popup.Child = null;
			_minimal = null;
			_expanded = null;

			if (expanded)
			{
				_expanded = new ExpandedPicker.ColorPicker
				            {
					            Preferences = ExpandedPickerSettings.Shared,
					            Background = new SolidColorBrush(Color.FromRgb(27, 27, 27)),
					            RecentProvider = () => ColorPickerRepository.GetRecent(HistoryKey),
					            PresetProvider = () => string.IsNullOrWhiteSpace(PresetKey)
						                                   ? Array.Empty<Color>()
						                                   : ColorPickerRepository.GetPresets(PresetKey),
					            RememberColor = _ => { },
					            RemoveRecentColor = color => ColorPickerRepository.RemoveRecent(HistoryKey, color)
				            };
				_expanded.ColorChanged += ExpandedColorChanged;
				popup.Child = new Border
				             {
					             Child = _expanded,
					             Background = _expanded.Background,
					             CornerRadius = new CornerRadius(4),
					             BorderBrush = WPF.GetSolidColorBrush("Dark1"),
					             BorderThickness = new Thickness(1)
				             };
				return;
			}

			_minimal = new MinimalColorPicker { IsPopup = true };
			_minimal.OnColorUpdate += MinimalColorChanged;
			popup.Child = _minimal;
		}

		private void Popup_Opened(object sender, EventArgs e)
		{
			// Suppresses events while the picker is reset to the current colour, so opening the
			// popup never raises `ValueChanged`.
			_syncingPicker = true;
			try
			{
				if (_expanded != null)
				{
					_expandedHistoryKey = HistoryKey;
					_expandedInitialColor = CurrentColor;
					_expandedUserPick = null;
					_expanded.ResetSession(CurrentColor);
					_expanded.RefreshPalettes();
				}
				else if (_minimal != null)
				{
					_minimal.HistoryKey = HistoryKey;
					_minimal.PresetKey = PresetKey;
					_minimal.SetColor(CurrentColor, false);
					_minimal.BeginSession();
				}
				_sessionActive = true;
			}
			finally
			{
				_syncingPicker = false;
			}
		}

		private void Popup_Closed(object sender, EventArgs e)
		{
			// Only a session started by `Popup_Opened` is ended here.
			if (!_sessionActive)
				return;

			_sessionActive = false;
			if (_expanded != null)
			{
				// A pick is stored only when it differs from the colour the popup opened with.
				if (_expandedUserPick is { } picked && picked != _expandedInitialColor)
					ColorPickerRepository.AddRecent(_expandedHistoryKey, picked);
				_expandedUserPick = null;
			}
			else
			{
				_minimal?.EndSession();
			}
		}

		private static void OnPaletteKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var picker = (ColorPicker)d;
			if (picker._minimal != null)
			{
				picker._minimal.HistoryKey = picker.HistoryKey;
				picker._minimal.PresetKey = picker.PresetKey;
				picker._minimal.RefreshPalettes();
			}
			picker._expanded?.RefreshPalettes();
		}

		private void MinimalColorChanged(Color color) => ApplyPickerColor(color);

		private void ExpandedColorChanged(Color color)
		{
			// Colours set while syncing or outside a session aren't treated as user picks.
			if (_syncingPicker || !_sessionActive)
				return;
			color = Normalize(color);
			_expandedUserPick = color;
			ApplyPickerColor(color);
		}

		private void ApplyPickerColor(Color color)
		{
			if (_syncingPicker || !_sessionActive)
				return;
			color = Normalize(color);
			// An unchanged colour raises no event.
			if (color == CurrentColor)
				return;
			CurrentColor = color;
			UpdateAppearance();
			OnValueChanged(color);
		}

		internal virtual void OnValueChanged(Color color)
		{
			ValueChanged?.Invoke(this, color);
		}
	}
}
