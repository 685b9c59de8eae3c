/*
 * Loads the expanded picker's preferences from a JSON file once, on first access to Shared, and
 * saves the whole object back after every property change. A missing file, null JSON or a read
 * error gives default preferences, and any error is logged.
 */
using System.IO;
using System.Text.Json;
using Serilog;

namespace DalsaTec.Gaea.Controls
{
	/// <summary>Persisted user preferences for <see cref="ExpandedPicker"/>, shared by every instance.</summary>
	internal static class ExpandedPickerSettings
	{
			private static readonly Lazy<ExpandedPicker.PickerPreferences> Settings = new(Load);

			private static string SettingsFile => Path.Combine(DalsaTec.Gaea.Paths.Settings, "ExpandedColorPicker.json");

		public static ExpandedPicker.PickerPreferences Shared => Settings.Value;

		private static ExpandedPicker.PickerPreferences Load()
		{
			ExpandedPicker.PickerPreferences preferences;
			try
			{
				preferences = File.Exists(SettingsFile)
							? JsonSerializer.Deserialize<ExpandedPicker.PickerPreferences>(File.ReadAllText(SettingsFile)) ?? new ExpandedPicker.PickerPreferences()
							: new ExpandedPicker.PickerPreferences();
			}
			catch (Exception error)
			{
				Log.Error(error.ToString());
				preferences = new ExpandedPicker.PickerPreferences();
			}

			// Save runs on each change with no batching, so several quick changes rewrite the file
			// several times.
			preferences.PropertyChanged += (_, _) => Save(preferences);
			return preferences;
		}

		private static void Save(ExpandedPicker.PickerPreferences preferences)
		{
			var temp = $"{SettingsFile}.tmp";
			try
			{
				Directory.CreateDirectory(DalsaTec.Gaea.Paths.Settings);
				File.WriteAllText(temp, JsonSerializer.Serialize(preferences));
				// Writing to a temp file first means a failed write leaves the previous settings
				// file in place.
				File.Move(temp, SettingsFile, overwrite: true);
			}
			catch (Exception error)
			{
				Log.Error(error.ToString());
			}
		}
	}
}
