/*
 * Keeps per-key lists of recent colors, saved to a JSON file in the settings folder, and per-key
 * preset lists held only in memory. A starter preset set is created under "Group" when the class
 * initializes. Histories are read from disk on first access, and every history change rewrites the
 * whole file. Keys are trimmed and compared without regard to case, and blank keys map to
 * "Default". Callers get the live collections, so bound views see later edits.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Media;

namespace DalsaTec.Gaea.Controls
{
	/// <summary>
	/// Central store for the color picker's recent-color history and quick-pick presets. Recent
	/// colors are persisted; presets are supplied by the application.
	/// </summary>
	public static class ColorPickerRepository
	{
		/// <summary>
		/// This is the upper bound for every history and preset list, applied on add, import, load
		/// and SetPresets.
		/// </summary>
		public const int Capacity = 10;

		private static readonly Lazy<Dictionary<string, ObservableCollection<Color>>> _storedHistories = new(LoadHistories);
		private static readonly Dictionary<string, ObservableCollection<Color>> _presets = new(StringComparer.OrdinalIgnoreCase);

		static ColorPickerRepository()
		{
			Prepopulate();
		}

		/// <summary>Pre-populates the presets bar with a starter color set.</summary>
		public static void Prepopulate()
		{
			var results = new[]
			{
				WPF.ToWPFColor(new DalsaTec.Gaea.Engine.Color("#94ac5c")),
				WPF.ToWPFColor(new DalsaTec.Gaea.Engine.Color("#55a07a")),
				WPF.ToWPFColor(new DalsaTec.Gaea.Engine.Color("#5892a5")),
				WPF.ToWPFColor(new DalsaTec.Gaea.Engine.Color("#A2DCBE")),
				WPF.ToWPFColor(new DalsaTec.Gaea.Engine.Color("#d39467")),
				WPF.ToWPFColor(new DalsaTec.Gaea.Engine.Color("#ad5590")),
				WPF.ToWPFColor(new DalsaTec.Gaea.Engine.Color("#60538f")),
				WPF.ToWPFColor(new DalsaTec.Gaea.Engine.Color("#c86275")),
				WPF.ToWPFColor(new DalsaTec.Gaea.Engine.Color("#B390A6")),
				WPF.ToWPFColor(new DalsaTec.Gaea.Engine.Color("#8D9396")),
				WPF.ToWPFColor(new DalsaTec.Gaea.Engine.Color("#55a07a")),
			};

			const string key = "Group";
			// SetPresets drops repeated colors and keeps at most Capacity, so the stored set can
			// be shorter than the array.
			SetPresets(key, new ObservableCollection<Color>(results));
		}

		private static Dictionary<string, ObservableCollection<Color>> Histories => _storedHistories.Value;

		private static string HistoryFile => Path.Combine(DalsaTec.Gaea.Paths.Settings, "ColorPickerHistory.json");

		public static IReadOnlyList<Color> GetRecent(string key) => GetHistoryCollection(key);
		public static IReadOnlyList<Color> GetPresets(string key) => GetPresetCollection(key);

		/// <summary>Adds a color (most recent first), de-duplicating and trimming to capacity.</summary>
		public static void AddRecent(string key, Color color)
		{
			var collection = GetHistoryCollection(key);
			// Re-adding a known color moves it to the front: with [A, B, C], adding B gives [B, A,
			// C]. When a list already holds ten entries, a new color pushes out the oldest.
			var index = collection.IndexOf(color);
			if (index >= 0)
				collection.RemoveAt(index);

			collection.Insert(0, color);
			while (collection.Count > Capacity)
				collection.RemoveAt(collection.Count - 1);

			SaveHistories();
		}

		public static void RemoveRecent(string key, Color color)
		{
			var collection = GetHistoryCollection(key);
			if (collection.Remove(color))
				SaveHistories();
		}

		public static void SetPresets(string key, IEnumerable<Color> colors)
		{
			var collection = GetPresetCollection(key);
			collection.Clear();
			foreach (var color in colors.Distinct().Take(Capacity))
				collection.Add(color);
		}

		public static void ClearHistory(string key)
		{
			GetHistoryCollection(key).Clear();
			SaveHistories();
		}

		public static void ClearPresets(string key) => GetPresetCollection(key).Clear();

		public static void ClearAllHistories()
		{
			Histories.Clear();
			SaveHistories();
			// This also replaces the Group presets with the starter set.
			Prepopulate();
		}

		public static void ClearAllPresets() => _presets.Clear();

		/// <summary>Exports all recent-color histories.</summary>
		public static Dictionary<string, Color[]> ExportHistories() => Histories.ToDictionary(x => x.Key, x => x.Value.ToArray(), StringComparer.OrdinalIgnoreCase);

		/// <summary>Imports recent-color histories.</summary>
		public static void ImportHistories(IReadOnlyDictionary<string, Color[]> histories)
		{
			// Only keys in the input are replaced; other stored histories keep their colors.
			foreach (var (key, colors) in histories)
			{
				var collection = GetHistoryCollection(key);
				collection.Clear();
				foreach (var color in colors.Distinct().Take(Capacity))
					collection.Add(color);
			}

			SaveHistories();
		}

		private static Dictionary<string, ObservableCollection<Color>> LoadHistories()
		{
			var histories = new Dictionary<string, ObservableCollection<Color>>(StringComparer.OrdinalIgnoreCase);
			try
			{
				var file = HistoryFile;
				// The file maps each key to integers of the form 0xRRGGBB. A missing file, bad
				// JSON or a null list leaves the affected keys absent, and errors are logged
				// rather than thrown.
				if (File.Exists(file) && System.Text.Json.JsonSerializer.Deserialize(File.ReadAllText(file), typeof(Dictionary<string, int[]>)) is Dictionary<string, int[]> rawHistories)
					foreach (var (key, rgbValues) in rawHistories)
					{
						if (rgbValues is null)
							continue;

						var colors = rgbValues
							.Where(rgb => rgb is >= 0 and <= 0xFFFFFF)
							.Distinct()
							.Take(Capacity)
							.Select(rgb => Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
						// Keys that differ only in case or surrounding spaces collapse into one
						// entry, and the later one in the file wins.
						histories[NormalizeKey(key)] = new ObservableCollection<Color>(colors);
					}
			}
			catch (Exception error)
			{
				Serilog.Log.Error(error.ToString());
			}

			return histories;
		}

		private static void SaveHistories()
		{
			string temp = null;
			try
			{
				var file = HistoryFile;
				Directory.CreateDirectory(Path.GetDirectoryName(file));
				// Writing to a uniquely named temp file and then moving it over the real one means
				// a failed write leaves the previous file intact.
				temp = Path.Combine(Path.GetDirectoryName(file), $"ColorPickerHistory.{Guid.NewGuid():N}.tmp.json");
				var histories = Histories
					.Where(entry => entry.Value.Count > 0)
					.ToDictionary(entry => entry.Key,
						entry => entry.Value.Select(color => (color.R << 16) | (color.G << 8) | color.B).ToArray(),
						StringComparer.OrdinalIgnoreCase);
				File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(histories));
				File.Move(temp, file, overwrite: true);
			}
			catch (Exception error)
			{
				Serilog.Log.Error(error.ToString());
				if (temp is not null)
					try { File.Delete(temp); } catch (Exception deleteError) when (deleteError is IOException or UnauthorizedAccessException) { Serilog.Log.Warning(deleteError.ToString()); }
			}
		}

		private static ObservableCollection<Color> GetHistoryCollection(string key)
		{
			key = NormalizeKey(key);

			if (!Histories.TryGetValue(key, out var collection))
			{
				collection = [];
				Histories[key] = collection;
			}

			return collection;
		}

		private static ObservableCollection<Color> GetPresetCollection(string key)
		{
			key = NormalizeKey(key);

			if (!_presets.TryGetValue(key, out var collection))
			{
				collection = [];
				_presets[key] = collection;
			}

			return collection;
		}

		private static string NormalizeKey(string key) => string.IsNullOrWhiteSpace(key) ? "Default" : key.Trim();
	}
}
