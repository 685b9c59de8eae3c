/*
 * Keeps per-key colour lists for a colour picker: a recent-use history that is saved to a JSON
 * file in the settings folder, and presets that live only in memory. Keys are trimmed, compared
 * case-insensitively, and a blank key maps to "Default". History is read from disk lazily on first
 * access. Every history change rewrites the whole file through a temporary file. Presets start
 * with a seeded "Group" list.
 */
#region Using Directives

using System.Collections.Frozen;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Windows.Media;

using DalsaTec.Gaea.Engine;

using Serilog;

#endregion

namespace DalsaTec.Gaea.Controls;

public static class ColorPickerRepository
{
    /// <summary>
    /// Upper bound on entries per history or preset list, enforced when adding, setting, importing
    /// and loading.
    /// </summary>
    public const int Capacity = 10;

    /// <summary>
    /// The first read of Histories runs LoadHistories, so the file is not touched until a history
    /// is needed.
    /// </summary>
    private static readonly Lazy<Dictionary<string, ObservableCollection<Color>>> _storedHistories;
    /// <summary>
    /// Never saved, so after a restart only the seeded "Group" list exists.
    /// </summary>
    private static readonly           Dictionary<string, ObservableCollection<Color>> _presets;

    static ColorPickerRepository()
    {
        // Defer file I/O to first access.
        _storedHistories = new Lazy<Dictionary<string, ObservableCollection<Color>>>(LoadHistories);
        _presets         = new Dictionary<string, ObservableCollection<Color>>(StringComparer.OrdinalIgnoreCase);
        // Must follow the _presets assignment; Prepopulate only touches presets, so it does not
        // force the history file to load.
        Prepopulate();
    }

    private static Dictionary<string, ObservableCollection<Color>> Histories => _storedHistories.Value;

    private static string HistoryFile => Path.Combine(Paths.Settings, "ColorPickerHistory.json");

    #region Methods
    /// <summary>
    /// Returns the live collection, so later changes show up in it; an unknown key creates and
    /// stores an empty list.
    /// </summary>
    public static IReadOnlyList<Color> GetRecent(string key) => GetHistoryCollection(key);

    public static IReadOnlyList<Color> GetPresets(string key) => GetPresetCollection(key);

    public static void AddRecent(string key, Color color)
    {
        ObservableCollection<Color> history = GetHistoryCollection(key);
        // The most recent colour goes first and an existing entry is moved rather than duplicated:
        // with [A, B, C], adding B gives [B, A, C]; a new colour added to a full list drops the
        // last entry.
        int                         index   = history.IndexOf(color);

        if (index >= 0)
        {
            history.RemoveAt(index);
        }

        history.Insert(0, color);
        while (history.Count > Capacity)
        {
            history.RemoveAt(history.Count - 1);
        }

        SaveHistories();
    }

    public static void SetPresets(string key, IEnumerable<Color> colors)
    {
        ObservableCollection<Color> presets = GetPresetCollection(key);

        presets.Clear();
        // Distinct keeps the first occurrence of each colour, and Take caps the result at
        // Capacity.
        foreach (Color color in colors.Distinct().Take(Capacity))
        {
            presets.Add(color);
        }
    }

    public static void ClearHistory(string key)
    {
        GetHistoryCollection(key).Clear();
        SaveHistories();
    }

    public static void ClearPresets(string key) => GetPresetCollection(key).Clear();

    /// <summary>
    /// SaveHistories skips empty lists, so the saved file ends up with no keys; Prepopulate reseeds
    /// only the "Group" preset, and the histories stay empty.
    /// </summary>
    public static void ClearAllHistories()
    {
        Histories.Clear();
        SaveHistories();
        Prepopulate();
    }

    public static void ClearAllPresets()
    {
        _presets.Clear();
    }

