/*
 * Keeps a most-recently-used list of file paths, newest first, capped at MaxItems and saved as one
 * path per line. Paths are normalized and compared case-insensitively, so a repeated add moves an
 * entry to the front. Each change writes to disk at once, and save or load errors are logged
 * rather than thrown. MRUItem splits one path into display parts. MRULocations keeps a lazily
 * loaded key-to-folder map in a JSON file.
 */
using Serilog;
using System.IO;

namespace DalsaTec.Gaea;

public sealed class MRUList
{
    private readonly List<string> _items;
    /// <summary>
    /// Used both for de-duplication in Load and for lookups in RemoveInternal.
    /// </summary>
    private static readonly StringComparer PathComparer = StringComparer.OrdinalIgnoreCase;

    public MRUList(string filePath, int maxItems = 9)
    {
        FilePath = Path.GetFullPath(filePath);
        MaxItems = maxItems;
        _items = new List<string>(maxItems);
    }
    /// <summary>
    /// FilePath stays null here, so SaveInternal returns early and Load, where File.Exists is
    /// false, just empties the list.
    /// </summary>
    public MRUList() 
    { 
        MaxItems = 5000;
        _items = new List<string>(5000);  
    }

    public int MaxItems { get; }
    public string FilePath { get; }
    public int Count => _items.Count;

    public void AddItem(string item, bool dontSave = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(item);

        var normalized = NormalizePath(item);
        // Move-to-front: with max 3, [a,b,c] plus b gives [b,a,c], and then adding d gives
        // [d,b,a].
        RemoveInternal(normalized);
        _items.Insert(0, normalized);
        TrimInternal();

        // dontSave lets a caller batch several adds and then call Save once.
        if(!dontSave)
        SaveInternal();
    }

    public bool Remove(string filename)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filename);

        var normalized = NormalizePath(filename);
        var removed    = RemoveInternal(normalized);

        if (removed)
            SaveInternal();

        return removed;
    }

    public void Clear()
    {
        if (_items.Count == 0)
            return;

        _items.Clear();
        SaveInternal();
    }

    // ── Persistence ───────────────────────────────────────────────────────────

    /// <summary>
    /// Resync _items from File.
    /// </summary>
    public void Load()
    {
        _items.Clear();

        if (!File.Exists(FilePath))
            return;

        try
        {
            var seen = new HashSet<string>(PathComparer);

            foreach (var line in File.ReadLines(FilePath))
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                string full;

                try { full = NormalizePath(line); }
                catch { continue; } // skip invalid paths

                // Keeps the first occurrence of each path, which is the most recent one because
                // the file is written front first.
                if (seen.Add(full))
                {
                    _items.Add(full);

                    if (_items.Count >= MaxItems)
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            // Whatever was read before the failure stays in the list.
            Log.Error(ex, "MRU load failed for {FilePath}", FilePath);
        }
    }

    public void Save()
    {
        SaveInternal();
    }

    public string[] GetMRUArray() => [.. _items];

    /// <summary>Returns an array of MRUItem objects</summary>
    public MRUItem[] GetMRUItems(bool existsOnly = true)
    {
        // Filters only the returned array; missing files stay in _items.
        var paths = existsOnly ? _items.Where(File.Exists) : (IEnumerable<string>)_items;
        return [.. paths.Select(path => new MRUItem(path))];
    }

    public int RemoveMissingItems()
    {
        // Unlike GetMRUItems, this drops missing files from the list permanently.
        int removed = _items.RemoveAll(path => !File.Exists(path));

        if (removed > 0)
            SaveInternal();

        return removed;
    }

    // ── Internal helpers ───────────────────────────────────────────

    private bool RemoveInternal(string item)
    {
        int index = _items.FindIndex(existing => PathComparer.Equals(existing, item));

        if (index < 0)
            return false;

        _items.RemoveAt(index);
        return true;
    }

    private void TrimInternal()
    {
        if (_items.Count > MaxItems)
            _items.RemoveRange(MaxItems, _items.Count - MaxItems);
    }

    private void SaveInternal()
    {
        try
        {
            if (string.IsNullOrEmpty(FilePath)) return;
            string? dir = Path.GetDirectoryName(FilePath);

            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // Writing to a temporary file first and then moving it leaves the old list whole if
            // the write fails.
            string tempFile = FilePath + ".tmp";

            File.WriteAllLines(tempFile, _items);

            if (File.Exists(FilePath))
                File.Move(tempFile, FilePath, overwrite: true);
            else
                File.Move(tempFile, FilePath);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "MRU save failed for {FilePath}", FilePath);
        }
    }

    private static string NormalizePath(string path)
    {
        // Trims whitespace, makes the path absolute and strips trailing separators, so "dir\" and
        // "dir" compare equal.
        return Path.GetFullPath(path.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }
}

/// <summary>
/// Represents a single Most Recently Used File Item.
/// </summary>
public readonly record struct MRUItem
{
    public MRUItem(string fullPath)
    {
        FullFilename = fullPath;
        // Empty when the path has no directory part.
        Path = System.IO.Path.GetDirectoryName(fullPath) ?? string.Empty;
        Filename = System.IO.Path.GetFileName(fullPath);
        FilenameWO = System.IO.Path.GetFileNameWithoutExtension(fullPath);
        Extension = System.IO.Path.GetExtension(fullPath);
        // The path with its extension swapped: "D:\p\scene.ext" becomes "D:\p\scene.jpg".
        Screenshot = System.IO.Path.ChangeExtension(fullPath, ".jpg");
    }

    public string Filename { get; init; }
    public string FilenameWO { get; init; }
    public string Extension { get; init; }
    public string Path { get; init; }
    public string FullFilename { get; init; }
    public string Screenshot { get; init; }
}

internal static class MRULocations
{
    private static Dictionary<string, string> locations;
    private static string file = Paths.Settings + @"\locations.mru";
    internal static void Load()
    {
       // A file that does not deserialize as Dictionary<string, string> leaves locations null
       // through the as cast.
       if(File.Exists(file))
            locations = FileUtils.DeserializeJsonOrDefault(file, new Dictionary<string, string>()) as Dictionary<string, string>;
        else
        {
            locations = new Dictionary<string, string>();
            // A missing file is created at once with an empty map.
            Save();
        }
    }
    internal static void Save()
    {
       FileUtils.WriteJsonFile(file, locations);
    }
    internal static string GetLocation(string key, string fallback = "")
    {
        if (locations == null) Load();
        
        // The default "" is returned as it is; only an explicit null falls back to Paths.Docs.
        if(fallback == null)
            fallback = Paths.Docs;
        
        if (!locations.ContainsKey(key)) return fallback;
        return locations[key];
    }

    internal static void SetLocation(string key, string data)
    {
        if (locations == null) Load();

        // Adds or replaces the entry, then writes the whole map on every call.
        if (locations.ContainsKey(key))
            locations[key] = data;
        else 
            locations.Add(key, data);

        Save();
    }
}