    public static Dictionary<string, Color[]> ExportHistories()
    {
        // Copies each list into an array, so later changes on either side stay separate.
        return Histories.ToDictionary(x => x.Key, x => x.Value.ToArray(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keys in the import replace their stored lists; other keys are kept. The file is saved once,
    /// after all keys are applied.
    /// </summary>
    public static void ImportHistories(IReadOnlyDictionary<string, Color[]> histories)
    {
        foreach ((string key, Color[] colors) in histories)
        {
            ObservableCollection<Color> history = GetHistoryCollection(key);
            history.Clear();
            foreach (Color color in colors.Distinct().Take(Capacity))
            {
                history.Add(color);
            }
        }

        SaveHistories();
    }

    /// <summary>
    /// There are eleven entries with one repeated; Distinct in SetPresets drops the repeat, leaving
    /// ten, which fits Capacity.
    /// </summary>
    public static void Prepopulate()
    {
        string      key    = "Group";
        List<Color> colors =
        [
            WPF.ToWPFColor(new Engine.Color("#94ac5c"), 1),
            WPF.ToWPFColor(new Engine.Color("#55a07a"), 1),
            WPF.ToWPFColor(new Engine.Color("#5892a5"), 1),
            WPF.ToWPFColor(new Engine.Color("#A2DCBE"), 1),
            WPF.ToWPFColor(new Engine.Color("#d39467"), 1),
            WPF.ToWPFColor(new Engine.Color("#ad5590"), 1),
            WPF.ToWPFColor(new Engine.Color("#60538f"), 1),
            WPF.ToWPFColor(new Engine.Color("#c86275"), 1),
            WPF.ToWPFColor(new Engine.Color("#B390A6"), 1),
            WPF.ToWPFColor(new Engine.Color("#8D9396"), 1),
            WPF.ToWPFColor(new Engine.Color("#55a07a"), 1),
        ];
        
        SetPresets(key, new ObservableCollection<Color>(colors));
    }

    private static Dictionary<string, ObservableCollection<Color>> LoadHistories()
    {
        Dictionary<string, ObservableCollection<Color>> histories = new(StringComparer.OrdinalIgnoreCase);
        try
        {
            string historyFile = HistoryFile;
            // The list pattern requires at least one byte, so an empty file is skipped.
            if (File.Exists(historyFile) && File.ReadAllBytes(historyFile) is [_, ..])
            {
                if (Json.FromFile(historyFile, new Dictionary<string, int[]>()) is Dictionary<string, int[]> storedHistories)
                {
                    foreach ((string key, int[]? rgbColors) in storedHistories)
                    {
                        if (rgbColors is not null)
                        {
                            // Each int is a packed RGB value: 0x123456 gives R 0x12, G 0x34, B
                            // 0x56. Out-of-range values are dropped and duplicates removed before
                            // the cap. Keys that normalize alike share one entry, and the last one
                            // read wins.
                            histories[NormalizeKey(key)] = new ObservableCollection<Color>(rgbColors.Where(rgb => rgb is >= 0 and <= 0xFFFFFF).Distinct().Take(Capacity).Select(rgb => Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb)));

                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // On failure, the keys read so far are returned, possibly none.
            Log.Error(ex.ToString());
        }

        return histories;
    }

    private static void SaveHistories()
    {
        string? tempFile = null;
        try
        {
            string historyFile = HistoryFile;
            Directory.CreateDirectory(Path.GetDirectoryName(historyFile)!);
            // The unique name sits in the same directory, so the later Move replaces the file in
            // one step and a failed write leaves the old file intact.
            tempFile = Path.Combine(Path.GetDirectoryName(historyFile)!, $"ColorPickerHistory.{Guid.NewGuid():N}.tmp.json");

            // Alpha is dropped when packing colours, and empty lists are not written.
            Dictionary<string, int[]> histories = Histories
                                                  .Where(entry => entry.Value.Count > 0)
                                                  .ToDictionary(entry => entry.Key, entry => entry.Value.Select(color => color.R << 16 | color.G << 8 | color.B).ToArray(),
                                                                StringComparer.OrdinalIgnoreCase);
            Json.SaveToFile(tempFile, histories);
            File.Move(tempFile, historyFile, true);
        }
        catch (Exception ex)
        {
            Log.Error(ex.ToString());
            // Removes the partial temp file; errors from the delete are ignored.
            if (tempFile is not null)
            {
                try
                {
                    File.Delete(tempFile);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }

    private static ObservableCollection<Color> GetHistoryCollection(string key)
    {
        key = NormalizeKey(key);
        // Storing a new list on a miss means later calls return the same instance.
        if (!Histories.TryGetValue(key, out ObservableCollection<Color>? history))
        {
            history         = new ObservableCollection<Color>();
            Histories[key] = history;
        }

        return history;
    }

    private static ObservableCollection<Color> GetPresetCollection(string key)
    {
        key = NormalizeKey(key);
        if (!_presets.TryGetValue(key, out ObservableCollection<Color>? presets))
        {
            presets         = new ObservableCollection<Color>();
            _presets[key] = presets;
        }

        return presets;
    }

    /// <summary>
    /// Case is not changed here; the dictionaries' comparer handles it.
    /// </summary>
    private static string NormalizeKey(string key) => string.IsNullOrWhiteSpace(key) ? "Default" : key.Trim();
    #endregion
}
